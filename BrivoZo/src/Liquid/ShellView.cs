/*
 * Shows a scrolling console inside a window and reads typed lines or numbers into it. Output calls
 * forward to a ShellBuffer copy that the view owns, then call snap so the view jumps to the bottom
 * and follows the cursor. Input is a small state machine: InputLine or InputNumber is called
 * repeatedly by the running process, onKeyDown edits inputBuffer and redraws it in place, and
 * Enter moves state to 2 so the next poll resumes the process. WaitKey uses the same state field
 * to pause until a key arrives. render draws each visible row of the buffer, and double-clicking a
 * row that render tagged launches that row's file.
 */
using BrivoZo.DSL;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
  public class ShellView : View
  {
    /// <summary>
    /// Number of entered lines kept for recall with Ctrl+[ and Ctrl+]; the history buffer is
    /// created with this capacity.
    /// </summary>
    public const int HISTORY_CAPACITY = 200;

    /// <summary>
    /// Size of one character cell, taken from the "Code" font; every column-to-pixel and
    /// row-to-pixel conversion in this class uses these two values.
    /// </summary>
    protected int fontWidthInPixels;
    protected int fontHeightInPixels;

    /// <summary>
    /// The view's own pooled copy of the buffer passed to Constructor; shutdown returns it to the
    /// pool.
    /// </summary>
    protected ShellBuffer shellBuffer;
    /// <summary>
    /// 0 ready, 1 reading input, 2 line entered and not yet collected, -1 waiting for a key after
    /// WaitKey.
    /// </summary>
    protected int state;
    /// <summary>
    /// The key that ended the last WaitKey; WaitKey resets it to 0.
    /// </summary>
    protected int saveKey;
    /// <summary>
    /// The key WaitKey expects; 0 means any key ends the wait.
    /// </summary>
    protected int waitKey;
    protected bool showCursor;
    /// <summary>
    /// When true, typed characters push the rest of the input right; when false (the field's
    /// default), they overwrite. The cursor is drawn as a half cell in insert mode and a full cell
    /// otherwise.
    /// </summary>
    protected bool cursorInsertMode;

    /// <summary>
    /// 0 accepts any printable character, 1 only digits, a leading minus sign and a single period.
    /// </summary>
    protected int inputMode;
    /// <summary>
    /// Buffer column where the current input starts; the cursor is never moved left of it, and the
    /// offset of the cursor within inputBuffer is CursorX - cursorStart.
    /// </summary>
    protected int cursorStart;
    protected int inputBufferLength;
    protected string inputBuffer;
    /// <summary>
    /// Set to 255 - cursorStart when input starts, so the input cannot run past column 255 of the
    /// row.
    /// </summary>
    protected int maximumInputBufferLength;
    protected bool keepHistory;
    /// <summary>
    /// Each entry is the entry time formatted as "HH:mm:ss" followed by ": " and the line, so the
    /// line text itself starts at character 10.
    /// </summary>
    protected CircularBuffer<string> history;
    /// <summary>
    /// 0 means no entry is being browsed; otherwise it is a 1-based index into history, so entry n
    /// is history[n - 1].
    /// </summary>
    protected int currentHistoryItem;

    //===============================================================
    // GET
    //===============================================================
    public uint Ink { get => shellBuffer.Ink; set => shellBuffer.Ink = value; }
    public int State => state;
    public int SaveKey => saveKey;
    public bool ShowCursor { get => showCursor; set => showCursor = value; }
    public int CursorX => shellBuffer.CursorX;
    public string InputBuffer => inputBuffer;
    public CircularBuffer<string> History => history;

    //===============================================================
    // ShellView
    //===============================================================
    public ShellView(Sandbox sandbox, int id) : base(sandbox, id)
    {
    }

    //===============================================================
    // Inspect
    //===============================================================
    public override string Inspect()
    {
      return "ShellView (Size: " + this.documentWidth + "x" + this.documentHeight + ")";
    }

    //===============================================================
    // Constructor
    //===============================================================
    public void Constructor(int width, int height, ShellBuffer shellBuffer)
    {
      // The same font is fetched again in render; the cell sizes below rely on both calls
      // returning the same metrics.
      Font font = this.sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
      this.fontWidthInPixels  = font.GetWidth(' ');
      // Row height is ascender plus descender; with no extra leading, rows sit flush against each
      // other.
      this.fontHeightInPixels = font.Ascender + font.Descender;

      // Copying from the pool keeps the caller's buffer separate, so this view and the caller can
      // each free their own.
      this.shellBuffer        = this.sandbox.ObjectPool.Copy(shellBuffer) as ShellBuffer;
      this.state              = 0; // READY
      this.saveKey            = 0;
      this.waitKey            = 0;
      this.showCursor         = true;

      this.inputMode          = 0; // TEXT
      this.cursorStart        = 0;
      this.inputBufferLength  = 0;
      this.inputBuffer        = "";
      this.maximumInputBufferLength = 0;
      this.keepHistory        = true;
      this.history            = new CircularBuffer<string>(ShellView.HISTORY_CAPACITY);
      this.currentHistoryItem = 0;

      // Base setup runs after the fields above are set and before the colours and flags below are
      // applied.
      Constructor(width, height, 0, 0);

      this.acceptDoubleClick = true;

      this.SetBorderColor(0xFF000000);
      this.SetBackgroundColor(0xFF101010);

      this.isLocked = true;

      // Needs fontWidthInPixels and shellBuffer, so it must stay after both are assigned.
      calcScrollBars();
    }

    //===============================================================
    // calcScrollBars
    //===============================================================
    protected override void calcScrollBars()
    {
      // Each visible scroll bar takes 17 pixels from the view, the horizontal one from the height
      // and the vertical one from the width.
      viewWidth  = width;
      viewHeight = height;

      if (hasHSB)
      {
        viewHeight -= 17;
      }

      if (hasVSB)
      {
        viewWidth  -= 17;
      }

      // The document is always as wide as ShellBuffer.MAX_WIDTH columns, however short the lines
      // are, so horizontal scrolling covers the full row width.
      documentWidth = ShellBuffer.MAX_WIDTH * fontWidthInPixels;

      hsbLeft       = xOffset;
      hsbRight      = xOffset + viewWidth - 1;

      // One pixel is added beyond the rows, matching the height gotoBottom uses, so both compute
      // the same scroll range.
      documentHeight= shellBuffer.Lines.Count * fontHeightInPixels + 1;

      vsbTop        = yOffset;
      vsbBottom     = yOffset + viewHeight - 1;

      updateScrollBars();
    }

    //===============================================================
    // gotoTop
    //===============================================================
    protected void gotoTop()
    {
      yOffset = 0;
    }

    //===============================================================
    // gotoBottom
    //===============================================================
    protected void gotoBottom()
    {
      // Recomputes viewHeight and documentHeight instead of using the values from the last
      // calcScrollBars, because lines may have been added since and InputLine calls this without
      // calling calcScrollBars.
      viewHeight = height;
      if (hasHSB)
      {
        viewHeight -= 17;
      }

      documentHeight = shellBuffer.Lines.Count * fontHeightInPixels + 1;

      // If the document is shorter than the view, yOffset becomes 0. Otherwise the last pixel row sits
      // at the bottom, for example viewHeight 300 and 20 rows of 18 pixels give documentHeight 361
      // and yOffset = 61.
      int lastRow = System.Math.Max(viewHeight - 1, documentHeight - 1);
      yOffset = lastRow - viewHeight + 1;
    }

    //===============================================================
    // gotoCursor
    //===============================================================
    protected void gotoCursor()
    {
      // Vertically, following the cursor always means scrolling to the bottom, because the cursor
      // is on the last row.
      gotoBottom();
      // Cursor position in document pixels, for example column 30 with 9-pixel cells gives 270.
      int px = this.CursorX * this.fontWidthInPixels;

      if (this.hasHSB)
      {
        int position = this.hsb.Position;
        int endPosition = this.hsb.EndPosition;

        // Cursor left of the visible range: the window keeps its width and its left edge moves to
        // the cursor.
        if (px < position)
        {
          int size = endPosition - position;
          position = px;
          endPosition = px + size;
        }
        else if (px > endPosition - 5 * fontWidthInPixels)
        {
          // Cursor within five cells of the right edge: the window moves so the cursor keeps that
          // five-cell margin. For example position 0, endPosition 800 and 9-pixel cells give a
          // threshold of 755; px 765 gives size 755 and a new position of 10, putting the cursor
          // 45 pixels from the right edge.
          int size = endPosition - 5 * fontWidthInPixels - position;
          position = px - size;
          endPosition = px;
        }

        // Scroll bar and xOffset are kept equal so render draws the columns the bar shows.
        this.hsb.SetPosition(position);
        this.xOffset = position;
      }
    }

    //===============================================================
    // snap
    //===============================================================
    protected void snap()
    {
      // Any output first jumps to the bottom and follows the cursor, then recomputes the scroll
      // bars from the new yOffset and xOffset. The order matters because calcScrollBars reads both.
      gotoCursor();
      calcScrollBars();
    }

    //===============================================================
    // write
    //===============================================================
    protected void write(char ch)
    {
      // The lowercase write and writeLine helpers do not snap; onKeyDown uses them for several
      // writes and then snaps once after setting the cursor.
      this.shellBuffer.Write(ch);
    }

    //===============================================================
    // write
    //===============================================================
    protected void write(string text)
    {
      this.shellBuffer.Write(text);
    }

    //===============================================================
    // writeLine
    //===============================================================
    protected void writeLine()
    {
      this.shellBuffer.WriteLine();
    }

    //===============================================================
    // writeLine
    //===============================================================
    protected void writeLine(string text)
    {
      this.shellBuffer.WriteLine(text);
    }

    //===============================================================
    // Content
    //===============================================================
    public void Content(uint tileColor, string text)
    {
      // Each public output call snaps afterwards, so new output is always scrolled into view.
      this.shellBuffer.Content(tileColor, text);
      snap();
    }

    //===============================================================
    // Content
    //===============================================================
    public void Content(Image image, string text)
    {
      this.shellBuffer.Content(image, text);
      snap();
    }

    //===============================================================
    // Details
    //===============================================================
    public void Details(uint tileColor, string text, string extraText)
    {
      this.shellBuffer.Details(tileColor, text, extraText);
      snap();
    }

    //===============================================================
    // Details
    //===============================================================
    public void Details(Image image, string text, string extraText)
    {
      this.shellBuffer.Details(image, text, extraText);
      snap();
    }

    //===============================================================
    // Header
    //===============================================================
    public void Header(uint backgroundColor, string text)
    {
      this.shellBuffer.Header(backgroundColor, text, true);
      snap();
    }

    //===============================================================
    // Header
    //===============================================================
    public void Header(Font font, string text)
    {
      this.shellBuffer.Header(font, text);
      snap();
    }

    //===============================================================
    // Highlight
    //===============================================================
    public void Highlight(uint color)
    {
      // Only forwards the colour; unlike the other output calls it does not snap or rescroll.
      this.shellBuffer.Highlight(color);
    }

    //===============================================================
    // InputLine
    //===============================================================
    public bool InputLine()
    {
      // Polled by the process. It returns true while input is still pending and false once the
      // line has been collected; the typed text is then in InputBuffer.
      int cursorX = this.shellBuffer.CursorX;

      switch (this.state)
      {
        case 0:
        {
          this.state = 1;
          this.inputMode = 0;
          this.cursorStart = cursorX;
          this.inputBufferLength = 0;
          this.inputBuffer = "";
          // Limits input to the rest of a 255-column row, for example a 5-column prompt leaves
          // 250.
          this.maximumInputBufferLength = 255 - cursorX;
          this.sandbox.Focus = this;
          gotoBottom();
          // Suspends the process until Enter; together with Focus this routes keys to onKeyDown.
          this.process.SetState(ProcessState.Waiting);
          return true;
        }
        case 1:
        {
          // State 1 persists until onKeyDown handles Enter.
          return true;
        }
        case 2:
        {
          // Consumes the entered line: back to ready so the next call starts a fresh input, and
          // the process runs again.
          this.state = 0;
          this.process.SetState(ProcessState.Running);
          return false;
        }
      }

      return false;
    }

    //===============================================================
    // InputNumber
    //===============================================================
    public bool InputNumber()
    {
      // Same polling protocol as InputLine, except inputMode 1 makes onKeyDown accept only number
      // characters.
      int cursorX = this.shellBuffer.CursorX;

      switch (this.state)
      {
        case 0:
         {
          this.state = 1;
          this.inputMode = 1;
          this.cursorStart = cursorX;
          this.inputBufferLength = 0;
          this.inputBuffer = "";
          this.maximumInputBufferLength = 255 - cursorX;
          this.sandbox.Focus = this;
          gotoBottom();
          this.process.SetState(ProcessState.Waiting);
          return true;
        }
        case 1:
        {
          return true;
        }
        case 2:
        {
          this.state = 0;
          this.process.SetState(ProcessState.Running);
          return false;
        }
      }

      return false;
    }

    //===============================================================
    // Insert
    //===============================================================
    public void Insert(Text text)
    {
      this.shellBuffer.Insert(text);
      snap();
    }

    //===============================================================
    // Insert
    //===============================================================
    public void Insert(Image image)
    {
      this.shellBuffer.Insert(image);
      snap();
    }

    //===============================================================
    // Insert
    //===============================================================
    public void Insert(Image image, int size)
    {
      this.shellBuffer.Insert(image, size);
      snap();
    }

    //===============================================================
    // Insert
    //===============================================================
    public void Insert(ShellOutput shellOutput)
    {
      this.shellBuffer.Insert(shellOutput);
      snap();
    }

    //===============================================================
    // LineBreak
    //===============================================================
    public void LineBreak()
    {
      this.shellBuffer.LineBreak();
      snap();
    }

    //===============================================================
    // PlasmaLineBreak
    //===============================================================
    public void PlasmaLineBreak()
    {
      this.shellBuffer.PlasmaLineBreak();
      snap();
    }

    //===============================================================
    // WaitKey
    //===============================================================
    public void WaitKey(int key)
    {
      // State -1 makes onKeyDown ignore all editing until a matching key arrives; it does not
      // change the process state as the input methods do.
      this.state  = -1;
      this.saveKey= 0;
      this.waitKey= key;
    }

    //===============================================================
    // Write
    //===============================================================
    public void Write(char ch)
    {
      write(ch);
      snap();
    }

    //===============================================================
    // Write
    //===============================================================
    public void Write(string text)
    {
      write(text);
      snap();
    }

    //===============================================================
    // WriteLine
    //===============================================================
    public void WriteLine()
    {
      writeLine();
      snap();
    }

    //===============================================================
    // WriteLine
    //===============================================================
    public void WriteLine(string text)
    {
      writeLine(text);
      snap();
    }

    //===============================================================
    // onKeyDown
    //===============================================================
    public override void onKeyDown(Object from, Object to, int key)
    {
      // Keys for other targets go to the base view; keys for this view never reach it.
      if (to == this)
      {
        int cursorX = this.shellBuffer.CursorX;

        if (this.state == -1) // WAIT
        {
          // Ends the wait on any key when waitKey is 0, otherwise only on that key, and records
          // the key in saveKey.
          if (this.waitKey == 0 || key == this.waitKey)
            {
            this.state   = 0;
            this.saveKey = key;
            this.waitKey = 0;
          }
          return;
        }

        // Outside state 1, after Enter and before the next poll for example, keys are dropped.
        if (this.state != 1)
        {
          return;
        }

        // startX keeps the column before the edit, and deltaX is the cursor's index in
        // inputBuffer, for example cursorStart 4 and CursorX 7 give deltaX 3.
        int startX = cursorX;
        int deltaX = cursorX - cursorStart;

        // Any key held with Control is handled here and never typed; only [ and ] do something,
        // but every such key resyncs the cursor and snaps.
        if (Input.ControlKey)
        {
          switch((LiquidKey)key)
          {
            case LiquidKey.OpenSquareBracket:
            {
              if (this.history.Count == 0)
              {
                break;
              }
              // The first Ctrl+[ shows the newest entry, and each later one steps back, stopping
              // at the oldest (index 1) instead of wrapping.
              if (this.currentHistoryItem == 0)
              {
                this.currentHistoryItem = this.history.Count;
              }
              else
              {
                this.currentHistoryItem--;
                if (this.currentHistoryItem == 0)
                {
                  this.currentHistoryItem = 1;
                }
              }
              // Skips the 10-character time stamp.
              this.inputBuffer = this.history[this.currentHistoryItem - 1].Substring(10);
              this.inputBufferLength = this.inputBuffer.Length;
              this.shellBuffer.CursorX = this.cursorStart;
              // This redraws the row from cursorStart with the recalled text padded by spaces to
              // 255 columns, so a longer line shown earlier leaves no stray characters.
              write(this.inputBuffer + new string(' ', System.Math.Max(0, 256 - this.cursorStart - this.inputBufferLength - 1)));
              cursorX = this.cursorStart + this.inputBufferLength;
              break;
            }
            case LiquidKey.CloseSquareBracket:
            {
              // Ctrl+] only moves when browsing; stepping past the newest entry clears the input
              // and leaves browsing. When not browsing, the current buffer is just redrawn.
              if (this.currentHistoryItem > 0)
              {
                this.currentHistoryItem++;
                if (this.currentHistoryItem > this.history.Count)
                {
                  this.inputBuffer = "";
                  this.currentHistoryItem = 0;
                }
                else
                {
                  this.inputBuffer = this.history[this.currentHistoryItem - 1].Substring(10);
                }
              }
              this.inputBufferLength = this.inputBuffer.Length;
              this.shellBuffer.CursorX = this.cursorStart;
              write(this.inputBuffer + new string(' ', System.Math.Max(0, 256 - this.cursorStart - this.inputBufferLength - 1)));
              cursorX = this.cursorStart + this.inputBufferLength;
              break;
            }
          }
          this.inputBufferLength = this.inputBuffer.Length;
          this.shellBuffer.CursorX = cursorX;
          snap();
          return;
        }

        // Printable ASCII from space to tilde is typed; other keys fall through to the editing
        // switch below.
        if (key >= 32 && key <= 126) // ASCII KEYS
        {
          if (this.inputMode != 0)
          {
            // Number mode: a minus is allowed only while the buffer is empty, and a period only
            // when the buffer has none yet.
            bool allowed = false;
            if (key >= (int)LiquidKey.D0 && key <= (int)LiquidKey.D9)
            {
              allowed = true;
            }
            if (key == (int)LiquidKey.Minus && this.inputBufferLength == 0)
            {
              allowed = true;
            }
            if (key == (int)LiquidKey.Period && this.inputBuffer.IndexOf('.') == -1)
            {
              allowed = true;
            }
            if (!allowed)
            {
              return;
            }
          }
          if (this.cursorInsertMode)
          {
            // Insert mode redraws the typed character plus everything after the cursor, so the
            // tail shifts right on screen; the cursor ends one column past where it started.
            if (this.inputBufferLength < this.maximumInputBufferLength)
            {
              write(((char)key) + this.inputBuffer.Substring(deltaX));
              cursorX = startX + 1;
              this.inputBuffer = this.inputBuffer.Substring(0, deltaX) + ((char)key) + this.inputBuffer.Substring(deltaX);
            }
          }
          else
          {
            // Overwrite inside the text replaces the character under the cursor; at the end it
            // appends, with a limit one lower than in insert mode.
            if (deltaX < this.inputBufferLength)
            {
              write((char)key);
              cursorX++;
              this.inputBuffer = this.inputBuffer.Substring(0, deltaX) + ((char)key) + this.inputBuffer.Substring(deltaX + 1);
            }
            else
            {
              if (this.inputBufferLength < this.maximumInputBufferLength - 1)
              {
                write((char)key);
                cursorX++;
                this.inputBuffer = this.inputBuffer + ((char)key);
              }
            }
          }
          this.inputBufferLength = this.inputBuffer.Length;
          this.shellBuffer.CursorX = cursorX;
          snap();
          return;
        }

        switch ((LiquidKey)key)
        {
          case LiquidKey.Insert:
          {
            this.cursorInsertMode = !this.cursorInsertMode;
            break;
          }
          case LiquidKey.Delete:
          {
            // Needs a character under the cursor. The tail is rewritten one column left with a
            // trailing space to blank the old last column, and the cursor is put back at startX
            // because the write moved it.
            if (this.inputBufferLength >= deltaX + 1)
            {
              write(this.inputBuffer.Substring(deltaX + 1) + " ");
              cursorX = startX;
              this.inputBuffer = this.inputBuffer.Substring(0, deltaX) + this.inputBuffer.Substring(deltaX + 1);
              this.inputBufferLength = this.inputBuffer.Length;
              this.shellBuffer.CursorX = cursorX;
              snap();
            }
            break;
          }
          case LiquidKey.Home:
          {
            cursorX = this.cursorStart;
            this.shellBuffer.CursorX = cursorX;
            snap();
            break;
          }
          case LiquidKey.End:
          {
            // Moves to just after the last typed character, for example cursorStart 4 and 6
            // characters give column 10.
            if (cursorX < 255)
            {
              cursorX = this.cursorStart + this.inputBufferLength;
              this.shellBuffer.CursorX = cursorX;
              snap();
            }
            break;
          }
          case LiquidKey.Backspace:
          {
            // Needs a character left of the cursor. The cursor steps back first so the tail is
            // redrawn one column left, the trailing space blanks the old last column, and the
            // cursor ends at startX - 1.
            if (this.inputBufferLength != 0 && deltaX != 0)
            {
              this.shellBuffer.CursorX--;
              write(this.inputBuffer.Substring(deltaX) + " ");
              cursorX = startX - 1;
              this.inputBuffer = this.inputBuffer.Substring(0, deltaX - 1) + this.inputBuffer.Substring(deltaX);
              this.inputBufferLength = this.inputBuffer.Length;
              this.shellBuffer.CursorX = cursorX;
              snap();
            }
            break;
          }
          case LiquidKey.Enter:
          {
            // Blank or whitespace-only lines are not added to history, and the input is stored as
            // typed, not trimmed.
            if (this.inputBuffer.Trim().Length>0)
            {
              string now = System.DateTime.Now.ToString("HH:mm:ss");
              this.history.Enqueue(now + ": " + this.inputBuffer);
            }
            this.currentHistoryItem = 0;
            writeLine();
            cursorX   = 0;
            this.shellBuffer.CursorX = cursorX;
            snap();
            // Set last, after the newline is written; the next InputLine or InputNumber poll sees
            // state 2 and resumes the process.
            state     = 2; // LINE ENTERED
            break;
          }
          case LiquidKey.Left:
          {
            if (cursorX > this.cursorStart)
            {
              cursorX--;
              this.shellBuffer.CursorX = cursorX;
              snap();
            }
            break;
          }
          case LiquidKey.Right:
          {
            if (cursorX < this.cursorStart + this.inputBufferLength)
            {
              cursorX++;
              this.shellBuffer.CursorX = cursorX;
              snap();
            }
            break;
          }
        }
        return;
      }

      // Reached only for keys aimed elsewhere.
      base.onKeyDown(from, to, key);
    }

    //===============================================================
    // onDoubleClicked
    //===============================================================
    public override void onDoubleClicked(Object from, Object to, int region)
    {
      // region is the row index that render writes through DepthLink for image, content and
      // details rows; 0 is also the value render resets to, so it means no row.
      if (region != 0)
      {
        ShellBuffer.Line shellBufferLine = this.shellBuffer.Lines[region];
        string filename = shellBufferLine.Filename;
        string currentDirectory = shellBufferLine.CurrentDirectory;
        // Joins the row's directory and file name with a backslash and launches it with no
        // arguments.
        this.sandbox.Root.Launch(currentDirectory + "\\" + filename, "");
      }
    }

    //===============================================================
    // onMouseWheel
    //===============================================================
    public override void onMouseWheel(Object from, Object to, int delta)
    {
      if (to == this)
      {
        // Each wheel step scrolls ten rows; positive delta scrolls up, for example delta 1 with
        // 18-pixel rows moves 180 pixels. Only the top is clamped here.
        this.yOffset -= delta * 10 * fontHeightInPixels;
        if (this.yOffset < 0)
        {
          this.yOffset = 0;
        }
        calcScrollBars();
      }
    }

    //===============================================================
    // render
    //===============================================================
    protected override void render(Ortho gl)
    {
      // The base draws the background and frame first, and rows are drawn over it.
      base.render(gl);
      Font font = this.sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
      gl.SetFont(font);

      int cellWidth = fontWidthInPixels;
      int cellHeight = fontHeightInPixels;

      // This is the first row that is at least partly visible. y0 is how far that row sticks out
      // above the top. For example, yOffset = 40 with 18-pixel rows gives row 2 and y0 = -4.
      int row = (int)System.Math.Floor(this.yOffset / (float)fontHeightInPixels);

      int x0 = -this.xOffset;
      int y0 = -this.yOffset + row * fontHeightInPixels;
      string text = "";
      CircularBuffer<ShellBuffer.Line> lines = this.shellBuffer.Lines;
      while (row < lines.Count)
      {
        ShellBuffer.Line line = lines[row];
        ShellLineType type = line.Type;
        // Rows after the first row of a header, image, content or details item only continue it,
        // so the loop walks back to the item's first row, so that an item partly scrolled off the
        // top is still drawn from its top.
        if ((type == ShellLineType.Header || type == ShellLineType.Image || type == ShellLineType.Content || type == ShellLineType.Details) && row > 0 && !line.RowStart)
        {
          row--;
          y0 -= fontHeightInPixels;
        }
        else
        {
          break;
        }
      }

      // Each pass draws one row at y0, and x0 moves right across the text runs and is reset
      // afterwards.
      while (row < lines.Count)
      {
        int clipX0 = x0;
        int clipY0 = y0;
        int clipX1 = x0 + ShellBuffer.MAX_WIDTH * fontWidthInPixels;
        int clipY1 = y0 + fontHeightInPixels - 1;

        ShellBuffer.Line line = lines[row];
        ShellLineType type = line.Type;
        uint backgroundColor = line.BackgroundColor;
        text = line.Text;
        uint[] color = line.Color;

        // A background of 0 means none, and the fill spans the full document width.
        if (backgroundColor != 0)
        {
          gl.Ink = backgroundColor;
          gl.RectangleFill(clipX0, clipY0, clipX1, clipY1);
        }

        if (line.Type == ShellLineType.LineBreak)
        {
          gl.Ink = color[0];
          // A line break is one line across the middle of the row in the row's first colour.
          gl.Line(clipX0, clipY0 + cellHeight / 2, clipX1, clipY0 + cellHeight / 2);
        }
        else if (line.Type == ShellLineType.PlasmaLineBreak)
        {
          gl.Ink = Color.Negative(Color.Plasma);
          gl.Line(clipX0, clipY0 + cellHeight / 2 - 2, clipX1, clipY0 + cellHeight / 2 - 2);
          gl.Line(clipX0, clipY0 + cellHeight / 2 + 2, clipX1, clipY0 + cellHeight / 2 + 2);
        }
        else
        {
          bool header = false;

          if (type == ShellLineType.Header || type == ShellLineType.Image || type == ShellLineType.Content || type == ShellLineType.Details)
          {
            // Only an item's first row draws the header, picture or tile.
            header = line.RowStart;
            if (!header && row == 0)
            {
              // If the item's first row is no longer in Lines, drawing moves up by line.Row - 1
              // rows so it still lines up; for example line.Row 3 moves it up two rows.
              clipY0 -= (line.Row - 1) * fontHeightInPixels;
              header = true;
            }
          }

          if (header)
          {
            switch (line.Type)
            {
              case ShellLineType.Header:
              {
                // Headers use the row's own font, and the Code font is restored so later rows are
                // measured and printed with it.
                Font headerFont = line.Font;
                string label = text.TrimEnd();
                gl.SetFont(headerFont);
                gl.Ink = color[0];
                gl.Print(clipX0, clipY0 + font.Descender + 1, label, HorizontalAlignment.Left, VerticalAlignment.Top);
                gl.SetFont(font);
                break;
              }
              case ShellLineType.Image:
              {
                Image image = line.Image;
                // Tags the drawn pixels with the row number so onDoubleClicked gets it as the
                // region, and the tag is reset to 0 right after.
                gl.DepthLink(this.thisId, row);
                gl.Ink = 0xFFFFFFFF;
                gl.Stamp(clipX0, clipY0, image, false);
                gl.Ink = 0xFF202020;
                gl.Rectangle(clipX0, clipY0, clipX0 + image.Width - 1, clipY0 + image.Height - 1);
                gl.DepthLink(this.thisId, 0);
                break;
              }
              case ShellLineType.Content:
              {
                Image image = line.Image;
                int tileX0 = clipX0 + 2;
                int tileY0 = clipY0 + font.Descender + 2;
                int tileX1 = tileX0 + ShellBuffer.CONTENT_SIZE - 1;
                int tileY1 = tileY0 + ShellBuffer.CONTENT_SIZE - 1;
                int iconAtX = tileX0 + 24;
                int iconAtY = tileY0 + 24;
                gl.DepthLink(this.thisId, row);
                if (image == null)
                {
                  gl.Ink = line.TileColor;
                  gl.RectangleFill(tileX0, tileY0, tileX1, tileY1);
                }
                else
                {
                  gl.Ink = 0xFFFFFFFF;
                  gl.Stamp(iconAtX, iconAtY, image, true);
                  gl.GhostRectangle(tileX0, tileY0, tileX1, tileY1);
                }
                gl.Ink = 0xFF202020;
                gl.Rectangle(tileX0, tileY0, tileX1, tileY1);
                gl.DepthLink(this.thisId, 0);
                // A separator is drawn across the row below the tile, in the frame colour still
                // set above.
                gl.Line(clipX0, clipY0 + ShellBuffer.CONTENT_SIZE + 11, clipX1, clipY0 + ShellBuffer.CONTENT_SIZE + 11);
                break;
              }
              case ShellLineType.Details:
              {
                Image image = line.Image;
                int tileX0 = clipX0 + 2;
                int tileY0 = clipY0 + font.Descender + 2;
                int tileX1 = tileX0 + ShellBuffer.DETAILS_SIZE - 1;
                int tileY1 = tileY0 + ShellBuffer.DETAILS_SIZE - 1;
                int iconAtX = tileX0 + 32;
                int iconAtY = tileY0 + 32;
                gl.DepthLink(this.thisId, row);
                if (image == null)
                {
                  gl.Ink = line.TileColor;
                  gl.RectangleFill(tileX0, tileY0, tileX1, tileY1);
                }
                else
                {
                  gl.Ink = 0xFFFFFFFF;
                  gl.Stamp(iconAtX, iconAtY, image, true);
                  gl.GhostRectangle(tileX0, tileY0, tileX1, tileY1);
                }
                gl.Ink = 0xFF202020;
                gl.Rectangle(tileX0, tileY0, tileX1, tileY1);
                gl.DepthLink(this.thisId, 0);
                gl.Line(clipX0, clipY0 + ShellBuffer.DETAILS_SIZE + 11, clipX1, clipY0 + ShellBuffer.DETAILS_SIZE + 11);
                break;
              }
            }
          }
        }

        // Content and details rows also print their text here, over the tile already drawn.
        if (type == ShellLineType.Text || type == ShellLineType.TextEx || type == ShellLineType.Content || type == ShellLineType.Details)
        {
          string label = text.TrimEnd();
          int shiftX = line.ShiftX;
          int shiftY = line.ShiftY;
          if (line.Shadow)
          {
            gl.Ink = 0xFF000000;
            gl.Print(x0 + shiftX + 1, y0 + font.Descender + 1 + shiftY + 1, label, HorizontalAlignment.Left, VerticalAlignment.Top);
          }
          // Characters are grouped into runs of equal colour, each printed and x0 moved past it.
          // For example "ab:c" with colours R, R, G, G prints "ab" in R, then ":c" in G.
          int place = 0;
          while(place < label.Length)
          {
            uint colorToMatch = color[place];
            int start = place;
            while(place < label.Length && color[place] == colorToMatch)
            {
              place++;
            }
            int end = place;
            string part = label.Substring(start, end - start);
            gl.Ink = colorToMatch;
            gl.Print(x0 + shiftX, y0 + font.Descender + 1 + shiftY, part, HorizontalAlignment.Left, VerticalAlignment.Top);
            x0 += font.GetWidth(part);
          }
        }

        x0 = -this.xOffset;
        row++;
        // Stopping here leaves y0 and text at the last row, where the cursor is drawn below.
        if (row == lines.Count)
        {
          break;
        }
        y0 += fontHeightInPixels;
        // Once the next row starts below the view, drawing ends; the cursor is skipped too, since
        // it is on the last row and out of view.
        if (y0 >= this.viewHeight)
        {
          return;
        }
      }

      if (this.showCursor)
      {
        // The cursor blinks: it is drawn only when the game window and this view both have focus,
        // and only in the upper half of every 1000 steps of Clock / 1000.
        if (Program.GameWindow.Focused && this.HasFocus && (this.process.Clock / 1000L) % 1000 >= 500)
        {
          // The cursor is placed by measuring the last row's text up to CursorX, with x0 back at
          // the row's left edge.
          int cursorLeft = x0 + font.GetWidth(text.Substring(0, this.shellBuffer.CursorX));
          int cursorTop = y0;
          gl.Ink = 0xFF00FFFF;
          if (this.cursorInsertMode)
          {
            gl.RectangleFill(cursorLeft, cursorTop + cellHeight / 2, cursorLeft + cellWidth, cursorTop + cellHeight - 1);
          }
          else
          {
            gl.RectangleFill(cursorLeft, cursorTop, cursorLeft + cellWidth, cursorTop + cellHeight - 1);
          }
        }
      }
    }

    //===============================================================
    // shutdown
    //===============================================================
    protected override void shutdown()
    {
      // Returns the copy taken in Constructor and clears the field before the base shutdown runs.
      this.sandbox.ObjectPool.Free(this.shellBuffer);
      this.shellBuffer = null;

      base.shutdown();
    }
  }
}
