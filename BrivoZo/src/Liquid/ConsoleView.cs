/*
 * A text view used as a console: every print starts from the end of the text, and line or number
 * input is edited in place between startIndex and endIndex. The state field drives both input and
 * key waits: 0 is idle, 1 is scanning input, 2 is input complete and -1 is waiting for a key.
 * InputLine and InputNumber are polled. The first call starts scanning and puts the owning process
 * in Waiting. Later calls return true until onKeyDown sees Enter and sets state 2; the next call
 * then resets to idle and returns false. The key and mouse handlers keep the cursor and selection
 * inside the input range.
 */
using System;
using LiquidCompiler;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class ConsoleView : TextView
    {
        protected int state;
        /// <summary>
        /// Holds the key caught by the last key wait; it is reset to 0 whenever a wait is armed.
        /// </summary>
        protected int saveKey;
        protected int waitKey;
        /// <summary>
        /// startIndex is where the cursor stood when input began, so earlier output cannot be
        /// edited. endIndex is the end of that line and is recomputed after every edit.
        /// </summary>
        protected int startIndex;
        protected int endIndex;
        /// <summary>
        /// Mode 0 accepts any printable character, mode 1 only number characters.
        /// </summary>
        protected int inputMode;
        protected string inputBuffer;

        public uint Ink
        {
            get { return text.Ink; }
            set { text.Ink = value; }
        }

        public int State
        {
            get { return state; }
        }

        public int SaveKey
        {
            get { return saveKey; }
        }

        public int CursorX
        {
            get { return text.GetCursorX(); }
        }

        public string InputBuffer
        {
            get { return inputBuffer; }
        }

        public ConsoleView(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return string.Format("ConsoleView (Size: {0}x{1})", documentWidth, documentHeight);
        }

        public void Constructor(int width, int height, Text text)
        {
            // Without a Text the error is raised and the base constructor never runs.
            if (text == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }
            base.Constructor(width, height, text);
            SetBorderColor(0xFF000000);
            SetBackgroundColor(0xFF101010);
            HideStatusBar();
            state = 0;
            saveKey = 0;
            waitKey = 0;
            inputMode = 0;
            inputBuffer = "";
            isLocked = true;
        }

        /// <summary>
        /// Scrolls to the cursor and refreshes the scroll bars; each print and Clear call this so
        /// the newest output stays in view.
        /// </summary>
        protected void snap()
        {
            goToCursor();
            calcScrollBars();
        }

        protected override void updateSelectionEnd()
        {
            int region = sandbox.MouseHoverRegion;
            if (region >= 1)
            {
                // The drag end is clamped to startIndex through endIndex, so a selection can't
                // reach back into earlier output. Regions below 1 are ignored.
                int index = mapScreenCoordsToIndex(Input.MouseXPosition, region, 0);
                index = Util.Clamp(index, startIndex, endIndex);
                text.MoveCursorTo(true, index);
            }
        }

        public void Clear()
        {
            text.Clear();
            snap();
        }

        public bool InputLine()
        {
            // Case 0 takes the input range from the cursor to the end of its line, takes focus and
            // sets the process to Waiting. Any other state, such as -1 during a key wait, returns
            // false.
            switch (state)
            {
                case 0: // Idle
                    state = 1;
                    showCursor = true;
                    inputMode = 0;
                    inputBuffer = "";
                    int cursorIndex = text.CursorIndex;
                    startIndex = text.CursorIndex;
                    Text.Line line = text.GetLineAt(cursorIndex);
                    endIndex = line.EndIndex;
                    sandbox.Focus = this;
                    process.SetState(ProcessState.Waiting);
                    return true;
                case 1: // Scanning
                    return true;
                case 2: // Complete
                    state = 0;
                    showCursor = false;
                    process.SetState(ProcessState.Running);
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Follows the same state steps as InputLine, but inputMode 1 makes onKeyDown accept only
        /// digits, a leading '-' and a single '.'.
        /// </summary>
        public bool InputNumber()
        {
            int xCursor = text.GetCursorX();
            switch (state)
            {
                case 0: // Idle
                    state = 1;
                    showCursor = true;
                    inputMode = 1;
                    inputBuffer = "";
                    int cursorIndex = text.CursorIndex;
                    startIndex = text.CursorIndex;
                    Text.Line line = text.GetLineAt(cursorIndex);
                    endIndex = line.EndIndex;
                    sandbox.Focus = this;
                    process.SetState(ProcessState.Waiting);
                    return true;
                case 1: // Scanning
                    return true;
                case 2: // Complete
                    state = 0;
                    showCursor = false;
                    process.SetState(ProcessState.Running);
                    return false;
            }
            return false;
        }

        public void Print(char ch)
        {
            // Passing false moves without extending a selection, as the shift flag does in
            // onKeyDown, so output lands at the end even if the user moved the cursor.
            text.MoveCursorToEnd(false);
            text.Print(ch);
            snap();
        }

        public void Print(string text)
        {
            this.text.MoveCursorToEnd(false);
            this.text.Write(text);
            snap();
        }

        public void PrintLine()
        {
            text.MoveCursorToEnd(false);
            text.WriteLine("");
            snap();
        }

        public void PrintLine(string text)
        {
            this.text.MoveCursorToEnd(false);
            this.text.WriteLine(text);
            snap();
        }

        public void PrintTab(int xPos)
        {
            text.MoveCursorToEnd(false);
            // Only moves the cursor after going to the end; no characters are written.
            text.MoveCursorToPosition(xPos);
            snap();
        }

        public void WaitKey(int key)
        {
            // State -1 makes onKeyDown store the next matching key in saveKey; key 0 matches any
            // key. The view takes the keyboard, as InputLine does.
            state = -1;
            saveKey = 0;
            waitKey = key;
            sandbox.Focus = this;
        }

        /// <summary>
        /// Only events addressed to this view are handled here; the rest go to the base class.
        /// During a key wait, a key that doesn't match is dropped and the wait goes on. While idle
        /// or complete, keys are swallowed. While scanning, a key that changes the text sets dirty
        /// so endIndex is recomputed, and keys left unhandled fall through to the base handler.
        /// </summary>
        public override void onKeyDown(Object from, Object to, int key)
        {
            if (to == this)
            {
                if (state == -1)
                {
                    if (waitKey == 0 || key == waitKey)
                    {
                        state = 0;
                        saveKey = key;
                        waitKey = 0;
                    }
                }
                else if (state == 1)
                {
                    int cursorIndex = text.CursorIndex;
                    bool dirty = false;
                    bool shiftKeyIsPressed = Input.ShiftKey;
                    // Ctrl+Home and Ctrl+End go to the input range's start or end, and Ctrl+W
                    // is ignored. Undo, redo, cut and paste change the text, so endIndex is
                    // recomputed below.
                    if (Input.ControlKey)
                    {
                        switch (key)
                        {
                            case (int)'w':
                                break;
                            case (int)LiquidKey.Home:
                                text.MoveCursorTo(shiftKeyIsPressed, startIndex);
                                return;
                            case (int)LiquidKey.End:
                                text.MoveCursorTo(shiftKeyIsPressed, endIndex);
                                return;
                            case (int)'z':
                                text.Undo();
                                dirty = true;
                                break;
                            case (int)'y':
                                text.Redo();
                                dirty = true;
                                break;
                            case (int)'x':
                                text.Cut();
                                dirty = true;
                                break;
                            case (int)'v':
                                text.Paste();
                                dirty = true;
                                break;
                        }
                    }
                    else
                    {
                        switch ((LiquidKey)key)
                        {
                            case LiquidKey.Home:
                                text.MoveCursorTo(shiftKeyIsPressed, startIndex);
                                return;
                            case LiquidKey.End:
                                text.MoveCursorTo(shiftKeyIsPressed, endIndex);
                                return;
                            case LiquidKey.PageUp:
                                return;
                            case LiquidKey.PageDown:
                                return;
                            case LiquidKey.Left:
                                // Left and Right stop at the ends of the input range.
                                if (cursorIndex > startIndex)
                                    text.MoveCursorLeft(shiftKeyIsPressed);
                                return;
                            case LiquidKey.Right:
                                if (cursorIndex < endIndex)
                                    text.MoveCursorRight(shiftKeyIsPressed);
                                return;
                            case LiquidKey.Up:
                                return;
                            case LiquidKey.Down:
                                return;
                            case LiquidKey.Insert:
                                text.ToggleInsertMode();
                                return;
                            case LiquidKey.Delete:
                                if (!shiftKeyIsPressed)
                                    text.DeleteToRight(true);
                                dirty = true;
                                break;
                            case LiquidKey.Backspace:
                                // Backspace at startIndex does nothing, which keeps the prompt and
                                // earlier output intact.
                                if (cursorIndex > startIndex)
                                    text.DeleteToLeft();
                                dirty = true;
                                break;
                            case LiquidKey.Enter:
                                // A selection would be deleted by the newline and shorten the
                                // text below the endIndex the buffer is read to.
                                text.Unselect();
                                text.MoveCursorTo(false, endIndex);
                                text.Print('\n');
                                // endIndex has not been recomputed yet, so the buffer covers the
                                // range as it stood before the newline was printed.
                                inputBuffer = text.GetContents(startIndex, endIndex);
                                state = 2;
                                dirty = true;
                                break;
                            case LiquidKey.Tab:
                                return;
                            case LiquidKey.ShiftTab:
                                return;
                            default:
                                // Only codes 32 to 126 are inserted. Other keys leave dirty false
                                // and reach the base handler.
                                if (key >= 32 && key <= 126)
                                {
                                    bool include = false;
                                    switch (inputMode)
                                    {
                                        case 0: // String
                                            include = true;
                                            break;
                                        case 1: // Number
                                            // For example, once "-1" is typed a further '-' is
                                            // rejected because the range is no longer empty, and
                                            // after "-1.5" a second '.' is rejected. Rejected keys
                                            // return without reaching the base handler.
                                            if ((key >= '0' && key <= '9') ||
                                                (key == '-' && text.GetContents(startIndex, endIndex).Length == 0) ||
                                                (key == '.' && text.GetContents(startIndex, endIndex).IndexOf('.') == -1))
                                            {
                                                include = true;
                                            }
                                            break;
                                    }
                                    if (!include) return;
                                    text.Print((char)key);
                                    dirty = true;
                                }
                                break;
                        }
                    }
                    if (dirty)
                    {
                        // The new end is taken from the line that holds the cursor after the edit.
                        cursorIndex = text.CursorIndex;
                        Text.Line line = text.GetLineAt(cursorIndex);
                        endIndex = line.EndIndex;
                    }
                    else base.onKeyDown(from, to, key);
                }
                else return;
            }
            else base.onKeyDown(from, to, key);
        }

        /// <summary>
        /// A click inside the input range moves the cursor there and starts a fresh user selection.
        /// Clicks outside the range, or in a region below 1, do nothing and are not passed on.
        /// </summary>
        public override void onMouseDown(Object from, Object to, int region)
        {
            if (to == this)
            {
                if (region >= 1)
                {
                    int index = mapScreenCoordsToIndex(Input.MouseXPosition, region, 0);
                    if (index >= startIndex && index <= endIndex)
                    {
                        text.MoveCursorTo(index, true);
                        text.Unselect();
                        text.IsUserSelectingText = true;
                        text.BroadcastEvent("textSelected", "");
                    }
                }
            }
            else base.onMouseDown(from, to, region);
        }

        public override void onDoubleClicked(Object from, Object to, int region)
        {
            if (to == this)
            {
                if (region >= 1)
                {
                    // The word under the pointer is selected only when the pointer is inside the
                    // input range and the word's end is within text.CellCount.
                    int index = mapScreenCoordsToIndex(Input.MouseXPosition, region, 0);
                    if (index >= startIndex && index <= endIndex)
                    {
                        int start;
                        int end;
                        text.HighlightWord(index, out start, out end);
                        if (end <= text.CellCount)
                        {
                            text.MoveCursorTo(end, true);
                            text.Select(start, end);
                            text.BroadcastEvent("textSelected", "");
                        }
                    }
                }
            }
            else base.onDoubleClicked(from, to, region);
        }

        protected override void shutdown()
        {
            base.shutdown();
        }
    }
}
