/*
 * Keeps a scrolling shell transcript as a ring of Line records, each either typed text or one row
 * of a multi-row block such as a tile, header, image or rule. The last line in the ring is always
 * the line being typed into. Write and chrOut fill it at cursorX. addLine drops a whole-row Line
 * in place of it, or after it, and then opens a fresh one. Blocks spanning several rows share one
 * font or image, which is released only when the row flagged RowEnd leaves the ring. ToStream
 * flattens the ring to plain strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrivoZo.Exec;
using BrivoZo.DSL;

namespace BrivoZo.Liquid
{
    public class ShellBuffer : Object
    {
        #region CONSTANTS
        /// <summary>
        /// Column limit: Write wraps when cursorX reaches it, and each Line keeps one ink per
        /// column up to this width.
        /// </summary>
        public const int MAX_WIDTH = 256;
        /// <summary>
        /// Size passed to NewImage for the three-row Content tiles.
        /// </summary>
        public const int CONTENT_SIZE = 48;
        /// <summary>
        /// Size passed to NewImage for the four-row Details tiles; Line also uses it as the
        /// starting capacity of its text builder.
        /// </summary>
        public const int DETAILS_SIZE = 64;
        /// <summary>
        /// Ink for the extraText rows of Content and Details tiles.
        /// </summary>
        public const uint SECONDARY_COLOR = 0xFF808080;
        #endregion

        #region VARIABLES
        /// <summary>
        /// Line count passed to the ring; -1 skips the range check in Constructor.
        /// </summary>
        protected int maxLines;
        protected CircularBuffer<Line> lines;
        /// <summary>
        /// Set to the font height in Constructor, and used to turn pixel heights into row counts
        /// and to centre tile text.
        /// </summary>
        protected int lineHeightInPixels;
        protected int fontWidthInPixels;
        protected int fontHeightInPixels;
        /// <summary>
        /// Ink stamped on each character written by chrOut; Insert(Text) leaves it at the ink of
        /// the last cell copied.
        /// </summary>
        protected uint ink;
        /// <summary>
        /// Column in the last line where the next character goes; WriteLine resets it to 0.
        /// </summary>
        protected int cursorX;
        #endregion

        #region PROPERTIES
        public CircularBuffer<Line> Lines
        {
            get { return lines; }
        }

        public uint Ink
        {
            get { return ink; }
            set { ink = value; }
        }

        public int CursorX
        {
            get { return cursorX; }
            set { cursorX = value; }
        }
        #endregion

        #region CONSTRUCTORS
        public ShellBuffer(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }
        #endregion

        #region METHODS
        public override string Inspect()
        {
            return "ShellBuffer";
        }

        /// <summary>
        /// Drops the trailing empty line so that the open line does not add a blank entry.
        /// Multi-row images are emitted once, on their first row.
        /// </summary>
        public override string[] ToStream()
        {
            var stream = new List<string>();

            int count = lines.Count;
            if (lines[count - 1].IsEmpty)
                count--;

            for (int i = 0; i < count; i++)
            {
                Line line = lines[i];

                switch (line.Type)
                {
                    case ShellLineType.Text:
                    case ShellLineType.TextEx:
                    case ShellLineType.Header:
                    case ShellLineType.Content:
                    case ShellLineType.Details:
                        stream.Add(line.Text);
                        break;

                    case ShellLineType.Image:
                        if (line.RowStart)
                        {
                            stream.Add(String.Format("[{0}]", line.Image.Path));
                        }
                        break;

                    case ShellLineType.LineBreak:
                        stream.Add(new string('-', 80));
                        break;

                    case ShellLineType.PlasmaLineBreak:
                        stream.Add(new string('=', 80));
                        break;
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Calls the base Constructor first, then checks the line count. An explicit count must lie
        /// between 5 and 50000, while -1 bypasses the check. The font is measured once here, and
        /// WriteLine opens the first current line so that the ring is never empty for the code that
        /// reads lines[Count - 1].
        /// </summary>
        public void Constructor(int maxLines)
        {
            Constructor();

            if (maxLines != -1)
                if (maxLines < 5 || maxLines > 50000)
                {
                    RaiseError(ErrorCode.IllegalQuantity, "");
                    return;
                }

            Font font = sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
            // Width of character code 32, taken as the fixed column width for tile text offsets.
            fontWidthInPixels = font.GetWidth(32);
            fontHeightInPixels = font.Ascender + font.Descender;

            this.maxLines = maxLines;
            lines = new CircularBuffer<Line>(maxLines);
            lineHeightInPixels = fontHeightInPixels;
            ink = uint.MaxValue;

            WriteLine();
        }

        /// <summary>
        /// If the current line holds nothing, the new line takes its place. Otherwise WriteLine
        /// closes the unfinished line, adding an empty line after it, and the new line follows
        /// that. The final WriteLine opens a fresh current line and resets cursorX, so text written
        /// next never lands on the block row.
        /// </summary>
        protected void addLine(Line line)
        {
            if (lines[lines.Count - 1].IsEmpty)
            {
                lines[lines.Count - 1] = line;
            }
            else
            {
                WriteLine();
                enqueueLine(line);
            }
            WriteLine();
        }

        protected void addLines(Line[] lines)
        {
            foreach (Line line in lines)
            {
                addLine(line);
            }
        }

        /// <summary>
        /// Writes into the last line at cursorX with the current ink. Write checks the width before
        /// calling, so cursorX stays below MAX_WIDTH.
        /// </summary>
        private void chrOut(char ch)
        {
            int lineIndex = lines.Count - 1;

            lines[lineIndex].ChrOut(cursorX, ch, ink);
            cursorX++;
        }

        /// <summary>
        /// Font and image are shared by every row of a block, so only the RowEnd row frees them.
        /// Single-row text lines have RowEnd false and free nothing.
        /// </summary>
        protected void clearLine(Line line)
        {
            if (line.RowEnd)
            {
                sandbox.ObjectPool.Free(line.Font);
                sandbox.ObjectPool.Free(line.Image);
            }
        }

        /// <summary>
        /// Dequeues one line at a time so that each line's resources go through clearLine before
        /// the ring is cleared.
        /// </summary>
        protected void clearLines()
        {
            while (lines.Count != 0)
            {
                var line = lines.Dequeue();
                clearLine(line);
            }
            lines.Clear();
        }

        /// <summary>
        /// When Enqueue hands back a displaced line, its font and image are released through
        /// clearLine.
        /// </summary>
        protected void enqueueLine(Line line)
        {
            Line outLine = lines.Enqueue(line);
            if (outLine != null)
            {
                clearLine(outLine);
            }
        }

        protected Line[] getArray(int size)
        {
            var lines = new Line[size];

            for (int i = 0; i < size; i++)
            {
                lines[i] = new Line();
            }
            return lines;
        }

        /// <summary>
        /// Leaves one empty current line, as Constructor does.
        /// </summary>
        public void Clear()
        {
            clearLines();
            WriteLine();
        }

        /// <summary>
        /// Three-row tile whose text starts 7 columns in, for example 7 × 9 px = 63 px. The single
        /// text row is the middle row, so no vertical shift is needed.
        /// </summary>
        public void Content(uint tileColor, string text)
        {
            Line[] lines = getArray(3);

            int shiftX = fontWidthInPixels * 7;
            lines[0].Content(1, 3, shiftX, 0, tileColor);
            lines[1].Content(2, 3, shiftX, 0, tileColor, text);
            lines[2].Content(3, 3, shiftX, 0, tileColor);

            addLines(lines);
        }

        public void Content(Image image, string text)
        {
            // A scaled copy owned by this object, which is freed from the last row by clearLine.
            var newImage = sandbox.ObjectFactory.NewImage(image, CONTENT_SIZE, thisId);

            Line[] lines = getArray(3);

            int shiftX = fontWidthInPixels * 7;
            // Row 1 has no visible text but carries text as its filename, plus the process's
            // current directory.
            lines[0].Content(1, 3, shiftX, 0, newImage, "", 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Content(2, 3, shiftX, 0, newImage, text);
            lines[2].Content(3, 3, shiftX, 0, newImage);

            addLines(lines);
        }

        public void Content(uint tileColor, string text, string extraText)
        {
            Line[] lines = getArray(3);

            int shiftX = fontWidthInPixels * 7;
            // Two text rows at rows 1 and 2 are shifted down half a line to centre them in three
            // rows. For a line height of 18 the shift is 18 / 2 - 1 = 8 px.
            int shiftY = lineHeightInPixels / 2 - 1;
            lines[0].Content(1, 3, shiftX, shiftY, tileColor, text, 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Content(2, 3, shiftX, shiftY, tileColor, extraText, SECONDARY_COLOR);
            lines[2].Content(3, 3, shiftX, shiftY, tileColor);

            addLines(lines);
        }

        public void Content(Image image, string text, string extraText)
        {
            var newImage = sandbox.ObjectFactory.NewImage(image, CONTENT_SIZE, thisId);

            Line[] lines = getArray(3);

            int shiftX = fontWidthInPixels * 7;
            int shiftY = lineHeightInPixels / 2 - 1;
            lines[0].Content(1, 3, shiftX, shiftY, newImage, text, 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Content(2, 3, shiftX, shiftY, newImage, extraText, SECONDARY_COLOR);
            lines[2].Content(3, 3, shiftX, shiftY, newImage);

            addLines(lines);
        }

        /// <summary>
        /// Four-row tile indented 9 columns. The lone text sits on row 2 and is pushed down half a
        /// line, so it is centred at 2.5 of 4 rows.
        /// </summary>
        public void Details(uint tileColor, string text)
        {
            Line[] lines = getArray(4);

            int shiftX = fontWidthInPixels * 9;
            int shiftY = lineHeightInPixels / 2 - 1;
            lines[0].Details(1, 4, shiftX, shiftY, tileColor, "", 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Details(2, 4, shiftX, shiftY, tileColor, text);
            lines[2].Details(3, 4, shiftX, shiftY, tileColor);
            lines[3].Details(4, 4, shiftX, shiftY, tileColor);

            addLines(lines);
        }

        public void Details(Image image, string text)
        {
            var newImage = sandbox.ObjectFactory.NewImage(image, DETAILS_SIZE, thisId);

            Line[] lines = getArray(4);

            int shiftX = fontWidthInPixels * 9;
            int shiftY = lineHeightInPixels / 2 - 1;
            lines[0].Details(1, 4, shiftX, shiftY, newImage, "", 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Details(2, 4, shiftX, shiftY, newImage, text);
            lines[2].Details(3, 4, shiftX, shiftY, newImage);
            lines[3].Details(4, 4, shiftX, shiftY, newImage);

            addLines(lines);
        }

        /// <summary>
        /// Text on rows 2 and 3 is already centred in four rows, so shiftY is 0.
        /// </summary>
        public void Details(uint tileColor, string text, string extraText)
        {
            Line[] lines = getArray(4);

            int shiftX = fontWidthInPixels * 9;
            lines[0].Details(1, 4, shiftX, 0, tileColor, "", 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Details(2, 4, shiftX, 0, tileColor, text);
            lines[2].Details(3, 4, shiftX, 0, tileColor, extraText, SECONDARY_COLOR);
            lines[3].Details(4, 4, shiftX, 0, tileColor);

            addLines(lines);
        }

        public void Details(Image image, string text, string extraText)
        {
            var newImage = sandbox.ObjectFactory.NewImage(image, DETAILS_SIZE, thisId);

            Line[] lines = getArray(4);

            int shiftX = fontWidthInPixels * 9;
            lines[0].Details(1, 4, shiftX, 0, newImage, "", 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Details(2, 4, shiftX, 0, newImage, text);
            lines[2].Details(3, 4, shiftX, 0, newImage, extraText, SECONDARY_COLOR);
            lines[3].Details(4, 4, shiftX, 0, newImage);

            addLines(lines);
        }

        /// <summary>
        /// Three text rows on rows 1 to 3 are shifted down half a line to centre them in four rows,
        /// as in the single-text overload.
        /// </summary>
        public void Details(uint tileColor, string text, string extraText1, string extraText2)
        {
            Line[] lines = getArray(4);

            int shiftX = fontWidthInPixels * 9;
            int shiftY = lineHeightInPixels / 2 - 1;
            lines[0].Details(1, 4, shiftX, shiftY, tileColor, text, 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Details(2, 4, shiftX, shiftY, tileColor, extraText1, SECONDARY_COLOR);
            lines[2].Details(3, 4, shiftX, shiftY, tileColor, extraText2, SECONDARY_COLOR);
            lines[3].Details(4, 4, shiftX, shiftY, tileColor);

            addLines(lines);
        }

        public void Details(Image image, string text, string extraText1, string extraText2)
        {
            var newImage = sandbox.ObjectFactory.NewImage(image, DETAILS_SIZE, thisId);

            Line[] lines = getArray(4);

            int shiftX = fontWidthInPixels * 9;
            int shiftY = lineHeightInPixels / 2 - 1;
            lines[0].Details(1, 4, shiftX, shiftY, newImage, text, 0xFFFFFFFF, text, process.CurrentDirectory);
            lines[1].Details(2, 4, shiftX, shiftY, newImage, extraText1, SECONDARY_COLOR);
            lines[2].Details(3, 4, shiftX, shiftY, newImage, extraText2, SECONDARY_COLOR);
            lines[3].Details(4, 4, shiftX, shiftY, newImage);

            addLines(lines);
        }

        public void Header(uint backgroundColor, string text, bool shadow = true)
        {
            Line line = new Line();

            line.Header(backgroundColor, text, shadow);

            addLine(line);
        }

        /// <summary>
        /// Takes one pool copy of the font for the whole block, matched by the Free on its RowEnd
        /// row. The row count uses integer division: a 54 px font over 18 px lines gives 3 rows.
        /// </summary>
        public void Header(Font font, string text)
        {
            sandbox.ObjectPool.Copy(font);

            int rows = (font.Ascender + font.Descender) / lineHeightInPixels;

            for (int row = 1; row <= rows; row++)
            {
                Line line = new Line();

                line.Header(row, rows, font, text);

                addLine(line);
            }
        }

        /// <summary>
        /// Colours the background of the current line only.
        /// </summary>
        public void Highlight(uint color)
        {
            int lineIndex = lines.Count - 1;

            lines[lineIndex].Highlight(color);
        }

        /// <summary>
        /// Copies each cell's character and ink through Write, so tabs, newlines and wrapping
        /// behave as for typed text.
        /// </summary>
        public void Insert(Text text)
        {
            for (int i = 0; i < text.CellCount; i++)
            {
                char ch = text.GetCellChar(i);
                uint textInk = text.GetCellInk(i);

                if (ink != textInk)
                {
                    ink = textInk;
                }
                Write(ch);
            }
        }

        /// <summary>
        /// Rows = image height / line height, truncated. For example, 100 px over 18 px lines gives
        /// 5 rows, and every row shares newImage.
        /// </summary>
        public void Insert(Image image)
        {
            var newImage = sandbox.ObjectFactory.NewImage(image, thisId);

            int rows = newImage.Height / lineHeightInPixels;

            for (int row = 1; row <= rows; row++)
            {
                Line line = new Line();

                line.Insert(row, rows, newImage);

                addLine(line);
            }
        }

        public void Insert(Image image, int size)
        {
            var newImage = sandbox.ObjectFactory.NewImage(image, size, thisId);

            int rows = newImage.Height / lineHeightInPixels;

            for (int row = 1; row <= rows; row++)
            {
                Line line = new Line();

                line.Insert(row, rows, newImage);

                addLine(line);
            }
        }

        /// <summary>
        /// Appends another buffer's lines, skipping its trailing empty line. Copy shares the font
        /// and image references, so the font gets one pool copy per block and each image block gets
        /// a new image owned by this object, kept across its rows and released here at RowEnd.
        /// </summary>
        public void Insert(ShellOutput shellOutput)
        {
            int count = shellOutput.Lines.Count;
            if (shellOutput.Lines[count - 1].IsEmpty)
                count--;

            Image image = null;

            for (int i = 0; i < count; i++)
            {
                Line line = shellOutput.Lines[i].Copy();

                // copy font (object in pool)
                if (line.Font != null && line.RowStart)
                {
                    sandbox.ObjectPool.Copy(line.Font);
                }

                // copy image (local object)
                if (line.Image != null)
                {
                    if (line.RowStart)
                    {
                        image = sandbox.ObjectFactory.NewImage(line.Image, thisId);
                    }
                    line.Image = image;

                    // Cleared so the next block, or a lone image line, cannot reuse this block's
                    // image.
                    if (line.RowEnd)
                    {
                        image = null;
                    }
                }
                addLine(line);
            }
        }

        public void LineBreak()
        {
            Line line = new Line();

            // The current ink is stored as the rule's colour in color[0].
            line.LineBreak(ink);

            addLine(line);
        }

        public void PlasmaLineBreak()
        {
            Line line = new Line();

            line.PlasmaLineBreak();

            addLine(line);
        }

        /// <summary>
        /// Printable ASCII from space to tilde is written, and other control characters are
        /// dropped. A tab pads to the next multiple of 4: from column 5 it writes 3 spaces to reach
        /// 8, and from 8 it writes 4 to reach 12.
        /// </summary>
        public void Write(char ch)
        {
            if (ch >= ' ' && ch <= '~')
            {
                chrOut(ch);
            }
            else if (ch == '\t')
            {
                int count = 4 - (cursorX % 4);
                for (int i = 0; i < count; i++)
                {
                    chrOut(' ');
                }
            }
            else if (ch == '\n')
            {
                WriteLine();
            }
            // Wraps once the column reaches MAX_WIDTH, so chrOut never indexes past the Line's
            // colour array.
            if (cursorX >= MAX_WIDTH)
            {
                WriteLine();
            }
        }

        public void Write(string text)
        {
            foreach (char ch in text)
            {
                Write(ch);
            }
        }

        public void WriteLine()
        {
            Line line = new Line();

            enqueueLine(line);
            cursorX = 0;
        }

        public void WriteLine(string text)
        {
            Write(text);
            WriteLine();
        }

        /// <summary>
        /// Pads with spaces up to xPos. If the cursor is already past it, the cursor just moves
        /// back, so the next characters overwrite existing text.
        /// </summary>
        public void WriteTab(int xPos)
        {
            if (cursorX < xPos)
            {
                int count = xPos - cursorX;
                for (int i = 1; i <= count; i++)
                {
                    Write(' ');
                }
            }
            else if (cursorX > xPos)
            {
                cursorX = xPos;
            }
        }

        /// <summary>
        /// Releases each line's shared resources before the base shutdown.
        /// </summary>
        protected override void shutdown()
        {
            clearLines();
            lines = null;
            base.shutdown();
        }
        #endregion

        #region CLASSES
        /// <summary>
        /// One row of the transcript: typed text with per-column ink, or one row of a block. The
        /// block forms set row and RowStart/RowEnd so that the owning buffer can free shared
        /// objects once.
        /// </summary>
        public class Line
        {
            #region VARIABLES
            protected ShellLineType type;
            protected uint backgroundColor;
            protected StringBuilder text;
            /// <summary>
            /// Ink per column, MAX_WIDTH entries, all starting at 0xFFFFFFFF.
            /// </summary>
            protected uint[] color;
            protected int shiftX;
            protected int shiftY;
            protected bool shadow;
            protected Font font;
            protected uint tileColor;
            protected Image image;
            protected bool rowStart;
            protected int row;
            protected bool rowEnd;
            protected string filename;
            protected string currentDirectory;
            #endregion

            #region PROPERTIES
            public ShellLineType Type
            {
                get { return type; }
            }

            public uint BackgroundColor
            {
                get { return backgroundColor; }
            }

            public string Text
            {
                get { return text.ToString(); }
            }

            public uint[] Color
            {
                get { return color; }
            }

            public int ShiftX
            {
                get { return shiftX; }
            }

            public int ShiftY
            {
                get { return shiftY; }
            }

            public bool Shadow
            {
                get { return shadow; }
            }

            public Font Font
            {
                get { return font; }
            }

            public uint TileColor
            {
                get { return tileColor; }
            }

            public Image Image
            {
                get { return image; }
                set { image = value; }
            }

            public bool RowStart
            {
                get { return rowStart; }
            }

            public int Row
            {
                get { return row; }
            }

            public bool RowEnd
            {
                get { return rowEnd; }
            }

            public string Filename
            {
                get { return filename; }
            }

            public string CurrentDirectory
            {
                get { return currentDirectory; }
            }

            /// <summary>
            /// Only a plain Text line with no characters counts. Rules, headers and tiles without
            /// text are never treated as empty.
            /// </summary>
            public bool IsEmpty
            {
                get { return type == ShellLineType.Text && text.Length == 0; }
            }
            #endregion

            #region CONSTRUCTORS
            public Line()
            {
                type = ShellLineType.Text;
                backgroundColor = 0;
                text = new StringBuilder(DETAILS_SIZE);
                color = new uint[MAX_WIDTH];
                shiftX = 0;
                shiftY = 0;
                shadow = false;
                font = null;
                tileColor = 0;
                image = null;
                rowStart = false;
                row = 0;
                rowEnd = false;
                filename = "";
                currentDirectory = "";
                
                color.Fill(0xFFFFFFFF);
            }
            #endregion

            #region METHODS
            /// <summary>
            /// Row 1 is the start and row == rows is the end, so a one-row block is both.
            /// </summary>
            private void calcRows(int row, int rows)
            {
                rowStart = row == 1;
                this.row = row;
                rowEnd = row == rows;
            }

            /// <summary>
            /// Appends at the end, overwrites inside the text, or pads a gap with spaces. For
            /// example, with length 3 and cursorX 6, three spaces are added, then the character at
            /// index 6. The padded spaces keep their earlier ink.
            /// </summary>
            public void ChrOut(int cursorX, char ch, uint ink)
            {
                if (cursorX == text.Length)
                {
                    text.Append(ch);
                    color[cursorX] = ink;
                }
                else if (cursorX < text.Length)
                {
                    text[cursorX] = ch;
                    color[cursorX] = ink;
                }
                else
                {
                    int count = cursorX - text.Length;
                    text.Append(new string(' ', count));
                    text.Append(ch);
                    color[cursorX] = ink;
                }
            }

            /// <summary>
            /// Text and colours are duplicated, while font and image stay shared references that
            /// the caller must re-own, as Insert(ShellOutput) does.
            /// </summary>
            public Line Copy()
            {
                return new Line
                {
                    type = this.type,
                    backgroundColor = this.backgroundColor,
                    text = new StringBuilder(this.text.ToString()),
                    color = (uint[])this.color.Clone(),
                    shiftX = this.shiftX,
                    shiftY = this.shiftY,
                    shadow = this.shadow,
                    font = this.font,
                    tileColor = this.tileColor,
                    image = this.image,
                    rowStart = this.rowStart,
                    row = this.row,
                    rowEnd = this.rowEnd,
                    filename = this.filename,
                    currentDirectory = this.currentDirectory
                };
            }

            /// <summary>
            /// Appends the text and sets every column's ink to one colour.
            /// </summary>
            public void Content(int row, int rows, int shiftX, int shiftY, uint tileColor, string text = "", uint ink = 0xFFFFFFFF, string filename = "", string currentDirectory = "")
            {
                type = ShellLineType.Content;
                this.text.Append(text);
                color.Fill(ink);
                this.shiftX = shiftX;
                this.shiftY = shiftY;
                this.tileColor = tileColor;
                this.filename = filename;
                this.currentDirectory = currentDirectory;

                calcRows(row, rows);
            }

            public void Content(int row, int rows, int shiftX, int shiftY, Image image, string text = "", uint ink = 0xFFFFFFFF, string filename = "", string currentDirectory = "")
            {
                type = ShellLineType.Content;
                this.text.Append(text);
                color.Fill(ink);
                this.shiftX = shiftX;
                this.shiftY = shiftY;
                this.image = image;
                this.filename = filename;
                this.currentDirectory = currentDirectory;

                calcRows(row, rows);
            }

            public void Details(int row, int rows, int shiftX, int shiftY, uint tileColor, string text = "", uint ink = 0xFFFFFFFF, string filename = "", string currentDirectory = "")
            {
                type = ShellLineType.Details;
                this.text.Append(text);
                color.Fill(ink);
                this.shiftX = shiftX;
                this.shiftY = shiftY;
                this.tileColor = tileColor;
                this.filename = filename;
                this.currentDirectory = currentDirectory;

                calcRows(row, rows);
            }

            public void Details(int row, int rows, int shiftX, int shiftY, Image image, string text = "", uint ink = 0xFFFFFFFF, string filename = "", string currentDirectory = "")
            {
                type = ShellLineType.Details;
                this.text.Append(text);
                color.Fill(ink);
                this.shiftX = shiftX;
                this.shiftY = shiftY;
                this.image = image;
                this.filename = filename;
                this.currentDirectory = currentDirectory;

                calcRows(row, rows);
            }

            /// <summary>
            /// Single-row header with its own background and shadow flag. It has no row bounds, so
            /// clearLine frees nothing for it.
            /// </summary>
            public void Header(uint backgroundColor, string text, bool shadow)
            {
                type = ShellLineType.TextEx;
                this.backgroundColor = backgroundColor;
                this.text.Append(text);
                this.shadow = shadow;
            }

            /// <summary>
            /// One row of a font-drawn header; the same font object is set on all rows of the
            /// block.
            /// </summary>
            public void Header(int row, int rows, Font font, string text)
            {
                type = ShellLineType.Header;
                this.text.Append(text);
                this.font = font;

                calcRows(row, rows);
            }

            public void Highlight(uint color)
            {
                backgroundColor = color;
            }

            public void Insert(int row, int rows, Image image)
            {
                type = ShellLineType.Image;
                this.image = image;

                calcRows(row, rows);
            }

            public void LineBreak(uint color)
            {
                type = ShellLineType.LineBreak;
                this.color[0] = color;
            }

            public void PlasmaLineBreak()
            {
                type = ShellLineType.PlasmaLineBreak;
            }
            #endregion
        }
        #endregion
    }
}
