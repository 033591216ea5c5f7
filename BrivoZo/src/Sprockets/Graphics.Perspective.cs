using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Sprockets
{
	public static partial class Graphics
	{
		/// <summary>
		/// Immediate-mode 3D drawing into the bound framebuffer through the projection View sets.
		/// Begin gathers the vertices, each with the colour, normal and texture coordinate current
		/// when it was given, and End draws them (times GlobalTint).
		/// </summary>
		public static partial class Perspective
		{
			/// <summary>
			/// A run of Count vertices from vertex Index of a DisplayList3D's arrays (10 floats each:
			/// x, y, z, w, r, g, b, a, u, v), the textured array when IsTextureMapped (texture
			/// Handle).
			/// </summary>
			public class DrawInstruction
			{
				public PrimitiveType PrimitiveType;
				public int Index;
				public int Count;
				public int Handle;
				public bool IsTextureMapped;
			}

			private struct Point
			{
				public float X, Y, Z, NX, NY, NZ, R, G, B, A, U, V;
			}

			private static PrimitiveType mode;
			private static readonly List<Point> vertices = new List<Point>();
			private static float r = 1f, g = 1f, b = 1f, a = 1f;
			private static float nx, ny, nz = 1f;
			private static float u, v;
			private static int textureHandle;
			private static bool isTextureMapped;

			public static bool IsTextureMapped => isTextureMapped;

			/// <summary>
			/// The vertices given since Begin.
			/// </summary>
			public static int VertexCount => vertices.Count;

			public static void Begin(PrimitiveType mode)
			{
				Perspective.mode = mode;
				vertices.Clear();
			}

			public static void Vertex(float x, float y, float z)
			{
				vertices.Add(new Point { X = x, Y = y, Z = z, NX = nx, NY = ny, NZ = nz, R = r, G = g, B = b, A = a, U = u, V = v });
			}

			public static void End()
			{
				UsePerspective();
				if (isTextureMapped)
				{
					GL.Enable(EnableCap.Texture2D);
					GL.BindTexture(TextureTarget.Texture2D, textureHandle);
				}
				uint tint = GlobalTint;
				float tr = Sprockets.Color.GetRed(tint) / 255f, tg = Sprockets.Color.GetGreen(tint) / 255f, tb = Sprockets.Color.GetBlue(tint) / 255f, ta = Sprockets.Color.GetAlpha(tint) / 255f;
				GL.Begin(mode);
				foreach (Point p in vertices)
				{
					GL.Color4(p.R * tr, p.G * tg, p.B * tb, p.A * ta);
					GL.Normal3(p.NX, p.NY, p.NZ);
					GL.TexCoord2(p.U, p.V);
					GL.Vertex3(p.X, p.Y, p.Z);
				}
				GL.End();
				vertices.Clear();
				if (isTextureMapped)
				{
					GL.BindTexture(TextureTarget.Texture2D, 0);
					GL.Disable(EnableCap.Texture2D);
				}
			}

			/// <summary>
			/// Textures the vertices given from now on.
			/// </summary>
			public static void BindTexture(int handle)
			{
				textureHandle = handle;
				isTextureMapped = true;
			}

			public static void UnbindTexture()
			{
				textureHandle = 0;
				isTextureMapped = false;
			}

			public static void Color(uint color)
			{
				r = Sprockets.Color.GetRed(color) / 255f;
				g = Sprockets.Color.GetGreen(color) / 255f;
				b = Sprockets.Color.GetBlue(color) / 255f;
				a = Sprockets.Color.GetAlpha(color) / 255f;
			}

			public static void Color(float r, float g, float b, float a)
			{
				Perspective.r = r;
				Perspective.g = g;
				Perspective.b = b;
				Perspective.a = a;
			}

			public static void Normal(float x, float y, float z)
			{
				nx = x;
				ny = y;
				nz = z;
			}

			public static void TexCoord(float u, float v)
			{
				Perspective.u = u;
				Perspective.v = v;
			}

			/// <summary>
			/// A perspective projection: fovy degrees of vertical field, the near and far planes at
			/// zNear and zFar, depth test Less; the matrix starts from identity.
			/// </summary>
			public static void View(double fovy, double aspect, double zNear, double zFar)
			{
				SetPerspective(Matrix4d.CreatePerspectiveFieldOfView(fovy * Math.PI / 180, aspect, zNear, zFar));
				GL.LoadIdentity();
			}

			public static void Reset()
			{
				UsePerspective();
				GL.LoadIdentity();
			}

			/// <summary>
			/// Plays back a DisplayList3D's arrays (10 floats a vertex: x, y, z, w, r, g, b, a, u, v;
			/// data1 plain, data2 textured), in the vertices' own colours times GlobalTint.
			/// </summary>
			public static unsafe void DrawList(float[] data1, float[] data2, List<DrawInstruction> drawInstructions)
			{
				UsePerspective();
				GL.EnableClientState(ArrayCap.VertexArray);
				GL.EnableClientState(ArrayCap.ColorArray);
				foreach (DrawInstruction instruction in drawInstructions)
				{
					float[] data = Tinted(instruction.IsTextureMapped ? data2 : data1, instruction.Index, instruction.Count, 10, 4, out int first);
					if (instruction.IsTextureMapped)
					{
						GL.Enable(EnableCap.Texture2D);
						GL.BindTexture(TextureTarget.Texture2D, instruction.Handle);
						GL.EnableClientState(ArrayCap.TextureCoordArray);
					}
					fixed (float* p = data)
					{
						GL.VertexPointer(4, VertexPointerType.Float, 40, (IntPtr)p);
						GL.ColorPointer(4, ColorPointerType.Float, 40, (IntPtr)(p + 4));
						GL.TexCoordPointer(2, TexCoordPointerType.Float, 40, (IntPtr)(p + 8));
						GL.DrawArrays(instruction.PrimitiveType, first, instruction.Count);
					}
					if (instruction.IsTextureMapped)
					{
						GL.DisableClientState(ArrayCap.TextureCoordArray);
						GL.BindTexture(TextureTarget.Texture2D, 0);
						GL.Disable(EnableCap.Texture2D);
					}
				}
				GL.DisableClientState(ArrayCap.ColorArray);
				GL.DisableClientState(ArrayCap.VertexArray);
			}
		}

		/// <summary>
		/// The array to draw count vertices from (the first being first): the data itself while
		/// GlobalTint is white, else a copy of those vertices with their colours (at colorOffset of
		/// each stride floats) times the tint.
		/// </summary>
		internal static float[] Tinted(float[] data, int index, int count, int stride, int colorOffset, out int first)
		{
			first = index;
			if (GlobalTint == Color.White)
				return data;
			var tinted = new float[count * stride];
			Array.Copy(data, index * stride, tinted, 0, tinted.Length);
			float tr = Color.GetRed(GlobalTint) / 255f, tg = Color.GetGreen(GlobalTint) / 255f, tb = Color.GetBlue(GlobalTint) / 255f, ta = Color.GetAlpha(GlobalTint) / 255f;
			for (int i = colorOffset; i < tinted.Length; i += stride)
			{
				tinted[i] *= tr;
				tinted[i + 1] *= tg;
				tinted[i + 2] *= tb;
				tinted[i + 3] *= ta;
			}
			first = 0;
			return tinted;
		}
	}
}
