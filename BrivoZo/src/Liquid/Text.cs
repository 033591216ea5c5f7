/*
 * Keeps an editable text document as a flat list of styled cells, each holding a character or an
 * image, and derives wrapped lines from that list for measuring, cursor movement and hit testing.
 * Editing methods change the cell list, push TextMemento records to an undo manager whose
 * delegates replay them, and broadcast events. The class subscribes to several of its own events,
 * so eventHandler clears the selection and rebuilds all lines after textChanged or textAllChanged,
 * and refreshes the remembered cursor column after textViewCursorMoved. Cursor and selection
 * positions are cell indices, and cells.Count is a valid position after the last cell. Constructor
 * must run before the text members are used, and shutdown releases the pooled images and the font
 * family.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// The line lookups below read lines, which changes only in calcLines and AppendLine. A direct
    /// edit of cells leaves lines describing the old text until a textChanged or textAllChanged
    /// reaches eventHandler, so line numbers, widths and heights read in between can be out of step
    /// with cells.
    /// </summary>
    public class Text : Document
    {
        #region Constants

        /// <summary>
        /// A count of cells per row before wrapping, not pixels.
        /// </summary>
        public const int MAX_WIDTH = 512;
        /// <summary>
        /// Print switches on these characters: carriage return, tab and backspace each trigger an
        /// edit of their own instead of being stored as cells.
        /// </summary>
        public const char NEWLINE = '\n';
        public const char CARRIAGERETURN = '\r';
        public const char TAB = '\t';
        public const char BACKSPACE = '\b';
        public const char SPACE = ' ';
        public const int GAP = 8;

        #endregion

        #region Structs

        /// <summary>
        /// Cell is a struct, so reading cells[i] or calling GetCell yields a copy. Setting Ink,
        /// Paper or IsCapitalized on that copy leaves the stored cell unchanged until it is written
        /// back, as poke does. Width and Height are computed once in the constructor and are not
        /// updated by those setters.
        /// </summary>
        public struct Cell
        {
            #region Fields

            private int width;
            private int height;
            private char ch;
            private FontFamily fontFamily;
            private int fontSize;
            private bool isCapitalized;
            private bool isBold;
            private bool isItalic;
            private bool isUnderline;
            /// <summary>
            /// font is the resolved font used to measure the cell. It is null for image cells and
            /// for default(Cell), which is why calcLine checks Image and '\0' before it reads
            /// Font.Descender.
            /// </summary>
            private Font font;
            /// <summary>
            /// Text cells take Ink and Paper from the document's current values, image cells get
            /// the fixed pair uint.MaxValue and 0, and Constructor gives the document that same
            /// starting pair.
            /// </summary>
            private uint ink;
            private uint paper;
            private Image image;

            #endregion

            #region Properties

            public int Width
            {
                get
                {
                    return width;
                }
            }

            public int Height
            {
                get
                {
                    return height;
                }
            }

            public char Char
            {
                get
                {
                    return ch;
                }
            }

            public FontFamily FontFamily
            {
                get
                {
                    return fontFamily;
                }
            }

            public int FontSize
            {
                get
                {
                    return fontSize;
                }
            }

            /// <summary>
            /// IsCapitalized, Ink and Paper are the only members with setters. Every other value is
            /// fixed when the cell is built.
            /// </summary>
            public bool IsCapitalized
            {
                get
                {
                    return isCapitalized;
                }
                set
                {
                    isCapitalized = value;
                }
            }

            public bool IsBold
            {
                get
                {
                    return isBold;
                }
            }

            public bool IsItalic
            {
                get
                {
                    return isItalic;
                }
            }

            public bool IsUnderline
            {
                get
                {
                    return isUnderline;
                }
            }

            public Font Font
            {
                get
                {
                    return font;
                }
            }

            public uint Ink
            {
                get
                {
                    return ink;
                }
                set
                {
                    ink = value;
                }
            }

            public uint Paper
            {
                get
                {
                    return paper;
                }
                set
                {
                    paper = value;
                }
            }

            public Image Image
            {
                get
                {
                    return image;
                }
            }

            #endregion

            #region Constructors

            public Cell(char ch, FontFamily fontFamily, int fontSize, bool isBold, bool isItalic, bool isUnderline, Font font, uint ink, uint paper)
            {
                // A character missing from the font's width table gets width 0.
                width = font.Width.ContainsKey(ch) ? font.Width[ch] : 0;
                // Height uses the same ascender plus descender sum that newLine and GetCellHeight
                // use for positions without a cell, so an empty line and a line of text in one
                // font get equal height.
                height = font.Ascender + font.Descender;
                this.ch = ch;
                this.fontFamily = fontFamily;
                this.fontSize = fontSize;
                this.isCapitalized = false;
                this.isBold = isBold;
                this.isItalic = isItalic;
                this.isUnderline = isUnderline;
                this.font = font;
                this.ink = ink;
                this.paper = paper;
                this.image = null;
            }

            public Cell(Image image)
            {
                // Images are padded by GAP on each axis. Example: a 32x16 image gives a 40x24
                // cell.
                this.width = image.Width + GAP;
                this.height = image.Height + GAP;
                // A Char of '\0' together with a non-null Image marks an image cell. calcLine
                // tests Image before Char, so this cell is measured, while a default(Cell), which
                // also has '\0' but no Image, is skipped.
                this.ch = '\0';
                this.fontFamily = null;
                this.fontSize = 0;
                this.isCapitalized = false;
                this.isBold = false;
                this.isItalic = false;
                this.isUnderline = false;
                this.font = null;
                this.ink = uint.MaxValue;
                this.paper = 0u;
                this.image = image;
            }

            #endregion
        }

        #endregion

        #region Classes

        /// <summary>
        /// EndIndex is the index of the line's newline, or the wrap cell, or cells.Count on the
        /// last line, so it lies outside Length.
        /// </summary>
        public class Line
        {
            #region Fields

            /// <summary>
            /// startIndex is the first cell of the line. width is the sum of the cell widths
            /// calcLine counted, height the tallest of those cells, and baseline the largest
            /// descender among its text cells, all fixed when calcLine builds the line.
            /// </summary>
            private int startIndex;
            private int endIndex;
            private int width;
            private int height;
            private int baseline;

            #endregion

            #region Properties

            public int StartIndex
            {
                get
                {
                    return startIndex;
                }
            }

            public int EndIndex
            {
                get
                {
                    return endIndex;
                }
            }

            /// <summary>
            /// Length leaves out the cell at EndIndex. Example: a line wrapped by calcLine from
            /// index 0, with no skipped cells, ends with EndIndex 511, so Length is 511 even though
            /// the wrap cell's width is already in Width. The next line then starts at 512.
            /// </summary>
            public int Length
            {
                get
                {
                    return endIndex - startIndex;
                }
            }

            public int Width
            {
                get
                {
                    return width;
                }
            }

            public int Height
            {
                get
                {
                    return height;
                }
            }

            public int Baseline
            {
                get
                {
                    return baseline;
                }
            }

            #endregion

            #region Constructors

            /// <summary>
            /// Stores the values calcLine measured. The line keeps no reference to cells, so it
            /// describes the text only as it was when calcLine ran.
            /// </summary>
            public Line(int startIndex, int endIndex, int width, int height, int baseline)
            {
                this.startIndex = startIndex;
                this.endIndex = endIndex;
                this.width = width;
                this.height = height;
                this.baseline = baseline;
            }

            #endregion
        }

        /// <summary>
        /// edit, insert and delete use OldCell and NewCell. deleteText, change and paste use
        /// OldCells and NewCells with the range and tail.
        /// </summary>
        public class TextMemento : Memento
        {
            #region Fields

            /// <summary>
            /// index is where the edit began and where undo and redo apply it. selectionStart and
            /// selectionEnd are the range that undo or redo selects again through textSelect, and
            /// tail says whether the cursor goes after the restored cells or back to index.
            /// </summary>
            protected int index;
            protected int selectionStart;
            protected int selectionEnd;
            protected bool tail;
            protected Cell oldCell;
            protected Cell newCell;
            protected Cell[] oldCells;
            protected Cell[] newCells;

            #endregion

            #region Properties

            public int Index
            {
                get
                {
                    return index;
                }
            }

            public int SelectionStart
            {
                get
                {
                    return selectionStart;
                }
            }

            public int SelectionEnd
            {
                get
                {
                    return selectionEnd;
                }
            }

            public bool Tail
            {
                get
                {
                    return tail;
                }
            }

            public Cell OldCell
            {
                get
                {
                    return oldCell;
                }
            }

            public Cell NewCell
            {
                get
                {
                    return newCell;
                }
            }

            public Cell[] OldCells
            {
                get
                {
                    return oldCells;
                }
            }

            public Cell[] NewCells
            {
                get
                {
                    return newCells;
                }
            }

            #endregion

            #region Constructors

            /// <summary>
            /// This single-cell form leaves OldCells and NewCells null and the range at 0..0. The
            /// delegates read only OldCell and NewCell for the edit, insert and delete actions
            /// built with it.
            /// </summary>
            public TextMemento(string action, int index, Cell oldCell, Cell newCell)
            {
                this.action = action;
                this.index = index;
                this.selectionStart = 0;
                this.selectionEnd = 0;
                this.tail = false;
                this.oldCell = oldCell;
                this.newCell = newCell;
            }

            /// <summary>
            /// Used for deleteText and paste mementos. Their delegate cases read OldCells but never
            /// NewCells, which stays null here.
            /// </summary>
            public TextMemento(string action, int index, int selectionStart, int selectionEnd, bool tail, Cell[] oldCells)
            {
                this.action = action;
                this.index = index;
                this.selectionStart = selectionStart;
                this.selectionEnd = selectionEnd;
                this.tail = tail;
                this.oldCells = oldCells;
            }

            /// <summary>
            /// Used for change mementos from replace, Indent and Unindent. Both arrays are kept
            /// because undo and redo each delete one set of cells and insert the other, and undo
            /// also needs the difference in their lengths to adjust the stored range.
            /// </summary>
            public TextMemento(string action, int index, int selectionStart, int selectionEnd, bool tail, Cell[] oldCells, Cell[] newCells)
            {
                this.action = action;
                this.index = index;
                this.selectionStart = selectionStart;
                this.selectionEnd = selectionEnd;
                this.tail = tail;
                this.oldCells = oldCells;
                this.newCells = newCells;
            }

            #endregion
        }

        #endregion

        #region Fields

        /// <summary>
        /// cells is the document itself, and every other position refers into it. lines is a
        /// derived index of it: calcLines clears and rebuilds it, and AppendLine patches it in
        /// place.
        /// </summary>
        protected List<Cell> cells;
        protected List<Line> lines;
        /// <summary>
        /// isMultiLine gates newline input in add, insert, insertAt, replace and Print. When it is
        /// false, calcLines builds only the first line.
        /// </summary>
        protected bool isMultiLine;
        /// <summary>
        /// fontFamilyKey names the resource font family loaded in Constructor. fontFamily, fontSize
        /// and the three style flags are the current style copied into each new cell, and font is
        /// the resolved font for that style until SetFont replaces it on its own.
        /// </summary>
        protected string fontFamilyKey;
        protected FontFamily fontFamily;
        protected int fontSize;
        protected bool isBold;
        protected bool isItalic;
        protected bool isUnderline;
        protected Font font;
        protected uint ink;
        protected uint paper;
        /// <summary>
        /// boostMode, set through BoostMode, makes Write, WriteLine and AppendLine skip their
        /// broadcasts. AppendLine also skips its maxWidth and sumHeight totals in this mode.
        /// </summary>
        protected bool boostMode;
        /// <summary>
        /// insertMode makes Print choose between inserting a character and overwriting the cell
        /// under the cursor. ToggleInsertMode flips it.
        /// </summary>
        protected bool insertMode;
        /// <summary>
        /// cursorIndex ranges from 0 to cells.Count, where cells.Count is the position after the
        /// last cell. viewCursorX is the cursor column set by eventHandler on textViewCursorMoved
        /// and reset by AppendLine, and vertical moves use it as their target column.
        /// </summary>
        protected int cursorIndex;
        protected int viewCursorX;
        /// <summary>
        /// highlightLine starts at -1 and is only read or written through the HighlightLine
        /// property here.
        /// </summary>
        protected int highlightLine;
        /// <summary>
        /// selectionStart and selectionEnd mean something only while isTextSelected is true. Select
        /// keeps start below end, Unselect sets both to 0, and GetCells and GetContents treat the
        /// end as exclusive.
        /// </summary>
        protected bool isTextSelected;
        protected bool isUserSelectingText;
        protected int selectionStart;
        protected int selectionEnd;
        /// <summary>
        /// lastFind is set by Find on a match and by replace, and FindNext and FindLast search for
        /// it. lastReplace is set only by replace.
        /// </summary>
        protected string lastFind;
        protected string lastReplace;
        protected int maxLineWidth;
        protected int maxLineHeight;
        /// <summary>
        /// maxWidth is the widest line and sumHeight the total height of all lines. Both are
        /// recomputed by calcLines, and by AppendLine outside boost mode.
        /// </summary>
        protected int maxWidth;
        protected int sumHeight;
        protected char lastChar;
        /// <summary>
        /// imagesUsed lists the images this document holds in the object pool. clearImages frees
        /// them, and Clear and shutdown call it.
        /// </summary>
        protected List<Image> imagesUsed;

        #endregion

        #region Properties

        /// <summary>
        /// Returns the live list. Editing it directly sends no event, so lines and the selection
        /// are not updated until a later textChanged or textAllChanged.
        /// </summary>
        public List<Cell> Cells
        {
            get
            {
                return cells;
            }
        }

        public List<Line> Lines
        {
            get
            {
                return lines;
            }
        }

        public int CellCount
        {
            get
            {
                return cells.Count;
            }
        }

        public int LineCount
        {
            get
            {
                return lines.Count;
            }
        }

        public bool IsMultiLine
        {
            get
            {
                return isMultiLine;
            }
        }

        public Font Font
        {
            get
            {
                return font;
            }
        }

        public uint Ink
        {
            get
            {
                return ink;
            }
            set
            {
                ink = value;
            }
        }

        public bool InsertMode
        {
            get
            {
                return insertMode;
            }
        }

        public int CursorIndex
        {
            get
            {
                return cursorIndex;
            }
        }

        public int ViewCursorX
        {
            get
            {
                return viewCursorX;
            }
        }

        public int HighlightLine
        {
            get
            {
                return highlightLine;
            }
            set
            {
                highlightLine = value;
            }
        }

        public bool IsTextSelected
        {
            get
            {
                return isTextSelected;
            }
            set
            {
                isTextSelected = value;
            }
        }

        public bool IsUserSelectingText
        {
            get
            {
                return isUserSelectingText;
            }
            set
            {
                isUserSelectingText = value;
            }
        }

        public int SelectionStart
        {
            get
            {
                return selectionStart;
            }
        }

        public int SelectionEnd
        {
            get
            {
                return selectionEnd;
            }
        }

        /// <summary>
        /// Cut and Copy are offered only while text is selected. With no selection, the Cut and
        /// Copy methods empty the clipboard buffer instead.
        /// </summary>
        public override bool CanCut
        {
            get
            {
                return isTextSelected;
            }
        }

        public override bool CanCopy
        {
            get
            {
                return isTextSelected;
            }
        }

        /// <summary>
        /// CanPaste reads the Input clipboard buffer, not the system clipboard. CopyClipboard is
        /// what moves system clipboard text into that buffer.
        /// </summary>
        public override bool CanPaste
        {
            get
            {
                return !Input.IsClipboardBufferEmpty;
            }
        }

        public override bool CanFind
        {
            get
            {
                return true;
            }
        }

        public override bool CanReplace
        {
            get
            {
                return true;
            }
        }

        public override bool CanSelectAll
        {
            get
            {
                return true;
            }
        }

        public int MaxWidth
        {
            get
            {
                return maxWidth;
            }
        }

        public int SumHeight
        {
            get
            {
                return sumHeight;
            }
        }

        #endregion

        #region Constructors and destructors

        /// <summary>
        /// Only the base constructor runs here. cells, lines and the style stay unset until
        /// Constructor is called.
        /// </summary>
        public Text(Sandbox sandbox, int id) :
            base(sandbox, id) { }

        public override string Inspect()
        {
            return "Text";
        }

        /// <summary>
        /// Serialises through GetLines, so each stream entry is one line without its newline, and a
        /// trailing newline adds no entry.
        /// </summary>
        public override string[] ToStream()
        {
            return GetLines();
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Sets every field, then registers and subscribes the text events. calcLines runs after
        /// cells, lines, font and isMultiLine are set, because it reads all of them.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();
            this.dataType = DataType.Text;
            this.fileFilter = "Text files (*.txt)|*.txt";
            // The undo manager calls back into concreteUndoDelegate and concreteRedoDelegate with
            // the TextMemento records this class pushes.
            this.undoManager = sandbox.ObjectFactory.NewUndoManager(concreteUndoDelegate, concreteRedoDelegate, thisId);
            this.cells = new List<Cell>();
            this.lines = new List<Line>();
            this.isMultiLine = true;
            this.fontFamilyKey = "Code";
            this.fontFamily = sandbox.GetResourceFontFamily(fontFamilyKey);
            // This pool copy is balanced by the Free in shutdown.
            this.sandbox.ObjectPool.Copy(fontFamily);
            this.fontSize = 15;
            this.isBold = false;
            this.isItalic = false;
            this.isUnderline = false;
            // font is resolved from the family, size and style flags set just above, so it matches
            // that style until SetFont replaces it.
            this.font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            this.ink = uint.MaxValue;
            this.paper = 0u;
            this.boostMode = false;
            this.insertMode = true;
            this.cursorIndex = 0;
            this.viewCursorX = 0;
            this.highlightLine = -1;
            this.isTextSelected = false;
            this.isUserSelectingText = false;
            this.selectionStart = 0;
            this.selectionEnd = 0;
            this.lastFind = "";
            this.lastReplace = "";
            this.maxLineWidth = 0;
            this.maxLineHeight = 0;
            this.lastChar = Char.MinValue;
            this.imagesUsed = new List<Image>();
            // Builds the first, empty line, so line lookups work before any text is added.
            this.calcLines();

            RegisterEvent("textAppended");
            RegisterEvent("textChanged");
            RegisterEvent("textAllChanged");
            RegisterEvent("textCursorMoved");
            RegisterEvent("textViewCursorMoved");
            RegisterEvent("textSelect");
            RegisterEvent("textSelected");
            RegisterEvent("textUnselected");
            // Subscribing to its own events lets eventHandler rebuild lines and viewCursorX.
            // textSelected and textUnselected are not subscribed, so Select and Unselect do not
            // reach this handler.
            SubscribeEvent(this, "textAppended");
            SubscribeEvent(this, "textChanged");
            SubscribeEvent(this, "textAllChanged");
            SubscribeEvent(this, "textCursorMoved");
            SubscribeEvent(this, "textViewCursorMoved");
            SubscribeEvent(this, "textSelect");
        }

        /// <summary>
        /// Frees each pooled image and then empties imagesUsed, so a second call frees nothing.
        /// </summary>
        private void clearImages()
        {
            foreach (Image image in imagesUsed)
            {
                this.sandbox.ObjectPool.Free(image);
            }
            imagesUsed.Clear();
        }

        /// <summary>
        /// Clear frees the images, empties cells, puts the cursor at 0 and rebuilds the lines. This
        /// gives create and createFile the same empty start.
        /// </summary>
        private void init()
        {
            this.Clear();
        }

        protected override void create()
        {
            this.initFileStructure();
            this.init();
            // A new, unsaved document starts as modified.
            this.isModified = true;
        }

        /// <summary>
        /// Resolves the full path, starts an empty document there and writes it at once. The file
        /// exists on disk after this call, and saveFile leaves isModified false.
        /// </summary>
        protected override void createFile(string path)
        {
            string fullPath = this.process.FileManager.GetFullPath(path);

            this.initFileStructure(fullPath);
            this.init();
            this.saveFile();
        }

        /// <summary>
        /// Reads the whole file, keeps the same characters SetContents keeps, and replaces the cell
        /// list in one step through SetCells, so a single textAllChanged rebuilds the lines.
        /// </summary>
        protected override void loadFile(string path)
        {
            string gamePath = this.process.FileManager.FindMedia(path);

            // An empty path means the file was not found.
            if (gamePath == "")
            {
                this.RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }
            this.initFileStructure(gamePath);
            List<Cell> newCells = new List<Cell>();
            // The read uses this.path, not gamePath.
            string text = Util.CleanText(System.IO.File.ReadAllText(this.path));
            int index = 0;
            while (index < text.Length)
            {
                char ch = text[index++];
                // Characters the font lacks are not replaced with '?' here. GetCell styles each
                // kept character with the document style current at load time.
                if ((ch >= SPACE && ch <= '~') || ch == NEWLINE)
                {
                    Cell cell = this.GetCell(ch);
                    newCells.Add(cell);
                }
            }
            this.SetCells(newCells);
            // The flag is cleared after SetCells, because the textAllChanged sent there makes
            // eventHandler broadcast documentModified.
            this.isModified = false;
        }

        /// <summary>
        /// Appends each cell's Char in order into one string and writes it with File.CreateText,
        /// which replaces any existing file at this.path. It then clears isModified and broadcasts
        /// dataSaved.
        /// </summary>
        protected override void saveFile()
        {
            StringBuilder builder = new StringBuilder();
            foreach (Cell cell in this.GetCells())
            {
                char ch = cell.Char;
                builder.Append(ch);
            }
            using (System.IO.StreamWriter sw = System.IO.File.CreateText(this.path))
            {
                sw.Write(builder.ToString());
            }
            this.isModified = false;
            this.BroadcastEvent("dataSaved", "");
        }

        #endregion

        #region Text methods

        /// <summary>
        /// Finishes a line from calcLine's running totals. A line that has cells keeps its measured
        /// height and baseline. Only empty lines are measured again from a font, as the comment
        /// below explains.
        /// </summary>
        protected Line newLine(int startIndex, int endIndex, int width, int height, int baseline)
        {
            // An empty line has no cells to measure. At the end of the text it takes the document
            // font. At index 0 it takes the first cell's font. Elsewhere it takes the font of the
            // newline just before it.
            if (startIndex == cells.Count)
            {
                height = font.Ascender + font.Descender;
                baseline = font.Descender;
            }
            else if (startIndex == 0 && endIndex == 0)
            {
                Font newFont = cells[startIndex].Font;
                height = newFont.Ascender + newFont.Descender;
                baseline = newFont.Descender;
            }
            else if (startIndex == endIndex)
            {
                Font newFont = cells[startIndex - 1].Font;
                height = newFont.Ascender + newFont.Descender;
                baseline = newFont.Descender;
            }
            // No text cell was seen, for example on a line holding only images, so the baseline is
            // 0.
            if (baseline == int.MinValue)
            {
                baseline = 0;
            }
            Line newLine = new Line(startIndex, endIndex, width, height, baseline);
            if (width > maxLineWidth)
            {
                maxLineWidth = width;
            }
            if (height > maxLineHeight)
            {
                maxLineHeight = height;
            }
            return newLine;
        }

        /// <summary>
        /// Measures one line from startIndex. Example: with "ab\ncd" and each letter 9 wide,
        /// calcLine(0) stops at the newline at index 2 and gives StartIndex 0, EndIndex 2 and Width
        /// 18. calcLine(3) reaches the end of the text and gives 3..5 with Width 18.
        /// </summary>
        protected Line calcLine(int startIndex)
        {
            int charCount = 0;
            int width = 0;
            int height = 0;
            // int.MinValue marks that no text cell has been seen yet. The first text cell's
            // descender replaces it, and newLine can tell a line that has no text cell from one
            // that does.
            int baseline = int.MinValue;
            maxLineWidth = 0;
            int index = startIndex;
            while (index < cells.Count)
            {
                Cell cell = cells[index];
                char ch = cell.Char;
                // A line ends before its newline. The newline's index becomes EndIndex and the
                // next line starts at EndIndex + 1.
                if (ch == '\n')
                {
                    return newLine(startIndex, index, width, height, baseline);
                }
                int cellWidth = cell.Width;
                int cellHeight = cell.Height;
                if (cell.Image == null)
                {
                    // A cell with no image and char '\0', such as default(Cell), has no Font. It
                    // is skipped without adding width or counting toward MAX_WIDTH.
                    if (ch == '\0')
                    {
                        index++;
                        continue;
                    }
                    // The line baseline is the largest descender among its text cells. Image cells
                    // add height but never move the baseline.
                    int cellBaseline = cell.Font.Descender;
                    if (cellBaseline > baseline)
                    {
                        baseline = cellBaseline;
                    }
                }
                width += cellWidth;
                if (cellHeight > height)
                {
                    height = cellHeight;
                }
                charCount++;
                // After MAX_WIDTH counted cells the line wraps. The cell that reaches the count is
                // included in the width and its index becomes EndIndex.
                if (charCount >= MAX_WIDTH)
                {
                    return newLine(startIndex, index, width, height, baseline);
                }
                index++;
            }
            return newLine(startIndex, index, width, height, baseline);
        }

        protected void calcLines()
        {
            lines.Clear();
            if (!isMultiLine)
            {
                // In single-line mode only the first line is built. calcLine still stops at a
                // newline or after MAX_WIDTH cells, so any later cells belong to no line, and
                // GetLineAt maps them to this one.
                Line line = calcLine(0);
                lines.Add(line);
            }
            else
            {
                int startIndex = 0;
                while (startIndex <= cells.Count)
                {
                    Line line = calcLine(startIndex);
                    lines.Add(line);
                    startIndex = line.EndIndex + 1;
                }
            }
            // lines is never empty here, so Max and Sum always have an element.
            maxWidth = lines.Max(x => x.Width);
            sumHeight = lines.Sum(x => x.Height);
        }

        /// <summary>
        /// Maps the two flags to one of four styles. Example: bold true and italic false gives
        /// Bold, and both false gives Regular. The font then comes from fontFamily.Get at the given
        /// size.
        /// </summary>
        protected Font resolveFont(FontFamily fontFamily, int fontSize, bool isBold, bool isItalic, bool isUnderline)
        {
            // isUnderline does not affect which style is chosen.
            FontFamily.Style style = FontFamily.Style.None;

            if (!isBold)
            {
                if (!isItalic)
                {
                    style = FontFamily.Style.Regular;
                }
                else
                {
                    style = FontFamily.Style.RegularItalic;
                }
            }
            else
            {
                if (!isItalic)
                {
                    style = FontFamily.Style.Bold;
                }
                else
                {
                    style = FontFamily.Style.BoldItalic;
                }
            }
            return fontFamily.Get(fontSize, style);
        }

        /// <summary>
        /// Counts cells back from the cursor to the nearest newline. The cost grows with the length
        /// of the whole text line, not just the wrapped row the cursor is on.
        /// </summary>
        public int GetCursorX()
        {
            int index = cursorIndex;
            int x = 0;
            while (index > 0 && cells[index - 1].Char != NEWLINE)
            {
                index--;
                x++;
            }
            // Wrapped rows restart the column. Example: 600 cells since the last newline gives
            // column 88 in the second row.
            return x % MAX_WIDTH;
        }

        public int GetCursorY()
        {
            return GetLineNumberAt(cursorIndex);
        }

        /// <summary>
        /// Returns the StartIndex of the line holding cellIndex. With ignoreWhitespace, leading
        /// spaces are skipped, but the scan stops at EndIndex. Example: for a line "  x" starting
        /// at 10 it returns 12. For a line made only of spaces it returns that line's EndIndex.
        /// </summary>
        public int GetStartIndex(int cellIndex, bool ignoreWhitespace = false)
        {
            Line line = GetLineAt(cellIndex);
            int startIndex = line.StartIndex;
            if (ignoreWhitespace)
            {
                while (startIndex < line.EndIndex)
                {
                    char ch = cells[startIndex].Char;
                    if (ch != SPACE)
                    {
                        break;
                    }
                    startIndex++;
                }
            }
            return startIndex;
        }

        /// <summary>
        /// Without ignoreWhitespace, the result is the index of the newline on a line ended by one,
        /// or the wrap cell on a wrapped line.
        /// </summary>
        public int GetEndIndex(int cellIndex, bool ignoreWhitespace = false)
        {
            Line line = GetLineAt(cellIndex);
            int endIndex = line.EndIndex;
            // The last line has no newline at its EndIndex, so the index steps back to the last
            // cell. On an empty text this gives -1.
            if (endIndex == cells.Count)
            {
                endIndex--;
            }
            if (ignoreWhitespace)
            {
                while (endIndex > line.StartIndex)
                {
                    char ch = cells[endIndex].Char;
                    if (ch != SPACE)
                    {
                        break;
                    }
                    endIndex--;
                }
            }
            return endIndex;
        }

        /// <summary>
        /// Sums the widths of the cells from the line start up to, but not including, cellIndex.
        /// Example: with each cell 9 wide on a line starting at 20, cell 23 is at x 27. A cellIndex
        /// at EndIndex gives the width of every cell before the newline or wrap cell.
        /// </summary>
        public int GetCellX(int cellIndex)
        {
            Line line = GetLineAt(cellIndex);
            int x = 0;
            for (int index = line.StartIndex; index < cellIndex; index++)
            {
                x += cells[index].Width;
            }
            return x;
        }

        public int GetCellY(int cellIndex)
        {
            int lineNumber = GetLineNumberAt(cellIndex);
            int y = 0;
            for (int index = 0; index < lineNumber; index++)
            {
                y += lines[index].Height;
            }
            return y;
        }

        public char GetCellChar(int cellIndex)
        {
            // The end-of-text position has no cell. These getters report the document's current
            // style there so the cursor can be measured and drawn.
            if (cellIndex == cells.Count)
            {
                return '\0';
            }
            return cells[cellIndex].Char;
        }

        public bool GetCellIsCapitalized(int cellIndex)
        {
            if (cellIndex == cells.Count)
            {
                return false;
            }
            return cells[cellIndex].IsCapitalized;
        }

        public Font GetCellFont(int cellIndex)
        {
            if (cellIndex == cells.Count)
            {
                return this.font;
            }
            return cells[cellIndex].Font;
        }

        public uint GetCellInk(int cellIndex)
        {
            if (cellIndex == cells.Count)
            {
                return ink;
            }
            return cells[cellIndex].Ink;
        }

        public uint GetCellPaper(int cellIndex)
        {
            if (cellIndex == cells.Count)
            {
                return paper;
            }
            return cells[cellIndex].Paper;
        }

        public Image GetCellImage(int cellIndex)
        {
            if (cellIndex == cells.Count)
            {
                return null;
            }
            return cells[cellIndex].Image;
        }

        public int GetCellWidth(int cellIndex)
        {
            if (cellIndex == cells.Count)
            {
                // The width of 'H' stands in for the missing cell, or 0 when the font has no 'H'.
                if (!font.Width.ContainsKey((int)'H'))
                {
                    return 0;
                }
                return font.Width[(int)'H'];
            }
            return cells[cellIndex].Width;
        }

        public int GetCellHeight(int cellIndex)
        {
            if (cellIndex == cells.Count)
            {
                return font.Ascender + font.Descender;
            }
            return cells[cellIndex].Height;
        }

        public int GetLineNumberAt(int cellIndex)
        {
            int lineNumber = 0;
            foreach (Line line in lines)
            {
                // EndIndex is inclusive, so a newline's index and the end-of-text position belong
                // to their own line. An index past every line maps to the last one.
                if (cellIndex >= line.StartIndex && cellIndex <= line.EndIndex)
                {
                    return lineNumber;
                }
                lineNumber++;
            }
            return lineNumber - 1;
        }

        public int GetLineNumberAbove(int cellIndex, int height)
        {
            int lineNumber = GetLineNumberAt(cellIndex);
            // The current line's height is spent first. The result is never below 0.
            while (lineNumber > 0 && height > 0)
            {
                height -= lines[lineNumber].Height;
                lineNumber--;
            }
            return lineNumber;
        }

        public int GetLineNumberBelow(int cellIndex, int height)
        {
            int lineNumber = GetLineNumberAt(cellIndex);
            // The result can equal lines.Count when height runs past the last line.
            // MoveCursorPageDown then goes to the end of the text.
            while (lineNumber < lines.Count && height > 0)
            {
                height -= lines[lineNumber].Height;
                lineNumber++;
            }
            return lineNumber;
        }

        public int GetLineNumberUsingCoord(int y, out int diff)
        {
            int lineNumber = 0;
            int lowerBound = 0;
            foreach (Line line in lines)
            {
                int upperBound = lowerBound + line.Height;
                if (y >= lowerBound && y < upperBound)
                {
                    diff = y - lowerBound;
                    return lineNumber;
                }
                lineNumber++;
                lowerBound = upperBound;
            }
            diff = y - lowerBound;
            return lineNumber - 1;
        }

        public Line GetLine(int lineIndex)
        {
            return lines[lineIndex];
        }

        /// <summary>
        /// Uses the same inclusive EndIndex rule as GetLineNumberAt but returns the Line itself. An
        /// index past every line gives the last line.
        /// </summary>
        public Line GetLineAt(int cellIndex)
        {
            foreach (Line line in lines)
            {
                if (cellIndex >= line.StartIndex && cellIndex <= line.EndIndex)
                {
                    return line;
                }
            }
            return lines.Last();
        }

        /// <summary>
        /// lineIndex may equal lines.Count, which GetLineNumberBelow can return. That position is
        /// measured as one 'H' wide in the document font, like GetCellWidth at cells.Count.
        /// </summary>
        public int GetLineWidth(int lineIndex)
        {
            if (lineIndex == lines.Count)
            {
                if (!font.Width.ContainsKey((int)'H'))
                {
                    return 0;
                }
                return font.Width[(int)'H'];
            }
            return lines[lineIndex].Width;
        }

        public int GetLineHeight(int lineIndex)
        {
            if (lineIndex == lines.Count)
            {
                return font.Ascender + font.Descender;
            }
            return lines[lineIndex].Height;
        }

        /// <summary>
        /// The position past the last line uses the document font's descender as its baseline, the
        /// same rule newLine applies to an empty line at the end of the text.
        /// </summary>
        public int GetLineBaseline(int lineIndex)
        {
            if (lineIndex == lines.Count)
            {
                return font.Descender;
            }
            return lines[lineIndex].Baseline;
        }

        public Cell GetCell(int index)
        {
            if (index == cells.Count)
            {
                // default(Cell) has char '\0', no Font and no Image.
                return default;
            }
            return cells[index];
        }

        /// <summary>
        /// Builds a cell in the document's current style. loadFile uses this, so loaded text takes
        /// whatever style is set at that moment.
        /// </summary>
        public Cell GetCell(char ch)
        {
            return new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
        }

        /// <summary>
        /// Resolves the font from the given style instead of using the document's font, so the
        /// cell's Font matches its flags.
        /// </summary>
        public Cell GetCell(char ch, FontFamily fontFamily, int fontSize, bool isBold, bool isItalic, bool isUnderline, uint ink, uint paper)
        {
            Font font = resolveFont(fontFamily, fontSize, isBold, isItalic, isUnderline);
            return new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
        }

        /// <summary>
        /// Decodes the base64 text into a new image, created through the object factory with this
        /// document's id, and wraps it in an image cell. The cell is returned but not inserted.
        /// </summary>
        public Cell GetCell(string base64Image)
        {
            // The decoded image is tracked in imagesUsed so clearImages releases it.
            Image image = sandbox.ObjectFactory.NewImage(thisId);
            image.CastFromBase64(base64Image, true);
            imagesUsed.Add(image);
            return new Cell(image);
        }

        /// <summary>
        /// Copies every cell into a new array. saveFile iterates this snapshot.
        /// </summary>
        public Cell[] GetCells()
        {
            return GetCells(0, cells.Count);
        }

        public Cell[] GetCells(int index, int count)
        {
            List<Cell> list = new List<Cell>();
            // A count of 0 or less gives an empty array. Reading past the end throws from the List
            // indexer.
            while (count > 0)
            {
                Cell cell = cells[index];
                list.Add(cell);
                index++;
                count--;
            }
            return list.ToArray();
        }

        /// <summary>
        /// Every character, newlines included, becomes a cell in the document's current font and
        /// style, with no filtering and no '?' substitution. Paste cleans its text with
        /// Util.CleanText and then builds its cells here.
        /// </summary>
        public Cell[] GetCells(string text)
        {
            List<Cell> list = new List<Cell>();
            foreach (char ch in text)
            {
                Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                list.Add(cell);
            }
            return list.ToArray();
        }

        /// <summary>
        /// The caller supplies the font along with the style, so no font is resolved here. replace
        /// passes the found cell's own values so the new text keeps that look.
        /// </summary>
        public Cell[] GetCells(string text, FontFamily fontFamily, int fontSize, bool isBold, bool isItalic, bool isUnderline, Font font, uint ink, uint paper)
        {
            List<Cell> list = new List<Cell>();
            foreach (char ch in text)
            {
                Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                list.Add(cell);
            }
            return list.ToArray();
        }

        public string GetContents()
        {
            return GetContents(0, cells.Count);
        }

        /// <summary>
        /// end is exclusive. Each cell adds its Char, so an image cell adds '\0'.
        /// </summary>
        public string GetContents(int start, int end)
        {
            StringBuilder builder = new StringBuilder();
            for (int index = start; index < end; index++)
            {
                char ch = cells[index].Char;
                builder.Append(ch);
            }
            return builder.ToString();
        }

        /// <summary>
        /// With no selection both ends are 0, so this returns an empty string.
        /// </summary>
        public string GetSelection()
        {
            return GetContents(selectionStart, selectionEnd);
        }

        /// <summary>
        /// With an empty text it returns "" and leaves start and end at index. Otherwise the cell
        /// at index is included, the walk back collects the part of the line before it, and the
        /// walk forward from index + 1 collects what follows up to the next newline.
        /// </summary>
        public string GetLine(int index, out int start, out int end)
        {
            string contents = "";
            start = index;
            end = index;
            if (cells.Count == 0)
            {
                return contents;
            }
            Cell cell = cells[start];
            char ch = cell.Char;

            // At index 0 the first cell is taken without walking back. Example: for "ab\ncd",
            // GetLine(0, ...) takes 'a', the forward walk adds 'b' and stops at the newline, and
            // it returns "ab" with end 2. MultiLine relies on this call.
            if (start == 0)
            {
                contents = ch + contents;
            }
            else
            {
                // start ends on the newline before the line, or at 0. end ends on the newline
                // after it, or at cells.Count. Example: "ab\ncd\nef" at index 4 returns "cd" with
                // start 2 and end 5.
                while (ch != NEWLINE)
                {
                    contents = ch + contents;
                    if (start == 0)
                    {
                        break;
                    }
                    start--;
                    cell = cells[start];
                    ch = cell.Char;
                }
            }
            end++;
            if (end < cells.Count)
            {
                cell = cells[end];
                ch = cell.Char;
                while (ch != NEWLINE)
                {
                    contents += ch;
                    end++;
                    if (end == cells.Count)
                    {
                        break;
                    }
                    cell = cells[end];
                    ch = cell.Char;
                }
            }
            return contents;
        }

        public string[] GetLines()
        {
            List<string> list = new List<string>();
            StringBuilder builder = new StringBuilder();
            foreach (Cell cell in cells)
            {
                char ch = cell.Char;
                if (ch == NEWLINE)
                {
                    list.Add(builder.ToString());
                    builder.Clear();
                }
                else
                {
                    builder.Append(ch);
                }
            }
            // A final newline adds no empty entry. Example: "a\nb" and "a\nb\n" both give ["a",
            // "b"], and an empty text gives an empty array.
            if (builder.Length != 0)
            {
                list.Add(builder.ToString());
            }
            return list.ToArray();
        }

        public void SetCells(List<Cell> cells)
        {
            // The given list becomes the storage itself, with no copy. The cursor and selection
            // are left as they were.
            this.cells = cells;
            this.BroadcastEvent("textAllChanged", "");
        }

        /// <summary>
        /// Replaces all cells with the filtered text in the current style and puts the cursor at 0.
        /// The textAllChanged then clears the selection and rebuilds the lines.
        /// </summary>
        public void SetContents(string text)
        {
            this.cells.Clear();
            this.cursorIndex = 0;
            string newText = Util.CleanText(text);
            for (int index = 0; index < newText.Length; index++)
            {
                char ch = newText[index];
                // Only printable ASCII from space to '~' and newline are kept, so tabs and
                // carriage returns are dropped. loadFile applies the same rule.
                if ((ch >= SPACE && ch <= '~') || ch == NEWLINE)
                {
                    Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                    this.cells.Add(cell);
                }
            }
            this.BroadcastEvent("textAllChanged", "");
        }

        public void SetLines(string[] lines)
        {
            this.cells.Clear();
            this.cursorIndex = 0;
            foreach (string line in lines)
            {
                string newLine = Util.CleanText(line);
                for (int index = 0; index < newLine.Length; index++)
                {
                    char ch = newLine[index];
                    // Newlines inside a line are dropped, and every line, the last included, gets
                    // a terminating newline.
                    if (ch >= SPACE && ch <= '~')
                    {
                        Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                        this.cells.Add(cell);
                    }
                }
                Cell newCell = new Cell(NEWLINE, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                this.cells.Add(newCell);
            }
            this.BroadcastEvent("textAllChanged", "");
        }
        #endregion

        #region Cursor movement methods

        /// <summary>
        /// Both events are sent, so eventHandler recomputes viewCursorX and the next vertical move
        /// aims for the new column.
        /// </summary>
        public void MoveCursorLeft()
        {
            if (this.cursorIndex > 0)
            {
                this.cursorIndex--;
                this.BroadcastEvent("textCursorMoved", "");
                this.BroadcastEvent("textViewCursorMoved", "");
            }
        }

        /// <summary>
        /// The selection is adjusted after the move. It uses the old cursor index to know which end
        /// of the selection was at the cursor.
        /// </summary>
        public void MoveCursorLeft(bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            if (prevCursorIndex > 0)
            {
                this.MoveCursorLeft();
                this.SelectLeft(shift, prevCursorIndex);
            }
        }

        /// <summary>
        /// cells.Count is the last valid position, so the cursor can move onto it but not past it.
        /// </summary>
        public void MoveCursorRight()
        {
            if (this.cursorIndex < this.cells.Count)
            {
                this.cursorIndex++;
                this.BroadcastEvent("textCursorMoved", "");
                this.BroadcastEvent("textViewCursorMoved", "");
            }
        }

        public void MoveCursorRight(bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            if (prevCursorIndex < this.cells.Count)
            {
                this.MoveCursorRight();
                this.SelectRight(shift, prevCursorIndex);
            }
        }

        public void MoveCursorUp(bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            int lineNumber = this.GetLineNumberAt(prevCursorIndex);
            if (lineNumber > 0)
            {
                Line line = lines[lineNumber - 1];
                if (viewCursorX < line.Length)
                {
                    // Passing false skips textViewCursorMoved, so viewCursorX keeps the column the
                    // vertical move started from. Example: with viewCursorX 20, a 5-cell line puts
                    // the cursor at its end, and the next long line puts it back at column 20.
                    this.MoveCursorTo(line.StartIndex + viewCursorX, false);
                }
                else
                {
                    this.MoveCursorTo(line.EndIndex, false);
                }
                this.SelectLeft(shift, prevCursorIndex);
            }
        }

        /// <summary>
        /// Mirrors MoveCursorUp one line down. On the last line nothing moves, and the selection is
        /// left as it was.
        /// </summary>
        public void MoveCursorDown(bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            int lineNumber = this.GetLineNumberAt(prevCursorIndex);
            if (lineNumber < lines.Count - 1)
            {
                Line line = lines[lineNumber + 1];
                if (viewCursorX < line.Length)
                {
                    this.MoveCursorTo(line.StartIndex + viewCursorX, false);
                }
                else
                {
                    this.MoveCursorTo(line.EndIndex, false);
                }
                this.SelectRight(shift, prevCursorIndex);
            }
        }

        public void MoveCursorHome(bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            Line line = GetLineAt(prevCursorIndex);
            int startIndex = GetStartIndex(prevCursorIndex, true);
            // Home alternates between the first non-space cell and the true line start. Example:
            // with "    x" it goes to column 4, then to 0.
            int newIndex = (prevCursorIndex == startIndex) ? line.StartIndex : startIndex;
            MoveCursorTo(newIndex, true);
            SelectLeft(shift, prevCursorIndex);
        }

        /// <summary>
        /// On a line ended by a newline, End stops on the newline, before the break. On the last
        /// line it goes to cells.Count. The view column is refreshed, so later vertical moves aim
        /// for this column.
        /// </summary>
        public void MoveCursorEnd(bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            Line line = GetLineAt(prevCursorIndex);
            this.MoveCursorTo(line.EndIndex, true);
            this.SelectRight(shift, prevCursorIndex);
        }

        /// <summary>
        /// Moves up by a height in pixels of lines instead of one line, using the remembered column
        /// the same way MoveCursorUp does.
        /// </summary>
        public void MoveCursorPageUp(int height, bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            int lineNumber = this.GetLineNumberAbove(prevCursorIndex, height);
            if (lineNumber >= 0)
            {
                Line line = lines[lineNumber];
                if (viewCursorX < line.Length)
                {
                    this.MoveCursorTo(line.StartIndex + viewCursorX, false);
                }
                else
                {
                    this.MoveCursorTo(line.EndIndex, false);
                }
                this.SelectLeft(shift, prevCursorIndex);
            }
            else
            {
                this.MoveCursorToStart();
            }
        }

        /// <summary>
        /// Moves down by a height of lines using the remembered column. With shift the selection
        /// grows toward the end of the text.
        /// </summary>
        public void MoveCursorPageDown(int height, bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            int lineNumber = this.GetLineNumberBelow(prevCursorIndex, height);
            if (lineNumber < lines.Count)
            {
                Line line = lines[lineNumber];
                if (viewCursorX < line.Length)
                {
                    this.MoveCursorTo(line.StartIndex + viewCursorX, false);
                }
                else
                {
                    this.MoveCursorTo(line.EndIndex, false);
                }
                this.SelectRight(shift, prevCursorIndex);
            }
            else
            {
                this.MoveCursorToEnd();
            }
        }

        public void MoveCursorTo(int index, bool broadcastViewCursorMoved)
        {
            // cells.Count is a valid target, meaning the position after the last cell.
            if (index < 0 || index > this.cells.Count)
            {
                this.RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }
            this.cursorIndex = index;
            this.BroadcastEvent("textCursorMoved", "");
            if (broadcastViewCursorMoved)
            {
                this.BroadcastEvent("textViewCursorMoved", "");
            }
        }

        public void MoveCursorTo(bool shift, int index)
        {
            int prevCursorIndex = this.cursorIndex;
            this.MoveCursorTo(index, true);
            // When index equals the cursor, neither branch runs and the selection is unchanged.
            if (prevCursorIndex < index)
            {
                this.SelectRight(shift, prevCursorIndex);
            }
            else if (prevCursorIndex > index)
            {
                this.SelectLeft(shift, prevCursorIndex);
            }
        }

        /// <summary>
        /// Index 0 is valid for any text, so no range check is made.
        /// </summary>
        public void MoveCursorToStart()
        {
            this.cursorIndex = 0;
            this.BroadcastEvent("textCursorMoved", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        public void MoveCursorToStart(bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            MoveCursorToStart();
            SelectLeft(shift, prevCursorIndex);
        }

        /// <summary>
        /// The cursor goes to the line's first cell with false, so viewCursorX keeps its old value.
        /// </summary>
        public void MoveCursorToLine(int lineNumber)
        {
            if (lineNumber < lines.Count - 1)
            {
                Line line = lines[lineNumber];
                MoveCursorTo(line.StartIndex, false);
            }
        }

        public void MoveCursorToPosition(int position)
        {
            // Only columns 1 through MAX_WIDTH - 1 are acted on. The padding spaces go in through
            // insertAt, which pushes no memento.
            if (position > 0 && position < MAX_WIDTH)
            {
                Line line = GetLineAt(cursorIndex);
                int newPosition = line.StartIndex + position;
                int endIndex = line.EndIndex;
                if (newPosition > endIndex)
                {
                    // Columns past the line end are filled with spaces. Example: a line at
                    // 100..110 with position 15 targets 115, so 5 spaces are inserted at 110.
                    int space = newPosition - endIndex;
                    for (; space > 0; space--)
                    {
                        this.insertAt(endIndex, SPACE);
                    }
                }
                // newPosition is within the text now, because any missing cells were inserted
                // before endIndex just above.
                this.cursorIndex = newPosition;
                this.BroadcastEvent("textCursorMoved", "");
                this.BroadcastEvent("textViewCursorMoved", "");
            }
        }

        /// <summary>
        /// cells.Count is the position after the last cell, the same place add appends new text.
        /// </summary>
        public void MoveCursorToEnd()
        {
            this.cursorIndex = this.cells.Count;
            this.BroadcastEvent("textCursorMoved", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        public void MoveCursorToEnd(bool shift)
        {
            int prevCursorIndex = this.cursorIndex;
            MoveCursorToEnd();
            SelectRight(shift, prevCursorIndex);
        }
        #endregion

        #region Selection methods
        public void Select(int start, int end)
        {
            // An empty range changes nothing, so any existing selection stays.
            Util.Sort(ref start, ref end);
            if (start == end)
            {
                return;
            }
            this.isTextSelected = true;
            this.selectionStart = start;
            this.selectionEnd = end;
            this.BroadcastEvent("textSelected", "");
        }

        public void SelectLeft(bool shift, int prevCursorIndex)
        {
            if (!shift)
            {
                this.Unselect();
                return;
            }
            if (!isTextSelected)
            {
                this.Select(prevCursorIndex, cursorIndex);
                return;
            }
            // Only the end the cursor was sitting on moves. Crossing the other end is settled by
            // the sort. Example: with 5..10 and the cursor at 10 moving to 3, the selection
            // becomes 3..5.
            if (prevCursorIndex == selectionStart)
            {
                selectionStart = cursorIndex;
            }
            else if (prevCursorIndex == selectionEnd)
            {
                selectionEnd = cursorIndex;
            }
            if (selectionStart == selectionEnd)
            {
                this.Unselect();
                return;
            }
            Util.Sort(ref selectionStart, ref selectionEnd);
        }

        /// <summary>
        /// Mirrors SelectLeft but checks the end first. Example: with 5..10 and the cursor at 5
        /// moving to 12, the start becomes 12 and the sort gives 10..12.
        /// </summary>
        public void SelectRight(bool shift, int prevCursorIndex)
        {
            if (!shift)
            {
                this.Unselect();
                return;
            }
            if (!isTextSelected)
            {
                this.Select(prevCursorIndex, cursorIndex);
                return;
            }
            if (prevCursorIndex == selectionEnd)
            {
                selectionEnd = cursorIndex;
            }
            else if (prevCursorIndex == selectionStart)
            {
                selectionStart = cursorIndex;
            }
            if (selectionStart == selectionEnd)
            {
                this.Unselect();
                return;
            }
            Util.Sort(ref selectionStart, ref selectionEnd);
        }

        public override void SelectAll()
        {
            if (cells.Count == 0)
            {
                return;
            }
            this.isTextSelected = true;
            this.selectionStart = 0;
            this.selectionEnd = cells.Count;
            // Moving the cursor leaves the selection in place, because eventHandler does not
            // unselect on cursor events.
            this.MoveCursorToEnd();
            this.BroadcastEvent("textSelected", "");
        }

        /// <summary>
        /// Resets both ends to 0 and leaves the cursor where it is, so GetSelection then returns an
        /// empty string.
        /// </summary>
        public void Unselect()
        {
            this.isTextSelected = false;
            this.selectionStart = 0;
            this.selectionEnd = 0;
            this.BroadcastEvent("textUnselected", "");
        }

        #region Methods

        /// <summary>
        /// Finds the word around cellIndex. The walk left accepts digits, ASCII letters and '_' and
        /// stops at the line start. If it moved, the walk right stops at the first cell that is not
        /// a digit or letter, or at EndIndex, which gives an exclusive end. Example: in a last line
        /// "foo bar" starting at 0, index 5 gives 4..7. If the cell at cellIndex is not a word
        /// character, both outputs stay at cellIndex.
        /// </summary>
        public void HighlightWord(int cellIndex, out int startIndex, out int endIndex)
        {
            Line line = GetLineAt(cellIndex);
            startIndex = cellIndex;
            endIndex = cellIndex;
            while (startIndex >= line.StartIndex)
            {
                Cell cell = GetCell(startIndex);
                char ch = cell.Char;
                if ((ch < '0' || ch > '9') && (ch < 'A' || ch > 'Z') && (ch < 'a' || ch > 'z') && ch != '_')
                {
                    break;
                }
                startIndex--;
            }
            if (startIndex == cellIndex)
            {
                return;
            }
            startIndex++;
            while (endIndex < line.EndIndex)
            {
                Cell cell = GetCell(endIndex);
                char ch = cell.Char;
                if ((ch < '0' || ch > '9') && (ch < 'A' || ch > 'Z') && (ch < 'a' || ch > 'z'))
                {
                    break;
                }
                endIndex++;
            }
        }

        protected void clearClipboardContents()
        {
            Input.ClearClipboardContents();
        }

        protected void setClipboardText(string text)
        {
            Input.SetClipboardText(text);
        }

        /// <summary>
        /// Joins the Char of each cell into the clipboard text, so styles and images are not
        /// carried over.
        /// </summary>
        protected void setClipboardText(Cell[] cells)
        {
            StringBuilder builder = new StringBuilder();
            for (int j = 0; j < cells.Length; j++)
            {
                Cell cell = cells[j];
                builder.Append(cell.Char);
            }
            Input.SetClipboardText(builder.ToString());
        }

        public override void Cut()
        {
            this.Cut(selectionStart, selectionEnd);
        }

        public void Cut(int start, int end)
        {
            // isTextSelected decides what happens, not the range passed in. With no selection the
            // clipboard buffer is cleared.
            if (!isTextSelected)
            {
                clearClipboardContents();
            }
            else
            {
                // saveSelection is true, so undoing the cut restores the text and selects it
                // again.
                Cell[] cutCells = mementoDeleteRange(start, end, true);
                setClipboardText(cutCells);
            }
            this.BroadcastEvent("cut", "");
        }

        public override void Copy()
        {
            this.Copy(selectionStart, selectionEnd);
        }

        /// <summary>
        /// Copying only reads cells, so it pushes no memento and sends no text event.
        /// </summary>
        public void Copy(int start, int end)
        {
            if (!isTextSelected)
            {
                this.clearClipboardContents();
            }
            else
            {
                int count = end - start;
                Cell[] copiedCells = this.GetCells(start, count);
                this.setClipboardText(copiedCells);
            }
            this.BroadcastEvent("copy", "");
        }

        public void CopyClipboard()
        {
            // Clipboard.GetText returns an empty string when the system clipboard holds no text.
            // This copies it into the Input buffer that CanPaste and Paste read.
            string data = Clipboard.GetText();
            if (data != string.Empty)
            {
                Input.SetClipboardText(data);
            }
            else
            {
                Input.ClearClipboardContents();
            }
            this.BroadcastEvent("copy", "");
        }

        public override void Paste()
        {
            if (this.CanPaste)
            {
                // A selection is removed by its own deleteText memento before the paste memento,
                // so undoing a paste over a selection takes two steps.
                if (isTextSelected)
                {
                    mementoDeleteRange(selectionStart, selectionEnd);
                }
                string data = Input.ClipboardBuffer;
                data = Util.CleanText(data);
                Cell[] newCells = GetCells(data);
                // After the selection is deleted, the cursor sits at the old selection start, so
                // the pasted cells go where the selection was. They take the document's current
                // style, not the style of the removed text.
                mementoInsertRange(cursorIndex, newCells);
            }
            BroadcastEvent("paste", "");
        }
        #endregion

        #region Find and replace
        /// <summary>
        /// Scans forward from startIndex. With ignoreCase, both sides go through char.ToUpper.
        /// Returns -1 when no cell matches.
        /// </summary>
        private int findChar(char ch, int startIndex, bool ignoreCase)
        {
            if (!ignoreCase)
            {
                for (int index = startIndex; index < cells.Count; index++)
                {
                    if (cells[index].Char == ch)
                    {
                        return index;
                    }
                }
            }
            else
            {
                ch = char.ToUpper(ch);
                for (int index = startIndex; index < cells.Count; index++)
                {
                    if (char.ToUpper(cells[index].Char) == ch)
                    {
                        return index;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Scans backward from startIndex to 0, so startIndex has to be below cells.Count for the
        /// first read.
        /// </summary>
        private int findCharLast(char ch, int startIndex, bool ignoreCase)
        {
            if (!ignoreCase)
            {
                for (int index = startIndex; index >= 0; index--)
                {
                    if (cells[index].Char == ch)
                    {
                        return index;
                    }
                }
            }
            else
            {
                ch = char.ToUpper(ch);
                for (int index = startIndex; index >= 0; index--)
                {
                    if (char.ToUpper(cells[index].Char) == ch)
                    {
                        return index;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Compares through char.ToUpper unless ignoreCase is false. Returns the index of the
        /// match's first cell, or -1. An empty string never matches.
        /// </summary>
        private int find(string data, int startIndex = 0, bool ignoreCase = true)
        {
            if (data == "")
            {
                return -1;
            }
            // Stops once fewer than data.Length cells remain from startIndex, so a candidate never
            // runs past the end.
            while ((startIndex + data.Length) <= cells.Count)
            {
                int index = findChar(data[0], startIndex, ignoreCase);
                if (index == -1)
                {
                    return -1;
                }
                bool matched = true;
                int j = index;
                if (!ignoreCase)
                {
                    foreach (char ch in data)
                    {
                        if (j >= cells.Count || cells[j++].Char != ch)
                        {
                            matched = false;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (char ch in data)
                    {
                        if (j >= cells.Count || char.ToUpper(cells[j++].Char) != char.ToUpper(ch))
                        {
                            matched = false;
                            break;
                        }
                    }
                }
                if (matched)
                {
                    return index;
                }
                // The next attempt starts one cell after the failed candidate, so overlapping
                // matches are found. Example: in "aab", searching "ab" fails at 0 and matches at
                // 1.
                startIndex = index + 1;
            }
            return -1;
        }

        /// <summary>
        /// Works like find, but tries candidates from startIndex backward. Each candidate is still
        /// compared forward, so a match can start at or before startIndex and run past it.
        /// </summary>
        private int findLast(string data, int startIndex = 0, bool ignoreCase = true)
        {
            if (data == "")
            {
                return -1;
            }
            while ((startIndex - data.Length) >= 0)
            {
                // Looks backwards for the first character. Each failed candidate moves the search
                // to the cell before it.
                int index = findCharLast(data[0], startIndex, ignoreCase);
                if (index == -1)
                {
                    return -1;
                }
                bool matched = true;
                int j = index;
                if (!ignoreCase)
                {
                    foreach (char ch in data)
                    {
                        if (j >= cells.Count || cells[j++].Char != ch)
                        {
                            matched = false;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (char ch in data)
                    {
                        if (j >= cells.Count || char.ToUpper(cells[j++].Char) != char.ToUpper(ch))
                        {
                            matched = false;
                            break;
                        }
                    }
                }
                if (matched)
                {
                    return index;
                }
                startIndex = index - 1;
            }
            return -1;
        }

        public override string GetLastFind()
        {
            // A current selection takes priority over the remembered search text.
            if (!isTextSelected)
            {
                return lastFind;
            }
            return GetSelection();
        }

        public override string GetLastReplace()
        {
            return lastReplace;
        }

        /// <summary>
        /// Searches forward from the cursor and ignores case through find's default. A match leaves
        /// the cursor after itself, so repeated calls step through successive matches, and the
        /// search does not wrap to the start.
        /// </summary>
        public override bool Find(string data)
        {
            int index = find(data, cursorIndex);
            if (index == -1)
            {
                return false;
            }
            this.lastFind = data;
            int newIndex = index + this.lastFind.Length;
            // lastFind changes only when a match is found. The cursor ends after the match and the
            // match is selected.
            this.MoveCursorTo(newIndex, true);
            this.Select(index, newIndex);
            return true;
        }

        public override bool FindNext()
        {
            // Starting from selectionEnd skips the currently selected match. A selection the user
            // made counts too, so the search begins after it.
            int start = isTextSelected ? selectionEnd : cursorIndex;
            int index = find(lastFind, start);
            if (index == -1)
            {
                return false;
            }
            int newIndex = index + lastFind.Length;
            MoveCursorTo(newIndex, true);
            Select(index, newIndex);
            return true;
        }

        public override bool FindLast()
        {
            // Starting one before the selection start skips the current match. With no selection
            // and the cursor at 0, the start is -1, so findLast's loop does not run and false is
            // returned.
            int start = isTextSelected ? selectionStart - 1 : cursorIndex - 1;
            int index = findLast(lastFind, start);
            if (index == -1)
            {
                return false;
            }
            int newIndex = index + this.lastFind.Length;
            this.MoveCursorTo(newIndex, true);
            this.Select(index, newIndex);
            return true;
        }

        private void replace(string oldData, string newData, bool broadcast)
        {
            // A non-empty selection is required here, because foundCells[0] is read. The first
            // found cell's style is given to the whole replacement text.
            int start = selectionStart;
            int end = selectionEnd;
            int count = end - start;
            Cell[] foundCells = GetCells(start, count);
            Cell cell = foundCells[0];
            FontFamily fontFamily = cell.FontFamily;
            int fontSize = cell.FontSize;
            bool isBold = cell.IsBold;
            bool isItalic = cell.IsItalic;
            bool isUnderline = cell.IsUnderline;
            Font font = cell.Font;
            uint ink = cell.Ink;
            uint paper = cell.Paper;
            Cell[] newCells = GetCells(newData, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
            // With broadcast true, textAllChanged clears the selection. The memento below records
            // start to start plus the new length, so undo and redo can select the text again.
            replace(start, end, newCells, broadcast);
            this.lastFind = oldData;
            this.lastReplace = newData;
            // No undo step is recorded when the replacement is identical to the found cells.
            if (!isEqual(foundCells, newCells))
            {
                TextMemento memento = new TextMemento("change", start, start, start + newCells.Length, true, foundCells, newCells);
                undoManager.PushMemento(memento);
            }
        }

        public override bool Replace(string oldData, string newData)
        {
            // When text is already selected, that selection is replaced as it stands, with no
            // check against oldData. Otherwise Find first selects the next match from the cursor.
            if (!isTextSelected && !this.Find(oldData))
            {
                return false;
            }
            this.replace(oldData, newData, true);
            return true;
        }

        public override int ReplaceAll(string oldData, string newData)
        {
            // Starting at the beginning of the text means every match is found, not just those
            // after the cursor.
            this.MoveCursorToStart();
            int found = 0;
            // Each replace leaves the cursor after the inserted text, and Find searches from the
            // cursor, so text inside a replacement is never matched again. Example: replacing "a"
            // with "aa" in "aaa" finds 3 matches and leaves 6 a's.
            while (this.Find(oldData))
            {
                // With broadcast off, no textAllChanged fires per match, so lines are not rebuilt
                // until the broadcast after the loop.
                this.replace(oldData, newData, false);
                found++;
            }
            // One textAllChanged after the loop clears the last match's selection and rebuilds the
            // lines, and the view column is then refreshed.
            this.BroadcastEvent("textAllChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
            return found;
        }
        #endregion

        #region Memento
        /// <summary>
        /// Reverses one TextMemento with the low-level methods. None of them push mementos, so an
        /// undo adds no new undo step.
        /// </summary>
        private void concreteUndoDelegate(Memento memento)
        {
            TextMemento textMemento = memento as TextMemento;
            int index = textMemento.Index;
            int selectionStart = textMemento.SelectionStart;
            int selectionEnd = textMemento.SelectionEnd;
            bool tail = textMemento.Tail;
            switch (textMemento.Action)
            {
                case "edit":
                    {
                        Cell oldCell = textMemento.OldCell;
                        Cell rebuilt;
                        // Rebuilding through the constructor recomputes width and height from the
                        // cell's font, and IsCapitalized goes back to false.
                        if (oldCell.Image != null) rebuilt = new Cell(oldCell.Image);
                        else rebuilt = new Cell(oldCell.Char, oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline, oldCell.Font, oldCell.Ink, oldCell.Paper);
                        poke(index, rebuilt);
                    }
                    break;
                // The insert memento holds the index where the cell went in. Removing that one
                // cell undoes it and leaves the cursor there.
                case "insert":
                    deleteAt(index);
                    break;
                case "delete":
                    {
                        Cell oldCell = textMemento.OldCell;
                        Cell rebuilt;
                        if (oldCell.Image != null) rebuilt = new Cell(oldCell.Image);
                        else rebuilt = new Cell(oldCell.Char, oldCell.FontFamily, oldCell.FontSize, oldCell.IsBold, oldCell.IsItalic, oldCell.IsUnderline, oldCell.Font, oldCell.Ink, oldCell.Paper);
                        insertAt(index, rebuilt);
                    }
                    break;
                case "deleteText":
                    {
                        Cell[] oldCells = textMemento.OldCells;
                        int count = oldCells.Length;
                        insertRange(index, oldCells);
                        // textSelect is broadcast after insertRange. insertRange's textAllChanged
                        // makes eventHandler unselect, so in the other order the restored
                        // selection would be lost. A memento stored with 0,0 selects nothing,
                        // since Select ignores empty ranges.
                        this.BroadcastEvent("textSelect", string.Format("{0},{1}", selectionStart, selectionEnd));
                        if (tail)
                        {
                            MoveCursorTo(index + count, true);
                        }
                        else
                        {
                            MoveCursorTo(index, true);
                        }
                    }
                    break;
                case "change":
                    {
                        Cell[] foundCells = textMemento.OldCells;
                        int oldCount = foundCells.Length;
                        int newCount = textMemento.NewCells.Length;
                        deleteAt(index, newCount);
                        insertRange(index, foundCells);
                        // The stored range spans the new cells. Undo puts the old cells back, so
                        // the end is moved by the difference. Example: "hello" replaced by "hi"
                        // stored start..start+2, and undo selects start..start+5.
                        selectionEnd += oldCount - newCount;
                        this.BroadcastEvent("textSelect", string.Format("{0},{1}", selectionStart, selectionEnd));
                        if (tail)
                        {
                            MoveCursorTo(index + oldCount, true);
                        }
                        else
                        {
                            MoveCursorTo(index, true);
                        }
                    }
                    break;
                // Deleting OldCells.Length cells at index removes the pasted cells and leaves the
                // cursor at index. No selection is restored.
                case "paste":
                    {
                        Cell[] oldCells = textMemento.OldCells;
                        int count = oldCells.Length;
                        deleteAt(index, count);
                    }
                    break;
                default:
                    // The action strings created in this class are edit, insert, delete,
                    // deleteText, change and paste.
                    throw new Exception("Internal error!");
            }
        }

        private void concreteRedoDelegate(Memento memento)
        {
            TextMemento textMemento = memento as TextMemento;
            int index = textMemento.Index;
            int selectionStart = textMemento.SelectionStart;
            int selectionEnd = textMemento.SelectionEnd;
            bool tail = textMemento.Tail;
            // The cursor is placed first, because the single-cell cases below read it through
            // MoveCursorRight.
            cursorIndex = index;
            switch (textMemento.Action)
            {
                case "edit":
                    {
                        Cell newCell = textMemento.NewCell;
                        Cell rebuilt;
                        if (newCell.Image != null) rebuilt = new Cell(newCell.Image);
                        else rebuilt = new Cell(newCell.Char, newCell.FontFamily, newCell.FontSize, newCell.IsBold, newCell.IsItalic, newCell.IsUnderline, newCell.Font, newCell.Ink, newCell.Paper);
                        poke(index, rebuilt);
                        this.MoveCursorRight();
                        break;
                    }
                case "insert":
                    {
                        Cell newCell = textMemento.NewCell;
                        Cell rebuilt;
                        if (newCell.Image != null) rebuilt = new Cell(newCell.Image);
                        else rebuilt = new Cell(newCell.Char, newCell.FontFamily, newCell.FontSize, newCell.IsBold, newCell.IsItalic, newCell.IsUnderline, newCell.Font, newCell.Ink, newCell.Paper);
                        insertAt(index, rebuilt);
                        // insertAt leaves the cursor before the new cell, so it is moved right to
                        // sit after the cell.
                        this.MoveCursorRight();
                        break;
                    }
                // Removing the cell at index redoes the delete, and the cursor stays at index.
                case "delete":
                    deleteAt(index);
                    break;
                // Redoing a deletion removes the same number of cells at index. No selection is
                // restored, which matches the state right after the original delete.
                case "deleteText":
                    {
                        Cell[] oldCells = textMemento.OldCells;
                        int count = oldCells.Length;
                        deleteAt(index, count);
                    }
                    break;
                case "change":
                    {
                        int oldCount = textMemento.OldCells.Length;
                        Cell[] newCells = textMemento.NewCells;
                        int newCount = newCells.Length;
                        deleteAt(index, oldCount);
                        insertRange(index, newCells);
                        // The stored range already covers the new cells, so unlike undo it needs
                        // no adjustment.
                        this.BroadcastEvent("textSelect", string.Format("{0},{1}", selectionStart, selectionEnd));
                        if (tail)
                        {
                            MoveCursorTo(index + newCount, true);
                        }
                        else
                        {
                            MoveCursorTo(index, true);
                        }
                    }
                    break;
                // Paste mementos are created with tail true, so redo leaves the cursor after the
                // reinserted cells, as the original paste did.
                case "paste":
                    {
                        Cell[] oldCells = textMemento.OldCells;
                        int count = oldCells.Length;
                        insertRange(index, oldCells);
                        if (tail)
                        {
                            MoveCursorTo(index + count, true);
                        }
                        else
                        {
                            MoveCursorTo(index, true);
                        }
                    }
                    break;
                default:
                    throw new Exception("Internal error!");
            }
        }
        #endregion

        #region Low-level text methods

        /// <summary>
        /// Appends at the end whatever the cursor position, and moves the cursor to the end. A
        /// newline in single-line mode is dropped, and a character the font lacks becomes '?'.
        /// </summary>
        protected void add(char ch)
        {
            if (ch == NEWLINE && !isMultiLine)
            {
                return;
            }
            if (ch != NEWLINE && !font.IsAvailable(ch))
            {
                ch = '?';
            }
            Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
            cells.Add(cell);
            cursorIndex = cells.Count;
            this.BroadcastEvent("textChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        /// <summary>
        /// Removes the cell under the cursor. The cursor does not move, so only textChanged is
        /// sent. The cursor has to be below cells.Count, which mementoDelete checks.
        /// </summary>
        protected void delete()
        {
            cells.RemoveAt(cursorIndex);
            this.BroadcastEvent("textChanged", "");
        }

        /// <summary>
        /// Removes one cell and leaves the cursor at its index, which now holds the cell that
        /// followed it.
        /// </summary>
        protected void deleteAt(int cellIndex)
        {
            cells.RemoveAt(cellIndex);
            cursorIndex = cellIndex;
            this.BroadcastEvent("textChanged", "");
            BroadcastEvent("textViewCursorMoved", "");
        }

        protected void deleteAt(int cellIndex, int count)
        {
            // There is no range check here. An invalid range throws from RemoveRange.
            cells.RemoveRange(cellIndex, count);
            cursorIndex = cellIndex;
            this.BroadcastEvent("textAllChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        /// <summary>
        /// Checks both ends against 0..cells.Count and accepts them in either order. Example:
        /// deleteRange(8, 3) removes cells 3 to 7 and leaves the cursor at 3.
        /// </summary>
        protected void deleteRange(int start, int end)
        {
            if (start < 0 || start > cells.Count || end < 0 || end > cells.Count)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }
            if (start > end)
            {
                Util.Swap(ref start, ref end);
            }
            int count = end - start;
            cells.RemoveRange(start, count);
            cursorIndex = start;
            BroadcastEvent("textAllChanged", "");
            BroadcastEvent("textViewCursorMoved", "");
        }

        /// <summary>
        /// Both line numbers are read before the loop. eventHandler answers the first textChanged
        /// with Unselect, which resets selectionStart and selectionEnd to 0. It also answers with
        /// calcLines, so lines[lineNumber].StartIndex for each later line already counts the four
        /// cells inserted above it.
        /// </summary>
        protected void indentSelected()
        {
            int index = cursorIndex;
            int startLineNumber = GetLineNumberAt(selectionStart);
            int endLineNumber = GetLineNumberAt(selectionEnd);
            // The same four cells are inserted on each line. Cell is a struct, so InsertRange
            // stores copies, and the lines share no state.
            Cell[] newCells = new Text.Cell[]
            {
            new Cell(' ', fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper),
            new Cell(' ', fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper),
            new Cell(' ', fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper),
            new Cell(' ', fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper)
            };
            for (int lineNumber = startLineNumber; lineNumber <= endLineNumber; lineNumber++)
            {
                int cellIndex = lines[lineNumber].StartIndex;
                cells.InsertRange(cellIndex, newCells);
                BroadcastEvent("textChanged", "");
            }
            // The selection is set again only after the loop, because each textChanged above
            // clears it. It then runs from the start of the first line to the end of the last
            // line, without that line's newline.
            this.isTextSelected = true;
            this.selectionStart = lines[startLineNumber].StartIndex;
            this.selectionEnd = lines[endLineNumber].EndIndex;
            // The old cursor is compared with the new selection start. If the cursor was at the
            // start of the first line it stays there, otherwise it goes to the end of the new
            // selection.
            if (index == this.selectionStart)
            {
                this.cursorIndex = this.selectionStart;
            }
            else
            {
                this.cursorIndex = this.selectionEnd;
            }
            this.BroadcastEvent("textViewCursorMoved", "");
            this.BroadcastEvent("textSelected", "");
        }

        /// <summary>
        /// Inserts at the cursor and moves the cursor past the new cell, so repeated calls type
        /// from left to right.
        /// </summary>
        protected void insert(char ch)
        {
            if (ch == NEWLINE && !isMultiLine)
            {
                return;
            }
            if (ch != NEWLINE && !font.IsAvailable(ch))
            {
                ch = '?';
            }
            Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
            cells.Insert(cursorIndex, cell);
            cursorIndex++;
            this.BroadcastEvent("textChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        protected void insert(Image image)
        {
            // Each distinct image is copied into the pool once and listed in imagesUsed, so
            // clearImages and shutdown release it.
            if (!imagesUsed.Contains(image))
            {
                this.sandbox.ObjectPool.Copy(image);
                imagesUsed.Add(image);
            }
            Cell cell = new Cell(image);
            cells.Insert(cursorIndex, cell);
            cursorIndex++;
            this.BroadcastEvent("textChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        /// <summary>
        /// The cursor is left at index, before the new cell, so repeated calls at one index build
        /// the text from right to left. MoveCursorToPosition calls it this way with spaces, where
        /// the order does not matter.
        /// </summary>
        protected void insertAt(int index, char ch)
        {
            if (ch == NEWLINE && !isMultiLine)
            {
                return;
            }
            if (ch != NEWLINE && !font.IsAvailable(ch))
            {
                ch = '?';
            }
            Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
            cells.Insert(index, cell);
            cursorIndex = index;
            this.BroadcastEvent("textChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        protected void insertAt(int index, Cell cell)
        {
            cells.Insert(index, cell);
            // Unlike insert, the cursor is left on the inserted cell, before it.
            cursorIndex = index;
            this.BroadcastEvent("textChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        /// <summary>
        /// The cursor ends after the inserted cells, and one textAllChanged rebuilds the lines for
        /// the whole range.
        /// </summary>
        protected void insertRange(int index, Cell[] cells)
        {
            this.cells.InsertRange(index, cells);
            this.cursorIndex = index + cells.Length;
            this.BroadcastEvent("textAllChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        /// <summary>
        /// Overwrites a cell in place and leaves the cursor on it. The edit undo and redo use this,
        /// so the cell count stays the same.
        /// </summary>
        protected void poke(int index, Cell cell)
        {
            cells[index] = cell;
            cursorIndex = index;
            this.BroadcastEvent("textChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        /// <summary>
        /// Overwrites the cell under the cursor and then advances, so the cursor has to be below
        /// cells.Count. mementoOverwrite checks this before calling.
        /// </summary>
        protected void replace(char ch)
        {
            if (ch == NEWLINE && !isMultiLine)
            {
                return;
            }
            if (ch != NEWLINE && !font.IsAvailable(ch))
            {
                ch = '?';
            }
            Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
            cells[cursorIndex] = cell;
            cursorIndex++;
            this.BroadcastEvent("textChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        protected void replace(int start, int end, Cell[] cells, bool broadcast)
        {
            // cells.Count is accepted for either end. Reversed ends are swapped.
            if (start < 0 || start > this.cells.Count || end < 0 || end > this.cells.Count)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }
            if (start > end)
            {
                Util.Swap(ref start, ref end);
            }
            int count = end - start;
            this.cells.RemoveRange(start, count);
            this.cells.InsertRange(start, cells);
            // The cursor ends after the inserted cells, which ReplaceAll relies on.
            this.cursorIndex = start + cells.Length;
            if (broadcast)
            {
                this.BroadcastEvent("textAllChanged", "");
                this.BroadcastEvent("textViewCursorMoved", "");
            }
        }

        /// <summary>
        /// Image form of the overwrite above. The image is copied into the pool only once, as in
        /// insert(Image).
        /// </summary>
        protected void replace(Image image)
        {
            if (!imagesUsed.Contains(image))
            {
                this.sandbox.ObjectPool.Copy(image);
                imagesUsed.Add(image);
            }
            Cell cell = new Cell(image);
            cells[cursorIndex] = cell;
            cursorIndex++;
            this.BroadcastEvent("textChanged", "");
            this.BroadcastEvent("textViewCursorMoved", "");
        }

        protected void unindentSelected()
        {
            int index = cursorIndex;
            int startLineNumber = GetLineNumberAt(selectionStart);
            int endLineNumber = GetLineNumberAt(selectionEnd);
            // As in indentSelected, the line numbers come from the selection before any
            // textChanged can reset it. Each later lines[...] lookup sees the layout after the
            // removals on the lines above.
            for (int lineNumber = startLineNumber; lineNumber <= endLineNumber; lineNumber++)
            {
                int cellIndex = lines[lineNumber].StartIndex;
                int charIndex = cellIndex;
                int count = 0;
                while (count < 4)
                {
                    // Removes up to four leading spaces from each line. GetCellChar returns '\0'
                    // at cells.Count, so the scan also stops at the end of the text. Example: a
                    // line "  x" loses 2 cells.
                    if (GetCellChar(charIndex) != ' ')
                    {
                        break;
                    }
                    charIndex++;
                    count++;
                }
                // When the line starts with no space, count is 0 and RemoveRange removes nothing,
                // but textChanged is still sent.
                cells.RemoveRange(cellIndex, count);
                BroadcastEvent("textChanged", "");
            }
            this.isTextSelected = true;
            this.selectionStart = this.lines[startLineNumber].StartIndex;
            this.selectionEnd = this.lines[endLineNumber].EndIndex;
            if (index == this.selectionStart)
            {
                this.cursorIndex = this.selectionStart;
            }
            else
            {
                this.cursorIndex = this.selectionEnd;
            }
            this.BroadcastEvent("textViewCursorMoved", "");
            this.BroadcastEvent("textSelected", "");
        }

        protected bool isEqual(Cell[] oldCells, Cell[] newCells)
        {
            if (oldCells.Length != newCells.Length)
            {
                return false;
            }
            for (int i = 0; i < oldCells.Length; i++)
            {
                var oldCell = oldCells[i];
                var newCell = newCells[i];
                // Only Char, Font, Ink and Paper are compared. The style flags, IsCapitalized and
                // Image are not compared.
                if (oldCell.Char != newCell.Char || oldCell.Font != newCell.Font || oldCell.Ink != newCell.Ink || oldCell.Paper != newCell.Paper)
                {
                    return false;
                }
            }
            return true;
        }

        protected void mementoDelete()
        {
            // At the end of the text there is no cell to delete, so nothing is recorded.
            if (cursorIndex < cells.Count)
            {
                var oldCell = cells[cursorIndex];
                TextMemento memento = new TextMemento("delete", cursorIndex, oldCell, default);
                undoManager.PushMemento(memento);
                this.delete();
            }
        }

        protected Cell[] mementoDeleteRange(int start, int end, bool saveSelection = true)
        {
            // tail records whether the cursor sat at or after the deleted range, so undo can put
            // it back at the end of the restored text rather than at its start.
            bool tail = cursorIndex >= end;
            int count = end - start;
            // The cells are read before deleteRange removes them, so the memento and the returned
            // array both hold the deleted text. Cut uses the returned array for the clipboard.
            Cell[] deleted = GetCells(start, count);
            TextMemento memento;
            if (saveSelection)
            {
                memento = new TextMemento("deleteText", start, start, end, tail, deleted);
            }
            else
            {
                // Without saveSelection the memento stores an empty range and tail false. Undo
                // then selects nothing and leaves the cursor at start.
                memento = new TextMemento("deleteText", start, 0, 0, false, deleted);
            }
            undoManager.PushMemento(memento);
            deleteRange(start, end);
            return deleted;
        }

        /// <summary>
        /// The memento records the cursor index before the insert, which is where the cell lands,
        /// so undo deletes at exactly that index.
        /// </summary>
        protected void mementoInsert(char ch)
        {
            if (ch != NEWLINE && !font.IsAvailable(ch))
            {
                ch = '?';
            }
            Text.Cell oldCell = default;
            Text.Cell newCell = new Text.Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
            TextMemento memento = new TextMemento("insert", cursorIndex, oldCell, newCell);
            undoManager.PushMemento(memento);
            insert(ch);
        }

        protected void mementoInsert(Image image)
        {
            Cell oldCell = default;
            Cell newCell = new Cell(image);
            TextMemento memento = new TextMemento("insert", cursorIndex, oldCell, newCell);
            undoManager.PushMemento(memento);
            insert(image);
        }

        protected void mementoInsertRange(int start, Cell[] cells)
        {
            var end = start + cells.Length;
            var tail = true;
            // For paste, OldCells holds the inserted cells. Undo deletes that many cells at start,
            // and redo inserts them again.
            TextMemento memento = new TextMemento("paste", start, start, end, tail, cells);
            undoManager.PushMemento(memento);
            insertRange(start, cells);
        }

        protected void mementoOverwrite(char ch)
        {
            if (ch != NEWLINE && !font.IsAvailable(ch))
            {
                ch = '?';
            }
            if (cursorIndex < cells.Count)
            {
                // Overwrite replaces a cell only when neither the typed character nor the cell
                // under the cursor is a newline. Otherwise the character is inserted, so typing at
                // a line end never joins two lines.
                if (ch != NEWLINE)
                {
                    Cell cellUnderCursor = cells[cursorIndex];
                    if (cellUnderCursor.Char != NEWLINE)
                    {
                        var oldCell = cells[cursorIndex];
                        var newCell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                        TextMemento memento = new TextMemento("edit", cursorIndex, oldCell, newCell);
                        undoManager.PushMemento(memento);
                        this.replace(ch);
                        return;
                    }
                }
                Text.Cell noCell = default;
                Text.Cell insertedCell = new Text.Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                TextMemento insertMemento = new TextMemento("insert", cursorIndex, noCell, insertedCell);
                undoManager.PushMemento(insertMemento);
                this.insert(ch);
            }
            else
            {
                Text.Cell noCell = default;
                Text.Cell insertedCell = new Text.Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                // At the end of the text the memento records cells.Count, which is where add will
                // put the cell.
                TextMemento insertMemento = new TextMemento("insert", cells.Count, noCell, insertedCell);
                undoManager.PushMemento(insertMemento);
                this.add(ch);
            }
        }
        #endregion

        #region Editing methods
        /// <summary>
        /// An empty line holds the cursor at its start, so DeleteToRight removes its newline when
        /// nothing is selected. Otherwise the line and its newline are selected and deleted with
        /// saveSelection false. Example: in "ab\ncd" with the cursor at 1, cells 0 to 2 go and "cd"
        /// is left. On the last line the range stops at cells.Count.
        /// </summary>
        public void DeleteLine()
        {
            Line line = GetLineAt(cursorIndex);
            int startIndex = line.StartIndex;
            int endIndex = line.EndIndex;
            if (startIndex == endIndex)
            {
                DeleteToRight();
                return;
            }
            Select(startIndex, Math.Min(endIndex + 1, cells.Count));
            DeleteToRight(false);
        }

        /// <summary>
        /// Works as backspace. With no selection, the cursor moves left and the cell there is
        /// deleted with a memento, and at index 0 nothing happens. A selection is deleted as one
        /// undo step instead.
        /// </summary>
        public void DeleteToLeft()
        {
            if (!isTextSelected)
            {
                if (cursorIndex > 0)
                {
                    this.MoveCursorLeft();
                    this.mementoDelete();
                }
            }
            else
            {
                mementoDeleteRange(selectionStart, selectionEnd);
            }
        }

        /// <summary>
        /// With no selection, the cell under the cursor is deleted. saveSelection false lets
        /// DeleteLine record no selection to restore.
        /// </summary>
        public void DeleteToRight(bool saveSelection = true)
        {
            if (!isTextSelected)
            {
                mementoDelete();
            }
            else
            {
                mementoDeleteRange(selectionStart, selectionEnd, saveSelection);
            }
        }

        public void Indent()
        {
            if (!isTextSelected)
            {
                // Without a selection a tab is printed at the cursor instead.
                Print(TAB);
            }
            else
            {
                // The old cells are captured before indentSelected changes the selection. The new
                // range is read afterwards from the rebuilt selection.
                bool tail = cursorIndex >= selectionEnd;
                int oldStart = GetStartIndex(selectionStart);
                int count = GetLineAt(selectionEnd).EndIndex - oldStart;
                Cell[] oldCells = GetCells(oldStart, count);
                indentSelected();
                count = selectionEnd - selectionStart;
                Cell[] newCells = GetCells(selectionStart, count);
                // indentSelected does not move the first line's start, so the memento index equals
                // oldStart, and the undo change case swaps exactly the cells read into oldCells.
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", selectionStart, selectionStart, selectionEnd, tail, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }
            }
        }

        public void Print(char ch, bool alwaysInsert = false)
        {
            // A selection is deleted as an undo step of its own before the character is handled,
            // so typing replaces the selection.
            if (isTextSelected)
            {
                mementoDeleteRange(selectionStart, selectionEnd);
            }
            switch (ch)
            {
                case NEWLINE:
                    if (!isMultiLine)
                    {
                        return;
                    }
                    // A newline that directly follows a carriage return is dropped, so "\r\n"
                    // yields a single line break.
                    if (lastChar != CARRIAGERETURN)
                    {
                        mementoInsert(NEWLINE);
                    }
                    break;
                case CARRIAGERETURN:
                    if (!isMultiLine)
                    {
                        return;
                    }
                    // A carriage return is stored as a newline, and the check above then skips a
                    // newline that follows it.
                    mementoInsert(NEWLINE);
                    break;
                case TAB:
                    if (!isMultiLine)
                    {
                        return;
                    }
                    // A tab becomes four spaces, pushed as four separate insert mementos.
                    mementoInsert(SPACE);
                    mementoInsert(SPACE);
                    mementoInsert(SPACE);
                    mementoInsert(SPACE);
                    break;
                case BACKSPACE:
                    // The character to the left is deleted by moving onto it and deleting at the
                    // cursor.
                    if (cursorIndex > 0)
                    {
                        this.MoveCursorLeft();
                        this.mementoDelete();
                    }
                    break;
                default:
                    // Characters the font lacks become '?' before the insert-or-overwrite choice.
                    // alwaysInsert forces an insert even in overwrite mode.
                    if (!font.IsAvailable(ch))
                    {
                        ch = '?';
                    }
                    if (insertMode || alwaysInsert)
                    {
                        mementoInsert(ch);
                    }
                    else
                    {
                        mementoOverwrite(ch);
                    }
                    break;
            }
            // lastChar records the character after any '?' substitution, and is only read for the
            // carriage return check.
            lastChar = ch;
        }

        /// <summary>
        /// An image is inserted even in overwrite mode. A selection is first deleted as its own
        /// undo step.
        /// </summary>
        public void Print(Image image)
        {
            if (isTextSelected)
            {
                mementoDeleteRange(selectionStart, selectionEnd);
            }
            mementoInsert(image);
        }

        /// <summary>
        /// Print reads insertMode only for ordinary characters. Newlines, tabs and images are
        /// inserted in either mode.
        /// </summary>
        public void ToggleInsertMode()
        {
            insertMode = !insertMode;
        }

        /// <summary>
        /// Uses the same capture-and-compare steps as Indent around unindentSelected. Without a
        /// selection nothing happens. When no selected line starts with a space, the old and new
        /// cells are equal, so no memento is pushed.
        /// </summary>
        public void Unindent()
        {
            if (isTextSelected)
            {
                bool tail = cursorIndex >= selectionEnd;
                int oldStart = GetStartIndex(selectionStart);
                int count = GetLineAt(selectionEnd).EndIndex - oldStart;
                Cell[] oldCells = GetCells(oldStart, count);
                unindentSelected();
                count = selectionEnd - selectionStart;
                Cell[] newCells = GetCells(selectionStart, count);
                if (!isEqual(oldCells, newCells))
                {
                    TextMemento memento = new TextMemento("change", selectionStart, selectionStart, selectionEnd, tail, oldCells, newCells);
                    undoManager.PushMemento(memento);
                }
            }
        }

        /// <summary>
        /// Keeps lines current by itself instead of calling calcLines, because eventHandler answers
        /// textAppended without recalculating lines.
        /// </summary>
        public void AppendLine(string text = "")
        {
            int cellIndex = cells.Count;
            // A nonzero viewCursorX is taken to mean the last line has no newline yet, so one is
            // added before the new text.
            if (viewCursorX != 0)
            {
                var newCell = new Cell(NEWLINE, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                cells.Add(newCell);
                // Only the last line is measured again, since the newline added above ends it and
                // no earlier cell changed.
                Text.Line line = calcLine(cellIndex);
                lines[lines.Count - 1] = line;
                viewCursorX = 0;
                cellIndex = cells.Count;
            }
            string newText = Util.CleanText(text);
            for (int index = 0; index < newText.Length; index++)
            {
                char ch = newText[index];
                if (ch == NEWLINE || font.IsAvailable(ch))
                {
                    var cell = new Text.Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                    cells.Add(cell);
                }
                else
                {
                    var cell = new Text.Cell('?', fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                    cells.Add(cell);
                }
            }
            var closingNewline = new Text.Cell(NEWLINE, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
            cells.Add(closingNewline);
            while (cellIndex < cells.Count)
            {
                Text.Line lastLine = lines[lines.Count - 1];
                Text.Line line = calcLine(cellIndex);
                // The trailing empty line that calcLines always leaves at the end of the text is
                // overwritten rather than kept, so no blank line builds up between appended lines.
                if (cellIndex == lastLine.StartIndex && lastLine.StartIndex == lastLine.EndIndex)
                {
                    lines[lines.Count - 1] = line;
                }
                else
                {
                    lines.Add(line);
                }
                cellIndex = line.EndIndex + 1;
                cursorIndex = cellIndex;
            }
            // In boost mode maxWidth, sumHeight and the broadcasts are skipped. BoostMode(false)
            // later sends textAllChanged, which makes eventHandler rebuild every line.
            if (!boostMode)
            {
                maxWidth = lines.Max(x => x.Width);
                sumHeight = lines.Sum(x => x.Height);
                BroadcastEvent("textAppended", "");
                BroadcastEvent("textViewCursorMoved", "");
            }
        }

        /// <summary>
        /// Turning boost mode off sends textAllChanged and textViewCursorMoved. This clears the
        /// selection, rebuilds every line and refreshes the cursor column after appends and writes
        /// made in boost mode.
        /// </summary>
        public void BoostMode(bool mode)
        {
            if (mode)
            {
                boostMode = true;
            }
            else
            {
                boostMode = false;
                BroadcastEvent("textAllChanged", "");
                BroadcastEvent("textViewCursorMoved", "");
            }
        }

        public void Clear()
        {
            // Images are released before the cells that refer to them are cleared.
            clearImages();
            cells.Clear();
            MoveCursorToStart();
            this.BroadcastEvent("textAllChanged", "");
        }

        public void MultiLine(bool isMultiLine)
        {
            // Leaving multi-line mode keeps only the text of the first line.
            this.isMultiLine = isMultiLine;

            if (!isMultiLine)
            {
                int start;
                int end;

                // GetLine(0, ...) returns the text up to the first newline. SetContents then
                // stores it as the whole text, with the cursor at 0.
                SetContents(GetLine(0, out start, out end));
            }
        }

        public void SetFont(Font font)
        {
            if (font == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }
            // Only the font used for new cells changes. fontFamily, fontSize, the style flags and
            // existing cells keep theirs.
            if (this.font != font)
            {
                this.font = font;
            }
        }

        /// <summary>
        /// Inserts at the cursor and advances past each cell, so the text reads in order.
        /// Characters the font lacks become '?', and one textChanged covers the whole string.
        /// </summary>
        public void Write(string text)
        {
            string newText = Util.CleanText(text);
            for (int index = 0; index < newText.Length; index++)
            {
                char ch = newText[index];
                if (ch == NEWLINE || font.IsAvailable(ch))
                {
                    // Write and WriteLine push no memento, so undo does not revert them.
                    Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                    cells.Insert(cursorIndex, cell);
                }
                else
                {
                    Cell cell = new Cell('?', fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                    cells.Insert(cursorIndex, cell);
                }
                cursorIndex++;
            }
            // In boost mode no textChanged is sent, so lines stay stale until BoostMode(false).
            if (!boostMode)
            {
                this.BroadcastEvent("textChanged", "");
                this.BroadcastEvent("textViewCursorMoved", "");
            }
        }

        /// <summary>
        /// Does the same as Write and then adds a newline cell. The cursor ends after that newline.
        /// </summary>
        public void WriteLine(string text = "")
        {
            string newText = Util.CleanText(text);
            for (int index = 0; index < newText.Length; index++)
            {
                char ch = newText[index];
                if (ch == NEWLINE || font.IsAvailable(ch))
                {
                    Cell cell = new Cell(ch, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                    cells.Insert(cursorIndex, cell);
                }
                else
                {
                    Cell cell = new Cell('?', fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
                    cells.Insert(cursorIndex, cell);
                }
                cursorIndex++;
            }
            Cell newCell = new Cell(NEWLINE, fontFamily, fontSize, isBold, isItalic, isUnderline, font, ink, paper);
            cells.Insert(cursorIndex, newCell);
            cursorIndex++;
            if (!boostMode)
            {
                this.BroadcastEvent("textChanged", "");
                this.BroadcastEvent("textViewCursorMoved", "");
            }
        }
        #endregion
        #endregion

        #region Event handlers

        protected override void eventHandler(Event evt)
        {
            // The base handler runs first. The cases below react to this class's own text events.
            base.eventHandler(evt);
            string type = evt.Type;
            string parameters = evt.Parameters;
            switch (type)
            {
                case "textAppended":
                    {
                        // textAppended clears the selection but does not rebuild lines, because
                        // AppendLine already updated them.
                        Unselect();
                        this.BroadcastEvent("documentModified", "");
                        break;
                    }
                case "textChanged":
                case "textAllChanged":
                    {
                        // Every edit that sends textChanged or textAllChanged clears the selection
                        // and rebuilds all lines.
                        Unselect();
                        calcLines();
                        this.BroadcastEvent("documentModified", "");
                        break;
                    }
                // Cursor moves need no work here. The column is refreshed by the separate
                // textViewCursorMoved event.
                case "textCursorMoved":
                    break;
                case "textViewCursorMoved":
                    {
                        // viewCursorX is refreshed only through this event. Moves that pass false
                        // to MoveCursorTo therefore keep the remembered column.
                        viewCursorX = GetCursorX();
                        break;
                    }
                case "textSelect":
                    {
                        // The parameters are "start,end", as written by the undo and redo
                        // delegates.
                        string[] vals = parameters.Split(new char[] { ',' });
                        int start = Util.Int(vals[0]);
                        int end = Util.Int(vals[1]);
                        Select(start, end);
                        break;
                    }
            }
        }
        #endregion

        protected override void shutdown()
        {
            // Releases the images and the font family copy taken in Constructor.
            clearImages();
            this.sandbox.ObjectPool.Free(fontFamily);
            fontFamily = null;
            // The lists and references are set to null after the release, so a later member call
            // that reads them throws a NullReferenceException.
            cells = null;
            lines = null;
            font = null;
            imagesUsed = null;
            base.shutdown();
        }
    }
}
