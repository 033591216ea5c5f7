/*
 * Shows a small fixed-size Find dialog with one text field and Find Next and Cancel buttons.
 * Constructor builds the form, hands it to the base window and then focuses the text field. Return
 * in the field or a Find Next click only sets actionValue to 1 and leaves the dialog open, so it
 * can be used repeatedly; Cancel closes with 2. GetInput and Input expose the field, and shutdown
 * frees the controls and the form before the base window.
 */
using System;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// <summary>
	/// Implements a find form.
	/// </summary>
	public class FindBox: Window
	{
		protected TextField   textField;
		protected Button      findNextButton;
		protected Button      cancelButton;

		protected Form        form;

		public TextField Input
		{
			get { return textField; }
		}

		public FindBox(Sandbox sandbox, int id): base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "FindBox";
		}

		public void Constructor(string defaultText)
		{
			this.textField      = null;
			this.findNextButton = null;
			this.cancelButton   = null;
			
			this.form = createForm(defaultText);

			WindowKitBitFlag windowKitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
			WindowBitFlag    windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption;

			base.Constructor("Find", form, windowKitFlags, windowFlags, false);
			sandbox.Focus = textField;
		}
		
		private Form createForm(string defaultText)
		{
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

			int windowWidth  = 400;
			int windowHeight = 160;

			// The extra 50 pixels leave room beside the text field, which is 50 narrower than the
			// form and placed at its horizontal middle.
			windowWidth += 50;

			Form form = sandbox.ObjectFactory.NewForm(windowWidth, windowHeight, thisId);
			
			int hOffset = 0;

			Label label = form.AddLabel("Find what:", font);
			label.Move(windowWidth / 2 + hOffset, 35);
			// The label handle is released right after positioning and is not stored, so shutdown
			// has no label to free.
			sandbox.ObjectPool.Free(label);

			textField = form.AddTextField(windowWidth - 50, 25, defaultText);
			textField.Move(windowWidth / 2, 65);
			textField.SetBackgroundColor(0xF0F0F0F0);
			
			findNextButton = form.AddButton(75, 30, "Find Next");
			cancelButton = form.AddButton(75, 30, "Cancel");

			findNextButton.Move(windowWidth / 2 - 45, 120);
			cancelButton.Move(windowWidth / 2 + 45, 120);

			findNextButton.SetBorderColor(0xFF000000);

			return form;
		}

		public string GetInput()
		{
			return textField.GetText();
		}

		/// <summary>
		/// Acts only on the release of Return in the text field and does not call the base handler.
		/// </summary>
		public override void onKeyUp(Object from, Object to, int key)
		{
			if(to == textField && key == LS_KEY_RETURN)
				actionValue = 1;
		}
		
		/// <summary>
		/// Clicks on the form stop here; Find Next keeps the dialog open, while Cancel closes it.
		/// </summary>
		public override void onClicked(Object from, Object to, int region)
		{
			if(to == form)
			{
				if(from == findNextButton)
					actionValue = 1;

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

			sandbox.ObjectPool.Free(findNextButton);
			findNextButton = null;
			
			sandbox.ObjectPool.Free(cancelButton);
			cancelButton = null;
			
			sandbox.ObjectPool.Free(form);
			form = null;

			base.shutdown();
		}
	}
}
