/*
 * Builds a debugger panel for a BASIC interpreter. A top bar has arrows that cycle through ten
 * tabs, and a bottom bar has Play, Pause, Slo-Mo and Stop buttons above a status line. The C#
 * constructor does nothing, so every field is set in Constructor. SetProgram rebuilds the code
 * listing and the map from BASIC line numbers to listing rows, and UpdateLineNumber uses that map
 * to move the highlight. render draws the chrome, clips to the content area and hands off to one
 * render method per tab. The mouse handlers change the interpreter's run flags, interrupt repeats
 * single steps while Slo-Mo is held, and shutdown returns every pooled object.
 */
using System.Collections.Generic;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
	public class BasicDebuggerView : View
	{
		/// <summary>
		/// Interpreter whose run flags this view sets and whose variables, status and resources it
		/// shows; set to null in shutdown.
		/// </summary>
		protected BasicInterpreter basicInterpreter;
		/// <summary>
		/// Index of the active tab; 0 is the Code tab, which shows codeView, and every other tab
		/// scrolls with vsbs[tab].
		/// </summary>
		protected int tab;
		protected string[] tabs;
		/// <summary>
		/// One scrollbar per tab; index 0 stays null because Constructor starts filling at 1, which
		/// is why onMouseWheel checks for null.
		/// </summary>
		protected VSB[] vsbs;

		protected Dictionary<int, int> lineMappings;	// BASIC line number -> code line number
		/// <summary>
		/// Last BASIC line number passed to UpdateLineNumber; it starts at 0 and is printed in the
		/// status line.
		/// </summary>
		protected int currLineNumber;
		protected int lastLineNumber;

		/// <summary>
		/// Listing object; SetProgram and shutdown free and replace it through the object pool.
		/// </summary>
		protected Code code;
		/// <summary>
		/// Widget that displays code; it is rebuilt whenever code is replaced and is shown only
		/// while tab is 0.
		/// </summary>
		protected CodeView codeView;

		/// <summary>
		/// Cached drawing of the Variables tab, reused between frames so only changed values are
		/// redrawn.
		/// </summary>
		protected Bitmap variablesBitmap;
		/// <summary>
		/// Variable count, scroll position and scroll range the cached bitmap was last fully drawn
		/// for; if any of them changes, renderVariables does a full redraw.
		/// </summary>
		protected int variablesCnt;
		protected int variablesTop;
		protected int variablesMax;

		/// <summary>
		/// True from a Slo-Mo press until the next mouse-up on this view; interrupt only times
		/// holds while it is set.
		/// </summary>
		protected bool isButtonDown;
		/// <summary>
		/// Clock time when the hold started or when the last repeated step was made; 0 means
		/// interrupt has not sampled the clock yet.
		/// </summary>
		protected int lastTime;
		/// <summary>
		/// Becomes true after Slo-Mo has been held for over 1000 clock units, which turns on
		/// repeated stepping.
		/// </summary>
		protected bool sloMo;

		/// <summary>
		/// Checkerboard drawn behind each preview so that transparent pixels can be seen.
		/// </summary>
		protected Texture checkerboard;

		public BasicDebuggerView(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return string.Format("BasicDebuggerView (Size: {0}x{1})", width, height);
		}

		/// <summary>
		/// Call this after creation; it sets up all state, and the base Constructor must run first
		/// so that width and height exist before the layout values are worked out.
		/// </summary>
		public void Constructor(int width, int height, BasicInterpreter basicInterpreter)
		{
			this.Constructor(width, height);

			this.SetBorderColor(0xff000000);
			this.SetBackgroundColor(0xf0404040);
			this.SetForegroundColor(0xffffffff);

			this.basicInterpreter = basicInterpreter;

			this.tab = 0;
			this.tabs = new string[] {"Code", "Variables", "TileSets", "TileMaps", "Fonts", "Bitmaps", "Patterns", "Layers", "Sprites", "Sounds"};
			this.vsbs = new VSB[this.tabs.Length];
			// Starts at 1 because the Code tab has no scrollbar. The visible content height is
			// height-80-25 (a 40-pixel top bar, a 40-pixel bottom bar and a 25-pixel status
			// strip), so a height of 600 gives 495.
			for (int i=1; i<this.tabs.Length; i++)
			{
				int vsbHeight = this.height-80-25;
				int vsbMin = 0;
				int vsbMax = 0;
				switch (i)
				{
					case 1:		// Variables
						vsbMin = 0;
						// Starts equal to the visible height; renderVariables widens the range
						// each frame as variables appear.
						vsbMax = this.height-80-25;
						break;
					case 2:		// TileSets
						vsbMin = 0;
						// Each slot takes a 256-pixel preview plus a 32-pixel label row, with a
						// 16-pixel top margin; with 4 slots this would be 4*288+16 = 1168.
						vsbMax = BasicView.MAX_TILESETS*(256+32)+16;
						break;
					case 3:		// TileMaps
						vsbMin = 0;
						vsbMax = BasicView.MAX_TILEMAPS*(256+32)+16;
						break;
					case 4:		// Fonts
						vsbMin = 0;
						vsbMax = BasicView.MAX_FONTS*(256+32)+16;
						break;
					case 5:		// Bitmaps
						vsbMin = 0;
						vsbMax = BasicView.MAX_BITMAPS*(256+32)+16;
						break;
					case 6:		// Patterns
						vsbMin = 0;
						vsbMax = BasicView.MAX_PATTERNS*(256+32)+16;
						break;
					case 7:		// Layers
						vsbMin = 0;
						// Layers has two extra slots, Copper before the layers and Text after
						// them, which matches the order renderLayers draws them in.
						vsbMax = (1+BasicView.MAX_LAYERS+1)*(256+32)+16;
						break;
					case 8:		// Sprites
						vsbMin = 0;
						vsbMax = BasicView.MAX_SPRITES*(256+32)+16;
						break;
					case 9:		// Sounds
						vsbMin = 0;
						vsbMax = BasicView.MAX_SOUNDS*(256+32)+16;
						break;
				}
				// Each bar is placed at the view's right edge, just below the 40-pixel top bar,
				// and spans the content height.
				VSB vsb = this.sandbox.ObjectFactory.NewVSB(16, vsbHeight, 0, vsbHeight, vsbMin, vsbMax, this.thisId);
				vsb.Move(width, 40);
				vsb.HAlign(HorizontalAlignment.Right);
				vsb.VAlign(VerticalAlignment.Top);
				vsb.SetBorderColor(0xff000000);
				this.vsbs[i] = vsb;
			}

			this.lineMappings = new Dictionary<int, int>();
			this.currLineNumber = 0;
			this.lastLineNumber = -1;

			// Empty listing until SetProgram supplies one; codeView is shown because the view
			// opens on tab 0.
			this.code = this.sandbox.ObjectFactory.NewCode(true, this.thisId);
			this.codeView = this.sandbox.ObjectFactory.NewCodeView(this.width, this.height-80-25, this.code, false, this.thisId);
			this.codeView.Show();
			this.codeView.Move(cx, 40);
			this.codeView.VAlign(VerticalAlignment.Top);
			this.codeView.SetBackgroundColor(0);

			// Sized width by height-40; it is stamped at the top of the content area and clipped
			// there by render.
			this.variablesBitmap = this.sandbox.ObjectFactory.NewBitmap(width, height-40, this.thisId);
			this.variablesCnt = 0;
			this.variablesTop = 0;
			this.variablesMax = 0;
			Font font = this.sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
			this.variablesBitmap.SetFont(font);

			// Create background for transparent images
			this.checkerboard = this.sandbox.ObjectFactory.NewTexture(this.thisId);
			this.checkerboard.Checkerboard(8, 8, 0xff101010, 0xff202020);

			// Without this subscription, eventHandler would never hear that the variables were
			// cleared, and the Variables tab could keep its stale cached bitmap.
			this.SubscribeEvent(this.basicInterpreter, "clearVariables");
		}

		/// <summary>
		/// Pauses the program and cancels any single stepping or pending step. Unlike the Pause
		/// button, it leaves the cursor and highlight where they are.
		/// </summary>
		public void PauseDebugging()
		{
			this.basicInterpreter.IsProgramPaused = true;
			this.basicInterpreter.IsProgramSingleStepping = false;
			this.basicInterpreter.TakeStepInProgram = false;
			this.lastLineNumber = -1;
		}

		/// <summary>
		/// Replaces the listing with one row per BASIC line. Rows appear in the SortedList's
		/// ascending key order, each prefixed by its five-digit line number.
		/// </summary>
		public void SetProgram(SortedList<int, string> program)
		{
			this.lineMappings.Clear();
			this.sandbox.ObjectPool.Free(this.code);
			this.code = null;

			this.code = this.sandbox.ObjectFactory.NewBasicCode(true, this.thisId);
			// An empty program stops here, so no lines are added and codeView is not rebuilt.
			if (program.Count == 0)
			{
				return;
			}
			List<string> lines = new List<string>();
			foreach (KeyValuePair<int, string> kvp in program)
			{
				int lineNumber = kvp.Key;
				string lineText = kvp.Value;
				// Maps the BASIC number to the row's zero-based index; {10:"PRINT", 20:"GOTO 10"}
				// gives the rows "00010 PRINT" and "00020 GOTO 10" and the map 10→0, 20→1.
				this.lineMappings[lineNumber] = lines.Count;
				lines.Add(string.Format("{0:D5} {1}", lineNumber, lineText));
			}
			this.code.SetLines(lines.ToArray());
			// The code view is recreated so it binds to the new code object; its old visibility is
			// carried over so the Code tab stays shown only if it was active.
			bool isVisible = this.codeView.IsVisible;
			this.sandbox.ObjectPool.Free(this.codeView);
			this.codeView = null;
			this.codeView = this.sandbox.ObjectFactory.NewCodeView(this.width, this.height-80-25, this.code, false, this.thisId);
			if (isVisible)
			{
				this.codeView.Show();
			}
			this.codeView.Move(cx, 40);
			this.codeView.VAlign(VerticalAlignment.Top);
			this.codeView.SetBackgroundColor(0);
		}
		/// <summary>
		/// Does nothing when the line has not changed. Otherwise it highlights the mapped row, or
		/// clears the highlight with -1 for a line the map does not contain.
		/// </summary>
		public void UpdateLineNumber(int lineNumber)
		{
			if (lineNumber != currLineNumber)
			{
				this.currLineNumber = lineNumber;
				if (this.lineMappings.ContainsKey(lineNumber))
				{
					int codeLineNumber = this.lineMappings[lineNumber];
					// The cursor only jumps while paused or stepping, so a program running freely
					// does not scroll the listing on every line.
					if (this.basicInterpreter.IsProgramPaused || this.basicInterpreter.IsProgramSingleStepping)
					{
						this.code.MoveCursorToLine(codeLineNumber);
					}
					this.code.HighlightLine = codeLineNumber;
				}
				else
				{
					this.code.HighlightLine = -1;
				}
				// Marks the code view as out of date so that it picks up the new highlight.
				this.codeView.InSync = false;
			}
		}

		/// <summary>
		/// The Code tab draws nothing itself; its listing comes from the codeView child, which is
		/// shown only while tab is 0.
		/// </summary>
		private void renderCode(Ortho gl, int x, int y)
		{
		}

		/// <summary>
		/// Full redraw of the Variables bitmap: one 25-pixel row per variable, starting at 4-yo,
		/// with the name in the left half and the value in the right half. Rows above -25 are
		/// skipped but still move yy down, and the loop stops once yy reaches the bitmap's height.
		/// </summary>
		private void updateVariablesBitmap(int yo)
		{
			Bitmap bitmap = this.variablesBitmap;
			bitmap.Clear(0);

			int xx = 4;
			int yy = -yo + 4;

			Font font = bitmap.Font;
			int inkX = bitmap.Width/2;
			// Longest name that fits in the left half, counted in space characters; a width of 400
			// and a space width of 9 give 200/9-1 = 21 characters.
			int inkDX = inkX / font.GetWidth(32) - 1;

			foreach (KeyValuePair<string, BasicInterpreter.Variable> kvp in this.basicInterpreter.Variables)
			{
				if (yy >= -25)
				{
					string key = kvp.Key;
					BasicInterpreter.Variable variable = kvp.Value;
					Value value = variable.Value;
					bitmap.Ink = 0xffffffff;
					bitmap.Print(xx, yy, key.Substring(0, System.Math.Min(key.Length, inkDX)), HorizontalAlignment.Left, VerticalAlignment.Top);
					// Real values and all other types are printed in different colours.
					bitmap.Ink = value.Type == ValueType.Real ? 0xff288cdc : 0xff50c88c;
					bitmap.Print(inkX, yy, value.ToString(), HorizontalAlignment.Left, VerticalAlignment.Top);
					bitmap.Ink = 0xffffffff;
				}
				yy += 25;
				if (yy >= bitmap.Height)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Cheaper redraw used when the count and scroll are unchanged. Only the value column of
		/// rows flagged Updated is cleared to transparent and reprinted, and each flag is reset.
		/// </summary>
		private void updateVariablesPartialBitmap(int yo)
		{
			Bitmap bitmap = this.variablesBitmap;
			int yy = -yo + 4;

			int inkX = bitmap.Width/2;

			// Keys are copied to a list first, so the loop can assign dict[key] without
			// enumerating the dictionary it changes.
			List<string> keys = new List<string>();
			Dictionary<string, BasicInterpreter.Variable> dict = this.basicInterpreter.Variables;
			foreach (KeyValuePair<string, BasicInterpreter.Variable> kvp in dict)
			{
				keys.Add(kvp.Key);
			}
			for (int i=0; i<keys.Count; i++)
			{
				if (yy >= -25)
				{
					string key = keys[i];
					BasicInterpreter.Variable variable = dict[key];
					if (variable.Updated)
					{
						Value value = variable.Value;
						bitmap.Ink = 0x00000000;
						bitmap.RectangleFill(inkX, yy, bitmap.Width-1, yy+24);
						bitmap.Ink = value.Type == ValueType.Real ? 0xff288cdc : 0xff50c88c;
						bitmap.Print(inkX, yy, value.ToString(), HorizontalAlignment.Left, VerticalAlignment.Top);
						bitmap.Ink = 0xffffffff;
						variable.Updated = false;
						// Stores the variable back into the dictionary together with its cleared
						// Updated flag.
						dict[key] = variable;
					}
				}
				yy += 25;
				if (yy >= bitmap.Height)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Draws the Variables tab. Each frame it updates the scroll range, then chooses between a
		/// full and a partial bitmap redraw before stamping the bitmap.
		/// </summary>
		private void renderVariables(Ortho gl, int x, int y)
		{
			VSB vsb = this.vsbs[this.tab];
			int cnt = this.basicInterpreter.Variables.Count;
			int top = vsb.Position;
			// The range is 25 pixels per variable if that reaches the bar's current maximum,
			// otherwise the visible height. With a bar maximum of 495, 30 variables give 750; if
			// the count then drops to 10, 250 < 750 and the range falls back to 495.
			int max = (cnt*25) >= vsb.Max ? (cnt*25) : (this.height-80-25);
			vsb.Change(vsb.Position, vsb.EndPosition, 0, max);
			// Any change in count, scroll position or range shifts rows, so the whole bitmap must
			// be redrawn; otherwise only changed values are patched.
			if ((cnt != this.variablesCnt) ||
				(top != this.variablesTop) ||
				(max != this.variablesMax))
			{
				this.updateVariablesBitmap(vsb.Position);
				this.variablesCnt = cnt;
				this.variablesTop = top;
				this.variablesMax = max;
			}
			else
			{
				this.updateVariablesPartialBitmap(vsb.Position);
			}

			gl.Ink = 0xffffffff;
			gl.Stamp(2, y, this.variablesBitmap, false);
		}

		/// <summary>
		/// Draws the Copper slot. It fills a rectangle in the background colour, sized as a
		/// 1280×800 frame fitted into the 256-pixel slot and centred at (cx, y1+128), then
		/// stretches the copper bitmap across it when there is one.
		/// </summary>
		private void renderCopper(Ortho gl, int x1, int y1, uint color, Bitmap copper)
		{
			int xx = cx;
			int yy = y1 + 128;
			int iw = 1280;
			int ih = 800;
			int isx;
			int isy;
			double iScaleX;
			double iScaleY;
			Graphics.CalcImageScale(iw, ih, 256, 256, out isx, out isy, out iScaleX, out iScaleY);

			gl.PushMatrix();

			gl.Translate(xx, yy);
			gl.Ink = color;
			gl.RectangleFill(-isx/2, -isy/2, isx/2, isy/2);

			gl.PopMatrix();

			if (copper != null)
			{
				gl.PushMatrix();

				// Moves to the slot's left edge so the copper bitmap, scaled to 256 pixels wide
				// and by iScaleY in height, starts at the left of the panel.
				xx -= 128;
				yy += 1;
				gl.Translate(xx, yy);
				gl.Scale(256, iScaleY);
				gl.Ink = 0xffffffff;
				gl.Stamp(0, 0, copper, true);

				gl.PopMatrix();
			}
		}

		/// <summary>
		/// Draws a tile map preview centred in its 256-pixel slot and clipped to the fitted size.
		/// The optional texture coordinates choose the part of the map to show; the defaults show
		/// all of it.
		/// </summary>
		private void renderTileMap(Ortho gl, int x1, int y1, TileMap tileMap, float tx1 = 0.0f, float ty1 = 0.0f, float tx2 = 1.0f, float ty2 = 1.0f)
		{
			Bitmap tileMapBitmap = tileMap.Bitmap;
			if (tileMapBitmap != null)
			{
				int xx = cx;
				int yy = y1 + 128;
				int iw = tileMapBitmap.Width;
				int ih = tileMapBitmap.Height;
				int isx;
				int isy;
				double iScaleX;
				double iScaleY;
				Graphics.CalcImageScale(iw, ih, 256, 256, out isx, out isy, out iScaleX, out iScaleY);

				gl.PushMatrix();
				gl.Translate(xx, yy);

				int ww = isx/2;
				int hh = isy/2;
				gl.ClipBegin(-ww, -hh, ww, hh, 0, this.thisId, 0);

				gl.Ink = 0xffffffff;
				gl.Stamp(-128, -128, this.checkerboard, false);
				Bitmap background = tileMap.Background;
				if (background != null)
				{
					gl.PushMatrix();
					// Scaling by the image scale times the tile size stretches each background
					// pixel across one tile's width and height.
					gl.Scale(iScaleX * tileMap.TileSet.TileWidth, iScaleY * tileMap.TileSet.TileHeight);
					gl.Ink = 0xffffffff;
					gl.Stamp(0, 0, background, tx1, ty1, tx2, ty2, true);
					gl.PopMatrix();
				}
				gl.Scale(iScaleX, iScaleY);
				gl.Ink = 0xffffffff;
				gl.Stamp(0, 0, tileMapBitmap, tx1, ty1, tx2, ty2, true);

				gl.ClipEnd();

				gl.PopMatrix();
			}
		}

		/// <summary>
		/// Previews a font by printing "Abc123" centred in its slot, then restores the panel's
		/// "Code" font so that later labels are drawn with it.
		/// </summary>
		private void renderFont(Ortho gl, int x1, int y1, Font font)
		{
			if (font != null)
			{
				int xx = cx;
				int yy = y1 + 128;

				gl.PushMatrix();
				gl.Translate(xx, yy);

				gl.ClipBegin(-128, -128, 127, 127, 0xff000000, this.thisId, 0);

				Font defaultFont = this.sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
				gl.SetFont(font);
				gl.Ink = 0xffffffff;
				gl.Print(0, 0, "Abc123", HorizontalAlignment.Center, VerticalAlignment.Center);
				gl.SetFont(defaultFont);

				gl.ClipEnd();

				gl.PopMatrix();
			}
		}
		/// <summary>
		/// Same layout as renderTileMap, but it uses the width and height passed in instead of the
		/// image's own, so a sprite can be shown at its own size and texture window.
		/// </summary>
		private void renderImage(Ortho gl, int x1, int y1, Image image, int width, int height, float tx1 = 0.0f, float ty1 = 0.0f, float tx2 = 1.0f, float ty2 = 1.0f)
		{
			if (image != null)
			{
				int xx = cx;
				int yy = y1 + 128;
				int iw = width;
				int ih = height;
				int isx;
				int isy;
				double iScaleX;
				double iScaleY;
				Graphics.CalcImageScale(iw, ih, 256, 256, out isx, out isy, out iScaleX, out iScaleY);

				gl.PushMatrix();
				gl.Translate(xx, yy);

				int ww = isx/2;
				int hh = isy/2;
				gl.ClipBegin(-ww, -hh, ww, hh, 0, this.thisId, 0);

				gl.Ink = 0xffffffff;
				gl.Stamp(-128, -128, this.checkerboard, false);
				gl.Scale(iScaleX, iScaleY);
				gl.Ink = 0xffffffff;
				gl.Stamp(0, 0, image, width, height, tx1, ty1, tx2, ty2, true);

				gl.ClipEnd();

				gl.PopMatrix();
			}
		}
		/// <summary>
		/// Same steps as renderTileMap, applied to the interpreter's text map, with its tile set
		/// scaling the background.
		/// </summary>
		private void renderTextMap(Ortho gl, int x1, int y1, TextMap textMap, float tx1 = 0.0f, float ty1 = 0.0f, float tx2 = 1.0f, float ty2 = 1.0f)
		{
			Bitmap textMapBitmap = textMap.Bitmap;
			if (textMapBitmap != null)
			{
				int xx = cx;
				int yy = y1 + 128;
				int iw = textMapBitmap.Width;
				int ih = textMapBitmap.Height;
				int isx;
				int isy;
				double iScaleX;
				double iScaleY;
				Graphics.CalcImageScale(iw, ih, 256, 256, out isx, out isy, out iScaleX, out iScaleY);

				gl.PushMatrix();
				gl.Translate(xx, yy);

				int ww = isx/2;
				int hh = isy/2;
				gl.ClipBegin(-ww, -hh, ww, hh, 0, this.thisId, 0);

				gl.Ink = 0xffffffff;
				gl.Stamp(-128, -128, this.checkerboard, false);
				Bitmap background = textMap.Background;
				if (background != null)
				{
					gl.PushMatrix();
					gl.Scale(iScaleX * textMap.TileSet.TileWidth, iScaleY * textMap.TileSet.TileHeight);
					gl.Ink = 0xffffffff;
					gl.Stamp(0, 0, background, tx1, ty1, tx2, ty2, true);
					gl.PopMatrix();
				}
				gl.Scale(iScaleX, iScaleY);
				gl.Ink = 0xffffffff;
				gl.Stamp(0, 0, textMapBitmap, tx1, ty1, tx2, ty2, true);

				gl.ClipEnd();

				gl.PopMatrix();
			}
		}

		/// <summary>
		/// Every resource tab follows this pattern: slot i starts at y-sy+16+(i-1)*288. With y at
		/// 40 and a scroll of 300, slot 1 starts at -244 and slot 2 at 44. Slots that end at or
		/// above the view's top edge are skipped, and the loop stops once a slot starts past the
		/// bottom edge.
		/// </summary>
		private void renderTileSets(Ortho gl, int x, int y)
		{
			BasicView basicView = this.basicInterpreter.BasicView;
			int sy = this.vsbs[this.tab].Position;
			int xx = this.cx-128;
			gl.Ink = 0xffffffff;
			int yy = y-sy+16;
			for (int i=1; i<=BasicView.MAX_TILESETS; i++)
			{
				if ((yy+256+32) > y1)
				{
					BasicView.FatTileSet fatTileSet = basicView.DebugTileSet(i);
					TileSet tileSet = fatTileSet.TileSet;
					if (tileSet != null)
					{
						Image image = tileSet.Image;
						this.renderImage(gl, xx, yy, image, image.Width, image.Height);
						gl.Ink = 0xffffffff;
						// The label sits in the 32-pixel row below the 256-pixel preview, centred
						// at yy+272.
						gl.Print(this.cx, yy+256+16, string.Format("TileSet {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
					}
					else
					{
						gl.Ink = 0xffffffff;
						gl.Print(this.cx, yy+256+16, string.Format("TileSet {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
					}
					gl.Ink = 0xff000000;
					// A frame one pixel outside the 256-pixel preview marks the slot even when it
					// is empty.
					gl.Rectangle(xx-1, yy-1, xx+256, yy+256);
				}
				yy += 256+32;
				if ((yy) > y2)
				{
					break;
				}
			}
		}
		private void renderTileMaps(Ortho gl, int x, int y)
		{
			BasicView basicView = this.basicInterpreter.BasicView;
			int sy = this.vsbs[this.tab].Position;
			int xx = this.cx-128;
			gl.Ink = 0xffffffff;
			int yy = y-sy+16;
			for (int i=1; i<=BasicView.MAX_TILEMAPS; i++)
			{
				if ((yy+256+32) > y1)
				{
					BasicView.FatTileMap fatTileMap = basicView.DebugTileMap(i);
					TileMap tileMap = fatTileMap.TileMap;
					if (tileMap != null)
					{
						this.renderTileMap(gl, xx, yy, tileMap);
						gl.Ink = 0xffffffff;
						// Loaded maps show their size in columns by rows; empty slots show only
						// their number.
						gl.Print(this.cx, yy+256+16, string.Format("TileMap {0} ({1}x{2})", i, tileMap.Columns, tileMap.Rows), HorizontalAlignment.Center, VerticalAlignment.Center);
					}
					else
					{
						gl.Ink = 0xffffffff;
						gl.Print(this.cx, yy+256+16, string.Format("TileMap {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
					}
					gl.Ink = 0xff000000;
					gl.Rectangle(xx-1, yy-1, xx+256, yy+256);
				}
				yy += 256+32;
				if ((yy) > y2)
				{
					break;
				}
			}
		}
		private void renderFonts(Ortho gl, int x, int y)
		{
			BasicView basicView = this.basicInterpreter.BasicView;
			int sy = this.vsbs[this.tab].Position;
			int xx = this.cx-128;
			gl.Ink = 0xffffffff;
			int yy = y-sy+16;
			for (int i=1; i<=BasicView.MAX_FONTS; i++)
			{
				if ((yy+256+32) > y1)
				{
					BasicView.FatFont fatFont = basicView.DebugFont(i);
					Font font = fatFont.Font;
					if (font != null)
					{
						// Empty font slots still get the label and frame below.
						this.renderFont(gl, xx, yy, font);
					}
					gl.Ink = 0xffffffff;
					gl.Print(this.cx, yy+256+16, string.Format("Font {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
					gl.Ink = 0xff000000;
					gl.Rectangle(xx-1, yy-1, xx+256, yy+256);
				}
				yy += 256+32;
				if ((yy) > y2)
				{
					break;
				}
			}
		}
		private void renderBitmaps(Ortho gl, int x, int y)
		{
			BasicView basicView = this.basicInterpreter.BasicView;
			int sy = this.vsbs[this.tab].Position;
			int xx = this.cx-128;
			gl.Ink = 0xffffffff;
			int yy = y-sy+16;
			for (int i=1; i<=BasicView.MAX_BITMAPS; i++)
			{
				if ((yy+256+32) > y1)
				{
					BasicView.FatBitmap fatBitmap = basicView.DebugBitmap(i);
					Bitmap bitmap = fatBitmap.Bitmap;
					if (bitmap != null)
					{
						this.renderImage(gl, xx, yy, bitmap, bitmap.Width, bitmap.Height);
						gl.Ink = 0xffffffff;
						// Loaded bitmaps show their pixel size; empty slots show only their
						// number.
						gl.Print(this.cx, yy+256+16, string.Format("Bitmap {0} ({1}x{2})", i, bitmap.Width, bitmap.Height), HorizontalAlignment.Center, VerticalAlignment.Center);
					}
					else
					{
						gl.Ink = 0xffffffff;
						gl.Print(this.cx, yy+256+16, string.Format("Bitmap {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
					}
					gl.Ink = 0xff000000;
					gl.Rectangle(xx-1, yy-1, xx+256, yy+256);
				}
				yy += 256+32;
				if ((yy) > y2)
				{
					break;
				}
			}
		}
		private void renderPatterns(Ortho gl, int x, int y)
		{
			BasicView basicView = this.basicInterpreter.BasicView;
			int sy = this.vsbs[this.tab].Position;
			int xx = this.cx-128;
			gl.Ink = 0xffffffff;
			int yy = y-sy+16;
			for (int i=1; i<=BasicView.MAX_PATTERNS; i++)
			{
				if ((yy+256+32) > y1)
				{
					BasicView.FatPattern fatPattern = basicView.DebugPattern(i);
					Bitmap bitmap = fatPattern.Bitmap;
					if (bitmap != null)
					{
						this.renderImage(gl, xx, yy, bitmap, bitmap.Width, bitmap.Height);
						gl.Ink = 0xffffffff;
						// Patterns are listed in the same way as bitmaps, with their pixel size.
						gl.Print(this.cx, yy+256+16, string.Format("Pattern {0} ({1}x{2})", i, bitmap.Width, bitmap.Height), HorizontalAlignment.Center, VerticalAlignment.Center);
					}
					else
					{
						gl.Ink = 0xffffffff;
						gl.Print(this.cx, yy+256+16, string.Format("Pattern {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
					}
					gl.Ink = 0xff000000;
					gl.Rectangle(xx-1, yy-1, xx+256, yy+256);
				}
				yy += 256+32;
				if ((yy) > y2)
				{
					break;
				}
			}
		}
		/// <summary>
		/// Lists the display stack from back to front: the Copper slot, then each layer by its
		/// mode, then the Text slot. This matches the two extra slots in this tab's scroll range.
		/// </summary>
		private void renderLayers(Ortho gl, int x, int y)
		{
			BasicView basicView = this.basicInterpreter.BasicView;
			int sy = this.vsbs[this.tab].Position;
			int xx1 = this.cx-128;
			int xx2 = this.cx+128;
			gl.Ink = 0xffffffff;
			int yy = y-sy+16;
			if ((yy+256+32) > y1)
			{
				// The copper slot's base colour is the view's background-color attribute,
				// converted to a colour.
				uint copperColor = this.basicInterpreter.BasicView.GetAttribute("background-color").CastToColor();
				Bitmap copper = this.basicInterpreter.BasicView.Copper;
				this.renderCopper(gl, xx1, yy, copperColor, copper);
				gl.Ink = 0xffffffff;
				gl.Print(this.cx, yy+256+16, "Copper", HorizontalAlignment.Center, VerticalAlignment.Center);
				gl.Ink = 0xff000000;
				gl.Rectangle(xx1, yy, xx2, yy+256);
			}
			yy += 256+32;
			for (int i=1; i<=BasicView.MAX_LAYERS; i++)
			{
				if ((yy+256+32) > y1)
				{
					BasicView.FatLayer fatLayer = basicView.DebugLayer(i);
					BasicView.Mode mode = fatLayer.Mode;
					// A layer shows either a tile map or a bitmap sprite, each with its texture
					// window, id and size; any other mode shows only the layer number.
					switch (mode)
					{
						case BasicView.Mode.TileMap:
							TileMapSprite tileMapSprite = fatLayer.TileMapSprite;
							TileMap tileMap = tileMapSprite.TileMap;
							this.renderTileMap(gl, xx1, yy, tileMap, tileMapSprite.TX1, tileMapSprite.TY1, tileMapSprite.TX2, tileMapSprite.TY2);
							gl.Ink = 0xffffffff;
							gl.Print(this.cx, yy+256+16, string.Format("Layer {0} {1} {2} ({3}x{4})", i, mode, fatLayer.TileMapId, tileMap.Columns, tileMap.Rows), HorizontalAlignment.Center, VerticalAlignment.Center);
							break;
						case BasicView.Mode.Bitmap:
							Sprite sprite = fatLayer.Sprite;
							this.renderImage(gl, xx1, yy, sprite.Image, sprite.Width, sprite.Height, sprite.TX1, sprite.TY1, sprite.TX2, sprite.TY2);
							gl.Ink = 0xffffffff;
							gl.Print(this.cx, yy+256+16, string.Format("Layer {0} {1} {2} ({3}x{4})", i, mode, fatLayer.BitmapId, sprite.Width, sprite.Height), HorizontalAlignment.Center, VerticalAlignment.Center);
							break;
						default:
							gl.Ink = 0xffffffff;
							gl.Print(this.cx, yy+256+16, string.Format("Layer {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
							break;
					}
					gl.Ink = 0xff000000;
					gl.Rectangle(xx1-1, yy-1, xx1+256, yy+256);
				}
				yy += 256+32;
				if ((yy) > y2)
				{
					break;
				}
			}
			// The Text slot is drawn only if the layer loop left yy above the bottom edge.
			if (yy<y2)
			{
				TextMap textMap = this.basicInterpreter.BasicView.TextMap;
				this.renderTextMap(gl, xx1, yy, textMap);
				gl.Ink = 0xffffffff;
				gl.Print(this.cx, yy+256+16, "Text", HorizontalAlignment.Center, VerticalAlignment.Center);
				gl.Ink = 0xff000000;
				gl.Rectangle(xx1, yy, xx2, yy+256);
			}
		}
		/// <summary>
		/// Same per-mode display as renderLayers, applied to every sprite slot.
		/// </summary>
		private void renderSprites(Ortho gl, int x, int y)
		{
			BasicView basicView = this.basicInterpreter.BasicView;
			int sy = this.vsbs[this.tab].Position;
			int xx = this.cx-128;
			gl.Ink = 0xffffffff;
			int yy = y-sy+16;
			for (int i=1; i<=BasicView.MAX_SPRITES; i++)
			{
				if ((yy+256+32) > y1)
				{
					BasicView.FatSprite fatSprite = basicView.DebugSprite(i);
					BasicView.Mode mode = fatSprite.Mode;
					switch (mode)
					{
						case BasicView.Mode.TileMap:
							TileMapSprite tileMapSprite = fatSprite.TileMapSprite;
							TileMap tileMap = tileMapSprite.TileMap;
							this.renderTileMap(gl, xx, yy, tileMap, tileMapSprite.TX1, tileMapSprite.TY1, tileMapSprite.TX2, tileMapSprite.TY2);
							gl.Ink = 0xffffffff;
							gl.Print(this.cx, yy+256+16, string.Format("Sprite {0} {1} {2} ({3}x{4})", i, mode, fatSprite.TileMapId, tileMap.Columns, tileMap.Rows), HorizontalAlignment.Center, VerticalAlignment.Center);
							break;
						case BasicView.Mode.Bitmap:
							Sprite sprite = fatSprite.Sprite;
							this.renderImage(gl, xx, yy, sprite.Image, sprite.Width, sprite.Height, sprite.TX1, sprite.TY1, sprite.TX2, sprite.TY2);
							gl.Ink = 0xffffffff;
							gl.Print(this.cx, yy+256+16, string.Format("Sprite {0} {1} {2} ({3}x{4})", i, mode, fatSprite.BitmapId, sprite.Width, sprite.Height), HorizontalAlignment.Center, VerticalAlignment.Center);
							break;
						default:
							gl.Ink = 0xffffffff;
							gl.Print(this.cx, yy+256+16, string.Format("Sprite {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
							break;
					}
					gl.Ink = 0xff000000;
					gl.Rectangle(xx-1, yy-1, xx+256, yy+256);
				}
				yy += 256+32;
				if ((yy) > y2)
				{
					break;
				}
			}
		}
		/// <summary>
		/// Only the label and empty frame are drawn for each sound slot.
		/// </summary>
		private void renderSounds(Ortho gl, int x, int y)
		{
			BasicView basicView = this.basicInterpreter.BasicView;
			int sy = this.vsbs[this.tab].Position;
			int xx = this.cx-128;
			gl.Ink = 0xffffffff;
			int yy = y-sy+16;
			for (int i=1; i<=BasicView.MAX_SOUNDS; i++)
			{
				if ((yy+256+32) > y1)
				{
					basicView.DebugSound(i);
					gl.Ink = 0xffffffff;
					gl.Print(this.cx, yy+256+16, string.Format("Sound {0}", i), HorizontalAlignment.Center, VerticalAlignment.Center);
					gl.Ink = 0xff000000;
					gl.Rectangle(xx-1, yy-1, xx+256, yy+256);
				}
				yy += 256+32;
				if ((yy) > y2)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Handles the control buttons. The region numbers are the ids render gives to each
		/// button's hit rectangle. The base handler runs whatever the region is.
		/// </summary>
		public override void onMouseDown(Object from, Object to, int region)
		{
			if (to == this)
			{
				switch (region)
				{
					case -3:		// Play button
						// Play resumes a running program by clearing the pause and step flags, and
						// starts the program if it is not running.
						if (this.basicInterpreter.IsProgramRunning)
						{
							this.basicInterpreter.IsProgramPaused = false;
							this.basicInterpreter.IsProgramSingleStepping = false;
							this.basicInterpreter.TakeStepInProgram = false;
						}
						else
						{
							this.basicInterpreter.RunProgram();
						}
						this.lastLineNumber = -1;
						break;
					case -4:		// Pause button
						if (this.basicInterpreter.IsProgramRunning)
						{
							// Pause puts the cursor and highlight on the current line before
							// pausing, so the listing shows where execution stopped.
							if (this.lineMappings.ContainsKey(currLineNumber))
							{
								int codeLineNumber = this.lineMappings[currLineNumber];
								this.code.MoveCursorToLine(codeLineNumber);
								this.code.HighlightLine = codeLineNumber;
							}
							else
							{
								this.code.HighlightLine = -1;
							}
							this.basicInterpreter.IsProgramPaused = true;
							this.basicInterpreter.IsProgramSingleStepping = false;
							this.basicInterpreter.TakeStepInProgram = false;
							this.lastLineNumber = -1;
						}
						break;
					case -5:		// Slo-Mo button
						if (this.basicInterpreter.IsProgramRunning)
						{
							if (this.lineMappings.ContainsKey(currLineNumber))
							{
								int codeLineNumber = this.lineMappings[currLineNumber];
								this.code.MoveCursorToLine(codeLineNumber);
								this.code.HighlightLine = codeLineNumber;
							}
							else
							{
								this.code.HighlightLine = -1;
							}
							// Slo-Mo asks for one step at once and starts timing the hold.
							// interrupt takes over if the button stays down past one second.
							this.basicInterpreter.IsProgramPaused = false;
							this.basicInterpreter.IsProgramSingleStepping = true;
							this.basicInterpreter.TakeStepInProgram = true;
							this.isButtonDown = true;
							this.lastTime = 0;
							this.sloMo = false;
							this.lastLineNumber = -1;
						}
						break;
					case -6:		// Stop button
						if (this.basicInterpreter.IsProgramRunning)
						{
							this.basicInterpreter.IsProgramPaused = false;
							this.basicInterpreter.IsProgramSingleStepping = false;
							this.basicInterpreter.TakeStepInProgram = false;
							this.basicInterpreter.StopProgram();
							this.lastLineNumber = -1;
						}
						break;
				}
			}
			base.onMouseDown(from, to, region);
		}
		/// <summary>
		/// Releasing the mouse ends any Slo-Mo hold, so repeated steps stop. The single-stepping
		/// state itself stays on.
		/// </summary>
		public override void onMouseUp(Object from, Object to, int region)
		{
			if (to == this)
			{
				this.isButtonDown = false;
				this.lastTime = 0;
				this.sloMo = false;
			}
			base.onMouseUp(from, to, region);
		}
		public override void onMouseWheel(Object from, Object to, int delta)
		{
			if (to == this && this.vsbs[this.tab] != null)
			{
				int sy = this.vsbs[this.tab].Position;
				// Each wheel notch scrolls 200 pixels, with a positive delta moving up. Only the
				// lower bound of 0 is enforced here.
				sy -= delta * 800/4;
				if (sy < 0)
				{
					sy = 0;
				}
				this.vsbs[this.tab].SetPosition(sy);
			}
			base.onMouseWheel(from, to, delta);
		}
		/// <summary>
		/// The arrows cycle through the tabs with wrap-around; from tab 9, the right arrow goes to
		/// tab 0 and shows codeView. Other clicks on this view are not passed to the base handler.
		/// </summary>
		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				switch (region)
				{
					case -2:	// Use the right arrow
						{
							VSB vsb = this.vsbs[this.tab];
							// The old tab's widget is hidden before the index changes, because tab
							// 0 uses codeView and the others use their own scrollbar.
							if (this.tab == 0)
							{
								this.codeView.Hide();
							}
							else
							{
								vsb.Hide();
							}
							this.tab++;
							if (this.tab >= this.tabs.Length)
							{
								this.tab = 0;
							}
							if (this.tab == 0)
							{
								this.codeView.Show();
							}
							else
							{
								vsb = this.vsbs[this.tab];
								vsb.Show();
							}
						}
						break;
					case -1:	// Use the left arrow
						{
							VSB vsb = this.vsbs[this.tab];
							if (this.tab == 0)
							{
								this.codeView.Hide();
							}
							else
							{
								vsb.Hide();
							}
							this.tab--;
							if (this.tab < 0)
							{
								this.tab = this.tabs.Length-1;
							}
							if (this.tab == 0)
							{
								this.codeView.Show();
							}
							else
							{
								vsb = this.vsbs[this.tab];
								vsb.Show();
							}
						}
						break;
				}
			}
			else
			{
				base.onClicked(from, to, region);
			}
		}

		/// <summary>
		/// Runs each tick. While Slo-Mo is held, it enters slow motion after more than 1000 clock
		/// units, then requests another step each time more than 50 units have passed.
		/// </summary>
		protected override void interrupt(int deltaTime)
		{
			base.interrupt(deltaTime);

			if (this.isButtonDown)
			{
				int time = Program.SystemClock;
				// The first tick of a hold records the start time, since mouse-down and mouse-up
				// set lastTime to 0.
				if (this.lastTime == 0)
				{
					this.lastTime = time;
				}
				if (this.sloMo)
				{
					if ((time-this.lastTime) > 50)
					{
						this.basicInterpreter.TakeStepInProgram = true;
						this.lastTime = time;
					}
				}
				else
				{
					if ((time-this.lastTime) > 1000)	// Detect a 1 second hold on Slo-Mo
					{
						this.sloMo = true;
					}
				}
			}
		}

		/// <summary>
		/// On clearVariables it zeroes the cache record, so renderVariables sees a change and
		/// redraws fully unless the new count, position and range are also all zero.
		/// </summary>
		protected override void eventHandler(Event evt)
		{
			base.eventHandler(evt);
			if (evt.Type == "clearVariables")
			{
				this.variablesCnt = 0;
				this.variablesTop = 0;
				this.variablesMax = 0;
			}
		}
		/// <summary>
		/// Draws the chrome: half-transparent top and bottom bars, tab arrows, tab title, control
		/// buttons and separators. It then clips to the content area, draws the active tab, and
		/// finishes with the status line.
		/// </summary>
		protected override void render(Ortho gl)
		{
			base.render(gl);
			Font font = this.sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
			gl.SetFont(font);

			int x = 4;
			int y = 16;

			gl.Ink = 0x80000000;
			gl.RectangleFill(0, 0, width-1, 39);
			gl.RectangleFill(0, height-40, width-1, height-1);

			Image arrow = this.sandbox.GetResourceImage("left");
			gl.Ink = this.IsHoverOnly ? ((this.GetHoverRegion == -1) ? 0xff00ffff : 0xffffffff) : 0xffffffff;
			gl.Stamp(x1+4, y1+y-6, arrow, false);
			// DepthLink tags the ghost rectangle that follows with a region id, and that id is the
			// region the mouse handlers switch on. Resetting it to 0 afterwards keeps later
			// drawing from carrying an arrow's id.
			gl.DepthLink(this.thisId, -1);
			gl.GhostRectangle(x1, y1+y, x1+24, y1+y+24);

			arrow = this.sandbox.GetResourceImage("right");
			gl.Ink = this.IsHoverOnly ? ((this.GetHoverRegion == -2) ? 0xff00ffff : 0xffffffff) : 0xffffffff;
			gl.Stamp(x2-24+4, y1+y-6, arrow, false);
			gl.DepthLink(this.thisId, -2);
			gl.GhostRectangle(x2-24-1, y1+y, x2-1, y1+y+24);

			gl.DepthLink(this.thisId, 0);

			gl.Ink = 0xff00ff00;
			gl.Print(this.cx, y, this.tabs[this.tab], HorizontalAlignment.Center, VerticalAlignment.Top);
			// The content area starts at y = 40, just below the top separator; this is the y
			// passed to every tab renderer.
			y += 24;

			// The four buttons sit 40 pixels apart around cx, each with its own hover colour and
			// region id from -3 to -6.
			gl.Ink = this.IsHoverOnly ? ((this.GetHoverRegion == -3) ? 0xff00ff00 : 0xffffffff) : 0xffffffff;
			gl.Stamp(this.cx-80, this.height-40, this.sandbox.GetResourceImage("BasicPlay"), false);
			gl.DepthLink(this.thisId, -3);
			gl.GhostRectangle(this.cx-80, this.height-40, this.cx-80+39+20, this.height-1);

			gl.Ink = this.IsHoverOnly ? ((this.GetHoverRegion == -4) ? 0xff00ffff : 0xffffffff) : 0xffffffff;
			gl.Stamp(this.cx-40, this.height-40, this.sandbox.GetResourceImage("BasicPause"), false);
			gl.DepthLink(this.thisId, -4);
			gl.GhostRectangle(this.cx-40, this.height-40, this.cx-40+39+20, this.height-1);

			gl.Ink = this.IsHoverOnly ? ((this.GetHoverRegion == -5) ? 0xff0080ff : 0xffffffff) : 0xffffffff;
			gl.Stamp(this.cx, this.height-40, this.sandbox.GetResourceImage("BasicSlow"), false);
			gl.DepthLink(this.thisId, -5);
			gl.GhostRectangle(this.cx, this.height-40, this.cx+0+39+20, this.height-1);

			gl.Ink = this.IsHoverOnly ? ((this.GetHoverRegion == -6) ? 0xff0000ff : 0xffffffff) : 0xffffffff;
			gl.Stamp(this.cx+40, this.height-40, this.sandbox.GetResourceImage("BasicStop"), false);
			gl.DepthLink(this.thisId, -6);
			gl.GhostRectangle(this.cx+40, this.height-40, this.cx+40+39+20, this.height-1);

			gl.DepthLink(this.thisId, 0);

			gl.Ink = 0xff000000;
			gl.Line(1, 39, width-1, 39);
			gl.Line(1, height-40, width-1, height-40);
			// The third separator marks the top of the 25-pixel status strip above the bottom bar.
			gl.Line(1, height-40-25, width-1, height-40-25);

			gl.Ink = 0xffffffff;
			// Clips tab content to the area from the top bar down to the status strip, so scrolled
			// previews cannot draw over the chrome.
			gl.ClipBegin(x1, y, x2, height-40-25, 0x00000000, this.thisId, 1);

			switch (this.tab)
			{
				case 0:
					this.renderCode(gl, x, y);
					break;
				case 1:
					this.renderVariables(gl, x, y);
					break;
				case 2:
					this.renderTileSets(gl, x, y);
					break;
				case 3:
					this.renderTileMaps(gl, x, y);
					break;
				case 4:
					this.renderFonts(gl, x, y);
					break;
				case 5:
					this.renderBitmaps(gl, x, y);
					break;
				case 6:
					this.renderPatterns(gl, x, y);
					break;
				case 7:
					this.renderLayers(gl, x, y);
					break;
				case 8:
					this.renderSprites(gl, x, y);
					break;
				case 9:
					this.renderSounds(gl, x, y);
					break;
			}

			gl.ClipEnd();

			uint programStateColor;
			uint errorStateColor;
			string programState = "";
			string errorState = "";
			// Paused is checked first, then single stepping, then running, so a paused program
			// shows PAUSED even while it is running.
			if (this.basicInterpreter.IsProgramPaused)
			{
				programStateColor = 0xff00ffff;
				programState = "PAUSED";
			}
			else if (this.basicInterpreter.IsProgramSingleStepping)
			{
				programStateColor = 0xff0080ff;
				programState = "SINGLE STEPPING";
			}
			else if (this.basicInterpreter.IsProgramRunning)
			{
				programStateColor = 0xff00ff00;
				programState = "RUNNING";
			}
			else
			{
				programStateColor = 0xff0000ff;
				programState = "STOPPED";
			}
			errorStateColor = 0xffffffff;
			// A current line of 120 and error 0 print as "LN: 00120  ERR: 000".
			errorState = string.Format("LN: {0:D5}  ERR: {1:D3}", currLineNumber, (int)this.basicInterpreter.Error);
			gl.Ink = programStateColor;
			gl.Print(x1+4, height-20-25-5, programState, HorizontalAlignment.Left, VerticalAlignment.Center);
			gl.Ink = errorStateColor;
			gl.Print(x2-4, height-20-25-5, errorState, HorizontalAlignment.Right, VerticalAlignment.Center);
		}

		/// <summary>
		/// Returns every pooled object this view created. The loop starts at 1 because vsbs[0] was
		/// never created.
		/// </summary>
		protected override void shutdown()
		{
			this.basicInterpreter = null;
			for (int i=1; i<this.tabs.Length; i++)
			{
				VSB vsb = this.vsbs[i];
				this.sandbox.ObjectPool.Free(vsb);
				this.vsbs[i] = null;
			}
			this.sandbox.ObjectPool.Free(this.code);
			this.code = null;
			this.sandbox.ObjectPool.Free(this.codeView);
			this.codeView = null;
			this.sandbox.ObjectPool.Free(this.variablesBitmap);
			this.variablesBitmap = null;
			this.sandbox.ObjectPool.Free(this.checkerboard);
			this.checkerboard = null;
			base.shutdown();
			this.tabs = null;
			this.vsbs = null;
		}
	}
}
