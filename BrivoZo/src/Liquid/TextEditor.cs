using System;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// @class TextEditor
	/// @ingroup Object
	/// @brief A TextView widget where the text can also be entered and edited.
	///
	/// TextEditor is a mouse and keyboard driven multi-line text editor control.
	///
	/// @code
	/// var text = new Text();
	/// text.Load("sourcecode.liquid");
	///
	/// var editor = new TextEditor(240, 240, text).Show();
	/// editor.HAlign(HorizontalAlignment.Left);
	/// editor.VAlign(VerticalAlignment.Top);
	/// @endcode
	///
	///
	/// @see Text, TextView, Button
	public class TextEditor : TextView {
		public TextEditor(Sandbox sandbox, int id) :
			base(sandbox, id) {

		}

		/// Outputs a description of the text editor and its document size.
		///
		/// @code
		/// print stdout, editor;
		/// @endcode
		///
		/// might print
		///
		/// @code
		/// TextEditor (Size: 1000x1000)
		/// @endcode
		public override string Inspect() {
			return string.Format("TextEditor (Size: {0}x{1})", documentWidth, documentHeight);
		}

		/// Initializes the TextEditor to the given dimensions while attaching the specified Text object.
		///
		/// @code
		/// var text = new Liquid.Text();
		/// text.Load("sourcecode.liquid");
		///
		/// var editor = new TextEditor(640, 480, text).Show();
		/// editor.HAlign(HorizontalAlignment.Left);
		/// editor.VAlign(VerticalAlignment.Top);
		/// @endcode
		///
		/// @note Unlike TextView, the TextEditor shows the cursor and a status bar.
		public void Constructor(int width, int height, Text text) {
			// A null Text raises NullObject and returns before base.Constructor runs, so the
			// editor stays uninitialised.
			if (text == null) {
				RaiseError(ErrorCode.NullObject, "");

				return;
			}

			base.Constructor(width, height, text);

			// These are set after base.Constructor has run; per the class notes, the cursor and
			// the status bar are what set TextEditor apart from TextView.
			showCursor = true;

			ShowStatusBar();
		}

		//-- Dispatch ---------------------------------------------------------

		public override void onKeyDown(Liquid.Object from, Liquid.Object to, int key) {
			// Any key aimed at another object, and any key not consumed below, falls through to
			// TextView's own handling.
			if (to == this) {
				bool Shift = Sprockets.Input.ShiftKey;

				// While Control is held, only z, y, x and v are consumed here. Any other letter
				// passes to the base handler.
				if (Sprockets.Input.ControlKey) {
					switch (key) {
						case 'z':
							text.Undo();

							return;

						case 'y':
							text.Redo();

							return;

						case 'x':
							text.Cut();

							return;

						case 'v':
							text.Paste();

							return;
					}
				}
				else {
					switch ((LiquidKey)key) {
						case LiquidKey.Insert:
							text.ToggleInsertMode();

							return;

						// Plain Delete removes to the right of the cursor. Shift+Delete removes
						// the whole line.
						case LiquidKey.Delete:
							if (!Shift)
								text.DeleteToRight(true);
							else
								text.DeleteLine();

							return;

						case LiquidKey.Backspace:
							text.DeleteToLeft();

							return;

						case LiquidKey.Enter:
							text.Print('\n');

							return;

						case LiquidKey.Tab:
							text.Indent();

							return;

						case LiquidKey.ShiftTab:
							text.Unindent();

							return;
					}

					// Only printable ASCII (32 space through 126 '~') is inserted as text. Other
					// codes go to the base handler.
					if (key >= 32 && key <= 126) {
						text.Print((char)key);

						return;
					}
				}
			}

			base.onKeyDown(from, to, key);
		}
	}
}
