using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using OpenTK.Graphics.OpenGL;

namespace BrivoZo.Sprockets
{
	public static partial class Graphics
	{
		/// <summary>
		/// Immediate-mode 2D drawing into the bound framebuffer, top-left origin, in the current ink
		/// (times GlobalTint). Outlines and points sit PIXEL_CENTER into their pixels and filled
		/// shapes take their corners inclusively, as DisplayList records them.
		/// Picking: DepthLink(id, region) makes DepthLinks[DepthValue + 1] the current link, and
		/// every shape drawn after it writes that index into the depth buffer; ReadPixel reads the
		/// index under the mouse back into Input.MouseZ (0 is nothing).
		/// </summary>
		public static partial class Ortho
		{
			public enum Tool
			{
				GhostRectangle,
				Sprite,
				Tile,
				Text,
				DepthLink,
				DepthRegion,
				ClipBegin,
				ClipEnd,
				Point,
				Line,
				Triangle,
				TriangleFill,
				Rectangle,
				RectangleFill,
				Ellipse,
				EllipseFill,
				BezierCurve
			}

			/// <summary>
			/// A run of Count vertices from vertex Index of a DisplayList's arrays (8 floats each:
			/// x, y, r, g, b, a, u, v), the textured array when IsTextureMapped (texture Handle). The
			/// marker tools hold their arguments in the slot at Index instead.
			/// </summary>
			public class DrawInstruction
			{
				public Tool Tool;
				public PrimitiveType PrimitiveType;
				public int Index;
				public int Count;
				public int Handle;
				public bool IsTextureMapped;
			}

			public class Link
			{
				public int Id;
				public int Region;
			}

			private class Clip
			{
				public int X1, Y1, X2, Y2;
				public double[] Matrix;
			}

			private const float PIXEL_CENTER = 0.375f;

			private const string VERTEX_SHADER = "#version 120\nvoid main()\n{\n\tgl_TexCoord[0] = gl_MultiTexCoord0;\n\tgl_FrontColor = gl_Color;\n\tgl_Position = ftransform();\n}\n";

			private static readonly Stack<Clip> clips = new Stack<Clip>();
			private static readonly Stopwatch clock = Stopwatch.StartNew();

			/// <summary>
			/// Index 0 is nothing. Entries stay when the links are cleared and are overwritten as new
			/// links are made, so a framebuffer not redrawn this frame, whose owner put DepthValue back
			/// to where its last drawing ended, still resolves to its links.
			/// </summary>
			public static List<Link> DepthLinks = new List<Link> { new Link() };

			/// <summary>
			/// The index of the current link, the depth the next shapes write.
			/// </summary>
			public static int DepthValue { get; set; }

			private static float depth => DepthValue + 0.5f;

			public static void ClearDepthLinks()
			{
				DepthValue = 0;
			}

			public static void DepthLink(int id, int region = 0)
			{
				DepthValue++;
				while (DepthLinks.Count <= DepthValue)
					DepthLinks.Add(new Link());
				DepthLinks[DepthValue] = new Link { Id = id, Region = region };
			}

			/// <summary>
			/// A new link for the current link's object with another region.
			/// </summary>
			public static void DepthRegion(int region = 0)
			{
				int id = DepthValue < DepthLinks.Count ? DepthLinks[DepthValue].Id : 0;
				DepthLink(id, region);
			}

			/// <summary>
			/// Reads the depth link index at (x, y) of the bound framebuffer into Input.MouseZ: 0
			/// outside it, where nothing was linked, or where the depth is no link of this list.
			/// </summary>
			public static void ReadPixel(int x, int y)
			{
				int z = 0;
				int row = viewHeight - 1 - y;
				if (x >= 0 && x < viewWidth && row >= 0 && row < viewHeight)
				{
					float value = 0f;
					GL.ReadPixels(x, row, 1, 1, PixelFormat.DepthComponent, PixelType.Float, ref value);
					z = (int)(value * 16777215.0 + 0.5);
				}
				Input.MouseZ = z > 0 && z < DepthLinks.Count ? z : 0;
			}

			/// <summary>
			/// Links the rectangle (x1, y1)-(x2, y2) to id and region, fills it with color (an alpha
			/// of 0 leaves it unfilled) and clips what follows to it, inside any clip already open,
			/// until ClipEnd. The rectangle follows the current matrix, rotated or scaled too (the
			/// stencil buffer does the clipping).
			/// </summary>
			public static void ClipBegin(int x1, int y1, int x2, int y2, uint color, int id, int region = 0)
			{
				DepthLink(id, region);
				GL.Enable(EnableCap.StencilTest);
				GL.StencilFunc(StencilFunction.Equal, clips.Count, 0xFF);
				GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Incr);
				if (Color.GetAlpha(color) == 0)
					GL.ColorMask(false, false, false, false);
				fillRectangle(x1, y1, x2, y2, color);
				GL.ColorMask(true, true, true, true);
				var matrix = new double[16];
				GL.GetDouble(GetPName.ModelviewMatrix, matrix);
				clips.Push(new Clip { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Matrix = matrix });
				GL.StencilFunc(StencilFunction.Equal, clips.Count, 0xFF);
				GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Keep);
			}

			/// <summary>
			/// Closes the last clip: its rectangle leaves the stencil, the one before applies again.
			/// </summary>
			public static void ClipEnd()
			{
				if (clips.Count == 0)
					return;
				Clip clip = clips.Pop();
				GL.PushMatrix();
				GL.LoadMatrix(clip.Matrix);
				GL.ColorMask(false, false, false, false);
				GL.DepthMask(false);
				GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Decr);
				fillRectangle(clip.X1, clip.Y1, clip.X2, clip.Y2, 0);
				GL.DepthMask(true);
				GL.ColorMask(true, true, true, true);
				GL.PopMatrix();
				GL.StencilOp(StencilOp.Keep, StencilOp.Keep, StencilOp.Keep);
				GL.StencilFunc(StencilFunction.Equal, clips.Count, 0xFF);
				if (clips.Count == 0)
					GL.Disable(EnableCap.StencilTest);
			}

			/// <summary>
			/// The stencil was cleared: no clip is open.
			/// </summary>
			internal static void ClearClips()
			{
				clips.Clear();
				GL.Disable(EnableCap.StencilTest);
			}

			/// <summary>
			/// A width x height view: viewport, projection, identity matrix and no scissor.
			/// </summary>
			public static void View(int width, int height)
			{
				SetView(width, height);
				GL.LoadIdentity();
				GL.Disable(EnableCap.ScissorTest);
			}

			/// <summary>
			/// Ortho's projection again; the matrix stays, so an element draws where its parents
			/// moved it (a view's scroll offset, the compositor's header).
			/// </summary>
			public static void Reset()
			{
				UseOrtho();
			}

			private static void color(uint color)
			{
				color = Color.Mix(color, GlobalTint);
				GL.Color4((byte)color, (byte)(color >> 8), (byte)(color >> 16), (byte)(color >> 24));
			}

			private static void begin(PrimitiveType type)
			{
				UseOrtho();
				color(Ink);
				GL.Begin(type);
			}

			private static void vertex(float x, float y)
			{
				GL.Vertex3(x, y, depth);
			}

			private static void fillRectangle(int x1, int y1, int x2, int y2, uint color)
			{
				if (x1 > x2)
					(x1, x2) = (x2, x1);
				if (y1 > y2)
					(y1, y2) = (y2, y1);
				UseOrtho();
				Ortho.color(color);
				GL.Begin(PrimitiveType.Quads);
				vertex(x1, y1);
				vertex(x1, y2 + 1);
				vertex(x2 + 1, y2 + 1);
				vertex(x2 + 1, y1);
				GL.End();
			}

			public static void Point(int x, int y)
			{
				begin(PrimitiveType.Points);
				vertex(x + PIXEL_CENTER, y + PIXEL_CENTER);
				GL.End();
			}

			public static void Line(int x1, int y1, int x2, int y2)
			{
				begin(PrimitiveType.Lines);
				vertex(x1 + PIXEL_CENTER, y1 + PIXEL_CENTER);
				vertex(x2 + PIXEL_CENTER, y2 + PIXEL_CENTER);
				GL.End();
			}

			public static void Triangle(int x1, int y1, int x2, int y2, int x3, int y3)
			{
				begin(PrimitiveType.LineLoop);
				vertex(x1 + PIXEL_CENTER, y1 + PIXEL_CENTER);
				vertex(x2 + PIXEL_CENTER, y2 + PIXEL_CENTER);
				vertex(x3 + PIXEL_CENTER, y3 + PIXEL_CENTER);
				GL.End();
			}

			public static void TriangleFill(int x1, int y1, int x2, int y2, int x3, int y3)
			{
				begin(PrimitiveType.Triangles);
				vertex(x1, y1);
				vertex(x2, y2);
				vertex(x3, y3);
				GL.End();
			}

			public static void Rectangle(int x1, int y1, int x2, int y2)
			{
				begin(PrimitiveType.LineLoop);
				vertex(x1 + PIXEL_CENTER, y1 + PIXEL_CENTER);
				vertex(x1 + PIXEL_CENTER, y2 + PIXEL_CENTER);
				vertex(x2 + PIXEL_CENTER, y2 + PIXEL_CENTER);
				vertex(x2 + PIXEL_CENTER, y1 + PIXEL_CENTER);
				GL.End();
			}

			/// <summary>
			/// Corners inclusive, in any order: (2,3)-(2,3) fills one pixel.
			/// </summary>
			public static void RectangleFill(int x1, int y1, int x2, int y2)
			{
				fillRectangle(x1, y1, x2, y2, Ink);
			}

			public static void RoundedRectangle(int x1, int y1, int x2, int y2, int radius)
			{
				roundedRectangle(PrimitiveType.LineLoop, x1, y1, x2, y2, radius, PIXEL_CENTER, 0);
			}

			public static void RoundedRectangleFill(int x1, int y1, int x2, int y2, int radius)
			{
				roundedRectangle(PrimitiveType.Polygon, x1, y1, x2, y2, radius, 0f, 1);
			}

			/// <summary>
			/// Quarter circles of 18 steps (5° as the ellipses) at the corners; the radius is at most
			/// half the shorter side.
			/// </summary>
			private static void roundedRectangle(PrimitiveType type, int x1, int y1, int x2, int y2, int radius, float offset, int inclusive)
			{
				if (x1 > x2)
					(x1, x2) = (x2, x1);
				if (y1 > y2)
					(y1, y2) = (y2, y1);
				float left = x1 + offset, top = y1 + offset, right = x2 + offset + inclusive, bottom = y2 + offset + inclusive;
				float r = Math.Max(0, Math.Min(radius, Math.Min(right - left, bottom - top) / 2f));
				float[] cx = { right - r, right - r, left + r, left + r };
				float[] cy = { top + r, bottom - r, bottom - r, top + r };
				begin(type);
				for (int corner = 0; corner < 4; corner++)
				{
					for (int i = 0; i <= 18; i++)
					{
						double angle = (corner * 90 - 90 + i * 5) * Math.PI / 180;
						vertex(cx[corner] + (float)(r * Math.Cos(angle)), cy[corner] + (float)(r * Math.Sin(angle)));
					}
				}
				GL.End();
			}

			/// <summary>
			/// Writes the current depth link over the rectangle and nothing else: an invisible hit
			/// area.
			/// </summary>
			public static void GhostRectangle(int x1, int y1, int x2, int y2)
			{
				GL.ColorMask(false, false, false, false);
				fillRectangle(x1, y1, x2, y2, Ink);
				GL.ColorMask(true, true, true, true);
			}

			/// <summary>
			/// A bevel depth pixels wide inside the rectangle: the top and left edges in color
			/// lightened, the bottom and right in color darkened.
			/// </summary>
			public static void Frame(int x1, int y1, int x2, int y2, uint color, int depth)
			{
				if (x1 > x2)
					(x1, x2) = (x2, x1);
				if (y1 > y2)
					(y1, y2) = (y2, y1);
				uint light = Color.Lighten(color, 0.5f);
				uint dark = Color.Darken(color, 0.5f);
				for (int i = 0; i < depth; i++)
				{
					fillRectangle(x1 + i, y1 + i, x2 - i, y1 + i, light);
					fillRectangle(x1 + i, y1 + i, x1 + i, y2 - i, light);
					fillRectangle(x1 + i, y2 - i, x2 - i, y2 - i, dark);
					fillRectangle(x2 - i, y1 + i, x2 - i, y2 - i, dark);
				}
			}

			public static void Circle(int cx, int cy, int radius)
			{
				Ellipse(cx, cy, radius, radius);
			}

			public static void CircleFill(int cx, int cy, int radius)
			{
				EllipseFill(cx, cy, radius, radius);
			}

			/// <summary>
			/// A loop of 72 points, 5° apart.
			/// </summary>
			public static void Ellipse(int cx, int cy, int xRadius, int yRadius)
			{
				begin(PrimitiveType.LineLoop);
				for (int i = 0; i < 72; i++)
					vertex(cx + (float)(xRadius * Math.Cos(i * 2 * Math.PI / 72)), cy + (float)(yRadius * Math.Sin(i * 2 * Math.PI / 72)));
				GL.End();
			}

			/// <summary>
			/// A fan from the centre through 73 rim points, the last repeating the first.
			/// </summary>
			public static void EllipseFill(int cx, int cy, int xRadius, int yRadius)
			{
				begin(PrimitiveType.TriangleFan);
				vertex(cx, cy);
				for (int i = 0; i <= 72; i++)
					vertex(cx + (float)(xRadius * Math.Cos(i * 2 * Math.PI / 72)), cy + (float)(yRadius * Math.Sin(i * 2 * Math.PI / 72)));
				GL.End();
			}

			/// <summary>
			/// A cubic from (x0, y0) to (x3, y3) with control points (x1, y1) and (x2, y2), as a strip
			/// of 32 points.
			/// </summary>
			public static void BezierCurve(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3)
			{
				begin(PrimitiveType.LineStrip);
				for (int i = 0; i < 32; i++)
				{
					double t = i / 31d, u = 1 - t;
					double x = u * u * u * x0 + 3 * u * u * t * x1 + 3 * u * t * t * x2 + t * t * t * x3;
					double y = u * u * u * y0 + 3 * u * u * t * y1 + 3 * u * t * t * y2 + t * t * t * y3;
					vertex((float)x, (float)y);
				}
				GL.End();
			}

			/// <summary>
			/// A width x height quad of the texture handle, at (x, y) or centred there, with the
			/// texture coordinates (tx1, ty1) at its top-left and (tx2, ty2) at its bottom-right.
			/// </summary>
			public static void Sprite(int x, int y, int handle, int width, int height, float tx1, float ty1, float tx2, float ty2, bool isCentered)
			{
				Sprite(null, x, y, handle, width, height, tx1, ty1, tx2, ty2, isCentered);
			}

			public static void Sprite(GLShader shader, int x, int y, int handle, int width, int height, float tx1, float ty1, float tx2, float ty2, bool isCentered)
			{
				if (isCentered)
				{
					x -= width / 2;
					y -= height / 2;
				}
				if (shader != null)
				{
					GL.UseProgram(shader.Handle);
					if (shader.Time >= 0)
						GL.Uniform1(shader.Time, (float)clock.Elapsed.TotalSeconds);
					if (shader.Resolution >= 0)
						GL.Uniform2(shader.Resolution, (float)width, (float)height);
				}
				GL.Enable(EnableCap.Texture2D);
				GL.BindTexture(TextureTarget.Texture2D, handle);
				begin(PrimitiveType.Quads);
				quad(x, y, x + width, y + height, tx1, ty1, tx2, ty2);
				GL.End();
				GL.BindTexture(TextureTarget.Texture2D, 0);
				GL.Disable(EnableCap.Texture2D);
				if (shader != null)
					GL.UseProgram(0);
			}

			private static void quad(float x1, float y1, float x2, float y2, float tx1, float ty1, float tx2, float ty2)
			{
				GL.TexCoord2(tx1, ty1);
				vertex(x1, y1);
				GL.TexCoord2(tx1, ty2);
				vertex(x1, y2);
				GL.TexCoord2(tx2, ty2);
				vertex(x2, y2);
				GL.TexCoord2(tx2, ty1);
				vertex(x2, y1);
			}

			public static void Sprite(int x, int y, GLTexture texture, bool isCentered)
			{
				Sprite(null, x, y, texture.Handle, texture.Width, texture.Height, 0f, 0f, 1f, 1f, isCentered);
			}

			public static void Sprite(int x, int y, GLTexture texture, int width, int height, bool isCentered)
			{
				Sprite(null, x, y, texture.Handle, width, height, 0f, 0f, 1f, 1f, isCentered);
			}

			/// <summary>
			/// The texture's own size, whatever part of it the coordinates show.
			/// </summary>
			public static void Sprite(int x, int y, GLTexture texture, float tx1, float ty1, float tx2, float ty2, bool isCentered)
			{
				Sprite(null, x, y, texture.Handle, texture.Width, texture.Height, tx1, ty1, tx2, ty2, isCentered);
			}

			public static void Sprite(GLShader shader, int x, int y, GLTexture texture, bool isCentered)
			{
				Sprite(shader, x, y, texture.Handle, texture.Width, texture.Height, 0f, 0f, 1f, 1f, isCentered);
			}

			public static void Sprite(GLShader shader, int x, int y, GLTexture texture, int width, int height, bool isCentered)
			{
				Sprite(shader, x, y, texture.Handle, width, height, 0f, 0f, 1f, 1f, isCentered);
			}

			/// <summary>
			/// Glyphs placed as DisplayList places them: the tops of the capitals (of 'H') at y,
			/// each glyph at its bearing, the pen moving by the advances. Codes the font lacks are
			/// skipped.
			/// </summary>
			public static void Text(int x, int y, GLFont font, string text)
			{
				int top = font.Characters.TryGetValue('H', out GLCharacter h) ? h.Bearing.Y : 0;
				GL.Enable(EnableCap.Texture2D);
				GL.BindTexture(TextureTarget.Texture2D, font.Texture.Handle);
				begin(PrimitiveType.Quads);
				foreach (char c in text)
				{
					if (!font.Characters.TryGetValue(c, out GLCharacter character))
						continue;
					GLTile tile = font.Tiles[c];
					int x1 = x + character.Bearing.X;
					int y1 = y + top - character.Bearing.Y;
					quad(x1, y1, x1 + character.Texture.Width, y1 + character.Texture.Height, tile.TX1, tile.TY1, tile.TX2, tile.TY2);
					x += character.Advance;
				}
				GL.End();
				GL.BindTexture(TextureTarget.Texture2D, 0);
				GL.Disable(EnableCap.Texture2D);
			}

			/// <summary>
			/// The tile at (x, y), PixelWidth x PixelHeight.
			/// </summary>
			public static void Tile(int x, int y, GLTileSet tileSet, int tile)
			{
				Tiles(x, y, tileSet, ((char)tile).ToString());
			}

			/// <summary>
			/// One tile per character (its code is the tile number), left to right a PixelWidth apart.
			/// </summary>
			public static void Tiles(int x, int y, GLTileSet tileSet, string tiles)
			{
				GL.Enable(EnableCap.Texture2D);
				GL.BindTexture(TextureTarget.Texture2D, tileSet.Texture.Handle);
				begin(PrimitiveType.Quads);
				foreach (char c in tiles)
				{
					GLTile tile = tileSet.Tiles[c];
					quad(x, y, x + tileSet.PixelWidth, y + tileSet.PixelHeight, tile.TX1, tile.TY1, tile.TX2, tile.TY2);
					x += tileSet.PixelWidth;
				}
				GL.End();
				GL.BindTexture(TextureTarget.Texture2D, 0);
				GL.Disable(EnableCap.Texture2D);
			}

			/// <summary>
			/// Copies the whole source framebuffer (null is the window) into a width x height
			/// rectangle of the destination centred at (x, y), counted from its bottom-left as
			/// OpenGL does; scaled if the sizes differ. allBuffers copies the depth (the depth links)
			/// with the colour.
			/// </summary>
			public static void BlitFramebuffer(GLFramebuffer source, GLFramebuffer destination, int x, int y, int width, int height, bool allBuffers = true)
			{
				blit(source, 0, 0, size(source).Width, size(source).Height, destination, x, y, width, height, allBuffers);
			}

			/// <summary>
			/// As above, from the source rectangle (x1, y1)-(x2, y2), bottom-left origin, x2 and y2
			/// exclusive.
			/// </summary>
			public static void BlitFramebuffer(GLFramebuffer source, int x1, int y1, int x2, int y2, GLFramebuffer destination, int x, int y, int width, int height, bool allBuffers = true)
			{
				blit(source, x1, y1, x2, y2, destination, x, y, width, height, allBuffers);
			}

			/// <summary>
			/// A blit of colour and depth at once, over whatever was drawn there since (a blit
			/// shader's output, say).
			/// </summary>
			public static void BlitFramebufferAlt(GLFramebuffer source, GLFramebuffer destination, int x, int y, int width, int height)
			{
				BlitFramebuffer(source, destination, x, y, width, height, true);
			}

			public static void BlitFramebufferAlt(GLFramebuffer source, int x1, int y1, int x2, int y2, GLFramebuffer destination, int x, int y, int width, int height)
			{
				blit(source, x1, y1, x2, y2, destination, x, y, width, height, true);
			}

			private static System.Drawing.Size size(GLFramebuffer framebuffer)
			{
				return framebuffer == null ? new System.Drawing.Size(windowWidth, windowHeight) : new System.Drawing.Size(framebuffer.Width, framebuffer.Height);
			}

			private static void blit(GLFramebuffer source, int x1, int y1, int x2, int y2, GLFramebuffer destination, int x, int y, int width, int height, bool withDepth)
			{
				int left = x - width / 2;
				int bottom = y - height / 2;
				bool scaled = x2 - x1 != width || y2 - y1 != height;
				GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, source == null ? 0 : source.Handle);
				GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, destination == null ? 0 : destination.Handle);
				GL.BlitFramebuffer(x1, y1, x2, y2, left, bottom, left + width, bottom + height, ClearBufferMask.ColorBufferBit,
					scaled ? BlitFramebufferFilter.Linear : BlitFramebufferFilter.Nearest);
				if (withDepth && (isWindowDepth24Stencil8 || (source != null && destination != null)))
					GL.BlitFramebuffer(x1, y1, x2, y2, left, bottom, left + width, bottom + height, ClearBufferMask.DepthBufferBit, BlitFramebufferFilter.Nearest);
				else if (withDepth)
					copyDepth(x1, y1, x2 - x1, y2 - y1, left, bottom, width, height);
				Rebind();
			}

			private static float[] depths = new float[0];

			/// <summary>
			/// A depth blit between a framebuffer and a window whose depth buffer is of another format
			/// (Xvfb's visuals have a 32-bit depth and no stencil), which glBlitFramebuffer refuses:
			/// the depths are read out and drawn back in.
			/// </summary>
			private static void copyDepth(int x, int y, int width, int height, int left, int bottom, int destinationWidth, int destinationHeight)
			{
				if (depths.Length < width * height)
					depths = new float[width * height];
				GL.ReadPixels(x, y, width, height, PixelFormat.DepthComponent, PixelType.Float, depths);
				bool depthTest = GL.IsEnabled(EnableCap.DepthTest);
				GL.Enable(EnableCap.DepthTest);
				GL.DepthFunc(DepthFunction.Always);
				GL.ColorMask(false, false, false, false);
				GL.WindowPos2(left, bottom);
				GL.PixelZoom(destinationWidth / (float)width, destinationHeight / (float)height);
				GL.DrawPixels(width, height, PixelFormat.DepthComponent, PixelType.Float, depths);
				GL.PixelZoom(1f, 1f);
				GL.ColorMask(true, true, true, true);
				GL.DepthFunc(isPerspective ? perspectiveDepthFunction : DepthFunction.Always);
				if (!depthTest)
					GL.Disable(EnableCap.DepthTest);
			}

			/// <summary>
			/// Plays back a DisplayList's arrays (8 floats a vertex: x, y, r, g, b, a, u, v; data1
			/// plain, data2 textured), in the vertices' own colours times GlobalTint, at the current
			/// depth link; the markers link, clip and ghost as the calls of the same names.
			/// </summary>
			public static void DrawList(float[] data1, float[] data2, List<DrawInstruction> drawInstructions)
			{
				foreach (DrawInstruction instruction in drawInstructions)
				{
					int slot = instruction.Index * 8;
					switch (instruction.Tool)
					{
						case Tool.GhostRectangle:
							GhostRectangle((int)data1[slot], (int)data1[slot + 1], (int)data1[slot + 2], (int)data1[slot + 3]);
							break;
						case Tool.DepthLink:
							DepthLink((int)data1[slot], (int)data1[slot + 1]);
							break;
						case Tool.DepthRegion:
							DepthRegion((int)data1[slot]);
							break;
						case Tool.ClipBegin:
							uint clipColor = Color.Cast((byte)(data1[slot + 4] * 255f + 0.5f), (byte)(data1[slot + 5] * 255f + 0.5f), (byte)(data1[slot + 6] * 255f + 0.5f), data1[slot + 7]);
							ClipBegin((int)data1[slot], (int)data1[slot + 1], (int)data1[slot + 2], (int)data1[slot + 3], clipColor, (int)data1[slot + 8], (int)data1[slot + 9]);
							break;
						case Tool.ClipEnd:
							ClipEnd();
							break;
						default:
							drawArrays(instruction.IsTextureMapped ? data2 : data1, instruction);
							break;
					}
				}
			}

			private static unsafe void drawArrays(float[] data, DrawInstruction instruction)
			{
				data = Tinted(data, instruction.Index, instruction.Count, 8, 2, out int first);
				UseOrtho();
				if (instruction.IsTextureMapped)
				{
					GL.Enable(EnableCap.Texture2D);
					GL.BindTexture(TextureTarget.Texture2D, instruction.Handle);
					GL.EnableClientState(ArrayCap.TextureCoordArray);
				}
				GL.EnableClientState(ArrayCap.VertexArray);
				GL.EnableClientState(ArrayCap.ColorArray);
				GL.PushMatrix();
				GL.Translate(0f, 0f, depth);
				fixed (float* vertices = data)
				{
					GL.VertexPointer(2, VertexPointerType.Float, 32, (IntPtr)vertices);
					GL.ColorPointer(4, ColorPointerType.Float, 32, (IntPtr)(vertices + 2));
					GL.TexCoordPointer(2, TexCoordPointerType.Float, 32, (IntPtr)(vertices + 6));
					GL.DrawArrays(instruction.PrimitiveType, first, instruction.Count);
				}
				GL.PopMatrix();
				GL.DisableClientState(ArrayCap.ColorArray);
				GL.DisableClientState(ArrayCap.VertexArray);
				if (instruction.IsTextureMapped)
				{
					GL.DisableClientState(ArrayCap.TextureCoordArray);
					GL.BindTexture(TextureTarget.Texture2D, 0);
					GL.Disable(EnableCap.Texture2D);
				}
			}

			/// <summary>
			/// A fragment shader over the built-in vertex shader (texture coordinates, colour and
			/// position passed on as the fixed pipeline does).
			/// </summary>
			public static GLShader LoadShader(string fragmentPath)
			{
				return new GLShader(VERTEX_SHADER, File.ReadAllText(fragmentPath));
			}

			public static GLShader LoadShader(string vertexPath, string fragmentPath)
			{
				return new GLShader(File.ReadAllText(vertexPath), File.ReadAllText(fragmentPath));
			}
		}
	}
}
