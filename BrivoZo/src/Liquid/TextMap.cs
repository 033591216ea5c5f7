/*
 * Keeps a character grid in four parallel row-major arrays (character, ink colour, highlight
 * colour and attribute bits per cell, at index y * columns + x) plus one flag per row that joins a
 * row to the next, and draws the grid as tile images. Printing, scrolling, rolling and key editing
 * change only those arrays and set isModified. Refresh redraws the whole bitmap from the tile set,
 * and copies highlights one pixel per cell into the background bitmap, when something changed or
 * the blink phase flipped. Line and number input is a polled state machine: InputLine, InputNumber
 * or InputBasicLine start a wait, key events edit the row until Enter sets state 2, and the next
 * poll returns false and sets the process running again. saveFile and loadFile write and read the
 * header fields and arrays in one fixed order. The map keeps its own pooled copy of the tile set
 * and frees it when the tile set is replaced or at shutdown.
 */
using System;
using System.IO;
using OpenTK;

using BrivoZo.Exec;
using BrivoZo.Sprockets;
using static BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid
{
	public class TextMap: Document
	{
		/// <summary>
		/// Chooses how onKeyDown treats keys: Text edits only the input buffer that started at
		/// cursorStart, while BASIC edits the screen cells directly across a logical line.
		/// </summary>
		public enum EditMode
		{
			None = 0,
			Text,
			BASIC
		}
		
		/// <summary>
		/// Set to BASIC by InputBasicLine and set back to Text when that input finishes or EndInput
		/// runs.
		/// </summary>
		protected EditMode editMode;

		protected int tileWidth;
		protected int tileHeight;

		protected int width;
		protected int height;
		
		/// <summary>
		/// Grid size in cells, each limited to 1..256 when created or loaded; size is always
		/// columns * rows and is the length of each per-cell array.
		/// </summary>
		protected int columns;
		protected int rows;
		protected int size;
		
		protected uint ink;
		protected uint highlight;
		
		/// <summary>
		/// Attribute bits stamped on each printed cell; the Blink, Bold and Underline methods set
		/// and clear them one bit at a time.
		/// </summary>
		protected int attributes;
		
		protected bool autoScroll;
		/// <summary>
		/// Pixel offsets stored by Shift and saved with the file; each stays within 0..width-1 and
		/// 0..height-1.
		/// </summary>
		protected int scx;
		protected int scy;
		
		protected bool showCursor;
		protected uint cursorColor;
		protected int cursorX;
		protected int cursorY;

		/// <summary>
		/// Input state: 0 idle, 1 waiting for Enter, 2 finished but not yet collected by the next
		/// poll of an Input method.
		/// </summary>
		protected int state;
		protected bool cursorInsertMode;
		protected bool numberMode;
		/// <summary>
		/// cursorX when the input started; realIndex in onKeyDown is cursorX minus this, so it is
		/// the position inside inputBuffer.
		/// </summary>
		protected int cursorStart;
		protected int inputBufferLength;
		protected String inputBuffer;
		/// <summary>
		/// Set to columns - cursorStart when input starts; the buffer holds at most one fewer
		/// character than this.
		/// </summary>
		protected int maximumInputBufferLength;
		
		/// <summary>
		/// Set by refreshBitmap when any drawn cell has a blink attribute, so Refresh knows that a
		/// blink phase flip needs a redraw.
		/// </summary>
		protected bool isAnyTileBlinking;
		protected bool blink;
		protected bool lastBlink;
		
		/// <summary>
		/// Per-cell character codes; 0x20 marks an empty cell throughout this class.
		/// </summary>
		protected int[] screenData;
		protected uint[] colorData;
		protected uint[] highlightData;
		protected int[] attributeData;
		
		/// <summary>
		/// One flag per row: true means the row continues on the next row as one logical line, for
		/// wrapped printing and BASIC editing.
		/// </summary>
		protected bool[] logicalLine;
		
		/// <summary>
		/// bitmap holds width x height pixels of drawn tiles; background holds one pixel per cell,
		/// taken from highlightData.
		/// </summary>
		protected Bitmap bitmap;
		protected Bitmap background;
		protected TileSet tileSet;

		/// <summary>
		/// Pixel bounds set by calcCoordinates: x1,y1 is the top-left corner where drawing starts,
		/// x2,y2 the last pixel, and cx,cy the centre.
		/// </summary>
		protected int x1;
		protected int y1;
		protected int x2;
		protected int y2;
		protected int cx;
		protected int cy;

		/// <summary>
		/// False means the bitmaps no longer match the arrays; Refresh redraws only while it is
		/// false.
		/// </summary>
		protected bool inSync;
		
		public int Width {
			get { return width; }
		}
		
		public int Height {
			get { return height; }
		}
		
		public int Columns {
			get { return columns; }
		}
		
		public int Rows {
			get { return rows; }
		}
		
		public uint Ink {
			get { return ink; }
			set { ink = value; }
		}
		
		public uint Highlight {
			get { return highlight; }
			set { highlight = value; }
		}
		
		public bool IsBlink {
			get { return ((attributes & (int)TextMapAttribute.Blink) != 0); }
		}
		
		public bool IsBold {
			get { return ((attributes & (int)TextMapAttribute.Bold) != 0); }
		}
		
		public bool IsUnderline {
			get { return ((attributes & (int)TextMapAttribute.Underline) != 0); }
		}
		
		public bool AutoScroll {
			get { return autoScroll; }
			set { autoScroll = value; }
		}
		
		public int SCX {
			get { return scx; }
		}
		
		public int SCY {
			get { return scy; }
		}
		
		public bool ShowCursor {
			get { return showCursor; }
			set { showCursor = value; }
		}
		
		public uint CursorColor {
			get { return cursorColor; }
			set { cursorColor = value; }
		}
		
		public int CursorX {
			get { return cursorX; }
		}
		
		public int CursorY {
			get { return cursorY; }
		}
		
		public int State {
			get { return state; }
		}
		
		public bool CursorInsertMode {
			get { return cursorInsertMode; }
		}
		
		public String InputBuffer {
			get { return inputBuffer; }
		}
		
		public int[] ScreenData {
			get { return screenData; }
		}
		
		public uint[] ColorData {
			get { return colorData; }
		}

		public uint[] HighlightData {
			get { return highlightData; }
		}
		
		public int[] AttributeData {
			get { return attributeData; }
		}
		
		public bool[] LogicalLine {
			get { return logicalLine; }
		}
		
		public Bitmap Bitmap {
			get { return bitmap; }
		}
		
		public Bitmap Background {
			get { return background; }
		}
		
		public TileSet TileSet {
			get { return tileSet; }
		}

		public TextMap(Sandbox sandbox, int id) : base(sandbox, id)
		{
		}
		
		public override string Inspect()
		{
			return String.Format("TextMap (Resolution: {0}x{1})", columns, rows);
		}
		
		/// <summary>
		/// Resets every field to its empty default and leaves all arrays null; the other
		/// constructors call it first and then fill in the real values.
		/// </summary>
		public void Constructor()
		{
			base.Constructor();
			dataType = DataType.TextMap;
			fileFilter = "TextMap files (*.lxm)|*.lxm";

			editMode = EditMode.Text;
			
			tileWidth = 0;
			tileHeight = 0;
			
			width = 0;
			height = 0;
			
			columns = 0;
			rows = 0;
			size = 0;
			
			ink = 0xffffffff;
			highlight = 0;
			
			attributes = 0;
			
			autoScroll = true;

			showCursor = false;
			cursorColor = 0xff00ffff;
			cursorX = 0;
			cursorY = 0;

			state = 0;
			numberMode = false;
			cursorStart = 0;
			inputBufferLength = 0;
			inputBuffer = "";
			maximumInputBufferLength = 0;

			isAnyTileBlinking = false;
			// Starts the blink phase from the clock the same way Refresh does, so the first
			// Refresh does not report a false phase change.
			blink = ((process.Clock / 1000) % 1000) >= 500;
			lastBlink = false;

			screenData = null;
			colorData = null;
			highlightData = null;
			attributeData = null;

			logicalLine = null;
		}
		
		/// <summary>
		/// Checks the tile set and grid size before anything else, so on error the object keeps its
		/// previous state. Builds a grid of blank white cells with no highlight and no attributes,
		/// keeps a pooled copy of the tile set that this map then owns, and sets the pixel size to
		/// cells times tile size, e.g. 40 x 25 cells with 8x8 tiles gives 320 x 200.
		/// </summary>
		public void Constructor(int columns, int rows, TileSet tileSet)
		{
		
			if (tileSet == null) {
				RaiseError(ErrorCode.NullObject);
				return;
			}

			if (columns < 1 || columns > 256 || rows < 1 || rows > 256) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			
			Constructor();
			dataType = DataType.TextMap;
			fileFilter = "TextMap files (*.lxm)|*.lxm";
			
			editMode = EditMode.Text;
			
			tileWidth = tileSet.TileWidth;
			tileHeight = tileSet.TileHeight;
			
			width = (columns * tileWidth);
			height = (rows * tileHeight);
			
			this.columns = columns;
			this.rows = rows;
			size = (columns * rows);
			
			ink = 0xffffffff;
			highlight = 0;
			
			attributes = 0;
			
			autoScroll = true;

			showCursor = false;
			cursorColor = 0xff00ffff;
			cursorX = 0;
			cursorY = 0;

			state = 0;
			numberMode = false;
			cursorStart = 0;
			inputBufferLength = 0;
			inputBuffer = "";
			maximumInputBufferLength = 0;

			isAnyTileBlinking = false;
			blink = ((process.Clock / 1000) % 1000) >= 500;
			lastBlink = false;

			screenData = new int[size];
			colorData = new uint[size];
			highlightData = new uint[size];
			attributeData = new int[size];
			logicalLine = new bool[rows];
			
			screenData.Fill(0x20);
			colorData.Fill(0xffffffff);
			highlightData.Fill(0u);
			attributeData.Fill(0x0);
			logicalLine.Fill(false);

			this.tileSet = sandbox.ObjectPool.Copy(tileSet) as TileSet;
			
			alloc();
			isModified = true;
		}
		
		/// <summary>
		/// Resets to defaults and then takes every size, cursor and cell value from the file at
		/// path.
		/// </summary>
		public void Constructor(string path)
		{
			Constructor();
			dataType = DataType.TextMap;
			fileFilter = "TextMap files (*.lxm)|*.lxm";

			loadFile(path);
		}
	
		/// <summary>
		/// Builds a default 80 x 50 grid of blank cells on the tile set that initTileSet loads,
		/// used when a new map is created rather than loaded.
		/// </summary>
		private void init()
		{
			editMode = EditMode.Text;
			
			initTileSet();
			tileWidth = tileSet.TileWidth;
			tileHeight = tileSet.TileHeight;
			
			columns = 80;
			rows = 50;
			
			width = (columns * tileWidth);
			height = (rows * tileHeight);
			
			size = (columns * rows);
			
			ink = 0xffffffff;
			highlight = 0;
			
			scx = 0;
			scy = 0;

			screenData = new int[size];
			colorData = new uint[size];
			highlightData = new uint[size];
			attributeData = new int[size];
			logicalLine = new bool[rows];
			
			screenData.Fill(0x20);
			colorData.Fill(0xffffffff);
			highlightData.Fill(0u);
			attributeData.Fill(0x0);
			logicalLine.Fill(false);

			alloc();
			isModified = true;
		}
		
		/// <summary>
		/// SetTileSet stores a pooled copy, so the loaded tile set is freed at once and only the
		/// copy stays with the map.
		/// </summary>
		private void initTileSet()
		{
			TileSet c64TileSet = sandbox.ResourceManager.LoadC64TileSet(thisId);
			SetTileSet(c64TileSet);
			sandbox.ObjectPool.Free(c64TileSet);
			c64TileSet = null;
		}
		
		protected override void create()
		{
			initFileStructure();
			init();
			isModified = true;
		}
		
		/// <summary>
		/// Resolves the path, builds a default map and writes it straight to the file, so the file
		/// exists from the start.
		/// </summary>
		protected override void createFile(string path)
		{
			string fullPath = process.FileManager.GetFullPath(path);
			initFileStructure(fullPath);
			init();
			saveFile();
		}
		
		/// <summary>
		/// Reads the header in exactly the order saveFile writes it and checks all sizes, cursor
		/// and shift before reading any array. The long casts keep columns * tileWidth from
		/// wrapping around before it is compared with width.
		/// </summary>
		protected override void loadFile(string path)
		{
			string fullPath = process.FileManager.FindMedia(path);
			if (fullPath == "") {
				RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
				return;
			}
			initFileStructure(fullPath);
			using (BinaryReader reader = new BinaryReader(File.OpenRead(fullPath))) {
				tileWidth = Reader.ReadInt(reader);
				tileHeight = Reader.ReadInt(reader);

				width = Reader.ReadInt(reader);
				height = Reader.ReadInt(reader);

				columns = Reader.ReadInt(reader);
				rows = Reader.ReadInt(reader);
				size = Reader.ReadInt(reader);
			
				ink = Reader.ReadUInt(reader);
				highlight = Reader.ReadUInt(reader);
			
				attributes = Reader.ReadInt(reader);
				
				autoScroll = Reader.ReadBool(reader);
				showCursor = Reader.ReadBool(reader);

				cursorColor = Reader.ReadUInt(reader);
				cursorX = Reader.ReadInt(reader);
				cursorY = Reader.ReadInt(reader);
			
				scx = Reader.ReadInt(reader);
				scy = Reader.ReadInt(reader);
			
				if (tileWidth < 1 || tileHeight < 1 ||
				    columns < 1 || columns > 256 || rows < 1 || rows > 256 ||
				    size != columns * rows ||
				    (long)width != (long)columns * tileWidth ||
				    (long)height != (long)rows * tileHeight ||
				    cursorX < 0 || cursorX >= columns || cursorY < 0 || cursorY >= rows ||
				    scx < 0 || scx >= width || scy < 0 || scy >= height) {
					RaiseError(ErrorCode.IllegalQuantity);
					return;
				}
			
				screenData = Reader.ReadIntArray(reader);
				colorData = Reader.ReadUIntArray(reader);
				highlightData = Reader.ReadUIntArray(reader);
				attributeData = Reader.ReadIntArray(reader);
				
				logicalLine = Reader.ReadBoolArray(reader);
				
				// Each per-cell array must hold exactly size entries and logicalLine exactly rows
				// entries, because every loop in this class indexes them from those counts.
				if (screenData == null || screenData.Length != size ||
				    colorData == null || colorData.Length != size ||
				    highlightData == null || highlightData.Length != size ||
				    attributeData == null || attributeData.Length != size ||
				    logicalLine == null || logicalLine.Length != rows) {
					RaiseError(ErrorCode.IllegalQuantity);
					return;
				}
			}
			// A loaded map has no tile set yet unless one was set before, so the default one is
			// loaded here.
			if (tileSet == null) {
				initTileSet();
			}
			// SetTileSet does not resize while no bitmap exists, so this checks that the stored
			// pixel size still covers every cell at the current tile set's tile size.
			if ((long)width < (long)columns * tileSet.TileWidth || (long)height < (long)rows * tileSet.TileHeight) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			alloc();
			isModified = false;
		}

		/// <summary>
		/// The write order must stay the same as the read order in loadFile, because the file
		/// stores values one after another with no field names.
		/// </summary>
		protected override void saveFile()
		{
			using (BinaryWriter writer = new BinaryWriter(File.Create(path))) {
				Writer.Write(writer, tileWidth);
				Writer.Write(writer, tileHeight);

				Writer.Write(writer, width);
				Writer.Write(writer, height);
				
				Writer.Write(writer, columns);
				Writer.Write(writer, rows);
				Writer.Write(writer, size);
				
				Writer.Write(writer, ink);
				Writer.Write(writer, highlight);
				
				Writer.Write(writer, attributes);
				
				Writer.Write(writer, autoScroll);
				Writer.Write(writer, showCursor);
				
				Writer.Write(writer, cursorColor);
				Writer.Write(writer, cursorX);
				Writer.Write(writer, cursorY);
				
				Writer.Write(writer, scx);
				Writer.Write(writer, scy);
				
				Writer.Write(writer, screenData);
				Writer.Write(writer, colorData);
				Writer.Write(writer, highlightData);
				Writer.Write(writer, attributeData);
				
				Writer.Write(writer, logicalLine);
			}
			isModified = false;
			BroadcastEvent("dataSaved");
		}

		/// <summary>
		/// For width 320 and height 200, x2 = 319, y2 = 199, cx = ceil(159.5) = 160 and cy =
		/// ceil(99.5) = 100.
		/// </summary>
		protected void calcCoordinates()
		{
			x1 = 0;
			y1 = 0;
			x2 = width - 1;
			y2 = height - 1;
			cx = (int)Math.Ceiling((double)(x1 + x2) / 2.0);
			cy = (int)Math.Ceiling((double)(y1 + y2) / 2.0);
		}
		
		/// <summary>
		/// Creates both bitmaps the first time, resizes them when the pixel size changed, or else
		/// clears them. In every case inSync ends false, so the next Refresh redraws everything.
		/// </summary>
		protected void alloc()
		{
			if (bitmap == null) {
				bitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
				background = sandbox.ObjectFactory.NewBitmap(columns, rows, thisId);
				
				calcCoordinates();
			} else if (width != bitmap.Width || height != bitmap.Height) {
				bitmap.Resize(width, height);
				background.Resize(columns, rows);
				
				calcCoordinates();
			} else {
				bitmap.Clear();
				background.Clear();
			}
			
			bitmap.Reset();
			bitmap.Blend();
			
			background.Reset();
			background.Write();
			
			inSync = false;
		}
		
		/// <summary>
		/// Rotates each column in x1..x2 down one row inside y1..y2: the bottom cell is saved,
		/// every cell above moves down, and the saved cell goes to y1. A column A,B,C becomes
		/// C,A,B. All four per-cell arrays move together.
		/// </summary>
		protected void rollDown(int x1, int y1, int x2, int y2)
		{
			int scrW = this.columns;
			for (int x = x1; x <= x2; x++) {
				
				int sourceIndex = (y2 - 1) * scrW + x;
				int destIndex = y2 * scrW + x;
				
				int tempChar = screenData[destIndex];
				uint tempColor = colorData[destIndex];
				uint tempHighlight = highlightData[destIndex];
				int tempAttribute = attributeData[destIndex];
				
				for (int y = y2; y >= y1 + 1; y--) {

					screenData[destIndex] = screenData[sourceIndex];
					colorData[destIndex] = colorData[sourceIndex];
					highlightData[destIndex] = highlightData[sourceIndex];
					attributeData[destIndex] = attributeData[sourceIndex];
					
					sourceIndex -= scrW;
					destIndex -= scrW;
				}
				
				screenData[destIndex] = tempChar;
				colorData[destIndex] = tempColor;
				highlightData[destIndex] = tempHighlight;
				attributeData[destIndex] = tempAttribute;
			}
			isModified = true;
		}
		
		/// <summary>
		/// Rotates each row in y1..y2 one cell left inside x1..x2; the cell at x1 wraps around to
		/// x2.
		/// </summary>
		protected void rollLeft(int x1, int y1, int x2, int y2)
		{
			int scrW = this.columns;
			
			for (int y = y1; y <= y2; y++) {
	
				int sourceIndex = (y * scrW) + x1 + 1;
				int destIndex = (y * scrW) + x1;
				
				int tempChar = screenData[destIndex];
				uint tempColor = colorData[destIndex];
				uint tempHighlight = highlightData[destIndex];
				int tempAttribute = attributeData[destIndex];
				
				for (int x = x1; x <= x2 - 1; x++) {

					screenData[destIndex] = screenData[sourceIndex];
					colorData[destIndex] = colorData[sourceIndex];
					highlightData[destIndex] = highlightData[sourceIndex];
					attributeData[destIndex] = attributeData[sourceIndex];
					
					sourceIndex++;
					destIndex++;
				}

				screenData[destIndex] = tempChar;
				colorData[destIndex] = tempColor;
				highlightData[destIndex] = tempHighlight;
				attributeData[destIndex] = tempAttribute;
			}
			isModified = true;
		}
		
		/// <summary>
		/// Rotates each row one cell right inside x1..x2; the cell at x2 wraps around to x1. The
		/// loop copies from the right end so that no source cell is overwritten before it is read.
		/// </summary>
		protected void rollRight(int x1, int y1, int x2, int y2)
		{
			int scrW = this.columns;

			for (int y = y1; y <= y2; y++) {

				int sourceIndex = (y * scrW) + x2 - 1;
				int destIndex = (y * scrW) + x2;
				
				int tempChar = screenData[destIndex];
				uint tempColor = colorData[destIndex];
				uint tempHighlight = highlightData[destIndex];
				int tempAttribute = attributeData[destIndex];
				
				for (int x = x2; x >= x1 + 1; x--) {

					screenData[destIndex] = screenData[sourceIndex];
					colorData[destIndex] = colorData[sourceIndex];
					highlightData[destIndex] = highlightData[sourceIndex];
					attributeData[destIndex] = attributeData[sourceIndex];
					
					sourceIndex--;
					destIndex--;
				}

				screenData[destIndex] = tempChar;
				colorData[destIndex] = tempColor;
				highlightData[destIndex] = tempHighlight;
				attributeData[destIndex] = tempAttribute;
			}
			isModified = true;
		}

		/// <summary>
		/// Rotates each column in x1..x2 up one row inside y1..y2; the top cell wraps around to y2.
		/// </summary>
		protected void rollUp(int x1, int y1, int x2, int y2)
		{
			int scrW = this.columns;

			for (int x = x1; x <= x2; x++) {
				
				int sourceIndex = (y1 + 1) * scrW + x;
				int destIndex = y1 * scrW + x;
				
				int tempChar = screenData[destIndex];
				uint tempColor = colorData[destIndex];
				uint tempHighlight = highlightData[destIndex];
				int tempAttribute = attributeData[destIndex];
				
				for (int y = y1 + 1; y <= y2; y++) {

					screenData[destIndex] = screenData[sourceIndex];
					colorData[destIndex] = colorData[sourceIndex];
					highlightData[destIndex] = highlightData[sourceIndex];
					attributeData[destIndex] = attributeData[sourceIndex];
					
					sourceIndex += scrW;
					destIndex += scrW;
				}
				
				screenData[destIndex] = tempChar;
				colorData[destIndex] = tempColor;
				highlightData[destIndex] = tempHighlight;
				attributeData[destIndex] = tempAttribute;
			}
			isModified = true;
		}
		
		/// <summary>
		/// Same shift as rollDown, but the vacated top cell of each column is blanked (space,
		/// white, no highlight, no attributes) rather than wrapped.
		/// </summary>
		protected void scrollDown(int x1, int y1, int x2, int y2)
		{
			int scrW = this.columns;
			for (int x = x1; x <= x2; x++) {
				
				int sourceIndex = (y2 - 1) * scrW + x;
				int destIndex = y2 * scrW + x;
				
				for (int y = y2; y >= y1 + 1; y--) {

					screenData[destIndex] = screenData[sourceIndex];
					colorData[destIndex] = colorData[sourceIndex];
					highlightData[destIndex] = highlightData[sourceIndex];
					attributeData[destIndex] = attributeData[sourceIndex];
					
					sourceIndex -= scrW;
					destIndex -= scrW;
				}
				
				screenData[destIndex] = 0x20;
				colorData[destIndex] = 0xffffffff;
				highlightData[destIndex] = 0x0;
				attributeData[destIndex] = 0x0;
			}
			isModified = true;
		}

		/// <summary>
		/// Shifts each row left inside the rectangle and blanks the vacated cell at x2.
		/// </summary>
		protected void scrollLeft(int x1, int y1, int x2, int y2)
		{
			int scrW = this.columns;
			
			for (int y = y1; y <= y2; y++) {
	
				int sourceIndex = (y * scrW) + x1 + 1;
				int destIndex = (y * scrW) + x1;
				
				for (int x = x1; x <= x2 - 1; x++) {

					screenData[destIndex] = screenData[sourceIndex];
					colorData[destIndex] = colorData[sourceIndex];
					highlightData[destIndex] = highlightData[sourceIndex];
					attributeData[destIndex] = attributeData[sourceIndex];
					
					sourceIndex++;
					destIndex++;
				}

				screenData[destIndex] = 0x20;
				colorData[destIndex] = 0xffffffff;
				highlightData[destIndex] = 0x0;
				attributeData[destIndex] = 0x0;
			}
			isModified = true;
		}
		
		/// <summary>
		/// Shifts each row right inside the rectangle and blanks the vacated cell at x1.
		/// </summary>
		protected void scrollRight(int x1, int y1, int x2, int y2)
		{
			int scrW = this.columns;

			for (int y = y1; y <= y2; y++) {

				int sourceIndex = (y * scrW) + x2 - 1;
				int destIndex = (y * scrW) + x2;
				
				for (int x = x2; x >= x1 + 1; x--) {

					screenData[destIndex] = screenData[sourceIndex];
					colorData[destIndex] = colorData[sourceIndex];
					highlightData[destIndex] = highlightData[sourceIndex];
					attributeData[destIndex] = attributeData[sourceIndex];
					
					sourceIndex--;
					destIndex--;
				}

				screenData[destIndex] = 0x20;
				colorData[destIndex] = 0xffffffff;
				highlightData[destIndex] = 0x0;
				attributeData[destIndex] = 0x0;
			}
			isModified = true;
		}

		/// <summary>
		/// Shifts each column up inside the rectangle and blanks the vacated cell at y2. Unlike the
		/// whole-screen scrollUp, it leaves the logicalLine flags alone.
		/// </summary>
		protected void scrollUp(int x1, int y1, int x2, int y2)
		{
			int scrW = this.columns;

			for (int x = x1; x <= x2; x++) {
				
				int sourceIndex = (y1 + 1) * scrW + x;
				int destIndex = y1 * scrW + x;
				
				for (int y = y1 + 1; y <= y2; y++) {

					screenData[destIndex] = screenData[sourceIndex];
					colorData[destIndex] = colorData[sourceIndex];
					highlightData[destIndex] = highlightData[sourceIndex];
					attributeData[destIndex] = attributeData[sourceIndex];
					
					sourceIndex += scrW;
					destIndex += scrW;
				}
				
				screenData[destIndex] = 0x20;
				colorData[destIndex] = 0xffffffff;
				highlightData[destIndex] = 0x0;
				attributeData[destIndex] = 0x0;
			}
			isModified = true;
		}
		
		/// <summary>
		/// Moves the whole grid up one row by plain index copies (cell i takes cell i + columns),
		/// blanks the bottom row, and shifts the logicalLine flags up with it so joined rows stay
		/// joined.
		/// </summary>
		protected void scrollUp()
		{
			for (int i = 0; i < size - columns; i++) {
				screenData[i] = screenData[i + columns];
				colorData[i] = colorData[i + columns];
				highlightData[i] = highlightData[i + columns];
				attributeData[i] = attributeData[i + columns];
			}
			for (int i = size - columns; i < size; i++) {
				screenData[i] = 0x20;
				colorData[i] = 0xffffffff;
				highlightData[i] = 0x0;
				attributeData[i] = 0x0;
			}
			for (int i = 0; i < rows - 1; i++) {
				logicalLine[i] = logicalLine[i + 1];
			}
			logicalLine[rows - 1] = false;
			isModified = true;
		}
		
		public void Blink(bool blink)
		{
			if (blink) {
				attributes |= (int)TextMapAttribute.Blink;
			} else {
				attributes &= ~(int)TextMapAttribute.Blink;
			}
		}
		
		public void Bold(bool bold)
		{
			if (bold) {
				attributes |= (int)TextMapAttribute.Bold;
			} else {
				attributes &= ~(int)TextMapAttribute.Bold;
			}
		}
		
		/// <summary>
		/// Moves the cursor to the centring column and prints the text with a line break. Text
		/// longer than the row starts at column 0 and wraps.
		/// </summary>
		public void Center(string text)
		{
			int x = Math.Max(0, (columns - text.Length) / 2);
			cursorX = x;
			PrintLine(text);
		}

		/// <summary>
		/// Blanks the characters of the cursor's row, cuts the text to the row width and centres
		/// it. Auto scroll is turned off during PrintLine so that a last-row print does not scroll
		/// the row away before its highlight is written. lineStart was taken before printing, so
		/// the highlight covers the original row even after the cursor moved down.
		/// </summary>
		public void Center(string text, uint highlight)
		{
			int lineStart = cursorY * columns;
			int lineEnd = lineStart + columns;
			
			for (int i = lineStart; i < lineEnd; ++i) {
				screenData[i] = 0x20;
			}

			if (text.Length > columns) {
				text = text.Substring(0, columns);
			}

			bool savedAutoScroll = autoScroll;
			
			int x = (columns - text.Length) / 2;
			cursorX = x;
			
			autoScroll = false;
			
			PrintLine(text);
			
			autoScroll = savedAutoScroll;
			
			for (int i = lineStart; i < lineEnd; ++i) {
				highlightData[i] = highlight;
			}
		}
		
		/// <summary>
		/// The character is checked against the tile set's tile count. Colours reset to white, not
		/// to the current ink, and the cursor goes home.
		/// </summary>
		public void Clear(int ch = 0x20)
		{
			if (ch < 0 || ch >= tileSet.MaxTileCount) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			
			screenData.Fill(ch);
			colorData.Fill(0xffffffff);
			highlightData.Fill(0u);
			attributeData.Fill(0x0);
			logicalLine.Fill(false);
			
			cursorX = 0;
			cursorY = 0;

			isModified = true;
		}

		/// <summary>
		/// Forces a pending text input into state 2 without Enter, so that the next poll of an
		/// Input method returns false and the process runs again. BASIC mode is also set back to
		/// Text.
		/// </summary>
		public void EndInput()
		{
			if (state == 0 || state == 1) {
				editMode = EditMode.Text;
				state = 2;
				numberMode = false;
				cursorStart = cursorX;
				inputBufferLength = 0;
				inputBuffer = "";
				maximumInputBufferLength = columns - cursorX;
			}
		}
		
		/// <summary>
		/// Returns 0 after raising the error for a position outside the grid.
		/// </summary>
		public int GetChar(int x, int y)
		{
			if (x < 0 || x >= columns || y < 0 || y >= rows) {
				RaiseError(ErrorCode.IllegalQuantity);
				return 0;
			}
			
			int index = (y * columns) + x;
			return screenData[index];
		}
		
		public void Home()
		{
			cursorX = 0;
			cursorY = 0;
		}
		
		/// <summary>
		/// Call repeatedly. The first call (state 0) shows the cursor, takes keyboard focus and
		/// sets the process waiting. Calls return true while the line is edited, and once Enter or
		/// EndInput sets state 2 a call hides the cursor, resets to 0, resumes the process and
		/// returns false. inputBuffer then holds the typed text.
		/// </summary>
		public bool InputLine()
		{
			switch (state) {
			case 0:
				showCursor = true;
				state = 1;
				numberMode = false;
				cursorStart = cursorX;
				inputBufferLength = 0;
				inputBuffer = "";
				maximumInputBufferLength = columns - cursorX;
				sandbox.Focus = this;
				process.SetState(ProcessState.Waiting);
				return true;
			case 1:
				return true;
			case 2:
				showCursor = false;
				state = 0;
				process.SetState(ProcessState.Running);
				return false;
			default:
				return false;
			}
		}
		
		/// <summary>
		/// Same polling cycle as InputLine, but keys go to onKeyDownBasic, which edits the screen
		/// directly and on Enter reads the whole logical line from the cells into inputBuffer.
		/// </summary>
		public bool InputBasicLine()
		{
			switch (state) {
			case 0:
				editMode = EditMode.BASIC;
				showCursor = true;
				state = 1;
				numberMode = false;
				cursorStart = cursorX;
				inputBufferLength = 0;
				inputBuffer = "";
				maximumInputBufferLength = columns - cursorX;
				sandbox.Focus = this;
				process.SetState(ProcessState.Waiting);
				return true;
			case 1:
				return true;
			case 2:
				editMode = EditMode.Text;
				showCursor = false;
				state = 0;
				process.SetState(ProcessState.Running);
				return false;
			default:
				return false;
			}
		}
		
		/// <summary>
		/// Same polling cycle as InputLine, but onKeyDown accepts only digits, a leading minus and
		/// a single decimal point.
		/// </summary>
		public bool InputNumber()
		{
			switch (state) {
			case 0:
				showCursor = true;
				state = 1;
				numberMode = true;
				cursorStart = cursorX;
				inputBufferLength = 0;
				inputBuffer = "";
				maximumInputBufferLength = columns - cursorX;
				sandbox.Focus = this;
				process.SetState(ProcessState.Waiting);
				return true;
			case 1:
				return true;
			case 2:
				showCursor = false;
				state = 0;
				process.SetState(ProcessState.Running);
				return false;
			default:
				return false;
			}
		}
		
		public void Locate(int x, int y)
		{
			if (x < 0 || x >= columns || y < 0 || y >= rows) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			
			cursorX = x;
			cursorY = y;
		}
		
		/// <summary>
		/// Codes 0x20..0x7f are stored with the current ink, highlight and attributes. Tab moves to
		/// the next multiple of 4 without writing cells (column 5 goes to 8, column 8 to 12).
		/// Carriage return starts a new line. Every other code, line feed included, is stored as
		/// '?' in white.
		/// </summary>
		public void Print(char ch, bool logicalLines = false)
		{
			if (ch >= 0x20 && ch <= 0x7f) {
				int index = (cursorY * columns) + cursorX;
				screenData[index] = ch;
				colorData[index] = ink;
				highlightData[index] = highlight;
				attributeData[index] = attributes;
				++cursorX;
			}
			else if (ch == 0x09) {
				int spaces = 4 - (cursorX % 4);
				cursorX += spaces;
			}
			else if (ch == 0x0d) {
				PrintLine();
			}
			else {
				int index = (cursorY * columns) + cursorX;
				screenData[index] = 0x3f;
				colorData[index] = 0xffffffff;
				highlightData[index] = 0x0;
				attributeData[index] = 0x0;
				++cursorX;
			}
			
			// A cursor past the last column wraps to the next line. With logicalLines set, the row
			// is first marked as joined to the next one, so BASIC editing treats both rows as one
			// line.
			if (cursorX >= columns) {
				if (logicalLines) {
					logicalLine[cursorY] = true;
				}
				PrintLine();
			}
			isModified = true;
		}
		
		public void Print(string text, bool logicalLines = false)
		{
			foreach (var ch in text) {
				Print(ch, logicalLines);
			}
			isModified = true;
		}
		
		/// <summary>
		/// At the bottom row with auto scroll off, the cursor returns to column 0 of the same row,
		/// so later text overwrites it.
		/// </summary>
		public void PrintLine()
		{
			cursorX = 0;
			if (cursorY < rows - 1) {
				++cursorY;
			} else {
				if (autoScroll) {
					scrollUp();
				}
			}
			isModified = true;
		}
		
		public void PrintLine(string text, bool logicalLines = false)
		{
			Print(text + "\r", logicalLines);
		}
		
		public void PrintTab(int x)
		{
			if (x < 0 || x >= columns) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			cursorX = x;
		}

		public void Roll(ScrollDirection direction, int count = 1)
		{
			Roll(direction, 0, 0, columns - 1, rows - 1, count);
		}

		/// <summary>
		/// Corners may be given in either order and are swapped into place. count 0 does nothing,
		/// and each step rotates the rectangle by one cell.
		/// </summary>
		public void Roll(ScrollDirection direction, int x1, int y1, int x2, int y2, int count = 1)
		{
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
			
			if (x1 > x2) {
				Util.Swap(ref x1, ref x2);
			}
			
			if (y1 > y2) {
				Util.Swap(ref y1, ref y2);
			}
			
			while (count > 0) {
				switch (direction) {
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
				--count;
			}
		}

		/// <summary>
		/// Same checks and repeat as Roll, but cells pushed past the edge are lost and the vacated
		/// edge is blanked.
		/// </summary>
		public void Scroll(ScrollDirection direction, int count = 1)
		{
			Scroll(direction, 0, 0, columns - 1, rows - 1, count);
		}

		public void Scroll(ScrollDirection direction, int x1, int y1, int x2, int y2, int count = 1)
		{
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
			
			if (x1 > x2) {
				Util.Swap(ref x1, ref x2);
			}
			
			if (y1 > y2) {
				Util.Swap(ref y1, ref y2);
			}
			
			while (count > 0) {
				switch (direction) {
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
				--count;
			}
		}
		
		/// <summary>
		/// The stored tile set is always this map's own pooled copy, so the old copy is freed
		/// before the new one is made.
		/// </summary>
		public void SetTileSet(TileSet tileSet)
		{
			if (tileSet == null) {
				RaiseError(ErrorCode.NullObject);
				return;
			}

			if (this.tileSet != tileSet) {
				sandbox.ObjectPool.Free(this.tileSet);
				this.tileSet = null;
				this.tileSet = sandbox.ObjectPool.Copy(tileSet) as TileSet;

				tileWidth = tileSet.TileWidth;
				tileHeight = tileSet.TileHeight;
				// A map that already has a bitmap is resized to the new tile size. While a file loads
				// there is no bitmap yet, and the stored width and height stand for loadFile's check.
				if (bitmap != null) {
					width = (columns * tileWidth);
					height = (rows * tileHeight);
					alloc();
				}
				
				isModified = true;
			}
		}

		/// <summary>
		/// Only stores the offsets after a range check; nothing in this class uses them when
		/// drawing.
		/// </summary>
		public void Shift(int scx, int scy)
		{
			if (scx < 0 || scx >= width || scy < 0 || scy >= height) {
				RaiseError(ErrorCode.IllegalQuantity);
				return;
			}
			
			this.scx = scx;
			this.scy = scy;
		}
		
		public void Underline(bool underline)
		{
			if (underline) {
				attributes |= (int)TextMapAttribute.Underline;
			} else {
				attributes &= ~(int)TextMapAttribute.Underline;
			}
		}
		
		/// <summary>
		/// Wraps at the map's own width.
		/// </summary>
		public void WordWrap(string text)
		{
			WordWrap(text, columns);
		}
		
		/// <summary>
		/// Each paragraph split on newlines is printed as whole words separated by spaces. A word
		/// is moved to a new line when it and its trailing space would reach the wrap width: for
		/// width 20, position 12 and a 7-letter word, 12 + 7 + 1 = 20, so the current line is
		/// printed first. Print still wraps at the map's real column count if the given width is
		/// larger.
		/// </summary>
		public void WordWrap(string text, int columns)
		{
			string[] paras = text.Split('\n');
			
			foreach (var para in paras) {
				string[] words = para.Split(' ');
				string line = "";
				
				// Only the first paragraph starts mid-row; each paragraph ends with PrintLine, so
				// later ones start at column 0.
				int position = cursorX;
				
				foreach (string s in words) {
					if (position + s.Length + 1 >= columns) {
						PrintLine(line);
						line = "";
						position = 0;
					}
					
					line += s + " ";
					position += s.Length + 1;
				}
				
				PrintLine(line);
			}
		}

		/// <summary>
		/// Call once per frame. A redraw is forced by a tile image that needs syncing, by changed
		/// cell data, by hiding the cursor, or by a blink phase flip while the cursor or any
		/// blinking cell is visible. The blink phase is on during the upper half of each 1000 steps
		/// of Clock / 1000. Without any of these the bitmaps are left untouched.
		/// </summary>
		public void Refresh(bool hideCursor = false)
		{
			if (tileSet.Image == null) {
				return;
			}
			
			if (!tileSet.Image.IsRefreshed) {
				inSync = false;
				tileSet.Image.Sync();
			}
			
			if (isModified) {
				inSync = false;
				isModified = false;
			}
			
			if (hideCursor) {
				blink = false;
				inSync = false;
				lastBlink = false;
			} else {
				blink = ((process.Clock / 1000) % 1000) >= 500;
				if (showCursor || isAnyTileBlinking) {
					if (blink != lastBlink) {
						inSync = false;
						lastBlink = blink;
					}
				}
			}
			
			if (!inSync) {
				refreshBitmap();
				refreshBackground();
				inSync = true;
			}
		}
		
		/// <summary>
		/// Background has one pixel per cell, so the cell index i is also the pixel index.
		/// </summary>
		protected void refreshBackground()
		{
			int i = 0;

			for (int y = 0; y < rows; ++y) {
				for (int x = 0; x < columns; ++x) {
					background.Data[i] = highlightData[i];
					i++;
				}
			}
			background.IsModified = true;
			background.IsRefreshed = false;
		}
		
		/// <summary>
		/// Draws every cell pixel by pixel into the bitmap texture data. Cell (2,1) with 8x8 tiles
		/// in a 320-pixel-wide bitmap starts at pixel 1 * 8 * 320 + 2 * 8 = 2576. After each tile
		/// row both positions skip to the same column of the next row.
		/// </summary>
		protected void refreshBitmap()
		{
			GLTexture bitmapTexture = bitmap.GLTexture;
			GLTileSet glTileSet = tileSet.GLTileSet;

			uint[] tileSetTextureData = glTileSet.Texture.Data;
			uint[] bitmapTextureData = bitmapTexture.Data;

			int screenDataIdx = 0;

			int rectX = x1;
			int rectY = y1;

			isAnyTileBlinking = false;
			for (int y = 0; y < rows; ++y) {
				for (int x = 0; x < columns; ++x) {
					int ch = screenData[screenDataIdx];
					uint clr = colorData[screenDataIdx];
					uint hi = highlightData[screenDataIdx];
					int atrb = attributeData[screenDataIdx];

					// Maps the stored character code through the tile set before the tile is
					// picked; cells whose tile has no texture are skipped and keep their old
					// pixels.
					ch = tileSet.LookupChar(ch);

					GLTile tile = glTileSet.Tiles[ch];
					if (tile.Texture != null) {
						bool showTile = true;
						bool underline = false;
						// The switch matches the whole attribute value, so each combination of
						// bits has its own case, and 0 draws plainly. Plain Blink hides the glyph
						// during the on phase, while the combined blink cases keep the glyph and
						// drop only the bold or underline.
						switch ((TextMapAttribute)atrb) {
						case TextMapAttribute.Blink:
							if (blink) {
								showTile = false;
							}
							isAnyTileBlinking = true;
							break;
						case TextMapAttribute.Bold:
							clr = Color.Lighten(clr, 0.5f);
							break;
						case TextMapAttribute.BlinkBold:
							if (!blink) {
								clr = Color.Lighten(clr, 0.5f);
							}
							isAnyTileBlinking = true;
							break;
						case TextMapAttribute.Underline:
							underline = true;
							break;
						case TextMapAttribute.BlinkUnderline:
							if (!blink) {
								underline = true;
							}
							isAnyTileBlinking = true;
							break;
						case TextMapAttribute.BoldUnderline:
							clr = Color.Lighten(clr, 0.5f);
							underline = true;
							break;
						case TextMapAttribute.BlinkBoldUnderline:
							if (!blink) {
								clr = Color.Lighten(clr, 0.5f);
								underline = true;
							}
							isAnyTileBlinking = true;
							break;
						}

						int tilePos = (tile.Y1 * tile.Texture.Width) + tile.X1;
						int bitmapPos = (rectY * bitmapTexture.Width) + rectX;
						int tileSkip = (tile.Texture.Width - glTileSet.TileWidth);
						int bitmapSkip = (bitmapTexture.Width - glTileSet.TileWidth);
						for (int tileY = tile.Y1; tileY < tile.Y2; ++tileY) {
							for (int tileX = tile.X1; tileX < tile.X2; ++tileX) {
								uint tileColor = tileSetTextureData[tilePos];
								// An underline fills the tile's bottom pixel row with the cell
								// colour. Otherwise non-zero tile pixels are mixed with the cell
								// colour and zero pixels are written as 0.
								if (underline && tileY == (tile.Y2 - 1)) {
									bitmapTextureData[bitmapPos] = clr;
								} else {
									if (showTile && tileColor != 0) {
										bitmapTextureData[bitmapPos] = Color.Mix(tileColor, clr);
									} else {
										bitmapTextureData[bitmapPos] = 0;
									}
								}
								tilePos++;
								bitmapPos++;
							}
							tilePos += tileSkip;
							bitmapPos += bitmapSkip;
						}
					}
					++screenDataIdx;
					rectX += glTileSet.TileWidth;
				}
				rectX = x1;
				rectY += glTileSet.TileHeight;
			}

			// The cursor is drawn over the tiles only while the window has focus, this map holds
			// the sandbox focus and the blink phase is on. In insert mode only the lower half of
			// the cell is filled: with 8-pixel tiles, pixel rows 4..7 of the cell.
			if (showCursor && Program.GameWindow.Focused && sandbox.Focus == this) {
				if (blink) {
					int cx = cursorX * tileWidth;
					int cy = cursorY * tileHeight;
					
					bitmap.Ink = cursorColor;
					if (cursorInsertMode) {
						bitmap.RectangleFill(x1 + cx, y1 + cy +  (tileHeight / 2), x1 + cx + tileWidth - 1, y1 + cy + tileHeight - 1);
					} else {
						bitmap.RectangleFill(x1 + cx, y1 + cy, x1 + cx + tileWidth - 1, y1 + cy + tileHeight - 1);
					}
				}
			}
			bitmap.IsModified = true;
			bitmap.IsRefreshed = false;
		}

		/// <summary>
		/// BASIC mode hands every key to onKeyDownBasic. Text mode edits only while an input waits
		/// (state 1) and ignores keys pressed with Alt or Control.
		/// </summary>
		public override void onKeyDown(Object from, Object to, int key)
		{
			if (editMode == EditMode.BASIC) {
				onKeyDownBasic(key);
				base.onKeyDown(from, to, key);
				return;
			}

			if (state != 1) {
				return;
			}
			
			if (Sprockets.Input.AltKey) {
				return;
			}
			
			if (Sprockets.Input.ControlKey) {
				return;
			}
			
			int index = cursorX;
			int realIndex = cursorX - cursorStart;
			
			if (key >= 0x20 && key <= 0x7e) {
				if (numberMode) {
					bool isDigit = false;
					// In number mode a minus sign is allowed only as the first character and a
					// point only once.
					if ((key >= '0' && key <= '9') || (key == '-' && inputBufferLength == 0) || (key == '.' && inputBuffer.IndexOf('.') == -1)) {
						isDigit = true;
					}
					if (!isDigit) {
						return;
					}
				}
				// Insert mode reprints the key followed by the rest of the buffer, shifting the
				// tail one cell right, then puts the cursor just after the new key. The length
				// limit keeps the last printed cell before the final column, so Print never wraps
				// the line.
				if (cursorInsertMode) {
					if (inputBufferLength < (maximumInputBufferLength - 1)) {
						Print(((char)key).ToString() + inputBuffer.Substring(realIndex));
						cursorX = index + 1;
						inputBuffer = inputBuffer.Substring(0, realIndex) + ((char)key).ToString() + inputBuffer.Substring(realIndex);
					}
				} else {
					// Overwrite mode replaces the character under the cursor, or appends at the
					// end of the buffer if there is room.
					if (realIndex < inputBufferLength) {
						Print((char)key);
						inputBuffer = inputBuffer.Substring(0, realIndex) + ((char)key).ToString() + inputBuffer.Substring(realIndex + 1);
					} else {
						if (inputBufferLength < (maximumInputBufferLength - 1)) {
							Print((char)key);
							inputBuffer += ((char)key).ToString();
						}
					}
				}
				inputBufferLength = inputBuffer.Length;
				return;
			}
			
			switch ((LiquidKey)key) {
			case LiquidKey.Insert:
				cursorInsertMode = !cursorInsertMode;
				break;
			// Reprints the tail after the cursor one cell left, with a trailing space to blank its
			// old last cell, then restores the cursor.
			case LiquidKey.Delete:
				if (inputBufferLength >= (realIndex + 1)) {
					Print(inputBuffer.Substring(realIndex + 1) + " ");
					cursorX = index;
					inputBuffer = inputBuffer.Substring(0, realIndex) + inputBuffer.Substring(realIndex + 1);
					inputBufferLength = inputBuffer.Length;
				}
				break;
			case LiquidKey.Home:
				cursorX = cursorStart;
				break;
			case LiquidKey.End:
				if (cursorX < columns) {
					cursorX = cursorStart + inputBufferLength;
				}
				break;
			// Steps left one cell, reprints the tail from there with a trailing space, and removes
			// the character before the cursor from the buffer.
			case LiquidKey.Backspace:
				if (inputBufferLength != 0 && realIndex != 0) {
					--cursorX;
					Print(inputBuffer.Substring(realIndex) + " ");
					cursorX = index - 1;
					inputBuffer = inputBuffer.Substring(0, realIndex - 1) + inputBuffer.Substring(realIndex);
					inputBufferLength = inputBuffer.Length;
				}
				break;
			// Setting state 2 ends the wait; the next poll of the Input method returns false.
			case LiquidKey.Enter:
				PrintLine();
				state = 2;
				break;
			case LiquidKey.Left:
				if (cursorX > cursorStart) {
					--cursorX;
				}
				break;
			case LiquidKey.Right:
				if (cursorX < (cursorStart + inputBufferLength)) {
					++cursorX;
				}
				break;
			}
			isModified = true;
			
			base.onKeyDown(from, to, key);
		}
		
		/// <summary>
		/// Blanks cells start..end inclusive to space, white, no highlight and no attributes.
		/// </summary>
		protected void fill(int start, int end)
		{
			for (int i = start; i <= end; ++i) {
				screenData[i] = 0x20;
				colorData[i] = 0xffffffff;
				highlightData[i] = 0x0;
				attributeData[i] = 0x0;
			}
			isModified = true;
		}
		
		/// <summary>
		/// Copies cells start..end to dest. It goes forward when moving left and backward when
		/// moving right, so an overlapping range is never read after being overwritten. Afterwards
		/// dest points at the one vacated cell of a one-cell shift, which is blanked: move(5,9,4)
		/// blanks cell 9, and move(5,8,6) blanks cell 5.
		/// </summary>
		protected void move(int start, int end, int dest)
		{
			if (dest < start) {
				for (int i = start; i <= end; ++i) {
					screenData[dest] = screenData[i];
					colorData[dest] = colorData[i];
					highlightData[dest] = highlightData[i];
					attributeData[dest] = attributeData[i];
					++dest;
				}
			} else {
				dest += (end - start);
				for (int i = end; i >= start; --i) {
					screenData[dest] = screenData[i];
					colorData[dest] = colorData[i];
					highlightData[dest] = highlightData[i];
					attributeData[dest] = attributeData[i];
					--dest;
				}
			}
			
			screenData[dest] = 0x20;
			colorData[dest] = 0xffffffff;
			highlightData[dest] = 0x0;
			attributeData[dest] = 0x0;
			isModified = true;
		}
		
		/// <summary>
		/// BASIC screen editing works on a logical line: a run of rows joined by logicalLine flags.
		/// firstRow and lastRow are its first and last rows, firstCell and lastCell its first and last
		/// cell indices, and lastChar the character in its last cell.
		/// </summary>
		protected void onKeyDownBasic(int key)
		{
			// Alt combinations are ignored; unlike Text mode, Control combinations still pass
			// through.
			if (Sprockets.Input.AltKey) {
				return;
			}
			
			int cursorCell = cursorY * columns + cursorX;
			
			int firstRow = cursorY;
			while (firstRow > 0 && logicalLine[firstRow - 1]) --firstRow;
			int firstCell = firstRow * columns;
			
			int lastRow = cursorY;
			while (lastRow < rows - 1 && logicalLine[lastRow]) ++lastRow;
			int lastCell = lastRow * columns + columns - 1;
			
			int lastChar = screenData[lastCell];
			
			// Insert mode shifts the rest of the logical line right by one and types the key only
			// when the line's last cell is blank, so no character is pushed off its end.
			if (key >= 0x20 && key <= 0x7e) {
				if (cursorInsertMode) {
					if (cursorCell < lastCell && lastChar == 0x20) {
						move(cursorCell, lastCell - 1, cursorCell + 1);
						Print((char)key);
					}
				} else {
					// Typing in the last column of a row that is not yet joined first inserts a
					// blank row below it: lower rows and their flags move down one row, the bottom
					// row is lost, and the current row is joined to the new one, so the line keeps
					// growing. On the bottom row the row is only marked joined, and Print's wrap
					// then scrolls the screen.
					if (cursorX == columns - 1) {
						if (cursorY == rows - 1) {
							logicalLine[cursorY] = true;
						} else {
							if (!logicalLine[cursorY]) {
								move(cursorY * columns, size - columns - 1, lastCell + 1);
								fill(lastCell + 1, lastCell + columns);
								for (int r = rows - 1; r > cursorY; r--) {
									logicalLine[r] = logicalLine[r - 1];
								}
								logicalLine[cursorY] = true;
							}
						}
					}
					Print((char)key);
				}
				return;
			}
			
			switch ((LiquidKey)key) {
			case LiquidKey.Insert:
				cursorInsertMode = !cursorInsertMode;
				break;
			// Pulls the rest of the logical line one cell left over the cursor and blanks the
			// line's last cell.
			case LiquidKey.Delete:
				move(cursorCell + 1, lastCell, cursorCell);
				break;
			case LiquidKey.Home:
				cursorX = 0;
				cursorY = firstRow;
				break;
			// Puts the cursor one cell after the last non-blank character of the logical line,
			// walking back across rows. For a one-row line "AB" followed by blanks, the cursor
			// ends at column 2.
			case LiquidKey.End:
				cursorX = columns - 1;
				cursorY = lastRow;
				if (lastChar == 0x20) {
					while (lastCell > firstCell) {
						--lastCell;
						if (screenData[lastCell] != 0x20) {
							break;
						}
						if (cursorX > 0) {
							--cursorX;
						} else {
							cursorX = columns - 1;
							--cursorY;
						}
					}
				}
				break;
			// Removes the character before the cursor by pulling the rest of the line left, then
			// steps the cursor back, to the previous row's last column if it was at column 0.
			case LiquidKey.Backspace:
				if (cursorCell > firstCell) {
					move(cursorCell, lastCell, cursorCell - 1);
					if (cursorX > 0) {
						--cursorX;
					} else {
						cursorX = columns - 1;
						--cursorY;
					}
				}
				break;
			// Reads every cell of the logical line as text, moves the cursor to the row after it
			// (scrolling the screen even when auto scroll is off), trims trailing blanks and sets
			// state 2 for InputBasicLine to collect.
			case LiquidKey.Enter:
				inputBuffer = "";
				while (firstCell <= lastCell) {
					int ch = screenData[firstCell];
					inputBuffer += ((char)ch).ToString();
					++firstCell;
				}
				cursorX = 0;
				cursorY = lastRow;
				if (cursorY < rows - 1) {
					++cursorY;
				} else {
					scrollUp();
				}
				inputBuffer = inputBuffer.TrimEnd(' ');
				inputBufferLength = inputBuffer.Length;
				state = 2;
				break;
			case LiquidKey.Left:
				if (cursorX > 0) {
					--cursorX;
				} else if (cursorY > 0) {
					cursorX = columns - 1;
					--cursorY;
				}
				break;
			case LiquidKey.Right:
				if (cursorX < columns - 1) {
					++cursorX;
				} else if (cursorY < rows - 1) {
					cursorX = 0;
					++cursorY;
				} else {
					cursorX = 0;
					scrollUp();
				}
				break;
			case LiquidKey.Up:
				if (cursorY > 0) {
					--cursorY;
				}
				break;
			case LiquidKey.Down:
				if (cursorY < rows - 1) {
					++cursorY;
				} else {
					scrollUp();
				}
				break;
			}
			isModified = true;
		}
		
		/// <summary>
		/// Ends any pending input first, so a process still waiting on this map gets state 2 and
		/// resumes on its next poll.
		/// </summary>
		protected override void dispose()
		{
			EndInput();
			base.dispose();
		}
		
		/// <summary>
		/// Frees the pooled bitmaps and the owned tile set copy before the base shutdown, then
		/// drops the cell arrays.
		/// </summary>
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(bitmap);
			bitmap = null;
			sandbox.ObjectPool.Free(background);
			background = null;

			sandbox.ObjectPool.Free(tileSet);
			tileSet = null;

			base.shutdown();

			screenData = null;
			colorData = null;
			highlightData = null;
			attributeData = null;
			logicalLine = null;
		}
	}
}
