using System;

namespace BrivoZo.Liquid
{
	public class TextField : TextEditor
	{
		// The most characters the field takes; 0 for no limit.
		protected int maxLength;

		public string Caption
		{
			get { return text.GetContents(); }
		}

		public TextField(Exec.Sandbox sandbox, int id)
			: base(sandbox, id)
		{

		}

		public override string Inspect()
		{
			return "TextField";
		}

		public void Constructor(int width, int height, string text)
		{
			// The Text object is created and made single-line before the base constructor receives
			// it; the initial string is written afterwards in black ink.
			this.text = sandbox.ObjectFactory.NewText(thisId);
			this.text.MultiLine(false);
			base.Constructor(width, height, this.text);
			this.text.Ink = 0xFF000000;
			this.text.Write(text);
			SetBorderColor(0xFF000000, 0xFFD77800, 0xFFD77800);
			SetBackgroundColor(0xFFFFFFFF);

			HideHSB();
			HideVSB();
			HideStatusBar();
		}

		public void Clear()
		{
			text.Clear();
			inSync = false;
		}

		public string GetText()
		{
			// GetLine's cx and cy outputs are not used.
			int cx, cy;
			return text.GetLine(0, out cx, out cy);
		}

		public override void HAlign(HorizontalAlignment hAlignment)
		{
			base.HAlign(hAlignment);
			inSync = false;
		}

		public override void SetFont(Font font)
		{
			if (font == null)
			{
				RaiseError(ErrorCode.NullObject, "");
				return;
			}

			if (fontCopy != font)
			{
				sandbox.ObjectPool.Free(fontCopy);
				fontCopy = null;
				fontCopy = sandbox.ObjectPool.Copy(font) as Font;

				int cx, cy;
				string line = text.GetLine(0, out cx, out cy);
				text.SetFont(font);
				text.Clear();
				text.Write(line);

				inSync = false;
			}
		}

		public void SetMaxLength(int maxLength)
		{
			this.maxLength = maxLength;
		}

		public void SetText(string text)
		{
			this.text.Clear();
			this.text.Write(text);
			inSync = false;
		}

		public override void VAlign(VerticalAlignment vAlignment)
		{
			base.VAlign(vAlignment);
			inSync = false;
		}

		public override void onKeyDown(Object from, Object to, int key)
		{
			if (to == this)
			{
				bool shiftKey = Sprockets.Input.ShiftKey;
				bool controlKey = Sprockets.Input.ControlKey;

				// With Control held, only Home and End are handled here; other keys go to
				// TextEditor.
				if (controlKey)
				{
					switch (key)
					{
						case (int)LiquidKey.Home: text.MoveCursorHome(shiftKey); break;
						case (int)LiquidKey.End: text.MoveCursorEnd(shiftKey); break;
						default: base.onKeyDown(from, to, key); break;
					}
				}
				else
				{
					switch ((LiquidKey)key)
					{
						case LiquidKey.PageUp: break;
						case LiquidKey.PageDown: break;
						case LiquidKey.Up: break;
						case LiquidKey.Down: break;
						// Shift+Delete is swallowed; plain Delete calls DeleteToRight.
						case LiquidKey.Delete:
							if (!shiftKey) text.DeleteToRight(true);
							break;
						case LiquidKey.Enter: break;
						case LiquidKey.Tab: break;
						case LiquidKey.ShiftTab: break;
						// With maxLength 5 and five characters typed, key 65 is dropped, while
						// codes below 32 still reach TextEditor.
						default:
							// Typed characters stop at the maximum length; other keys still work.
							if (maxLength == 0 || key < 32 || GetText().Length < maxLength) base.onKeyDown(from, to, key);
							break;
					}
				}
			}
			else
			{
				base.onKeyDown(from, to, key);
			}
		}

		public override void onKeyUp(Object from, Object to, int key)
		{
			if (to == this)
			{
				// Only Enter is acted on at key up, and no key-up event is passed to the base.
				switch (key)
				{
					case (int)LiquidKey.Enter:
						EchoMessage("textFieldSubmit", GetText());
						break;
				}
			}
		}

		public override void onClicked(Object from, Object to, int region)
		{
			if (to == this)
			{
				// A click echoes "clicked" with an empty parameter.
				EchoMessage("clicked", "");
			}
		}
	}
}
