/*
 * Asks for one line of text under a caption and reports it as an "inputBoxSubmit" message.
 * Constructor builds a form sized to the caption, gives it to the base window and focuses the text
 * field. Releasing Return in the field and clicking Ok both echo the text and close with 1; Cancel
 * closes with 2. shutdown frees the field, the buttons and the form before the base window.
 */
using System;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// <summary>
	/// Implements an input box form.
	/// </summary>
	public class InputBox: Window
	{
		protected TextField   textField;
		protected Button      okButton;
		protected Button      cancelButton;

		protected Form        form;

		public TextField Input
		{
			get { return textField; }
		}

		public InputBox(Sandbox sandbox, int id): base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "InputBox";
		}

		public void Constructor(string caption, string title, string defaultText)
		{
			this.textField    = null;
			this.okButton     = null;
			this.cancelButton = null;

			this.form = createForm(caption, defaultText);

			WindowKitBitFlag windowKitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
			WindowBitFlag    windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption;

			base.Constructor(title, form, windowKitFlags, windowFlags, false);
			sandbox.Focus = textField;
		}
		
		private Form createForm(string caption, string defaultText)
		{
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			
			// Form width is the caption width, at least 400, plus 50 of margin. A 150-pixel
			// caption gives 450 and a 520-pixel one gives 570; the text field is always 50
			// narrower than the form.
			int windowWidth = font.GetWidth(caption);
			int windowHeight = 175;

			if(windowWidth < 400)
				windowWidth = 400;

			windowWidth += 50;

			Form form = sandbox.ObjectFactory.NewForm(windowWidth, windowHeight, thisId);
			
			int hOffset = 0;

			Label label = form.AddLabel(caption, font);
			label.Move(windowWidth / 2 + hOffset, 35);
			// The label handle is released after positioning and not kept, so shutdown frees only
			// the field, the buttons and the form.
			sandbox.ObjectPool.Free(label);

			label = null;

			textField = form.AddTextField(windowWidth - 50, 25, defaultText);
			textField.Move(windowWidth / 2, 80);
			textField.SetBackgroundColor(0xF0F0F0F0);
			
			okButton = form.AddButton(75, 30, "Ok");
			cancelButton = form.AddButton(75, 30, "Cancel");

			okButton.Move(windowWidth / 2 - 45, 135);
			cancelButton.Move(windowWidth / 2 + 45, 135);

			okButton.SetBorderColor(0xFF000000);

			return form;
		}

		public string GetInput()
		{
			return textField.GetText();
		}

		/// <summary>
		/// Reacts only to the release of Return in the field and does not call the base handler.
		/// </summary>
		public override void onKeyUp(Object from, Object to, int key)
		{
			if(to == textField && key == LS_KEY_RETURN)
			{
				EchoMessage("inputBoxSubmit", GetInput());
				Close(1);
			}
		}
		
		public override void onClicked(Object from, Object to, int region)
		{
			if(to == form)
			{
				if(from == okButton)
				{
					EchoMessage("inputBoxSubmit", GetInput());
					Close(1);
				}

				if(from == cancelButton)
					Close(2);

				return;
			}
			
			base.onClicked(from, to, region);
		}
		
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(textField);
			textField = null;

			sandbox.ObjectPool.Free(okButton);
			okButton = null;
			
			sandbox.ObjectPool.Free(cancelButton);
			cancelButton = null;
			
			sandbox.ObjectPool.Free(form);
			form = null;

			base.shutdown();
		}
	}
}
