using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// @class Button
    /// @ingroup Object
    /// @brief A Button class that accepts mouse clicks.
    ///
    /// @image html button.png width:320px;
    ///
    /// Button is a rectangular widget with a simple caption in the middle that accepts mouse clicks. See the
    /// following code snippet for an example. Other than that, Button is not very sophisticated and does not
    /// provide much in terms of extensibility.
    ///
    /// @code
    /// var button = new Button(240, 96, "OK").Show();
    /// button.HAlign(HorizontalAlignment.Center);
    /// button.VAlign(VerticalAlignment.Top);
    /// @endcode
    ///
    /// @see Checkbox, Button, HSB
    public class Button : Control {
        protected string caption;

        /// Returns the caption embedded in the Button.
        ///
        /// @code
        /// stdout << "Caption: " << myButton.Caption << endl;
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// Caption: OK
        /// @endcode
        public string Caption {
            get { return caption; }
        }

        public Button(Sandbox sandbox, int id) :
            base(sandbox, id) {

        }

        /// Outputs the name of the button class.
        ///
        /// @code
        /// print stdout, button;
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// Button
        /// @endcode
        public override string Inspect() {
            return "Button";
        }

        /// Initializes the button to the given parameters.
        ///
        /// @code
        /// var button = new Button(128, 24, "OK").Show();
        /// button.HAlign(HorizontalAlignment.Center);
        /// button.VAlign(VerticalAlignment.Top);
        /// @endcode
        public void Constructor(int width, int height, string caption) {
            // This sets the size and loads a default font if none is set yet. The Sans 15 font
            // below then replaces it; SetFont keeps its own copy.
            Constructor(width, height);
            // In display-list mode the caption is drawn by refreshDisplayList, so render's
            // RealTime branch returns early.
            UseDisplayList();
            var captionFont = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
            SetFont(captionFont);
            
            
            this.caption = caption;

            // The three colours are normal, hover and active (pressed while hovered). The same
            // order is used for the background below.
            SetBorderColor(0xFFADADAD, 0xFFD77800, 0xFF995400);
            SetBackgroundColor(0xFFE0E0E0, 0xFFFAF0E6, 0xFFF7E4CC);
        }
        
        public void SetCaption(string caption)  {
            this.caption = caption;
            // Clearing inSync makes the next render rebuild the display list with the new caption.
            inSync = false;
        }


        public override void onClicked(Liquid.Object from, Liquid.Object to, int region) {
            // Only clicks aimed at this button are echoed as "clicked". Other targets are not
            // forwarded to the base.
            if (to == this)
                EchoMessage("clicked", "");
        }

        protected override void refreshDisplayList() {
            var dlist = displayList;
            dlist.Clear();

            var aFgColor = aForegroundColor.CastToColor();

            dlist.SetFont(fontCopy);

            var captionWidth =fontCopy.GetWidth(caption);
            var captionHeight = fontCopy.GetHeight();

            // This centres the text vertically. For example, height 24 gives y2 = 23 and cy = 12;
            // a 16 px font then gives captionY = 4.
            var captionY = cy - captionHeight / 2;

            dlist.Ink = aFgColor;
            // The text is printed left/top-aligned at a manually centred x, so the centring comes
            // only from the width measured above.
            dlist.Print(cx - captionWidth / 2, captionY, caption, HorizontalAlignment.Left, VerticalAlignment.Top);

            dlist.Compile();
        }

        protected override void render(Ortho gl) {
            base.render(gl);

            // In Bitmap or DisplayList mode the caption is already part of the cached content.
            // Printing it here too would draw it twice.
            if (renderComponent != RenderComponent.RealTime)
                return;

            var aFgColor = aForegroundColor.CastToColor();

            gl.SetFont(fontCopy);

            var captionWidth = fontCopy.GetWidth(caption);
            var captionHeight = fontCopy.GetHeight();

            var captionY = cy - captionHeight / 2;

            gl.Ink = aFgColor;
            gl.Print(cx - captionWidth / 2, captionY, caption, HorizontalAlignment.Left, VerticalAlignment.Top);
        }
    }
}
