/*
 * Shows a fixed-size Replace dialog with "Find what" and "Replace with" fields and four buttons.
 * Constructor builds the form, hands it to the base window and focuses the first field. Find Next,
 * or Return in the first field, and Replace only set actionValue to 1 or 2 and keep the dialog
 * open, while Replace All and Cancel close it with 3 and 4. GetInput returns both fields as one
 * string, and shutdown frees the fields, buttons and form before the base window.
 */
using System;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// <summary>
	/// Implements a replace form.
	/// </summary>
	public class ReplaceBox: Window
	{
		protected TextField textField1;
		protected TextField textField2;
		protected Button    button1;
		protected Button    button2;
		protected Button    button3;
		protected Button    button4;

		protected Form      form;
		
		/// <summary>
		/// Input exposes only the "Find what" field.
		/// </summary>
		public TextField Input
		{
			get { return textField1; }
		}

		public ReplaceBox(Sandbox sandbox, int id): base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "ReplaceBox";
		}

		public void Constructor(string defaultText1, string defaultText2)
		{
			this.textField1   = null;
			this.button1      = null;
			this.button2      = null;
			this.button3      = null;
			this.button4      = null;
			
			this.form = createForm(defaultText1, defaultText2);

			WindowKitBitFlag kitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
			WindowBitFlag    windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption;

			base.Constructor("Replace", form, kitFlags, windowFlags, false);
			sandbox.Focus = textField1;
		}
		
		private Form createForm(string defaultText1, string defaultText2)
		{
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

			int windowWidth  = 400;
			int windowHeight = 225;

			windowWidth += 50;

			Form form = sandbox.ObjectFactory.NewForm(windowWidth, windowHeight, thisId);
			
			int hOffset = 0;

			Label label = form.AddLabel("Find what:", font);
			label.Move(windowWidth / 2 + hOffset, 35);
			sandbox.ObjectPool.Free(label);
			// Label handles are released once positioned and not kept, so shutdown frees only the
			// fields, the buttons and the form.
			label = null;

			textField1 = form.AddTextField(windowWidth - 50, 25, defaultText1);
			textField1.Move(windowWidth / 2, 65);
			textField1.SetBackgroundColor(0xF0F0F0F0);
			
			label = form.AddLabel("Replace with:", font);
			label.Move(windowWidth / 2 + hOffset, 100);
			sandbox.ObjectPool.Free(label);
			label = null;

			textField2 = form.AddTextField(windowWidth - 50, 25, defaultText2);
			textField2.Move(windowWidth / 2, 130);
			textField2.SetBackgroundColor(0xF0F0F0F0);
			
			this.button1 = form.AddButton(75, 30, "Find Next");
			this.button2 = form.AddButton(75, 30, "Replace");
			this.button3 = form.AddButton(75, 30, "Replace All");
			this.button4 = form.AddButton(75, 30, "Cancel");

			// The four buttons sit 90 pixels apart around the form's middle, at -135, -45, +45 and
			// +135. With the 450-pixel form, that is x 90, 180, 270 and 360.
			this.button1.Move(windowWidth / 2 - 135, 185);
			this.button2.Move(windowWidth / 2 - 45, 185);
			this.button3.Move(windowWidth / 2 + 45, 185);
			this.button4.Move(windowWidth / 2 + 135, 185);

			this.button1.SetBorderColor(0xFF000000);

			return form;
		}

		public string GetInput()
		{
			// The two texts are joined by a NUL character, so "cat" and "dog" give "cat\0dog". A
			// reader can split them as long as neither text contains NUL.
			return textField1.GetText() + "\0" + textField2.GetText();
		}

		/// <summary>
		/// Only the release of Return in the first field acts, as Find Next; the method does not
		/// call the base handler.
		/// </summary>
		public override void onKeyUp(Object from, Object to, int key)
		{
			if(to == textField1 && key == LS_KEY_RETURN)
				actionValue = 1;
		}
		
		/// <summary>
		/// Clicks on the form stop here. The result codes 1 to 4 follow the buttons' left-to-right
		/// order; only 3 and 4 close the dialog.
		/// </summary>
		public override void onClicked(Object from, Object to, int region)
		{
			if(to == form)
			{
				if(from == button1)
					actionValue = 1;

				if(from == button2)
					actionValue = 2;

				if(from == button3)
					Close(3);

				if(from == button4)
					Close(4);

				return;
			}
			
			base.onClicked(from, to, region);
		}

		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(textField1);
			textField1 = null;

			sandbox.ObjectPool.Free(textField2);
			textField2 = null;

			sandbox.ObjectPool.Free(button1);
			button1 = null;
			
			sandbox.ObjectPool.Free(button2);
			button2 = null;
			
			sandbox.ObjectPool.Free(button3);
			button3 = null;
			
			sandbox.ObjectPool.Free(button4);
			button4 = null;
			
			sandbox.ObjectPool.Free(form);
			form = null;

			base.shutdown();
		}
	}
}
