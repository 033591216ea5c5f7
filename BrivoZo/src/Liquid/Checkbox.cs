using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	/// @class Checkbox
	/// @ingroup Object
	/// @brief A Checkbox class with a label that can be toggled on/off.
	///
	/// @image html checkbox.png width:320px;
	///
	/// Checkbox is a simple boolean toggle with user-definable labels.
	///
	/// @see Button, HSB
	public class Checkbox : Control {
		protected bool state;
		protected string caption;

		/// Returns whether or not the checkbox is in the on position.
		///
		/// @code
		/// print stdout, checkbox.State;
		/// @endcode
		///
		/// might print
		///
		/// @code
		/// 1
		/// @endcode
		public bool State {
			get { return state; }
		}

        public string Caption {
            get { return caption; }
        }

        public Checkbox(Sandbox sandbox, int id) :
			base(sandbox, id) {

		}

		/// Outputs the name of the checkbox class.
		///
		/// @code
		/// print stdout, checkbox;
		/// @endcode
		///
		/// might print
		///
		/// @code
		/// Checkbox
		/// @endcode
		public override string Inspect() {
			return "Checkbox";
		}

		/// Initializes the checkbox to the given width and height, with a label.
		///
		/// @code
		/// var checkbox = new Checkbox(256, 32, "Select Me").Show();
		/// @endcode
		public void Constructor(int width, int height, string caption) {
			Constructor(width, height);
			// The box and caption are recorded into a display list, which is rebuilt only when
			// inSync is cleared.
			UseDisplayList();

			this.caption = caption;

			// A checkbox always starts unchecked.
			state = false;
		}

		/// Checks the checkbox.
		///
		/// @code
		/// checkbox.Check();
		/// @endcode
		public void Check() {
			state = true;
			inSync = false;
		}
        
        public void SetCaption(string caption)  {
            this.caption = caption;
            inSync = false;
        }
        
		/// Toggles the current state of the checkbox.
		///
		/// @code
		/// checkbox.Toggle();
		/// @endcode
		///
		/// if checkbox.State == true, this will uncheck the checkbox. Similarly,
		/// if checkbox.State == false, this will check it.
		public void Toggle() {
			state = !state;
			inSync = false;
		}

		/// Unchecks the checkbox.
		///
		/// @code
		/// checkbox.Uncheck();
		/// @endcode
		public void Uncheck() {
			state = false;
			inSync = false;
		}

		public override void onClicked(Liquid.Object from, Liquid.Object to, int region) {
			if (to == this) {
				// The state is toggled before the echo, so listeners reading State see the new
				// value.
				Toggle();

				EchoMessage("clicked", "");
			}
		}

		protected override void refreshDisplayList() {
			var dlist = displayList;

			dlist.Clear();

			var aFgColor = aForegroundColor.CastToColor();

			dlist.SetFont(fontCopy);

			var captionHeight = fontCopy.GetHeight();

			var captionY = cy - captionHeight / 2;

			// Opaque white ink (0xFFFFFFFF) is used for the stamp. The caption then switches to
			// the foreground colour.
			dlist.Ink = uint.MaxValue;

			// Checkbox1 is stamped when unchecked and Checkbox2 when checked. Each is stamped 8 px
			// in from the left and 8 px above the vertical centre.
			if (!state)
				dlist.Stamp(x1 + 8, cy - 8, sandbox.GetResourceImage("Checkbox1"), false);
			else
				dlist.Stamp(x1 + 8, cy - 8, sandbox.GetResourceImage("Checkbox2"), false);

			dlist.Ink = aFgColor;
			// The caption starts 33 px from the left edge, to the right of the box image.
			dlist.Print(x1 + 1 + 32, captionY, caption, HorizontalAlignment.Left, VerticalAlignment.Top);

			dlist.Compile();
		}
	}
}
