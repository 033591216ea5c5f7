/*
 * Shows a message with an optional icon and one to four captioned buttons chosen by
 * MessageBoxButtons, sizing the form from the caption's width and the button count. Constructor
 * stores the default button number before createForm, which reads it to highlight that button,
 * then passes the form to the base window. Each button closes the window with its position, 1 to
 * 4, as the result. Return closes with the default button's position when that button exists.
 */
using System;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// <summary>
	/// Implements a message form.
	/// </summary>
	public class MessageBox: Window
	{
		protected Button button1;
		protected Button button2;
		protected Button button3;
		protected Button button4;
		/// <summary>
		/// Position, 1 to 4, of the button that createForm highlights and that Return chooses. Any
		/// other value highlights nothing and leaves Return to the base handler.
		/// </summary>
		protected int defaultButton;
		
		protected Form  form;
		
		public MessageBox(Sandbox sandbox, int id): base(sandbox, id)
		{
		}

		public override string Inspect()
		{
			return "MessageBox";
		}

		public void Constructor(string caption, string title,
				MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon,
				int defaultButton)
		{
			this.button1  = null;
			this.button2  = null;
			this.button3  = null;
			this.button4  = null;

			// Must be set before createForm, which reads it to highlight the default button.
			this.defaultButton = defaultButton;

			this.form = createForm(caption, messageBoxButtons, messageBoxIcon);

			WindowKitBitFlag kitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
			WindowBitFlag    windowFlags = WindowBitFlag.ThreeD | WindowBitFlag.Caption;

			base.Constructor(title, form, kitFlags, windowFlags, false);
		}

		private Form createForm(string caption, MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon)
		{
			Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

			int textWidth = font.GetWidth(caption);

			int windowWidth = textWidth;
			int windowHeight = 120;

			int buttonQuantity = 0;

			// buttonQuantity must agree with the number of buttons the later switch creates,
			// because the layout switch moves button1 to button4 by this count. Unknown values
			// fall back to a single Ok button in both switches.
			switch(messageBoxButtons)
			{
				case MessageBoxButtons.Ok:              buttonQuantity = 1; break;
				case MessageBoxButtons.OkCancel:        buttonQuantity = 2; break;
				case MessageBoxButtons.AbortRetryIgnore:buttonQuantity = 3; break;
				case MessageBoxButtons.YesNoCancel:     buttonQuantity = 3; break;
				case MessageBoxButtons.YesNo:           buttonQuantity = 2; break;
				case MessageBoxButtons.RetryCancel:     buttonQuantity = 2; break;
				case MessageBoxButtons.CancelTryContinue:buttonQuantity= 3; break;
				case MessageBoxButtons.YesYesAllNoNoAll:buttonQuantity = 4; break;
				default:                                buttonQuantity = 1; break;
			}

			// Width starts at the caption width, gains 48 for an icon, is raised to 90 per button
			// if narrower, then gets 50 of margin. For a 200-pixel caption with an icon and three
			// buttons, that is 248, raised to 270, then 320.
			if(messageBoxIcon != MessageBoxIcon.None)
				windowWidth += 48;

			if(windowWidth < (buttonQuantity * 90))
				windowWidth = (buttonQuantity * 90);

			windowWidth += 50;

			Form form = sandbox.ObjectFactory.NewForm(windowWidth, windowHeight, thisId);
			
			Image image = null;

			switch(messageBoxIcon)
			{
				case MessageBoxIcon.Error: image = sandbox.GetResourceImage("Error"); break;
				case MessageBoxIcon.Info: image = sandbox.GetResourceImage("Info"); break;
				case MessageBoxIcon.Question: image = sandbox.GetResourceImage("Question"); break;
				case MessageBoxIcon.Warning: image = sandbox.GetResourceImage("Warning"); break;
			}

			int hOffset = 0;

			// With an icon, the caption shifts right by 20 and the icon sits to its left. For a
			// 200-pixel caption with an icon and one button, the form is 298 wide, the icon goes
			// to x (298 + 20 - 200) / 2 - 16 = 43, and the label to 298 / 2 + 20 = 169.
			if(image != null)
			{
				hOffset = 20;

				ImageView imageView = form.AddImageView(image);
				imageView.Move((windowWidth + hOffset - textWidth) / 2 - 16, 35);
				sandbox.ObjectPool.Free(imageView);
			}

			Label label = form.AddLabel(caption, font);
			label.Move(windowWidth / 2 + hOffset, 35);
			// The label and image view handles are released right after positioning and not kept,
			// so shutdown frees only the buttons and the form.
			sandbox.ObjectPool.Free(label);
			label = null;

			switch(messageBoxButtons)
			{
				case MessageBoxButtons.Ok:
					this.button1 = form.AddButton(75, 30, "Ok");
					break;
				case MessageBoxButtons.OkCancel:
					this.button1 = form.AddButton(75, 30, "Ok");
					this.button2 = form.AddButton(75, 30, "Cancel");
					break;
				case MessageBoxButtons.AbortRetryIgnore:
					this.button1 = form.AddButton(75, 30, "Abort");
					this.button2 = form.AddButton(75, 30, "Retry");
					this.button3 = form.AddButton(75, 30, "Ignore");
					break;
				case MessageBoxButtons.YesNoCancel:
					this.button1 = form.AddButton(75, 30, "Yes");
					this.button2 = form.AddButton(75, 30, "No");
					this.button3 = form.AddButton(75, 30, "Cancel");
					break;
				case MessageBoxButtons.YesNo:
					this.button1 = form.AddButton(75, 30, "Yes");
					this.button2 = form.AddButton(75, 30, "No");
					break;
				case MessageBoxButtons.RetryCancel:
					this.button1 = form.AddButton(75, 30, "Retry");
					this.button2 = form.AddButton(75, 30, "Cancel");
					break;
				case MessageBoxButtons.CancelTryContinue:
					this.button1 = form.AddButton(75, 30, "Cancel");
					this.button2 = form.AddButton(75, 30, "Try");
					this.button3 = form.AddButton(75, 30, "Continue");
					break;
				case MessageBoxButtons.YesYesAllNoNoAll:
					this.button1 = form.AddButton(75, 30, "Yes");
					this.button2 = form.AddButton(75, 30, "Yes to all");
					this.button3 = form.AddButton(75, 30, "No");
					this.button4 = form.AddButton(75, 30, "No to all");
					break;
				default:
					this.button1 = form.AddButton(75, 30, "Ok");
					break;
			}

			// Buttons sit 90 pixels apart around the form's horizontal middle: one at the middle,
			// two at -45 and +45, three at -90, 0 and +90, and four at -135, -45, +45 and +135.
			switch(buttonQuantity)
			{
				case 1:
					this.button1.Move(windowWidth / 2, 80);
					break;
				case 2:
					this.button1.Move(windowWidth / 2 - 45, 80);
					this.button2.Move(windowWidth / 2 + 45, 80);
					break;
				case 3:
					this.button1.Move(windowWidth / 2 - 90, 80);
					this.button2.Move(windowWidth / 2, 80);
					this.button3.Move(windowWidth / 2 + 90, 80);
					break;
				case 4:
					button1.Move(windowWidth / 2 - 135, 80);
					button2.Move(windowWidth / 2 - 45, 80);
					button3.Move(windowWidth / 2 + 45, 80);
					button4.Move(windowWidth / 2 + 135, 80);
					break;
			}

			// The null checks skip a default number that names a button this layout did not
			// create.
			switch(defaultButton)
			{
				case 1: if(button1 != null) button1.SetBorderColor(0xFF000000, 0xFFD77800, 0xFF995400); break;
				case 2: if(button2 != null) button2.SetBorderColor(0xFF000000, 0xFFD77800, 0xFF995400); break;
				case 3: if(button3 != null) button3.SetBorderColor(0xFF000000, 0xFFD77800, 0xFF995400); break;
				case 4: if(button4 != null) button4.SetBorderColor(0xFF000000, 0xFFD77800, 0xFF995400); break;
			}

			return form;
		}

		/// <summary>
		/// Return on the window closes with the default button's number. When defaultButton is 1 to
		/// 4, the method returns even if that button was not created, so the key then does nothing;
		/// any other value passes the key to the base handler.
		/// </summary>
		public override void onKeyDown(Object from, Object to, int key)
		{
			if(to == this && key == LS_KEY_RETURN)
			{
				switch(defaultButton)
				{
					case 1: if(button1 != null) Close(1); return;
					case 2: if(button2 != null) Close(2); return;
					case 3: if(button3 != null) Close(3); return;
					case 4: if(button4 != null) Close(4); return;
				}
			}
			
			base.onKeyDown(from, to, key);
		}

		/// <summary>
		/// Close codes equal button positions, so with YesNoCancel a result of 3 comes from Cancel.
		/// Clicks on the form stop here; other clicks go to the base handler.
		/// </summary>
		public override void onClicked(Object from, Object to, int region)
		{
			if(to == form)
			{
				if(button1 != null && from == button1)
					Close(1);

				if(button2 != null && from == button2)
					Close(2);

				if(button3 != null && from == button3)
					Close(3);

				if(button4 != null && from == button4)
					Close(4);

				return;
			}

			base.onClicked(from, to, region);
		}
		
		/// <summary>
		/// Frees the four buttons, then the form, then the base window, nulling each field after it
		/// is freed.
		/// </summary>
		protected override void shutdown()
		{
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
