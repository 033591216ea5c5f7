using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Sprockets
{
	/// <summary>
	/// The OpenGL state shared by Ortho and Perspective: the bound framebuffer and its size, the
	/// projection in use, ink and tint, blending, depth, clears and the modelview matrix.
	/// Every framebuffer, the window's too, is drawn top-left origin, so blits between them keep the
	/// picture the right way up; a framebuffer's ColorTexture used as a texture is upside down.
	/// </summary>
	public static partial class Graphics
	{
		/// <summary>
		/// Ortho's depth range: a depth link index i is drawn at z = i + 0.5 and lands in the 24-bit
		/// depth buffer as exactly i (z / 2^24 of the range).
		/// </summary>
		private const double DEPTH_RANGE = 16777216;

		private static bool isBound;
		private static GLFramebuffer boundFramebuffer;
		private static int viewWidth;
		private static int viewHeight;
		private static bool isPerspective;
		private static Matrix4d perspectiveMatrix = Matrix4d.Identity;
		private static DepthFunction perspectiveDepthFunction = DepthFunction.Less;
		private static bool isWindowDepth24Stencil8;

		/// <summary>
		/// Multiplies every colour drawn (Color.Mix), white leaves colours as they are.
		/// </summary>
		public static uint GlobalTint { get; set; } = Color.White;

		/// <summary>
		/// The colour of the next shapes, sprites and text.
		/// </summary>
		public static uint Ink { get; set; } = Color.White;

		public static int MaxTextureSize { get; private set; }

		private static int windowWidth => Program.GameWindow.ClientSize.Width;
		private static int windowHeight => Program.GameWindow.ClientSize.Height;

		/// <summary>
		/// Blending by alpha (the destination alpha accumulates, so framebuffers stay opaque where
		/// opaque shapes fall), depth test always passing so later shapes cover earlier ones and
		/// leave their depth link, and tightly packed uploads.
		/// </summary>
		public static void InitGL()
		{
			GL.Enable(EnableCap.Blend);
			GL.BlendFuncSeparate(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha, BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha);
			GL.Enable(EnableCap.DepthTest);
			GL.DepthFunc(DepthFunction.Always);
			GL.Disable(EnableCap.CullFace);
			GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
			GL.PixelStore(PixelStoreParameter.PackAlignment, 4);
			GL.ClearColor(0f, 0f, 0f, 0f);
			GL.ClearDepth(1.0);
			GL.ClearStencil(0);
			MaxTextureSize = GL.GetInteger(GetPName.MaxTextureSize);
			GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
			isWindowDepth24Stencil8 = GL.GetInteger(GetPName.DepthBits) == 24 && GL.GetInteger(GetPName.StencilBits) == 8;
			isBound = false;
			Input.Attach(Program.GameWindow);
		}

		public static void FreeGL()
		{
			GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
			GL.UseProgram(0);
			isBound = false;
			boundFramebuffer = null;
		}

		/// <summary>
		/// Writes a pending OpenGL error to the error stream.
		/// </summary>
		public static void GetError()
		{
			var error = GL.GetError();
			if (error != OpenTK.Graphics.OpenGL.ErrorCode.NoError)
				Console.Error.WriteLine("OpenGL error: " + error);
		}

		/// <summary>
		/// Binds a framebuffer (null is the window) and, when that changes the binding, sets the
		/// viewport to its size, the top-left Ortho projection and no scissor; the modelview matrix
		/// carries on. Binding the bound one again does nothing, so Perspective's projection survives
		/// the bind that precedes every call of Liquid's Ortho and Perspective.
		/// </summary>
		public static void Bind(GLFramebuffer framebuffer)
		{
			if (isBound && framebuffer == boundFramebuffer)
				return;
			isBound = true;
			boundFramebuffer = framebuffer;
			GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer == null ? 0 : framebuffer.Handle);
			GL.Disable(EnableCap.ScissorTest);
			if (framebuffer == null)
				SetView(windowWidth, windowHeight);
			else
				SetView(framebuffer.Width, framebuffer.Height);
		}

		/// <summary>
		/// Binds the framebuffer Bind last chose again, after a blit or a new framebuffer bound
		/// another one.
		/// </summary>
		internal static void Rebind()
		{
			GL.BindFramebuffer(FramebufferTarget.Framebuffer, boundFramebuffer == null ? 0 : boundFramebuffer.Handle);
		}

		/// <summary>
		/// The framebuffer is being freed: the next Bind binds afresh.
		/// </summary>
		internal static void Forget(GLFramebuffer framebuffer)
		{
			if (boundFramebuffer == framebuffer)
				isBound = false;
		}

		/// <summary>
		/// Sets the top-left orthographic projection for Ortho's drawing and its always-passing depth
		/// test, when Perspective's is in use.
		/// </summary>
		internal static void UseOrtho()
		{
			if (isPerspective)
				loadOrtho();
		}

		/// <summary>
		/// Sets Perspective's projection and depth function, when Ortho's is in use.
		/// </summary>
		internal static void UsePerspective()
		{
			if (!isPerspective)
			{
				isPerspective = true;
				GL.MatrixMode(MatrixMode.Projection);
				GL.LoadMatrix(ref perspectiveMatrix);
				GL.MatrixMode(MatrixMode.Modelview);
				GL.DepthFunc(perspectiveDepthFunction);
			}
		}

		internal static void SetView(int width, int height)
		{
			viewWidth = width;
			viewHeight = height;
			GL.Viewport(0, 0, width, height);
			loadOrtho();
		}

		internal static void SetPerspective(Matrix4d projection)
		{
			perspectiveMatrix = projection;
			perspectiveDepthFunction = DepthFunction.Less;
			isPerspective = false;
			UsePerspective();
		}

		private static void loadOrtho()
		{
			isPerspective = false;
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadIdentity();
			GL.Ortho(0, viewWidth, viewHeight, 0, 0, -DEPTH_RANGE);
			GL.MatrixMode(MatrixMode.Modelview);
			GL.DepthFunc(DepthFunction.Always);
		}

		public static void Blend()
		{
			GL.Enable(EnableCap.Blend);
		}

		public static void NoBlend()
		{
			GL.Disable(EnableCap.Blend);
		}

		/// <summary>
		/// The factors are OpenGL's blending factor values.
		/// </summary>
		public static void BlendFunc(BrivoZo.BlendingFactor sFactor, BrivoZo.BlendingFactor dFactor)
		{
			GL.BlendFunc((BlendingFactorSrc)(int)sFactor, (BlendingFactorDest)(int)dFactor);
		}

		/// <summary>
		/// The size an image takes in a target area, and the scale that gives it: None and Fit fit the
		/// whole image in (1280x800 into 256x256 gives 256x160 at 0.2), Fill covers the area, Stretch
		/// scales each axis to it, Center and Tile keep the image's size.
		/// </summary>
		public static void CalcImageScale(int imageWidth, int imageHeight, int width, int height,
			out int scaledWidth, out int scaledHeight, out double xScale, out double yScale, Fit fit = Fit.None)
		{
			double ratioX = width / (double)imageWidth;
			double ratioY = height / (double)imageHeight;
			switch (fit)
			{
				case Fit.Fill:
					xScale = yScale = Math.Max(ratioX, ratioY);
					break;
				case Fit.Stretch:
					xScale = ratioX;
					yScale = ratioY;
					break;
				case Fit.Center:
				case Fit.Tile:
					xScale = yScale = 1.0;
					break;
				default:
					xScale = yScale = Math.Min(ratioX, ratioY);
					break;
			}
			scaledWidth = (int)Math.Round(imageWidth * xScale);
			scaledHeight = (int)Math.Round(imageHeight * yScale);
		}

		/// <summary>
		/// Clears colour, depth and stencil; clipping starts over.
		/// </summary>
		public static void Clear()
		{
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
			Ortho.ClearClips();
		}

		public static void ClearColor(uint color)
		{
			GL.ClearColor(Color.GetRed(color) / 255f, Color.GetGreen(color) / 255f, Color.GetBlue(color) / 255f, Color.GetAlpha(color) / 255f);
		}

		/// <summary>
		/// Channels 0..255.
		/// </summary>
		public static void ClearColor(int r, int g, int b, int a)
		{
			GL.ClearColor(r / 255f, g / 255f, b / 255f, a / 255f);
		}

		public static void ClearColorBuffer()
		{
			GL.Clear(ClearBufferMask.ColorBufferBit);
		}

		public static void ClearDepth(float depth)
		{
			GL.ClearDepth(depth);
		}

		public static void ClearDepthBuffer()
		{
			GL.Clear(ClearBufferMask.DepthBufferBit);
		}

		public static void ClearStencilBuffer()
		{
			GL.Clear(ClearBufferMask.StencilBufferBit);
			Ortho.ClearClips();
		}

		/// <summary>
		/// Perspective's depth function; Ortho's always passes.
		/// </summary>
		public static void DepthFunc(DepthFunction function)
		{
			perspectiveDepthFunction = function;
			if (isPerspective)
				GL.DepthFunc(function);
		}

		/// <summary>
		/// Depth test on: shapes write their depth (Ortho: their depth link).
		/// </summary>
		public static void DepthTest()
		{
			GL.Enable(EnableCap.DepthTest);
		}

		/// <summary>
		/// Depth test off: shapes neither test nor write depth, so they cannot be picked.
		/// </summary>
		public static void NoDepthTest()
		{
			GL.Disable(EnableCap.DepthTest);
		}

		public static void LineWidth(float width)
		{
			GL.LineWidth(width);
		}

		public static void PointSize(float size)
		{
			GL.PointSize(size);
		}

		public static void PolygonModeFill()
		{
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
		}

		public static void PolygonModeLine()
		{
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
		}

		public static void PolygonModePoint()
		{
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Point);
		}

		public static void LoadIdentity()
		{
			GL.LoadIdentity();
		}

		public static void PushMatrix()
		{
			GL.PushMatrix();
		}

		public static void PopMatrix()
		{
			GL.PopMatrix();
		}

		/// <summary>
		/// Degrees about the z axis (clockwise on the top-left screen).
		/// </summary>
		public static void Rotate(float angle)
		{
			GL.Rotate(angle, 0f, 0f, 1f);
		}

		/// <summary>
		/// Degrees about the x, then the y, then the z axis.
		/// </summary>
		public static void Rotate(float x, float y, float z)
		{
			GL.Rotate(x, 1f, 0f, 0f);
			GL.Rotate(y, 0f, 1f, 0f);
			GL.Rotate(z, 0f, 0f, 1f);
		}

		public static void Scale(float x, float y, float z)
		{
			GL.Scale(x, y, z);
		}

		public static void Translate(float x, float y, float z)
		{
			GL.Translate(x, y, z);
		}

		/// <summary>
		/// Limits drawing to the rectangle at (x, y) (top-left origin) of width by height pixels,
		/// until the framebuffer binding changes or Ortho.View runs.
		/// </summary>
		public static void Scissor(int x, int y, int width, int height)
		{
			GL.Enable(EnableCap.ScissorTest);
			GL.Scissor(x, viewHeight - y - height, width, height);
		}
	}
}
