using System;
using System.IO;
using BrivoZo.Exec;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid {

	/// <summary>
	/// Provides the definition and behavior of a TileMap object.
	/// </summary>
	public class TileMap : Document {

		//
		// Values
		//

		protected int tileWidth;
		protected int tileHeight;
		protected int width;
		protected int height;
		protected int columns;
		protected int rows;
		protected int size;
		protected uint ink;
		protected uint highlight;
		protected int scx;
		protected int scy;
		protected bool doubleBuffered;
		protected int[] screenData;
		protected uint[] colorData;
		protected uint[] highlightData;
		//
		// Objects
		//
		protected Bitmap bitmap;
		protected Bitmap background;
		protected TileSet tileSet;
		protected int x1;   // viewport window coordinates
		protected int y1;
		protected int x2;
		protected int y2;
		protected int cx;   // viewport window center coordinates
		protected int cy;
		protected bool inSync; // true when bitmap is refreshed



		//
		// Methods
		//

		/// <summary>
		/// Initializes a new instance of the TileMap class.
		/// </summary>
		public TileMap(Sandbox sandbox, int id) : base(sandbox, id) {
			return;
		}

		//
		// Getters/Setters
		//

		/// <summary>
		/// Gets the width of the tile map.
		/// </summary>
		public int Width { 
			get { return width; }
		}

		/// <summary>
		/// Gets the height of the tile map.
		/// </summary>
		public int Height { 
			get { return height; }
		}

		/// <summary>
		/// Gets the columns of the tile map.
		/// </summary>
		public int Columns {
			get { return columns; }
		}

		/// <summary>
		/// Gets the rows of the tile map.
		/// </summary>
		public int Rows {
			get { return rows; }
		}

		/// <summary>
		/// Gets the size of the tile map.
		/// </summary>
		public int Size {
			get { return size; }
		}

		/// <summary>
		/// Gets the ink color of the tile map.
		/// </summary>
		public uint Ink {
			get { return ink; }
			set { ink = value; }
		}

		/// <summary>
		/// Gets the highlight color of the tile map.
		/// </summary>
		public uint Highlight {
			get { return highlight; }
			set { highlight = value; }
		}
		
		/// <summary>
		/// Gets the horizontal scroll region.
		/// </summary>
		public int SCX {
			get { return scx; }
		}

		/// <summary>
		/// Gets the vertical scroll region.
		/// </summary>
		public int SCY {
			get { return scy; }
		}

		/// <summary>
		/// Gets true if the tile map is double buffered; otherwise, false.
		/// </summary>
		public bool DoubleBuffered {
			get { return doubleBuffered; }
		}

		/// <summary>
		/// Gets the screen tile data of the tile map.
		/// </summary>
		public int[] ScreenData {
			get { return screenData; }
		}

		/// <summary>
		/// Gets the ink data of the tile map.
		/// </summary>
		public uint[] ColorData {
			get { return colorData; }
		}

		/// <summary>
		/// Gets the highlight data of the tile map.
		/// </summary>
		public uint[] HighlightData {
			get { return highlightData; }
		}

		/// <summary>
		/// Gets the bitmap of the tile map.
		/// </summary>
		public Bitmap Bitmap {
			get { return bitmap; }
		}

		/// <summary>
		/// Gets the background bitmap of the tile map.
		/// </summary>
		public Bitmap Background {
			get { return background; }
		}

		/// <summary>
		/// Gets the tile set of the tile map.
		/// </summary>
		public TileSet TileSet {
			get { return tileSet; }
		}

		/// <summary>
		/// Gets information about the tile map.
		/// </summary>
		public override string Inspect() {
			return string.Format("TileMap (Resolution: {0}x{1})",
				columns,
				rows
			);
		}

		//
		// Interface
		//

		/// <summary>
		/// Constructs an empty tile map. This is called internally.
		/// 
		/// <code>
		/// TileMap mytilemap = new TileMap
		/// </code>
		/// </summary>
		public void Constructor() {
			// This leaves the arrays and tile set null until a file is loaded or the map is
			// created.
			base.Constructor();
			dataType = DataType.TileMap;
			fileFilter = "TileMap files (*.ltm)|*.ltm";

			//
			// Initialize values
			//
			tileSet = null;
			tileWidth = 0;
			tileHeight = 0;
			width = 0;
			height = 0;
			columns = 0;
			rows = 0;
			size = 0;
			ink = uint.MaxValue;
			highlight = 0u;
			scx = 0;
			scy = 0;
			doubleBuffered = false;
			screenData = null;
			colorData = null;
			highlightData = null;
		}

		/// <summary>
		/// Constructs a TileMap object with the specified columns and rows.
		/// 
		/// <code>
		/// TileMap mytilemap = new TileMap(40, 25, mytileset)
		/// </code>
		/// </summary>
		/// <param name="columns">The tile map columns.</param>
		/// <param name="rows">The tile map rows.</param>
		/// <param name="tileSet">The tile set instance.</param>
		public void Constructor(int columns, int rows, TileSet tileSet) {
			if (tileSet == null) {
				RaiseError(ErrorCode.NullObject);
				return;
			}
			// Everything is checked before base.Constructor runs, so a failed call sets up
			// nothing.
			if (columns < 1 || columns > 256 ||
				rows < 1 || rows > 256) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			base.Constructor();
			dataType = DataType.TileMap;
			fileFilter = "TileMap files (*.ltm)|*.ltm";

			//
			// Initialize values
			//
			tileWidth = tileSet.TileWidth;
			tileHeight = tileSet.TileHeight;
			// For example, 40 × 25 cells with 8 × 8 tiles gives 320 × 200 pixels and 1000 cells.
			width = columns * tileWidth;
			height = rows * tileHeight;
			this.columns = columns;
			this.rows = rows;
			size = columns * rows;
			ink = uint.MaxValue;
			highlight = 0u;
			scx = 0;
			scy = 0;
			doubleBuffered = false;
			screenData = new int[size];
			colorData = new uint[size];
			highlightData = new uint[size];
			// New cells start as tile 32 with full ink and zero highlight, the same defaults Clear
			// and the scroll commands use.
			screenData.Fill(32);
			colorData.Fill(uint.MaxValue);
			highlightData.Fill(0u);
			// The map holds its own pooled copy of the tile set, and shutdown frees it.
			this.tileSet = sandbox.ObjectPool.Copy(tileSet) as TileSet;
			alloc();
			isModified = true;
		}

		/// <summary>
		/// Constructs a TileMap object from the specified file path.
		/// 
		/// <code>
		/// TileMap mytilemap = new TileMap("a path to a tilemap file")
		/// </code>
		/// </summary>
		/// <param name="path">The string path.</param>
		public void Constructor(string path) {
			// Constructor() leaves tileSet null, which makes loadFile fall back to the default
			// tile set.
			Constructor();
			dataType = DataType.TileMap;
			fileFilter = "TileMap files (*.ltm)|*.ltm";
			loadFile(path);
		}

		/// <summary>
		/// Constructs a TileMap object from the specified TileMap object.
		/// 
		/// <code>
		/// TileMap mytilemap = new TileMap(yourtilemap)
		/// </code>
		/// </summary>
		/// <param name="tileMap">The tilemap object.</param>
		public void Constructor(TileMap tileMap) {
			if (tileMap == null) {
				RaiseError(ErrorCode.NullObject);
				return;
			}
			base.Constructor();
			dataType = DataType.TileMap;
			fileFilter = "TileMap files (*.ltm)|*.ltm";

			//
			// Copy other values
			//
			tileWidth = tileMap.tileWidth;
			tileHeight = tileMap.tileHeight;
			width = tileMap.width;
			height = tileMap.height;
			columns = tileMap.columns;
			rows = tileMap.rows;
			size = tileMap.size;
			ink = uint.MaxValue;
			highlight = 0u;
			scx = 0;
			scy = 0;
			doubleBuffered = false;
			// The arrays are cloned so the two maps never share cells. Ink, highlight and scroll
			// are reset, not copied.
			screenData = (int[])tileMap.screenData.Clone();
			colorData = (uint[])tileMap.colorData.Clone();
			highlightData = (uint[])tileMap.highlightData.Clone();
			tileSet     = sandbox.ObjectFactory.NewTileSet(tileMap.tileSet, thisId);
			bitmap      = sandbox.ObjectFactory.NewBitmap(tileMap.bitmap, thisId);
			bitmap.Reset();
			bitmap.Blend();
			background  = sandbox.ObjectFactory.NewBitmap(tileMap.background, thisId);
			background.Reset();
			background.Write();
			// The copied bitmap holds the source's pixels, so a redraw from this map's own cells
			// is forced.
			inSync      = false;
			isModified  = true;
		}

		//
		// Helpers
		//

		private void init() {
			columns = 80;
			rows    = 50;
			initTileSet();

			tileWidth  = tileSet.TileWidth;
			tileHeight = tileSet.TileHeight;
			width      = columns * tileWidth;
			height     = rows * tileHeight;

			size    = columns * rows;
			ink     = uint.MaxValue;
			highlight = 0u;
			scx     = 0;
			scy     = 0;
			doubleBuffered = false;
			screenData = new int[size];
			colorData = new uint[size];
			highlightData = new uint[size];
			screenData.Fill(32);
			colorData.Fill(uint.MaxValue);
			highlightData.Fill(0u);

			alloc();
			isModified = true;
		}

		private void initTileSet() {
			// The default tile set is copied by SetTileSet, so the loaded instance is freed right
			// after.
			var loaded = sandbox.ResourceManager.LoadC64TileSet(thisId);
			SetTileSet(loaded);
			sandbox.ObjectPool.Free(loaded);
			loaded = null;
		}

		protected override void create() {
			initFileStructure();
			init();
			isModified = true;
		}

		protected override void createFile(string path) {
			string filePath = process.FileManager.GetFullPath(path);
			initFileStructure(filePath);
			init();
			// The new map is written to disk straight away, so the file exists as soon as it is
			// created.
			saveFile();
		}

		protected override void loadFile(string path) {
			string filePath = process.FileManager.FindMedia(path);
			if (filePath == "") {
				RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
				return;
			}
			initFileStructure(filePath);
			int fileTileWidth, fileTileHeight, fileWidth, fileHeight, fileColumns, fileRows, fileSize;
			uint fileInk, fileHighlight;
			int fileScx, fileScy;
			int[] fileScreenData;
			uint[] fileColorData, fileHighlightData;
			using (BinaryReader reader = new BinaryReader(File.OpenRead(filePath))) {
				fileTileWidth  = Reader.ReadInt(reader);
				fileTileHeight = Reader.ReadInt(reader);
				fileWidth      = Reader.ReadInt(reader);
				fileHeight     = Reader.ReadInt(reader);
				fileColumns    = Reader.ReadInt(reader);
				fileRows       = Reader.ReadInt(reader);
				fileSize       = Reader.ReadInt(reader);
				fileInk        = Reader.ReadUInt(reader);
				fileHighlight  = Reader.ReadUInt(reader);
				fileScx        = Reader.ReadInt(reader);
				fileScy        = Reader.ReadInt(reader);
				fileScreenData = Reader.ReadIntArray(reader);
				fileColorData  = Reader.ReadUIntArray(reader);
				fileHighlightData = Reader.ReadUIntArray(reader);
			}
			// Every header field and array is read into locals and checked here first, so a file
			// that fails the check leaves the map's current fields as they were.
			if (!isValidLayout(fileTileWidth, fileTileHeight, fileWidth, fileHeight, fileColumns, fileRows, fileSize,
				fileScreenData, fileColorData, fileHighlightData)) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			tileWidth  = fileTileWidth;
			tileHeight = fileTileHeight;
			width      = fileWidth;
			height     = fileHeight;
			columns    = fileColumns;
			rows       = fileRows;
			size       = fileSize;
			ink        = fileInk;
			highlight  = fileHighlight;
			scx        = fileScx;
			scy        = fileScy;
			screenData = fileScreenData;
			colorData  = fileColorData;
			highlightData = fileHighlightData;
			// Maps opened through Constructor(string) come here with no tile set, because
			// Constructor() sets it to null.
			if (tileSet == null) {
				initTileSet();
			}
			alloc();
			// The fields now match the file on disk, so nothing is pending to save.
			isModified = false;
		}

		private bool isValidLayout(int tw, int th, int w, int h, int columnCount, int rowCount, int sz,
			int[] screen, uint[] color, uint[] hl) {
			if (columnCount < 1 || columnCount > 256 || rowCount < 1 || rowCount > 256) { return false; }
			if (tw < 1 || th < 1) { return false; }
			// A file made with other tile dimensions is refused once a tile set is present,
			// because alloc and refreshBitmap step through the bitmap by the tile set's own tile
			// size.
			if (tileSet != null && (tw != tileSet.TileWidth || th != tileSet.TileHeight)) { return false; }
			// The products are taken as long so that a file with huge tile sizes cannot overflow
			// int and wrap round to a value that happens to match the stored width or height.
			if ((long)columnCount * tw != w || (long)rowCount * th != h) { return false; }
			// The three arrays are indexed in step, so all of them must hold exactly columns ×
			// rows cells; for example 40 × 25 gives 1000.
			if ((long)columnCount * rowCount != sz) { return false; }
			if (screen == null || color == null || hl == null) { return false; }
			return screen.Length == sz && color.Length == sz && hl.Length == sz;
		}

		protected override void saveFile() {
			using (BinaryWriter writer = new BinaryWriter(File.Create(base.path))) {
				// The fields are written in the same order loadFile reads them, so any change must
				// be made in both places.
				Writer.Write(writer, tileWidth);
				Writer.Write(writer, tileHeight);
				Writer.Write(writer, width);
				Writer.Write(writer, height);
				Writer.Write(writer, columns);
				Writer.Write(writer, rows);
				Writer.Write(writer, size);
				Writer.Write(writer, ink);
				Writer.Write(writer, highlight);
				Writer.Write(writer, scx);
				Writer.Write(writer, scy);
				Writer.Write(writer, screenData);
				Writer.Write(writer, colorData);
				Writer.Write(writer, highlightData);
			}
			isModified = false;
			BroadcastEvent("dataSaved");
		}

		protected void calcCoordinates() {
			x1 = 0;
			y1 = 0;
			x2 = width - 1;
			y2 = height - 1;
			// This is the midpoint rounded up; with a 320-pixel width, x2 is 319 and cx is
			// ceil(159.5) = 160.
			cx = (int)(Math.Ceiling((double)(x1 + x2) / 2));
			cy = (int)(Math.Ceiling((double)(y1 + y2) / 2));
		}

		/// <summary>
		/// The background bitmap is one pixel per cell and holds the highlight colours, while the
		/// main bitmap holds the drawn tiles.
		/// </summary>
		protected void alloc() {
			if (bitmap == null) {
				bitmap     = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
				background = sandbox.ObjectFactory.NewBitmap(columns, rows, thisId);
				calcCoordinates();
			} else {
				if (width != bitmap.Width || height != bitmap.Height) {
					bitmap.Resize(width, height);
					background.Resize(columns, rows);
					calcCoordinates();
				} else {
					// A bitmap that is already the right size is cleared and reused rather than
					// reallocated.
					bitmap.Clear(0u);
					background.Clear(0u);
				}
			}
			bitmap.Reset();
			bitmap.Blend();
			background.Reset();
			background.Write();
			// This forces the next Refresh to redraw every cell into the newly allocated or
			// cleared bitmap.
			inSync = false;
		}

		protected void rollDown(int x1, int y1, int x2, int y2) {
			for (int col = x1; col <= x2; col++) {
				int src = (y2 - 1) * columns + col;
				int dest = y2 * columns + col;
				int screen = screenData[dest];
				uint color = colorData[dest];
				uint highlight = highlightData[dest];
				// save bottom cell.
				for (int row = y2; row >= (y1 + 1); row--) {
					screenData[dest] = screenData[src];
					colorData[dest] = colorData[src];
					highlightData[dest] = highlightData[src];
					src -= columns;
					dest -= columns;
				}
				// rotate last cell to top.
				screenData[dest] = screen;
				colorData[dest] = color;
				highlightData[dest] = highlight;
			}
			isModified = true;
		}

		protected void rollLeft(int x1, int y1, int x2, int y2) {
			for (int row = y1; row <= y2; row++) {
				int src = row * columns + x1 + 1;
				int dest = row * columns + x1;
				int screen = screenData[dest];
				uint color = colorData[dest];
				uint highlight = highlightData[dest];
				// save left cell.
				for (int col = x1; col <= x2 - 1; col++) {
					screenData[dest] = screenData[src];
					colorData[dest] = colorData[src];
					highlightData[dest] = highlightData[src];
					src++;
					dest++;
				}
				// rotate last cell to left.
				screenData[dest] = screen;
				colorData[dest] = color;
				highlightData[dest] = highlight;
			}
			isModified = true;
		}

		protected void rollRight(int x1, int y1, int x2, int y2) {
			for (int row = y1; row <= y2; row++) {
				int src = row * columns + x2 - 1;
				int dest = row * columns + x2;
				int screen = screenData[dest];
				uint color = colorData[dest];
				uint highlight = highlightData[dest];
				// save right cell.
				for (int col = x2; col >= (x1 + 1); col--) {
					screenData[dest] = screenData[src];
					colorData[dest] = colorData[src];
					highlightData[dest] = highlightData[src];
					src--;
					dest--;
				}
				// rotate last cell to right.
				screenData[dest] = screen;
				colorData[dest] = color;
				highlightData[dest] = highlight;
			}
			isModified = true;
		}

		protected void rollUp(int x1, int y1, int x2, int y2) {
			for (int col = x1; col <= x2; col++) {
				int src = (y1 + 1) * columns + col;
				int dest = y1 * columns + col;
				int screen = screenData[dest];
				uint color = colorData[dest];
				uint highlight = highlightData[dest];
				// save top cell.
				for (int row = y1 + 1; row <= y2; row++) {
					screenData[dest] = screenData[src];
					colorData[dest] = colorData[src];
					highlightData[dest] = highlightData[src];
					src += columns;
					dest += columns;
				}
				// rotate first cell to bottom.
				screenData[dest] = screen;
				colorData[dest] = color;
				highlightData[dest] = highlight;
			}
			isModified = true;
		}

		protected void scrollDown(int x1, int y1, int x2, int y2) {
			for (int col = x1; col <= x2; col++) {
				int src = (y2 - 1) * columns + col;
				int dest = y2 * columns + col;
				// shift cells down.
				for (int row = y2; row >= (y1 + 1); row--) {
					screenData[dest] = screenData[src];
					colorData[dest] = colorData[src];
					highlightData[dest] = highlightData[src];
					src -= columns;
					dest -= columns;
				}
				// erase top cell.
				screenData[dest] = 32;
				colorData[dest] = 0xffffffff;
				highlightData[dest] = 0u;
			}
			isModified = true;
		}

		protected void scrollLeft(int x1, int y1, int x2, int y2) {
			for (int row = y1; row <= y2; row++) {
				int src = row * columns + x1 + 1;
				int dest = row * columns + x1;
				// shift cells left.
				for (int col = x1; col <= x2 - 1; col++) {
					screenData[dest] = screenData[src];
					colorData[dest] = colorData[src];
					highlightData[dest] = highlightData[src];
					src++;
					dest++;
				}
				// erase right cell.
				screenData[dest] = 32;
				colorData[dest] = 0xffffffff;
				highlightData[dest] = 0u;
			}
			isModified = true;
		}

		protected void scrollRight(int x1, int y1, int x2, int y2) {
			for (int row = y1; row <= y2; row++) {
				int src = row * columns + x2 - 1;
				int dest = row * columns + x2;
				// shift cells right.
				for (int col = x2; col >= (x1 + 1); col--) {
					screenData[dest] = screenData[src];
					colorData[dest] = colorData[src];
					highlightData[dest] = highlightData[src];
					src--;
					dest--;
				}
				// erase left cell.
				screenData[dest] = 32;
				colorData[dest] = 0xffffffff;
				highlightData[dest] = 0u;
			}
			isModified = true;
		}

		protected void scrollUp(int x1, int y1, int x2, int y2) {
			for (int col = x1; col <= x2; col++) {
				int src = (y1 + 1) * columns + col;
				int dest = y1 * columns + col;
				// shift cells up.
				for (int row = y1 + 1; row <= y2; row++) {
					screenData[dest] = screenData[src];
					colorData[dest] = colorData[src];
					highlightData[dest] = highlightData[src];
					src += columns;
					dest += columns;
				}
				// erase bottom cell.
				screenData[dest] = 32;
				colorData[dest] = 0xffffffff;
				highlightData[dest] = 0u;
			}
			isModified = true;
		}

		/// <summary>
		/// Returns true when the rectangle lies wholly outside the grid, which tells the caller to
		/// do nothing. Otherwise the corners are put in order and clamped. For example, with 40
		/// columns, x1 = -5 and x2 = 50 become 0 and 39.
		/// </summary>
		private bool window(ref int x1, ref int y1, ref int x2, ref int y2) {
			// validate columns
			if (x1 > x2) { Util.Swap(ref x1, ref x2); }
			if (x2 >= 0 && x1 < columns) {
				x1 = Math.Max(x1, 0);
				x2 = Math.Min(x2, columns - 1);
			} else {
				return true;
			}
			// validate rows
			if (y1 > y2) { Util.Swap(ref y1, ref y2); }
			if (y2 >= 0 && y1 < rows) {
				y1 = Math.Max(y1, 0);
				y2 = Math.Min(y2, rows - 1);
			} else {
				return true;
			}
			return false;
		}

		//
		// Public Commands
		//

		/// <summary>
		/// Clears the screen data with the specified tile and erases the colors and highlights.
		/// </summary>
		/// <param name="tile">The screen tile index number.</param>
		public void Clear(int tile = 32) {
			// The tile number is written without checking it against the tile set, unlike Fill and
			// Poke.
			screenData.Fill(tile);
			colorData.Fill(uint.MaxValue);
			highlightData.Fill(0u);
			isModified = true;
		}

		/// <summary>
		/// Sets the tile map to a double buffered state.
		/// 
		/// <code>
		/// tilemap.DoubleBuffer();
		/// </code>
		/// </summary>
		public void DoubleBuffer() {
			// This draws the current cells at once and then clears them for the first frame.
			doubleBuffered = true;
			SwapBuffers();
		}

		/// <summary>
		/// Fills the tiles in the specified rectangle with the current ink and highlight color. 
		/// You must specify a valid screen tile number for it to show up.
		/// <code>
		/// tilemap.Fill(86, 0, 0, columns - 1, rows - 1);
		/// </code>
		/// </summary>
		/// <param name="tile">The screen tile index number.</param>
		/// <param name="x1">The x-position.</param>
		/// <param name="y1">The y-position.</param>
		/// <param name="x2">The x-position.</param>
		/// <param name="y2">The y-position.</param>
		public void Fill(int tile, int x1, int y1, int x2, int y2) {
			// The tile is checked before the window, so a bad tile number is reported even when
			// the rectangle lies off the grid.
			if (tile < 0 || tile >= tileSet.MaxTileCount) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}

			if (window(ref x1, ref y1, ref x2, ref y2)) {
				return;
			}

			for (int row = y1; row <= y2; row++) {
				// Cells are stored row by row; with 40 columns, cell (3, 2) is at index 83.
				int dest = row * columns + x1;
				for (int col = x1; col <= x2; col++) {
					screenData[dest] = tile;
					colorData[dest] = ink;
					highlightData[dest] = highlight;
					dest++;
				}
			}

			isModified = true;
		}

		/// <summary>
		/// Gets the tile at the specified 2D coordinate.
		/// 
		/// <code>
		/// int tile = tilemap.GetTile(0, 0);
		/// </code>
		/// </summary>
		/// <param name="x">The horizontal position.</param>
		/// <param name="y">The vertical position.</param>
		public int GetTile(int x, int y) {
			// An error returns 0, which is also a valid tile number.
			if (x < 0 || x >= columns || y < 0 || y >= rows) {
				RaiseError(ErrorCode.IllegalQuantity);
				return 0;
			}
			int i = y * columns + x;
			return screenData[i];
		}

		/// <summary>
		/// Looks up the specified character in the tile set character table.
		/// 
		/// <code>
		/// int newChar = tilemap.LookupChar('x');
		/// </code>
		/// </summary>
		/// <param name="ch">The character.</param>
		public int LookupChar(int ch) {
			return tileSet.LookupChar(ch);
		}

		/// <summary>
		/// Looks up all character data in the string against the 
		/// tile set character table to get new values.
		/// </summary>
		/// <param name="text">The text to look up.</param>
		public string LookupChar(string text) {
			string output = "";
			foreach (char ch in text) {
				int tile = tileSet.LookupChar(ch);
				// Each tile number is stored as a char, so the result can be passed straight to
				// PutTiles.
				output += ((char)tile).ToString();
			}
			return output;
		}

		/// <summary>
		/// Gets the highlight color at the specified index.
		/// 
		/// <code>
		/// uint highlightData = tilemap.PeekHighlight(3);
		/// </code>
		/// </summary>
		/// <param name="index">The index in the tile map data.</param>
		public uint PeekHighlight(int index) {
			// Index is row × columns + column, in the range 0 to size − 1. An error returns 0.
			if (index < 0 || index >= size) {
				RaiseError(ErrorCode.IllegalQuantity);
				return 0;
			}
			return highlightData[index];
		}

		/// <summary>
		/// Gets the ink color at the specified index.
		/// 
		/// <code>
		/// uint color = tilemap.PeekInk(3);
		/// </code>
		/// </summary>
		/// <param name="index">The index in the tile map data.</param>
		public uint PeekInk(int index) {
			if (index < 0 || index >= size) {
				RaiseError(ErrorCode.IllegalQuantity);
				return 0;
			}
			return colorData[index];
		}

		/// <summary>
		/// Gets the screen tile number at the specified index.
		/// 
		/// <code>
		/// int tile = tilemap.PeekTile(3);
		/// </code>
		/// </summary>
		/// <param name="index">The index in the tile map data.</param>
		public int PeekTile(int index) {
			if (index < 0 || index >= size) {
				RaiseError(ErrorCode.IllegalQuantity);
				return 0;
			}
			return screenData[index];
		}

		/// <summary>
		/// Sets the tile data at the specified index.
		/// </summary>
		/// <param name="index">The index in the tile map data.</param>
		/// <param name="tile">The screen tile index.</param>
		/// <param name="ink">The ink color.</param>
		/// <param name="highlight">The highlight color.</param>
		public void Poke(int index, int tile, uint ink, uint highlight) {
			if (index < 0 || index >= size) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}

			// Nothing is written unless both the index and the tile pass their checks.
			if (tile < 0 || tile >= tileSet.MaxTileCount) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}

			screenData[index] = tile;
			colorData[index] = ink;
			highlightData[index] = highlight;
			isModified = true;
		}

		/// <summary>
		/// Sets the highlight color at the specified index.
		/// 
		/// <code>
		/// tilemap.PokeHighlight(3, 752);
		/// </code>
		/// </summary>
		/// <param name="index">The index in the tile map data.</param>
		/// <param name="highlight">The highlight color.</param>
		public void PokeHighlight(int index, uint highlight) {
			if (index < 0 || index >= size) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			highlightData[index] = highlight;
			isModified = true;
		}

		/// <summary>
		/// Sets the ink color at the specified index.
		/// 
		/// <code>
		/// tilemap.PokeInk(3, yourColor);
		/// </code>
		/// </summary>
		/// <param name="index">The index in the tile map data.</param>
		/// <param name="ink">The ink color.</param>
		public void PokeInk(int index, uint ink) {
			if (index < 0 || index >= size) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			colorData[index] = ink;
			isModified = true;
		}

		/// <summary>
		/// Sets the screen tile number at the specified index.
		/// 
		/// <code>
		/// tilemap.PokeTile(3, 374);
		/// </code>
		/// </summary>
		/// <param name="index">The index in the tile map data.</param>
		/// <param name="tile">The screen tile index.</param>
		public void PokeTile(int index, int tile) {
			if (index < 0 || index >= size) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}

			if (tile < 0 || tile >= tileSet.MaxTileCount) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}

			screenData[index] = tile;
			isModified = true;
		}

		/// <summary>
		/// Puts the screen tile number at the specified 2D coordinate.
		/// 
		/// <code>
		/// tilemap.PutTile(0, 0, 93);
		/// </code>
		/// </summary>
		/// <param name="x">The horizontal position.</param>
		/// <param name="y">The vertical position.</param>
		/// <param name="tile">The screen tile index.</param>
		public void PutTile(int x, int y, int tile, bool writeColors = false) {
			if (tile < 0 || tile >= tileSet.MaxTileCount) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}

			// Coordinates off the grid are ignored without an error, unlike GetTile, which reports
			// them.
			if (x < 0 || x >= columns ||
				y < 0 || y >= rows) {
				return;
			}

			int index = y * columns + x;
			screenData[index] = tile;
			if (writeColors) {
				colorData[index] = ink;
				highlightData[index] = highlight;
			}
			isModified = true;
		}

		/// <summary>
		/// Puts the screen tile number at the specified 2D coordinate.
		/// 
		/// <code>
		/// tilemap.PutTiles(0, 0, "abcdef", false);
		/// </code>
		/// </summary>
		/// <param name="x">The horizontal position.</param>
		/// <param name="y">The vertical position.</param>
		/// <param name="tiles">The tiles.</param>
		public void PutTiles(int x, int y, string tiles, bool writeColors = false) {
			// Every character is checked before any cell is written, so one bad character leaves
			// the row untouched.
			foreach (char t in tiles) {
				if (t < 0 || t >= tileSet.MaxTileCount) {
					RaiseError(ErrorCode.IllegalQuantity);
					return;
				}
			}

			if (y < 0 || y >= rows) {
				return;
			}

			// index moves along with x and is never wrapped, so text runs along one row only.
			// Characters left of column 0 or past the last column are skipped; for example, x = -2
			// with "abcd" puts c and d in columns 0 and 1.
			int index = y * columns + x;

			foreach (char t in tiles) {
				if (x >= 0 && x < columns) {
					screenData[index] = t;
					if (writeColors) {
						colorData[index] = ink;
						highlightData[index] = highlight;
					}
					isModified = true;
				}
				x++;
				index++;
			}
		}

		/// <summary>
		/// Rolls the window clockwise or counter-clockwise 
		/// by the specified scroll direction and number of columns/rows.
		/// 
		/// <code>
		/// tilemap.Roll(1, 1);
		/// </code>
		/// </summary>
		/// <param name="scrollDirection">The scroll direction.</param>
		/// <param name="count">The scroll count.</param>
		public void Roll(ScrollDirection scrollDirection, int count = 1) {
			Roll(scrollDirection, 0, 0, columns - 1, rows - 1, count);
		}

		/// <summary>
		/// Rolls the window clockwise or counter-clockwise 
		/// by the specified scroll direction and number of columns/rows.
		/// 
		/// <code>
		/// tilemap.Roll(1, 0, 0, 5, 5);
		/// </code>
		/// </summary>
		/// <param name="scrollDirection">The scroll direction.</param>
		/// <param name="x1">The x-position.</param>
		/// <param name="y1">The y-position.</param>
		/// <param name="x2">The x-position.</param>
		/// <param name="y2">The y-position.</param>
		/// <param name="count">The scroll count.</param>
		public void Roll(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
			if (x1 < 0 || x1 >= columns || x2 < 0 || x2 >= columns) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (y1 < 0 || y1 >= rows || y2 < 0 || y2 >= rows) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (count < 0 || count > 255) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}

			if (x1 > x2) { Util.Swap(ref x1, ref x2); }
			if (y1 > y2) { Util.Swap(ref y1, ref y2); }

			// Each pass moves the window by one cell. A count of 0 changes nothing, and an unknown
			// direction is only reported when count is above zero.
			while (count > 0) {
				switch (scrollDirection) {
					case ScrollDirection.Up:
						rollUp(x1, y1, x2, y2);
						break;
					case ScrollDirection.Down:
						rollDown(x1, y1, x2, y2);
						break;
					case ScrollDirection.Left:
						rollLeft(x1, y1, x2, y2);
						break;
					case ScrollDirection.Right:
						rollRight(x1, y1, x2, y2);
						break;
					default:
						RaiseError(ErrorCode.IllegalQuantity);
						return;
				}
				count--;
			}
		}

		/// <summary>
		/// Scrolls the window in the specified direction by a number of columns/rows.
		/// 
		/// <code>
		/// tilemap.Scroll(1);
		/// </code>
		/// </summary>
		/// <param name="scrollDirection">The scroll direction.</param>
		/// <param name="count">The scroll count.</param>
		public void Scroll(ScrollDirection scrollDirection, int count = 1) {
			Scroll(scrollDirection, 0, 0, columns - 1, rows - 1, count);
		}

		/// <summary>
		/// Scrolls the window in the specified direction by a number of columns/rows.
		/// 
		/// <code>
		/// tilemap.Scroll(0, 0, 5, 5);
		/// </code>
		/// </summary>
		/// <param name="scrollDirection">The scroll diection.</param>
		/// <param name="x1">The x-position.</param>
		/// <param name="y1">The y-position.</param>
		/// <param name="x2">The x-position.</param>
		/// <param name="y2">The y-position.</param>
		/// <param name="count">The scroll count.</param>
		public void Scroll(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
			if (x1 < 0 || x1 >= columns || x2 < 0 || x2 >= columns) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (y1 < 0 || y1 >= rows || y2 < 0 || y2 >= rows) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			if (count < 0 || count > 255) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}

			if (x1 > x2) { Util.Swap(ref x1, ref x2); }
			if (y1 > y2) { Util.Swap(ref y1, ref y2); }

			// Each pass moves the window by one cell and erases the cells it uncovers. A count of
			// 0 changes nothing.
			while (count > 0) {
				switch (scrollDirection) {
					case ScrollDirection.Up:
						scrollUp(x1, y1, x2, y2);
						break;
					case ScrollDirection.Down:
						scrollDown(x1, y1, x2, y2);
						break;
					case ScrollDirection.Left:
						scrollLeft(x1, y1, x2, y2);
						break;
					case ScrollDirection.Right:
						scrollRight(x1, y1, x2, y2);
						break;
					default:
						RaiseError(ErrorCode.IllegalQuantity);
						return;
				}
				count--;
			}
		}

		/// <summary>
		/// Sets the tile set to use for the tile map.
		/// </summary>
		/// <param name="tileSet">The tile set instance.</param>
		public void SetTileSet(TileSet tileSet) {
			if (tileSet == null) {
				RaiseError(ErrorCode.NullObject);
				return;
			}

			// This compares references only. The map keeps its own copy from the pool and frees
			// its old one, so the caller still owns and must free the object it passed in.
			if (this.tileSet != tileSet) {
				// Free old TileSet
				sandbox.ObjectPool.Free(this.tileSet);
				this.tileSet = null;
				this.tileSet = sandbox.ObjectPool.Copy(tileSet) as TileSet;
				tileWidth = tileSet.TileWidth;
				tileHeight = tileSet.TileHeight;
				// The pixel size follows the new tile size, and alloc resizes the bitmap to match.
				// For example, 40 × 25 cells with 8 × 8 tiles gives 320 × 200.
				width = columns * tileWidth;
				height = rows * tileHeight;
				alloc();
				isModified = true;
			}
		}

		/// <summary>
		/// Shifts the scroll register in pixels.
		/// </summary>
		/// <param name="scx">The horizontal scroll offset in pixels.</param>
		/// <param name="scy">The vertical scroll offset in pixels.</param>
		public void Shift(int scx, int scy) {
			// Offsets are in pixels, from 0 up to one less than the bitmap width or height.
			if (scx < 0 || scx >= width ||
				scy < 0 || scy >= height) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			this.scx = scx;
			this.scy = scy;
		}

		/// <summary>
		/// Sets the tile map to a single buffered state.
		/// 
		/// <code>
		/// tilemap.SingleBuffer();
		/// </code>
		/// </summary>
		public void SingleBuffer() {
			// This draws the current cells once, and no clear follows because doubleBuffered is
			// already false.
			doubleBuffered = false;
			SwapBuffers();
		}

		/// <summary>
		/// Swaps the bitmap buffer for a double buffered tile map.
		/// </summary>
		public void SwapBuffers(bool clearScreen = true) {
			// The frame is drawn before the cells are cleared, so the bitmap shows the finished
			// frame while the data starts blank for the next one. The clear sets isModified, but
			// the blank data is only drawn by the next Refresh.
			Refresh();
			if (clearScreen && doubleBuffered) {
				Clear();
			}
		}

		/// <summary>
		/// Renders the bitmap with the properties of the tile map.
		/// </summary>
		public void Refresh() {

			// Without a tile image nothing is drawn, and inSync and isModified are left as they
			// are.
			if (tileSet.Image == null) {
				return;
			}

			// A tile image that has changed since it was last synced forces a full redraw, even
			// when the cells are unchanged.
			if (!tileSet.Image.IsRefreshed) {
				inSync = false;
				tileSet.Image.Sync();
			}

			// Refresh takes isModified into inSync and clears it. Any change made after this point
			// turns it back on and is drawn by the next Refresh.
			if (isModified) {
				inSync = false;
				isModified = false;
			}

			if (!inSync) {
				refreshBitmap();
				refreshBackground();
				inSync = true;
			}

		}

		protected void refreshBackground() {
			int index = 0;
			for (int row = 0; row < rows; row++) {
				for (int col = 0; col < columns; col++) {
					// Cells and background pixels share the same row-major index, because the
					// background is exactly columns × rows.
					background.Data[index] = highlightData[index];
					index++;
				}
			}
			background.IsModified = true;
			background.IsRefreshed = false;
		}

		protected void refreshBitmap() {
			GLTexture   texture    = bitmap.GLTexture;
			GLTileSet   tileSetImg = tileSet.GLTileSet;
			uint[]      tileData   = tileSetImg.Texture.Data;
			uint[]      data       = texture.Data;

			int index = 0;
			// x and y start at the window origin that calcCoordinates set, and they advance one
			// tile per cell.
			int x     = x1;
			int y     = y1;
			for (int row = 0; row < rows; row++) {
				for (int col = 0; col < columns; col++) {

					int   tile = screenData[index];
					uint  color = colorData[index];
					uint  hl = highlightData[index];

					// A tile number outside the tile set, or a tile without a texture, leaves that
					// cell's pixels as the last draw left them.
					if (tile >= 0 && tile < tileSetImg.Tiles.Length) {

						GLTile glTile = tileSetImg.Tiles[tile];
						if (glTile.Texture != null) {

							// Gets source pixels and destination pixels of tile image
							int src = (glTile.Y1 * glTile.Texture.Width) + glTile.X1;
							int dest = (y     * texture.Width)  + x;
							// Gets the width of the right side of the tile (area to skip)
							int wrap  = glTile.Texture.Width - tileSetImg.TileWidth;
							// Gets the width of the destination row outside the tile (area to skip)
							int skip  = texture.Width        - tileSetImg.TileWidth;

							// The wrap and skip steps only line up when the tile spans exactly
							// TileWidth × TileHeight pixels. For example, with a 128-pixel-wide
							// tile texture, 8-pixel tiles and a 320-pixel bitmap, wrap is 120 and
							// skip is 312.
							for (int j = glTile.Y1; j < glTile.Y2; j++) {
								for (int i = glTile.X1; i < glTile.X2; i++) {

									uint pixel = tileData[src];
									// A zero source pixel is written as 0 and so stays
									// transparent. Any other pixel is mixed with the cell's ink,
									// so the tile image gives the shape and colorData gives the
									// tint.
									if (pixel != 0u) {
										data[dest] = Sprockets.Color.Mix(pixel, color);
									} else {
										data[dest] = 0u;
									}
									src++;
									dest++;

								}
								src  += wrap;   // Skip right side of the original image
								dest += skip;   // Skip to the next row of the destination

							}

						}
					
					}

					index++;
					x += tileSetImg.TileWidth;

				}

				x = x1;
				y += tileSetImg.TileHeight;

			}

			bitmap.IsModified = true;
			bitmap.IsRefreshed = false;
		}

		/// <summary>
		/// Shuts down the tile map and frees its objects.
		/// </summary>
		protected override void shutdown() {
			
			//
			// Free all objects
			//
			sandbox.ObjectPool.Free(bitmap);
			// Each pooled object is freed here, before the base shutdown.
			bitmap = null;
			
			sandbox.ObjectPool.Free(background);
			background = null;

			sandbox.ObjectPool.Free(tileSet);
			tileSet = null;

			//
			// Free parent
			//
			base.shutdown();

			//
			// Clean up values
			//
			screenData    = null;
			colorData     = null;
			highlightData = null;

		}

	}

}
