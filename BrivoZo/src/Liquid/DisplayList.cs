/*
 * Records 2D drawing calls as flat float lists of vertex records plus a list of draw instructions,
 * and plays them back through Ortho.DrawList. Untextured shapes go to plainVertices and textured
 * quads go to texturedVertices. Each drawing method either extends the last instruction, when its
 * tool (and texture handle, for textured tools) matches, or adds a new one that points at its
 * first vertex. When a list nears STACK_LIMIT floats, nest sets the current batch aside and starts
 * a fresh one. Compile must run before DrawList draws the current batch, and images, tile sets and
 * fonts that are used stay held in the object pool until Clear or shutdown.
 */
using static BrivoZo.Sprockets.Graphics;
using static BrivoZo.Sprockets.Graphics.Ortho;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
	public class DisplayList : Object
	{
		/// <summary>
		/// Upper bound, in floats, for one batch of either vertex list. Each draw method checks it
		/// before appending and calls nest first if the new floats would reach it.
		/// </summary>
		private const int STACK_LIMIT = 1048576;

		/// <summary>
		/// Offset added to outlines, lines and points so integer coordinates land inside a pixel
		/// rather than on its edge. Filled shapes and textured quads do not use it.
		/// </summary>
		private const float PIXEL_CENTER = 0.375f;

		/// <summary>
		/// Current ink colour, each channel from 0 to 1. Every vertex added takes a copy of these
		/// four values.
		/// </summary>
		protected float r;

		protected float g;

		protected float b;

		protected float a;

		protected List<float> plainVertices;

		protected List<float> texturedVertices;

		protected List<DrawInstruction> drawInstructions;

		/// <summary>
		/// Arrays made from the two vertex lists by Compile. They are null until then, and again
		/// after nest or Clear.
		/// </summary>
		protected float[] data1;

		protected float[] data2;

		/// <summary>
		/// These three lists run in parallel: entry n of each one holds the instructions, plain
		/// data and textured data of one batch set aside by nest.
		/// </summary>
		protected List<List<DrawInstruction>> nestedDrawInstructions;

		protected List<float[]> nestedData1;

		protected List<float[]> nestedData2;

		protected TileSet tileSet;

		protected Font font;

		/// <summary>
		/// Resources registered while drawing, each one taken from the pool once, so that Clear and
		/// shutdown can free them.
		/// </summary>
		protected List<Image> images;

		protected List<TileSet> tileSets;

		protected List<Font> fonts;

		public uint Ink
		{
			get
			{
				// Packs the channels with red in the low byte and alpha in the high byte, rounding
				// each one to the nearest step. For example r=1, g=0.5, b=0, a=1 gives 255 |
				// 128<<8 | 0<<16 | 255<<24 = 0xFF0080FF.
				return (uint)(r * 255f + 0.5f)
					| ((uint)(g * 255f + 0.5f) << 8)
					| ((uint)(b * 255f + 0.5f) << 16)
					| ((uint)(a * 255f + 0.5f) << 24);
			}
			set
			{
				// Reverses the getter's byte layout. Each byte maps back to 0..1, so 0x80 becomes
				// 128/255, about 0.502.
				uint ink = value;
				uint ir = ink & 0xFF;
				uint ig = (ink >> 8) & 0xFF;
				uint ib = (ink >> 16) & 0xFF;
				uint ia = ink >> 24;
				r = (float)ir / 255f;
				g = (float)ig / 255f;
				b = (float)ib / 255f;
				a = (float)ia / 255f;
			}
		}

		public Font Font => font;

		public TileSet TileSet => tileSet;

		/// <summary>
		/// The render context the GL registrations draw through; what is drawn through it is recorded.
		/// </summary>
		private Exec.GLContext glContext;
		/// <summary>
		/// The context is created on first read and then reused for the life of this list.
		/// </summary>
		public Exec.GLContext context => glContext ?? (glContext = new Exec.GLContext(this));

		public DisplayList(Exec.Sandbox sandbox, int id)
		: base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "DisplayList";
		}

		/// <summary>
		/// Starts with white ink, empty lists and no tile set, then loads a default font through
		/// SetFont. SetFont's Free and Copy pair takes the pool reference for that font.
		/// </summary>
		public void Constructor()
		{
			base.Constructor();
			r = 1f;
			g = 1f;
			b = 1f;
			a = 1f;
			plainVertices = new List<float>();
			texturedVertices = new List<float>();
			drawInstructions = new List<DrawInstruction>();
			data1 = null;
			data2 = null;
			nestedDrawInstructions = new List<List<DrawInstruction>>();
			nestedData1 = new List<float[]>();
			nestedData2 = new List<float[]>();
			tileSet = null;
			Font font = sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
			SetFont(font);
			images = new List<Image>();
			tileSets = new List<TileSet>();
			fonts = new List<Font>();
		}

		/// <summary>
		/// Sets the current batch aside: the instruction list is cloned and the vertex lists are
		/// copied into arrays. The live lists are then emptied, so instructions added afterwards
		/// index from vertex 0 of the new batch. Compiled arrays are dropped here because they
		/// described the batch that was set aside.
		/// </summary>
		private void nest()
		{
			List<DrawInstruction> drawInstructions = Extensions.Clone(this.drawInstructions);
			float[] data1 = plainVertices.ToArray();
			float[] data2 = texturedVertices.ToArray();
			nestedDrawInstructions.Add(drawInstructions);
			nestedData1.Add(data1);
			nestedData2.Add(data2);
			plainVertices.Clear();
			texturedVertices.Clear();
			this.drawInstructions.Clear();
			this.data1 = null;
			this.data2 = null;
		}

		private void clearImages()
		{
			foreach (Image image in images)
				sandbox.ObjectPool.Free(image);
			images.Clear();
		}

		private void clearTileSets()
		{
			foreach (TileSet tileSet in tileSets)
				sandbox.ObjectPool.Free(tileSet);
			tileSets.Clear();
		}

		private void clearFonts()
		{
			foreach (Font font in fonts)
				sandbox.ObjectPool.Free(font);
			fonts.Clear();
		}

		/// <summary>
		/// Registers a resource only the first time it is seen, through a pool Copy. This pairs
		/// each Copy with exactly one Free in clearImages.
		/// </summary>
		private void addImage(Image image)
		{
			if (!images.Contains(image))
			{
				sandbox.ObjectPool.Copy(image);
				images.Add(image);
			}
		}

		private void addTileSet(TileSet tileSet)
		{
			if (!tileSets.Contains(tileSet))
			{
				sandbox.ObjectPool.Copy(tileSet);
				tileSets.Add(tileSet);
			}
		}

		private void addFont(Font font)
		{
			if (!fonts.Contains(font))
			{
				sandbox.ObjectPool.Copy(font);
				fonts.Add(font);
			}
		}

		private void addPosColor(float x, float y)
		{
			// Every vertex is 8 floats: x, y, r, g, b, a, u, v. Untextured vertices go to
			// plainVertices with u and v left at 0, so both lists share one stride and
			// Index = Count / 8 is a vertex number.
			plainVertices.Add(x);
			plainVertices.Add(y);
			plainVertices.Add(r);
			plainVertices.Add(g);
			plainVertices.Add(b);
			plainVertices.Add(a);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
		}

		/// <summary>
		/// Same eight-float layout as addPosColor, but with real texture coordinates. It goes to
		/// the textured list so that textured and untextured draws keep separate vertex indices.
		/// </summary>
		private void addPosColorTexCoord(float x, float y, float u, float v)
		{
			texturedVertices.Add(x);
			texturedVertices.Add(y);
			texturedVertices.Add(r);
			texturedVertices.Add(g);
			texturedVertices.Add(b);
			texturedVertices.Add(a);
			texturedVertices.Add(u);
			texturedVertices.Add(v);
		}

		/// <summary>
		/// A ghost rectangle is a marker, not a shape. Its four corner values sit in the x, y, r, g
		/// slots of one vertex record and its instruction has Count 0, so it takes up one record
		/// index without drawing any vertices.
		/// </summary>
		private void ghostRectangle(int x1, int y1, int x2, int y2)
		{
			if (plainVertices.Count + 8 >= STACK_LIMIT)
				nest();
			DrawInstruction drawInstruction = new DrawInstruction()
			{
				Tool = Tool.GhostRectangle,
				PrimitiveType = PrimitiveType.Points,
				Index = plainVertices.Count / 8,
				Count = 0,
				IsTextureMapped = false,
				Handle = 0
			};
			drawInstructions.Add(drawInstruction);
			plainVertices.Add(x1);
			plainVertices.Add(y1);
			plainVertices.Add(x2);
			plainVertices.Add(y2);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
		}

		private void sprite(int x, int y, GLTexture texture,
			float tx1, float ty1, float tx2, float ty2,
			bool isCentered = false)
		{
			// 48 floats is one quad: six vertices of eight floats.
			if (texturedVertices.Count + 48 >= STACK_LIMIT)
				nest();
			int handle = texture.Handle;
			int numDrawInstructions = drawInstructions.Count;
			// Back-to-back sprites using the same texture handle share one Triangles instruction.
			// Each one adds 6 to Count instead of adding an instruction, so a run of stamps from
			// one image plays back as a single draw.
			if (numDrawInstructions > 0 &&
				drawInstructions[numDrawInstructions - 1].Tool == Tool.Sprite &&
				drawInstructions[numDrawInstructions - 1].Handle == handle)
			{
				drawInstructions[numDrawInstructions - 1].Count += 6;
			}
			else
			{
				DrawInstruction drawInstruction = new DrawInstruction()
				{
					Tool = Tool.Sprite,
					PrimitiveType = PrimitiveType.Triangles,
					Index = texturedVertices.Count / 8,
					Count = 6,
					IsTextureMapped = true,
					Handle = handle
				};
				drawInstructions.Add(drawInstruction);
			}
			int w = texture.Width;
			int h = texture.Height;
			// Centring uses integer halves. For a texture 5 wide at x=10, imageX1 = 10 - 2 = 8 and
			// imageX2 = 13.
			int imageX1 = isCentered ? x - w / 2 : x;
			int imageY1 = isCentered ? y - h / 2 : y;
			int imageX2 = imageX1 + w;
			int imageY2 = imageY1 + h;
			// The quad is two triangles: (x1,y2),(x2,y1),(x1,y1) and (x1,y2),(x2,y2),(x2,y1). Each
			// corner carries the matching edge of the texture rectangle tx1..tx2 by ty1..ty2.
			addPosColorTexCoord(imageX1, imageY2, tx1, ty2);
			addPosColorTexCoord(imageX2, imageY1, tx2, ty1);
			addPosColorTexCoord(imageX1, imageY1, tx1, ty1);
			addPosColorTexCoord(imageX1, imageY2, tx1, ty2);
			addPosColorTexCoord(imageX2, imageY2, tx2, ty2);
			addPosColorTexCoord(imageX2, imageY1, tx2, ty1);
		}

		private void tile(int x, int y, GLTileSet tileSet, int index)
		{
			if (texturedVertices.Count + 48 >= STACK_LIMIT)
				nest();
			int handle = tileSet.Texture.Handle;
			int numDrawInstructions = drawInstructions.Count;
			if (numDrawInstructions > 0 &&
				drawInstructions[numDrawInstructions - 1].Tool == Tool.Tile &&
				drawInstructions[numDrawInstructions - 1].Handle == handle)
			{
				drawInstructions[numDrawInstructions - 1].Count += 6;
			}
			else
			{
				DrawInstruction drawInstruction = new DrawInstruction()
				{
					Tool = Tool.Tile,
					PrimitiveType = PrimitiveType.Triangles,
					Index = texturedVertices.Count / 8,
					Count = 6,
					IsTextureMapped = true,
					Handle = handle
				};
				drawInstructions.Add(drawInstruction);
			}
			// The tile's texture coordinates select its cell within the tile set's texture. The
			// quad on screen is always PixelWidth by PixelHeight, starting at x, y.
			GLTile tile = tileSet.Tiles[index];
			int sx = x;
			int sy = y;
			int sw = tileSet.PixelWidth;
			int sh = tileSet.PixelHeight;
			float u1 = tile.TX1;
			float v1 = tile.TY1;
			float u2 = tile.TX2;
			float v2 = tile.TY2;
			addPosColorTexCoord(sx, sy + sh, u1, v2);
			addPosColorTexCoord(sx + sw, sy, u2, v1);
			addPosColorTexCoord(sx, sy, u1, v1);
			addPosColorTexCoord(sx, sy + sh, u1, v2);
			addPosColorTexCoord(sx + sw, sy + sh, u2, v2);
			addPosColorTexCoord(sx + sw, sy, u2, v1);
		}

		/// <summary>
		/// Each char of tiles is a tile index, not text. Space for every quad is reserved up front,
		/// and one instruction covers the whole run.
		/// </summary>
		private void tiles(int x, int y, GLTileSet tileSet, string tiles)
		{
			if (texturedVertices.Count + tiles.Length * 6 * 8 >= STACK_LIMIT)
				nest();
			int handle = tileSet.Texture.Handle;
			int numDrawInstructions = drawInstructions.Count;
			if (numDrawInstructions > 0 &&
				drawInstructions[numDrawInstructions - 1].Tool == Tool.Tile &&
				drawInstructions[numDrawInstructions - 1].Handle == handle)
			{
				drawInstructions[numDrawInstructions - 1].Count += tiles.Length * 6;
			}
			else
			{
				DrawInstruction drawInstruction = new DrawInstruction()
				{
					Tool = Tool.Tile,
					PrimitiveType = PrimitiveType.Triangles,
					Index = texturedVertices.Count / 8,
					Count = tiles.Length * 6,
					IsTextureMapped = true,
					Handle = handle
				};
				drawInstructions.Add(drawInstruction);
			}
			foreach (char c in tiles)
			{
				GLTile tile = tileSet.Tiles[(int)c];
				int sx = x;
				int sy = y;
				int sw = tileSet.PixelWidth;
				int sh = tileSet.PixelHeight;
				float u1 = tile.TX1;
				float v1 = tile.TY1;
				float u2 = tile.TX2;
				float v2 = tile.TY2;
				addPosColorTexCoord(sx, sy + sh, u1, v2);
				addPosColorTexCoord(sx + sw, sy, u2, v1);
				addPosColorTexCoord(sx, sy, u1, v1);
				addPosColorTexCoord(sx, sy + sh, u1, v2);
				addPosColorTexCoord(sx + sw, sy + sh, u2, v2);
				addPosColorTexCoord(sx + sw, sy, u2, v1);
				// Tiles are laid left to right with no gap. Three tiles of width 8 from x=0 land
				// at x = 0, 8 and 16.
				x += tileSet.PixelWidth;
			}
		}

		private void print(int x, int y, GLFont font, string text)
		{
			// Every char gets a quad, blanks included, so Count grows by six per char. This keeps
			// it equal to the number of vertices written below.
			if (texturedVertices.Count + text.Length * 6 * 8 >= STACK_LIMIT)
				nest();
			int handle = font.Texture.Handle;
			int numDrawInstructions = drawInstructions.Count;
			if (numDrawInstructions > 0 &&
				drawInstructions[numDrawInstructions - 1].Tool == Tool.Text &&
				drawInstructions[numDrawInstructions - 1].Handle == handle)
			{
				drawInstructions[numDrawInstructions - 1].Count += text.Length * 6;
			}
			else
			{
				DrawInstruction drawInstruction = new DrawInstruction()
				{
					Tool = Tool.Text,
					PrimitiveType = PrimitiveType.Triangles,
					Index = texturedVertices.Count / 8,
					Count = text.Length * 6,
					IsTextureMapped = true,
					Handle = handle
				};
				drawInstructions.Add(drawInstruction);
			}
			foreach (char c in text)
			{
				GLCharacter character = font.Characters[(int)c];
				int x1 = x + character.Bearing.X;
				// Glyph tops are aligned to the bearing of 'H', which keeps every baseline level.
				// If 'H' has bearing 11 and a glyph has bearing 8, that glyph is drawn 3 pixels
				// below y.
				int y1 = y + (font.Characters['H'].Bearing.Y - character.Bearing.Y);
				int w = character.Texture.Width;
				int h = character.Texture.Height;
				GLTile tile = font.Tiles[(int)c];
				float u1 = tile.TX1;
				float v1 = tile.TY1;
				float u2 = tile.TX2;
				float v2 = tile.TY2;
				addPosColorTexCoord(x1, y1 + h, u1, v2);
				addPosColorTexCoord(x1 + w, y1, u2, v1);
				addPosColorTexCoord(x1, y1, u1, v1);
				addPosColorTexCoord(x1, y1 + h, u1, v2);
				addPosColorTexCoord(x1 + w, y1 + h, u2, v2);
				addPosColorTexCoord(x1 + w, y1, u2, v1);
				// The pen moves by the glyph's advance, not by its bitmap width, so glyph spacing
				// follows the font's metrics.
				x += character.Advance;
			}
		}

		/// <summary>
		/// Like ghostRectangle, this writes a single marker record, holding id and region, with a
		/// Count of 0.
		/// </summary>
		private void depthLink(int id, int region = 0)
		{
			if (plainVertices.Count + 8 >= STACK_LIMIT)
				nest();
			DrawInstruction drawInstruction = new DrawInstruction()
			{
				Tool = Tool.DepthLink,
				PrimitiveType = PrimitiveType.Points,
				Index = plainVertices.Count / 8,
				Count = 0,
				IsTextureMapped = false,
				Handle = 0,
			};
			drawInstructions.Add(drawInstruction);
			plainVertices.Add(id);
			plainVertices.Add(region);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
		}

		private void depthRegion(int region = 0)
		{
			if (plainVertices.Count + 8 >= STACK_LIMIT)
				nest();
			DrawInstruction drawInstruction = new DrawInstruction()
			{
				Tool = Tool.DepthRegion,
				PrimitiveType = PrimitiveType.Points,
				Index = plainVertices.Count / 8,
				Count = 0,
				IsTextureMapped = false,
				Handle = 0,
			};
			drawInstructions.Add(drawInstruction);
			plainVertices.Add(region);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
		}

		/// <summary>
		/// Writes two eight-float records. The first holds the clip bounds and the colour, unpacked
		/// as in the Ink setter. The second holds the id and the region.
		/// </summary>
		private void clipBegin(int x1, int y1, int x2, int y2, uint color,
			int id, int region = 0)
		{
			if (texturedVertices.Count + 16 >= STACK_LIMIT)
				nest();
			var drawInstruction = new DrawInstruction
			{
				Tool = Tool.ClipBegin,
				PrimitiveType = PrimitiveType.Points,
				Index = plainVertices.Count / 8,
				Count = 0,
				IsTextureMapped = false,
				Handle = 0
			};
			drawInstructions.Add(drawInstruction);
			uint r = (color >> 0) & 0xFF;
			uint g = (color >> 8) & 0xFF;
			uint b = (color >> 16) & 0xFF;
			uint a = color >> 24;
			plainVertices.Add(x1);
			plainVertices.Add(y1);
			plainVertices.Add(x2);
			plainVertices.Add(y2);
			plainVertices.Add((float)r / 255f);
			plainVertices.Add((float)g / 255f);
			plainVertices.Add((float)b / 255f);
			plainVertices.Add((float)a / 255f);
			plainVertices.Add((float)id);
			plainVertices.Add((float)region);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
			plainVertices.Add(0f);
		}

		/// <summary>
		/// Adds an instruction with no vertex data. Its Index is the current end of the plain list,
		/// and it closes the span opened by ClipBegin.
		/// </summary>
		private void clipEnd()
		{
			var drawInstruction = new DrawInstruction
			{
				Tool = Tool.ClipEnd,
				PrimitiveType = PrimitiveType.Quads,
				Index = plainVertices.Count / 8,
				Count = 0,
				IsTextureMapped = false,
				Handle = 0
			};
			drawInstructions.Add(drawInstruction);
		}

		/// <summary>
		/// Drops every batch, compiled or nested, resets the ink to white and frees registered
		/// resources. The current font and tile set are kept.
		/// </summary>
		public void Clear()
		{
			r = 1f;
			g = 1f;
			b = 1f;
			a = 1f;
			plainVertices.Clear();
			texturedVertices.Clear();
			drawInstructions.Clear();
			data1 = null;
			data2 = null;
			nestedDrawInstructions.Clear();
			nestedData1.Clear();
			nestedData2.Clear();
			clearImages();
			clearTileSets();
			clearFonts();
		}

		public void Plot(int x, int y)
		{
			if (plainVertices.Count + 8 >= STACK_LIMIT)
				nest();
			// Consecutive plots extend one Points instruction by one vertex each.
			int numDrawInstructions = drawInstructions.Count;
			if (numDrawInstructions > 0 &&
				drawInstructions[numDrawInstructions - 1].Tool == Tool.Point)
			{
				drawInstructions[numDrawInstructions - 1].Count++;
			}
			else
			{
				DrawInstruction drawInstruction = new DrawInstruction()
				{
					Tool = Tool.Point,
					PrimitiveType = PrimitiveType.Points,
					Index = plainVertices.Count / 8,
					Count = 1,
					IsTextureMapped = false,
					Handle = 0
				};
				drawInstructions.Add(drawInstruction);
			}
			addPosColor(x + PIXEL_CENTER, y + PIXEL_CENTER);
		}

		public void Line(int x1, int y1, int x2, int y2)
		{
			if (plainVertices.Count + 16 >= STACK_LIMIT)
				nest();
			// Consecutive lines share one Lines instruction, which takes vertices in pairs, so
			// segments stay separate while costing one instruction.
			int numDrawInstructions = drawInstructions.Count;
			if (numDrawInstructions > 0 &&
				drawInstructions[numDrawInstructions - 1].Tool == Tool.Line)
			{
				drawInstructions[numDrawInstructions - 1].Count += 2;
			}
			else
			{
				DrawInstruction drawInstruction = new DrawInstruction()
				{
					Tool = Tool.Line,
					PrimitiveType = PrimitiveType.Lines,
					Index = plainVertices.Count / 8,
					Count = 2,
					IsTextureMapped = false,
					Handle = 0
				};
				drawInstructions.Add(drawInstruction);
			}
			addPosColor(x1 + PIXEL_CENTER, y1 + PIXEL_CENTER);
			addPosColor(x2 + PIXEL_CENTER, y2 + PIXEL_CENTER);
		}

		public void Triangle(int x1, int y1, int x2, int y2, int x3, int y3)
		{
			if (plainVertices.Count + 24 >= STACK_LIMIT)
				nest();
			// Outlines use LineLoop and are never merged into a previous instruction. Two loops in
			// one instruction would be joined into a single closed path.
			DrawInstruction drawInstruction = new DrawInstruction()
			{
				Tool = Tool.Triangle,
				PrimitiveType = PrimitiveType.LineLoop,
				Index = plainVertices.Count / 8,
				Count = 3,
				IsTextureMapped = false,
				Handle = 0
			};
			drawInstructions.Add(drawInstruction);
			addPosColor(x1 + PIXEL_CENTER, y1 + PIXEL_CENTER);
			addPosColor(x2 + PIXEL_CENTER, y2 + PIXEL_CENTER);
			addPosColor(x3 + PIXEL_CENTER, y3 + PIXEL_CENTER);
		}

		public void TriangleFill(int x1, int y1, int x2, int y2, int x3, int y3)
		{
			if (plainVertices.Count + 24 >= STACK_LIMIT)
				nest();
			// Filled triangles merge, because Triangles takes each group of three vertices on its
			// own.
			int numDrawInstructions = drawInstructions.Count;
			if (numDrawInstructions > 0 &&
				drawInstructions[numDrawInstructions - 1].Tool == Tool.TriangleFill)
			{
				drawInstructions[numDrawInstructions - 1].Count += 3;
			}
			else
			{
				DrawInstruction drawInstruction = new DrawInstruction()
				{
					Tool = Tool.TriangleFill,
					PrimitiveType = PrimitiveType.Triangles,
					Index = plainVertices.Count / 8,
					Count = 3,
					IsTextureMapped = false,
					Handle = 0
				};
				drawInstructions.Add(drawInstruction);
			}
			addPosColor(x1, y1);
			addPosColor(x2, y2);
			addPosColor(x3, y3);
		}

		public void Rectangle(int x1, int y1, int x2, int y2)
		{
			if (plainVertices.Count + 32 >= STACK_LIMIT)
				nest();
			DrawInstruction drawInstruction = new DrawInstruction()
			{
				Tool = Tool.Rectangle,
				PrimitiveType = PrimitiveType.LineLoop,
				Index = plainVertices.Count / 8,
				Count = 4,
				IsTextureMapped = false,
				Handle = 0
			};
			drawInstructions.Add(drawInstruction);
			addPosColor(x1 + PIXEL_CENTER, y1 + PIXEL_CENTER);
			addPosColor(x1 + PIXEL_CENTER, y2 + PIXEL_CENTER);
			addPosColor(x2 + PIXEL_CENTER, y2 + PIXEL_CENTER);
			addPosColor(x2 + PIXEL_CENTER, y1 + PIXEL_CENTER);
		}

		public void RectangleFill(int x1, int y1, int x2, int y2)
		{
			if (plainVertices.Count + 48 >= STACK_LIMIT)
				nest();
			int numDrawInstructions = drawInstructions.Count;
			if (numDrawInstructions > 0 &&
				drawInstructions[numDrawInstructions - 1].Tool == Tool.RectangleFill)
			{
				drawInstructions[numDrawInstructions - 1].Count += 6;
			}
			else
			{
				DrawInstruction drawInstruction = new DrawInstruction()
				{
					Tool = Tool.RectangleFill,
					PrimitiveType = PrimitiveType.Triangles,
					Index = plainVertices.Count / 8,
					Count = 6,
					IsTextureMapped = false,
					Handle = 0
				};
				drawInstructions.Add(drawInstruction);
			}
			// Corners are put in order first, so either diagonal gives the same fill.
			if (x1 > x2)
				Util.Swap(ref x1, ref x2);
			if (y1 > y2)
				Util.Swap(ref y1, ref y2);
			// Extending the far corner by one makes both ends inclusive. For example 0,0 to 0,0
			// covers one full pixel, from 0 to 1.
			++x2;
			++y2;
			addPosColor(x1, y2);
			addPosColor(x2, y1);
			addPosColor(x1, y1);
			addPosColor(x1, y2);
			addPosColor(x2, y2);
			addPosColor(x2, y1);
		}

		public void GhostRectangle(int x1, int y1, int x2, int y2)
		{
			ghostRectangle(x1, y1, x2, y2);
		}

		public void Circle(int cx, int cy, int radius)
		{
			Ellipse(cx, cy, radius, radius);
		}

		public void CircleFill(int cx, int cy, int radius)
		{
			EllipseFill(cx, cy, radius, radius);
		}

		public void Ellipse(int cx, int cy, int xRadius, int yRadius)
		{
			// The reserve check counts the 72 outline vertices of eight floats each.
			if (plainVertices.Count + 72 * 8 >= STACK_LIMIT)
				nest();
			DrawInstruction drawInstruction = new DrawInstruction();
			drawInstruction.Tool = Tool.Ellipse;
			drawInstruction.PrimitiveType = PrimitiveType.LineLoop;
			drawInstruction.Index = plainVertices.Count / 8;
			drawInstruction.Count = 72;
			drawInstruction.IsTextureMapped = false;
			drawInstruction.Handle = 0;
			drawInstructions.Add(drawInstruction);
			// step holds a full turn, and each point divides it by 72. Vertex i therefore sits at
			// i times 5 degrees, and LineLoop closes the last point back to the first.
			double step = 2 * Math.PI;
			for (int i = 0; i < 72; i++)
			{
				float x1 = (float)(xRadius * Math.Cos((i * step) / 72));
				float y1 = (float)(yRadius * Math.Sin((i * step) / 72));
				addPosColor(cx + x1, cy + y1);
			}
		}

		public void EllipseFill(int cx, int cy, int xRadius, int yRadius)
		{
			// 74 vertices: the centre, then 73 rim points from 0 to 72 steps. The last rim point
			// repeats the first, so the fan closes.
			if (plainVertices.Count + 74 * 8 >= STACK_LIMIT)
				nest();
			DrawInstruction drawInstruction = new DrawInstruction();
			drawInstruction.Tool = Tool.EllipseFill;
			drawInstruction.PrimitiveType = PrimitiveType.TriangleFan;
			drawInstruction.Index = plainVertices.Count / 8;
			drawInstruction.Count = 74;
			drawInstruction.IsTextureMapped = false;
			drawInstruction.Handle = 0;
			drawInstructions.Add(drawInstruction);
			double step = 2 * Math.PI;
			addPosColor(cx, cy);
			for (int i = 0; i <= 72; i++)
			{
				float x1 = (float)(xRadius * Math.Cos((i * step) / 72));
				float y1 = (float)(yRadius * Math.Sin((i * step) / 72));
				addPosColor(cx + x1, cy + y1);
			}
		}

		public void BezierCurve(
			int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3)
		{
			if (plainVertices.Count + 32 * 8 >= STACK_LIMIT)
				nest();
			DrawInstruction drawInstruction = new DrawInstruction();
			drawInstruction.Tool = Tool.BezierCurve;
			drawInstruction.PrimitiveType = PrimitiveType.LineStrip;
			drawInstruction.Index = plainVertices.Count / 8;
			drawInstruction.Count = 32;
			drawInstruction.IsTextureMapped = false;
			drawInstruction.Handle = 0;
			drawInstructions.Add(drawInstruction);
			// These are the cubic Bezier coefficients in polynomial form. At t=1, ax + bx + cx +
			// x0 works out to x3, so the curve ends on the last control point.
			double cx = 3 * (x1 - x0);
			double bx = 3 * (x2 - x1) - cx;
			double ax = x3 - x0 - cx - bx;
			double cy = 3 * (y1 - y0);
			double by = 3 * (y2 - y1) - cy;
			double ay = y3 - y0 - cy - by;
			// 32 vertices: the start point, then t = i/31 for i from 1 to 31. The last sample is
			// exactly t=1.
			double inv31 = 1d / 31;
			addPosColor(x0, y0);
			for (int i = 1; i <= 31; i++)
			{
				double t = i * inv31;
				double t2 = t * t;
				double t3 = t2 * t;
				float x = (float)(ax * t3 + bx * t2 + cx * t + x0);
				float y = (float)(ay * t3 + by * t2 + cy * t + y0);
				addPosColor(x, y);
			}
		}

		public void Stamp(int x, int y, Image image, bool isCentered = false)
		{
			// A null image raises an error and draws nothing.
			if (image == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			addImage(image);
			// Sync runs before GLTexture is read, so sprite takes the handle and size from the
			// synced texture. The texture coordinates 0..1 stamp the whole image.
			image.Sync();
			sprite(x, y, image.GLTexture, 0f, 0f, 1f, 1f, isCentered);
		}

		public void SetTileSet(TileSet tileSet)
		{
			if (tileSet == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			// Setting the same tile set again does nothing. Otherwise the old one is freed and the
			// new one is taken from the pool, so this list holds one reference to its current tile
			// set.
			if (this.tileSet != tileSet)
			{
				sandbox.ObjectPool.Free(this.tileSet);
				this.tileSet = null;
				this.tileSet = sandbox.ObjectPool.Copy(tileSet) as TileSet;
			}
		}

		public void Tile(int x, int y, int tile)
		{
			if (tileSet == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			// The tile set is also registered in tileSets. This is separate from the reference
			// held by the tileSet field.
			addTileSet(tileSet);
			tileSet.Image.Sync();
			this.tile(x, y, tileSet.GLTileSet, tile);
		}

		public void Tiles(int x, int y, string text)
		{
			if (tileSet == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			addTileSet(tileSet);
			tileSet.Image.Sync();
			// Each char of text is turned into a tile index through LookupChar. The index is
			// packed back into a char, which is the form tiles expects.
			string tiles = "";
			foreach (char c in text)
			{
				int tile = tileSet.LookupChar((int)c);
				tiles += (char)tile;
			}
			this.tiles(x, y, tileSet.GLTileSet, tiles);
		}

		public void SetFont(Font font)
		{
			if (font == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			if (this.font != font)
			{
				sandbox.ObjectPool.Free(this.font);
				this.font = null;
				this.font = sandbox.ObjectPool.Copy(font) as Font;
			}
		}

		public void Print(
			int x, int y, string text,
			HorizontalAlignment hAlign = HorizontalAlignment.Left,
			VerticalAlignment vAlign = VerticalAlignment.Top)
		{
			if (font == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}
			// The font is registered even when the text is empty.
			addFont(font);
			if (text.Length == 0)
				return;
			int w = font.GetWidth(text);
			int h = font.GetHeight();
			switch (hAlign)
			{
				case HorizontalAlignment.Center:
					// Alignment moves the top-left corner using the measured size. With a width of
					// 41, Center moves x left by 20 and Right moves it left by 41.
					x -= w / 2;
					break;
				case HorizontalAlignment.Right:
					x -= w;
					break;
				default: // Left
					break;
			}
			switch (vAlign)
			{
				case VerticalAlignment.Center:
					y -= h / 2;
					break;
				case VerticalAlignment.Bottom:
					y -= h;
					break;
				default: // Top
					break;
			}
			print(x, y, font.GLFont, text);
		}

		public void DepthLink(int id, int region = 0)
		{
			depthLink(id, region);
		}

		public void DepthRegion(int region = 0)
		{
			depthRegion(region);
		}

		public void ClipBegin(int x1, int y1, int x2, int y2, uint color,
			int id, int node = 0)
		{
			clipBegin(x1, y1, x2, y2, color, id, node);
		}

		public void ClipEnd()
		{
			clipEnd();
		}

		/// <summary>
		/// A command draws through the context, which comes back to this list's own methods, so its
		/// drawing is recorded now and drawn with the list.
		/// </summary>
		public void AddCommand(Action command)
		{
			command();
		}

		/// <summary>
		/// Takes a snapshot of the current batch. Drawing recorded after this call is not part of
		/// data1 or data2 until Compile runs again.
		/// </summary>
		public void Compile()
		{
			data1 = plainVertices.ToArray();
			data2 = texturedVertices.ToArray();
		}

		public void DrawList()
		{
			// Batches set aside by nest are drawn first, in the order they were filled. The
			// current batch comes last, and only if it has been compiled and has instructions.
			for (int n = 0; n < nestedDrawInstructions.Count; ++n)
			{
				float[] data1 = nestedData1[n];
				float[] data2 = nestedData2[n];
				List<DrawInstruction> drawInstructions = nestedDrawInstructions[n];
				if (data1 != null && data2 != null && drawInstructions.Count > 0)
					Sprockets.Graphics.Ortho.DrawList(data1, data2, drawInstructions);
			}
			if (data1 != null && data2 != null && drawInstructions.Count > 0)
				Sprockets.Graphics.Ortho.DrawList(data1, data2, drawInstructions);
		}

		/// <summary>
		/// Frees the current tile set and font and every registered resource before base shutdown
		/// runs. The fields are nulled after it.
		/// </summary>
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(tileSet);
			tileSet = null;
			sandbox.ObjectPool.Free(font);
			font = null;
			clearImages();
			clearTileSets();
			clearFonts();
			base.shutdown();
			plainVertices = null;
			texturedVertices = null;
			drawInstructions = null;
			data1 = null;
			data2 = null;
			nestedDrawInstructions = null;
			nestedData1 = null;
			nestedData2 = null;
			images = null;
			tileSets = null;
			fonts = null;
		}
	}
}
