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
		protected Button      button1;
		protected Button      button2;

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
			this.textField   = null;
			this.button1     = null;
			this.button2     = null;

			this.form = createForm(caption, defaultText);

			WindowKitBitFlag flags1 = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
			WindowBitFlag    flags2 = WindowBitFlag.ThreeD | WindowBitFlag.Caption;

			base.Constructor(title, form, flags1, flags2, false);
			// Focus is given to the text field once the window has been built.
			sandbox.Focus = textField;
		}
		
		private Form createForm(string caption, string defaultText)
		{
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
			
			// The width follows the caption, with a floor of 400, plus 50 for margins. A caption
			// 300 wide gives 450, and one 520 wide gives 570.
			int windowWidth = font.GetWidth(caption);
			int windowHeight = 175;

			if(windowWidth < 400)
				windowWidth = 400;

			windowWidth += 50;

			Form form = sandbox.ObjectFactory.NewForm(windowWidth, windowHeight, thisId);
			
			int hOffset = 0;

			Label label = form.AddLabel(caption, font);
			label.Move(windowWidth / 2 + hOffset, 35);
			// The label is kept in no field, so it is released here and not in shutdown.
			sandbox.ObjectPool.Free(label);

			label = null;

			textField = form.AddTextField(windowWidth - 50, 25, defaultText);
			textField.Move(windowWidth / 2, 80);
			textField.SetBackgroundColor(0xF0F0F0F0);
			
			button1 = form.AddButton(75, 30, "Ok");
			button2 = form.AddButton(75, 30, "Cancel");

			button1.Move(windowWidth / 2 - 45, 135);
			button2.Move(windowWidth / 2 + 45, 135);

			button1.SetBorderColor(0xFF000000);

			return form;
		}

		public string GetInput()
		{
			return textField.GetText();
		}

		/// <summary>
		/// Return in the field acts like Ok. Both post inputBoxSubmit with the text before closing
		/// with 1. Cancel closes with 2 and posts nothing.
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
				if(from == button1)
				{
					EchoMessage("inputBoxSubmit", GetInput());
					Close(1);
				}

				if(from == button2)
					Close(2);

				return;
			}
			
			base.onClicked(from, to, region);
		}
		
		protected override void shutdown()
		{
			sandbox.ObjectPool.Free(textField);
			textField = null;

			sandbox.ObjectPool.Free(button1);
			button1 = null;
			
			sandbox.ObjectPool.Free(button2);
			button2 = null;
			
			sandbox.ObjectPool.Free(form);
			form = null;

			base.shutdown();
		}
	}
}
