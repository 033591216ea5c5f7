/*
 * Draws a read-only panel showing the state of one debugged process. It shows the process name in
 * a large bold font, then clock and elapsed time, registers and stack fields from its PCB, and the
 * call-frame count, one 16-pixel row each. Constructor(width, height, process) must be given a
 * non-null process before render runs, because render reads debugProcess with no null check.
 * calcScrollBars makes the document exactly as large as the visible area. The row helpers share a
 * pattern: they draw at y and advance it through a ref parameter.
 */
using System;
using System.Linq;

using LiquidCompiler;
using BrivoZo.Exec;
using BrivoZo.Sprockets;

using OpenTK;
using OpenTK.Graphics;

namespace BrivoZo.Liquid
{
  //----------------------------------------------------------------------------
  // MonitorView displays debug information for a process.
  // Requires an instance of a debugging process to run.
  //----------------------------------------------------------------------------
  public class MonitorView : View
    {
    /// <summary>
    /// The process whose state is drawn; it is set by Constructor and cleared by shutdown.
    /// </summary>
    protected Process debugProcess;
    //------------------------------------------------------------------------
    // Constructor
    //------------------------------------------------------------------------
    public MonitorView(Sandbox sandbox, int id)
      : base(sandbox, id)
      {
      }

    public override string Inspect()
      {
      return String.Format("MonitorView (Size: {0}x{1})", width, height);
      }

    public void Constructor(int width, int height, Process debugProcess)
      {
      // A null process raises NullObject and returns before the base Constructor runs, so size and
      // colors stay unset in that case.
      if (debugProcess == null)
        {
        RaiseError(ErrorCode.NullObject, "");
        return;
        }
      this.debugProcess = debugProcess;
      Constructor(width, height);
      SetBorderColor(0xff000000);
      SetBackgroundColor(0xff101010);
      }

    protected override void calcScrollBars()
      {
      // The visible area is the full size minus 17 pixels for each shown scrollbar and minus
      // STATUSBAR for a status bar; for example, 320x328 with both scrollbars gives 303x311.
      viewWidth = width;
      viewHeight = height;
      if (hasHSB) viewHeight -= 17;
      if (hasVSB) viewWidth -= 17;
      if (hasStatusBar) viewHeight -= STATUSBAR;
      // The document is set equal to the view, so each scroll range spans exactly the visible
      // area, from offset to offset plus size minus 1.
      documentWidth = viewWidth;
      hsbLeft = xOffset;
      hsbRight = xOffset + viewWidth - 1;
      documentHeight = viewHeight;
      vsbTop = yOffset;
      vsbBottom = yOffset + viewHeight - 1;
      // Runs after the ranges above are set, since it works from them.
      updateScrollBars();
      }

    private void header(Ortho gl, int x, ref int y, string text)
      {
      // Draws a green title, advances y by 24 (a 16-pixel row plus 8 spacing) and restores white
      // ink for the rows that follow.
      gl.Ink = 0xff00ff00;
      gl.Print(x, y, text, HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;
      y += 8;
      gl.Ink = 0xffffffff;
      }

    private void highlight(Ortho gl, int x, ref int y, string text)
      {
      // Draws an orange rule at y, a dark band from y+1 to y+23 behind the text printed at y+8,
      // and a second rule at y+24, leaving y advanced by 32 in total.
      uint color = Color.CLUT["orange"];
      gl.Ink = color;
      gl.Line(1, y, width - 1, y);
      y += 8;
      gl.Ink = 0xfa202020;
      gl.RectangleFill(0, (y - 7), width - 1, (y + 15));
      gl.Ink = 0xffffffff;
      gl.Print(x, y, text, HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;
      gl.Ink = color;
      gl.Line(1, y, width - 1, y);
      y += 8;
      gl.Ink = 0xffffffff;
      }

    private void print(Ortho gl, int x, ref int y, string key, bool value)
      {
      // Booleans are shown as the text "True" or "False" through the string overload.
      string text = value ? "True" : "False";
      print(gl, x, ref y, key, text);
      }

    /// <summary>
    /// With x 8 and width 320, columnX is 160, the key is trimmed with 158 and the value starts
    /// at 162.
    /// </summary>
    private void print(Ortho gl, int x, ref int y, string key, string value)
      {
      int columnX = x + (width / 2) - 8;
      Font font = gl.Font;
      // The key is cut to end 2 pixels before the colon column, so a long key cannot run into the
      // value.
      string newKey = font.TrimEnd(key, columnX - 2);
      gl.Print(x, y, newKey, HorizontalAlignment.Left, VerticalAlignment.Top);
      gl.Print(columnX + 2, y, ": " + value, HorizontalAlignment.Left, VerticalAlignment.Top);
      y += 16;
      }

    /// <summary>
    /// Shows the value as a color swatch rather than as text. The value becomes the ink for a fill
    /// inset one pixel inside a 64x12 gray frame just right of the ": ".
    /// </summary>
    private void print(Ortho gl, int x, ref int y, string key, uint value)
      {
      int columnX = x + width / 2 - 8;
      Font font = gl.Font;
      string newKey = font.TrimEnd(key, columnX - 2);
      gl.Print(x, y, newKey, HorizontalAlignment.Left, VerticalAlignment.Top);
      gl.Print(columnX + 2, y, ": ", HorizontalAlignment.Left, VerticalAlignment.Top);
      int x1 = columnX + 2 + font.GetWidth(": ");
      int y1 = y;
      int x2 = x1 + 64;
      int y2 = y1 + 12;
      gl.Ink = value;
      gl.RectangleFill(x1+1, y1+1, x2-1, y2-1);
      gl.Ink = 0xff808080;
      gl.Rectangle(x1, y1, x2, y2);
      y += 16;
      // Ink goes back to white because the swatch left it set to the value's color.
      gl.Ink = 0xffffffff;
      }

    private void printKeyValue(Ortho gl, int x, int y, string key, string value)
      {
      // Unlike print, this takes y by value and does not trim the key, so callers must advance y
      // themselves. The value column starts at x + width/2 - GetWidth(58) - 1.
      int halfWidth = width / 2;
      gl.Print(x, y, key, HorizontalAlignment.Left, VerticalAlignment.Top);
      gl.Print(x + halfWidth - gl.Font.GetWidth(58) - 1, y, ": " + value, HorizontalAlignment.Left, VerticalAlignment.Top);
      }

    private void lineBreak(Ortho gl, int x, ref int y)
      {
      // Advances y by one 16-pixel row and draws nothing.
      y += 16;
      }

    protected override void render(Ortho gl)
      {
      // The process and PC are read before base.render; this requires that Constructor accepted a
      // process and that shutdown has not run.
      Process debug = debugProcess;
      int pc = debug.PCB.PC;
      base.render(gl);
      int x = 8;
      int y = 8;

      Font font = sandbox.GetResourceFont("Metropolis", 30, FontFamily.Style.Bold);
      gl.SetFont(font);
      // The title is drawn twice, first in black offset by one pixel and then in white, which
      // gives it a drop shadow. A null name is printed as empty text.
      gl.Ink = 0xff000000;
      gl.Print(x + 1, y + 1, (debug.Name == null) ? "" : debug.Name, HorizontalAlignment.Left, VerticalAlignment.Top);
      gl.Ink = 0xffffffff;
      gl.Print(x, y, (debug.Name == null) ? "" : debug.Name, HorizontalAlignment.Left, VerticalAlignment.Top);

      // y moves 36 pixels past the 30-point title, a blue rule is drawn, and 10 more pixels are
      // left before the body rows.
      y += 36;
      gl.Ink = 0xff0080ff;
      gl.Line(1, y, width - 1, y);
      y += 8;
      y += 2;

      font = sandbox.GetResourceFont("Code", 12, FontFamily.Style.Regular);
      gl.SetFont(font);
      gl.Ink = 0xffffffff;

      printKeyValue(gl, x, y, "Clock", string.Format("{0}", debug.Clock)); y += 16;
      printKeyValue(gl, x, y, "Elapsed", string.Format("{0}", debug.PCB.Elapsed)); y += 16;
      // Each bare y += 16 leaves a blank row between groups: timing, registers, stack, and call
      // frames.
      y += 16;

      printKeyValue(gl, x, y, "PC", string.Format("{0}", pc)); y += 16;
      printKeyValue(gl, x, y, "A0", string.Format("{0}", debug.PCB.A0)); y += 16;
      printKeyValue(gl, x, y, "A1", string.Format("{0}", debug.PCB.A1)); y += 16;
      printKeyValue(gl, x, y, "BX.Lo", string.Format("{0}", debug.PCB.BX.LoAddress)); y += 16;
      printKeyValue(gl, x, y, "BX.Hi", string.Format("{0}", debug.PCB.BX.HiAddress)); y += 16;
      printKeyValue(gl, x, y, "B0", string.Format("{0}", debug.PCB.B0)); y += 16;
      printKeyValue(gl, x, y, "C0", string.Format("{0}", debug.PCB.C0)); y += 16;
      printKeyValue(gl, x, y, "C1", string.Format("{0}", debug.PCB.C1)); y += 16;
      printKeyValue(gl, x, y, "D0", string.Format("{0}", debug.PCB.D0)); y += 16;
      printKeyValue(gl, x, y, "D1", string.Format("{0}", debug.PCB.D1)); y += 16;
      y += 16;

      printKeyValue(gl, x, y, "SP", string.Format("{0}", debug.PCB.SP)); y += 16;
      printKeyValue(gl, x, y, "BP", string.Format("{0}", debug.PCB.BP)); y += 16;
      printKeyValue(gl, x, y, "SZ", string.Format("{0}", debug.PCB.SZ)); y += 16;
      y += 16;
      // When there is no CallStack, ?. yields null, which String.Format renders as empty text.
      printKeyValue(gl, x, y, "Call Frames", string.Format("{0}", debug.CallStack?.Count)); y += 16;
      }

    protected override void shutdown()
      {
      base.shutdown();
      // The reference is dropped after the base shutdown.
      this.debugProcess = null;
      }
    }
  }
