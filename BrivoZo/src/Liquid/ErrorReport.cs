/*
 * Builds a fixed 480 by 480 bitmap-rendered report for a process that raised an error that cannot
 * be handled. The constructor stores the error details, turns the process's call stack into text
 * lines and shows them in a child TextView, while refreshBitmap paints the static headings around
 * that view. Mouse down, the interrupt tick and mouse up together drag the box, and a double click
 * stops the process and asks the compositor to clear the report. Resources created here are freed
 * in shutdown before the base class releases its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// @class ErrorReport
	/// @ingroup Object
	/// @brief A draggable report box shown when a process raises an error that cannot be handled.
	///
	/// The report shows the error code, its additional data and the call stack of the crashed
	/// process. It can be moved with the mouse, and a double click stops the crashed process and
	/// discards the report.
	///
	/// @see Control, TextView
	public class ErrorReport : Control {
		protected Text text;
		protected TextView textView;

		protected Process crashedProcess;

		protected ErrorCode errorCode;
		protected string errorData;

		protected string filename;
		protected int lineNumber;

		/// <summary>
		/// Set only by a mouse down on the report itself and cleared only by a mouse up on it;
		/// while true, interrupt moves the report on every tick.
		/// </summary>
		protected bool isMoving;

		/// <summary>
		/// dragStartX and dragStartY hold the report's position when the mouse was pressed. clickedX
		/// and clickedY hold the pointer position at that moment.
		/// </summary>
		protected int dragStartX;
		protected int dragStartY;

		protected int clickedX;
		protected int clickedY;

		public ErrorReport(Sandbox sandbox, int id) :
			base(sandbox, id) {

		}

		/// Outputs the name of the error report class.
		///
		/// @code
		/// print stdout, report;
		/// @endcode
		///
		/// might print
		///
		/// @code
		/// ErrorReport
		/// @endcode
		public override string Inspect() {
			return "ErrorReport";
		}

		public void Constructor(Process crashedProcess, ErrorCode errorCode, string errorData, string filename = "", int lineNumber = 0) {
			Constructor(480, 480);

			// Bitmap mode makes Control.render call refreshBitmap whenever the report is out of
			// sync, so the headings are painted once rather than every frame.
			UseBitmap();

			acceptDoubleClick = true;

			SetBorderColor(0xFF000000);

			this.crashedProcess = crashedProcess;

			this.errorCode = errorCode;
			// Only the empty string is replaced; a null errorData stays null and is printed as an
			// empty line by refreshBitmap.
			this.errorData = errorData != "" ?  errorData : "(no additional data available)";

			this.filename = filename;
			this.lineNumber = lineNumber;

			var callStackLines = printCallStack();
			var font = sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);

			text = sandbox.ObjectFactory.NewText(thisId);
			text.SetFont(font);
			text.SetLines(callStackLines);

			textView = sandbox.ObjectFactory.NewTextView(400, 190, text, thisId);
			textView.SetBackgroundColor(0xC0000000);
			textView.Show();
			textView.HAlign(HorizontalAlignment.Left);
			textView.VAlign(VerticalAlignment.Top);
			// With height 480 this places the view at y 200, so its 190 rows span 200 to 390,
			// between the two rules refreshBitmap draws at y 190 and 400.
			textView.Move(40, height / 2 - 40);
		}

		private void printCallFrame(List<string> text, int pc) {
			var cseg = crashedProcess.GetCodeSegment(pc);

			if (cseg != null) {
				var lineNumber = cseg.LineNumber;
				var fileNumber = cseg.FileNumber;

				var filename = crashedProcess.FileTable[fileNumber];
				var code = cseg.SourceCode;

				text.Add(string.Format(@"{0} [at line {1} in ""{2}""]", code, lineNumber, filename));
			}
			else {
				// Used when no code segment maps to the given pc.
				text.Add("auto generated code");
			}
		}

		private string[] printCallStack() {
			var text = new List<string>();

			if (crashedProcess != null && crashedProcess.IsScripted) {
				var pc = 0;

				text.Add("main [\"" + crashedProcess.FileTable[0] + "\"]");

				// Frames are listed in the reverse of the CallStack enumeration order, after the
				// main line.
				foreach (var frame in Enumerable.Reverse(crashedProcess.CallStack)) {
					pc = frame.PC;

					printCallFrame(text, pc);
				}

				pc = crashedProcess.PCB.PC;

				printCallFrame(text, pc);
				var errPC = crashedProcess.ErrorPC;

				// The error pc adds a line only when it is known (not -1) and differs from the
				// current pc, so the same location is not listed twice.
				if (errPC != -1 && errPC != pc) {
					printCallFrame(text, errPC);
				}
			}
			else {
				// Non-scripted or missing processes get this single line.
				text.Add("main()");
			}

			return text.ToArray();
		}

		private void shadowPrint(int x, int y, string text, uint color = 0xFFFFFFFF) {
			canvas.Ink = 0xE0000000;
			// The dark copy is drawn first, offset by one pixel, so the coloured text printed next
			// lands on top of it as a shadow.
			canvas.Print(x + 1, y + 1, text, HorizontalAlignment.Center, VerticalAlignment.Center);

			canvas.Ink = color;
			canvas.Print(x, y, text, HorizontalAlignment.Center, VerticalAlignment.Center);
		}

		public override void onMouseDown(Liquid.Object from, Liquid.Object to, int region) {
			if (to == this) {
				sandbox.Compositor.MoveToTop(this);

				isMoving = true;

				dragStartX = GetAttribute("x-position").CastToInt();
				dragStartY = GetAttribute("y-position").CastToInt();

				clickedX = Sprockets.Input.MouseXPosition;
				clickedY = Sprockets.Input.MouseYPosition;
			}
			else {
				base.onMouseDown(from, to, region);
			}
		}

		public override void onMouseUp(Liquid.Object from, Liquid.Object to, int region) {
			if (to == this) {
				isMoving = false;
			}
			else {
				base.onMouseUp(from, to, region);
			}
		}

		public override void onDoubleClicked(Liquid.Object from, Liquid.Object to, int region) {
			if (to == this) {
				if (crashedProcess != null)
					crashedProcess.SetState(ProcessState.Stopped);

				sandbox.Compositor.ClearErrorReport(this);
			}
			else {
				base.onDoubleClicked(from, to, region);
			}
		}

		/// <summary>
		/// Runs on each render, after the base sync, so the background colour assigned here
		/// replaces whatever the base sync set.
		/// </summary>
		protected override void prefresh() {
			base.prefresh();

			var color = Sprockets.Color.Negative(Sprockets.Color.Plasma);
			SetBackgroundColor(color);
		}

		protected override void refreshBitmap() {
			base.refreshBitmap();

			var className = (crashedProcess != null) ? crashedProcess.LiquidClass.ToString() : "";

			var x = canvas.Width / 2;
			var y = canvas.Height / 2;

			// For the 480 pixel canvas y starts at 0; the title then lands at 30, the error code
			// at 140, the error data at 170 and the closing hint at 450.
			y = y - 240;

			var font = sandbox.GetResourceFont("Sans", 20, FontFamily.Style.Bold);
			canvas.SetFont(font);

			y = y + 30;
			shadowPrint(x, y, "F A T A L   E R R O R !", 0xFFFFFFFF);

			y = y + 40;
			canvas.Ink = 0xFF000000;

			font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			canvas.SetFont(font);

			canvas.Print(x, y, "An error has been raised that cannot be handled.", HorizontalAlignment.Center, VerticalAlignment.Center);

			y = y + 30;

			// Lines depending on the class name are skipped when there is no process, but y still
			// advances so the layout stays fixed.
			if (className != "")
				canvas.Print(x, y, "IOW, the " + className + " crashed.", HorizontalAlignment.Center, VerticalAlignment.Center);

			y = y + 20;
			canvas.HLine(x - 200, x + 200, y);

			y = y + 20;

			font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Bold);
			canvas.SetFont(font);

			canvas.Print(x, y, string.Format("{0}", errorCode), HorizontalAlignment.Center, VerticalAlignment.Center);

			y = y + 30;

			font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			canvas.SetFont(font);

			canvas.Print(x, y, errorData ?? "", HorizontalAlignment.Center, VerticalAlignment.Center);

			y = y + 20;
			canvas.HLine(x - 200, x + 200, y);

			// The 210 pixel gap is left empty for the TextView holding the call stack.
			y = y + 210;
			canvas.HLine(x - 200, x + 200, y);

			y = y + 20;

			if (className != "")
				canvas.Print(x, y, "The " + className + " will be automatically unloaded.", HorizontalAlignment.Center, VerticalAlignment.Center);

			y = y + 30;
			canvas.Print(x, y, "Double click this box to discard the error.", HorizontalAlignment.Center, VerticalAlignment.Center);
		}

		protected override void interrupt(int deltaTime) {
			base.interrupt(deltaTime);

			if (isMoving) {
				var offsetX = Sprockets.Input.MouseXPosition - clickedX;
				var offsetY = Sprockets.Input.MouseYPosition - clickedY;

				// Example: report at 100,50 when pressed at pointer 300,200; with the pointer now
				// at 320,190 the report moves to 120,40.
				Move(dragStartX + offsetX, dragStartY + offsetY);
			}
		}

		protected override void shutdown() {
			// The text and its view are released before base.shutdown, which frees the control's
			// own font, canvas and colour attributes.
			sandbox.ObjectPool.Free(text);
			text = null;

			sandbox.ObjectPool.Free(textView);
			textView = null;

			base.shutdown();
		}
	}
}
