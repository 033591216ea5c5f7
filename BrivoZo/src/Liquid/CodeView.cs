/*
 * Displays a pooled Code object as a scrollable text view with an optional 64-pixel line-number
 * gutter. The constructor takes a pool reference on the code through SetCode and highlights all of
 * it. calcScrollBars and goToCursor size and scroll the document, counting the gutter in every
 * width. The mouse handlers map clicks to cell indexes and move or select in the code.
 * eventHandler re-highlights after edits, render draws the text shifted right of the gutter before
 * painting the numbers, and shutdown releases the code reference.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class CodeView : TextView
    {
        /// <summary>
        /// Held through the sandbox object pool: SetCode frees the previous code before copying the
        /// new one, and shutdown frees it.
        /// </summary>
        protected Code code;
        protected string codeArguments;
        /// <summary>
        /// When true, every x calculation adds 64 pixels for the gutter drawn by render.
        /// </summary>
        protected bool lineNumbers;

        public Code Code { get { return code; } }
        public string CodeArguments { get { return codeArguments; } }

        public CodeView(Sandbox sandbox, int id)
            : base(sandbox, id)
        { }

        public override string Inspect()
        {
            return string.Format("CodeView (Size: {0}x{1})", documentWidth, documentHeight);
        }

        /// <summary>
        /// On null code an error is raised and nothing else is set. Otherwise codeArguments is
        /// reset to empty and lineNumbers is stored before the base constructor runs, and the
        /// full-document highlight runs last.
        /// </summary>
        public void Constructor(int width, int height, Code code, bool lineNumbers)
        {
            if (code == null)
            {
                RaiseError(BrivoZo.ErrorCode.NullObject, "");
                return;
            }
            SetCode(code);
            codeArguments = "";
            this.lineNumbers = lineNumbers;
            Constructor(width, height, code);
            code.SyntaxHighlight();
        }

        protected override void calcScrollBars()
        {
            // The visible area starts at the full size and loses 17 pixels for each shown scroll
            // bar, plus the status bar height when there is one.
            viewWidth = width;
            viewHeight = height;
            if (hasHSB)
                viewHeight -= 17;
            if (hasVSB)
                viewWidth -= 17;
            if (hasStatusBar)
                viewHeight -= STATUSBAR;

            int lineNumberWidth = lineNumbers ? 64 : 0;
            // For example, MaxWidth 500 with line numbers gives 500 + 2 + 64 = 566.
            documentWidth = code.MaxWidth + 2 + lineNumberWidth;
            // hsbLeft..hsbRight are the visible document columns, which goToCursor compares
            // against.
            hsbLeft = xOffset;
            hsbRight = xOffset + viewWidth - 1;

            documentHeight = code.SumHeight;
            vsbTop = yOffset;
            // vsbTop..vsbBottom are the visible document rows. For example, yOffset = 100 with
            // viewHeight 300 gives 100..399.
            vsbBottom = yOffset + viewHeight - 1;

            updateScrollBars();
        }

        protected override void goToCursor()
        {
            // Scrolls only as far as needed to bring the cursor cell into the visible rectangle,
            // first horizontally, then vertically.
            int index = text.CursorIndex;
            int lineNumberWidth = lineNumbers ? 64 : 0;

            int left = text.GetCellX(index) + lineNumberWidth;
            int right = left + text.GetCellWidth(index) - 1;
            // Moving left leaves 100 pixels of context, clamped at 0. Moving right aligns the
            // cell's right edge with the view's right edge. For example, hsbLeft 0, hsbRight 199
            // and a cell ending at 250 give xOffset 51.
            if (left < hsbLeft)
                xOffset = System.Math.Max(left - 100, 0);
            else if (right > hsbRight)
                xOffset = hsbLeft + (right - hsbRight);

            int top = text.GetCellY(index);
            int bottom = top + text.GetCellHeight(index) - 1;
            // Vertically, the cell's top becomes the first visible row, or the view scrolls down
            // just enough to make the cell's bottom the last visible row.
            if (top < vsbTop)
                yOffset = top;
            else if (bottom > vsbBottom)
                yOffset = vsbTop + (bottom - vsbBottom);
        }

        protected override void updateSelectionEnd()
        {
            // Only regions of 1 or more are mapped to a cell; otherwise the selection end stays
            // where it is.
            int region = sandbox.MouseHoverRegion;
            if (region >= 1)
            {
                int lineNumberWidth = lineNumbers ? 64 : 0;
                int cursorPos = mapScreenCoordsToIndex(Sprockets.Input.MouseXPosition, region, lineNumberWidth);
                text.MoveCursorTo(true, cursorPos);
            }
        }

        public void SetCode(Code code)
        {
            if (code == null)
            {
                RaiseError(BrivoZo.ErrorCode.NullObject, "");
                return;
            }

            // Setting the same code again does nothing, so the free-then-copy never releases the
            // object that is meant to be kept.
            if (this.code != code)
            {
                sandbox.ObjectPool.Free(this.code);
                this.code = null;
                this.code = sandbox.ObjectPool.Copy(code) as Code;
            }
        }

        public override void onMouseDown(Object from, Object to, int region)
        {
            // Clicks on this view place the cursor, drop any old selection and mark a drag
            // selection as started. Clicks aimed elsewhere go to the base handler.
            if (to == this)
            {
                if (region >= 1)
                {
                    int lineNumberWidth = lineNumbers ? 64 : 0;
                    int cursorPos = mapScreenCoordsToIndex(
                        Sprockets.Input.MouseXPosition, region, lineNumberWidth);
                    code.MoveCursorTo(cursorPos, true);
                    code.Unselect();
                    code.IsUserSelectingText = true;
                    code.BroadcastEvent("textSelected", "");
                }
                return;
            }
            base.onMouseDown(from, to, region);
        }

        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (to == this)
            {
                if (region >= 1)
                {
                    int lineNumberWidth = lineNumbers ? 64 : 0;
                    int clickedPos = mapScreenCoordsToIndex(Sprockets.Input.MouseXPosition,
                                                                   region, lineNumberWidth);
                    int wordStartPos, wordEndPos;
                    code.HighlightWord(clickedPos, out wordStartPos, out wordEndPos);
                    // The word is selected only when its end lies within the code's cells, and the
                    // cursor then moves to the word's end.
                    if (wordEndPos <= code.CellCount)
                    {
                        code.MoveCursorTo(wordEndPos, true);
                        code.Select(wordStartPos, wordEndPos);
                        code.BroadcastEvent("textSelected", "");
                    }
                }
                return;
            }

            base.onDoubleClicked(from, to, region);
        }

        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);

            string type = evt.Type;
            string data = evt.Parameters;

            // Local edits re-highlight only the line that holds the cursor; textAllChanged
            // re-highlights the whole code.
            if (type == "textAppended" || type == "textChanged")
            {
                int cursorPos = code.CursorIndex;
                Text.Line line = code.GetLineAt(cursorPos);
                code.SyntaxHighlight(line.StartIndex, line.EndIndex);
            }
            else if (type == "textAllChanged")
            {
                code.SyntaxHighlight();
            }
        }

        protected override void render(Ortho gl)
        {
            if (!lineNumbers)
            {
                base.render(gl);
                return;
            }

            // Lowering xOffset by 64 during the base render draws the text 64 pixels to the right,
            // clear of the gutter. The offset is restored right after.
            xOffset -= 64;
            base.render(gl);
            xOffset += 64;

            gl.DepthLink(thisId, -1);

            Font font = sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
            gl.SetFont(font);

            int startLineIndex, baseYCoord;
            // y starts at -baseYCoord, so the first visible line is numbered at its shifted
            // position when it is partly scrolled off.
            startLineIndex = text.GetLineNumberUsingCoord(yOffset, out baseYCoord);

            int y = -baseYCoord;

            gl.Ink = 0xFF80F0F0u;
            // The gutter fill covers x1 to x1 + 62, and a divider line is drawn at x1 + 63.
            gl.RectangleFill(x1, y1, x1 + 63 - 1, y2);
            gl.Ink = 0xFF000000u;
            gl.Line(x1 + 63, y1, x1 + 63, y2);

            while (startLineIndex < code.LineCount)
            {
                Text.Line line = text.GetLine(startLineIndex);
                int lineY = y + line.Height - 1;
                int lineBaseline = text.GetLineBaseline(startLineIndex);
                // Numbers are one-based and padded to five characters. They are printed
                // right-aligned at x 58, so they end inside the gutter.
                string lineNumber = (startLineIndex + 1).ToString().PadLeft(5);
                gl.Print(58, lineY - lineBaseline - font.Height + 1, 
                    lineNumber, HorizontalAlignment.Right, 
                    VerticalAlignment.Top);
                startLineIndex++;
                // The loop ends after the last line, or once the next line would start at or below
                // viewHeight.
                if (startLineIndex == code.LineCount)
                    break;

                y += line.Height;
                if (y >= viewHeight)
                    break;
            }
        }

        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(code); code = null;
            base.shutdown();
        }
    }
}
