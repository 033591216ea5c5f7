using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// @class HSB
    /// @ingroup Object
    /// @brief A horizontal scroll bar widget.
    /// 
    /// Horizontal scroll bars, or HSBs for short, are very common controls in windowing user 
    /// interfaces. HSB does provide a lightweight version of these on the lines of the @link Button @endlink
    /// and @link Checkbox @endlink. The user can drag the thumb, and can also click the two arrow
    /// buttons to issue a step left and right.
    /// 
    /// All positions and increments are based on a scale which can be initialized. For instance, a developer might
    /// initially want 1000-40000 to be the number space used to represent values on the bar.
    /// 
    /// The developer can also change the increments of the arrow button steps, and the current value of the
    /// bar can be queried at anytime using Position.
    ///
    /// @image html hsb.png
    ///
    /// @see Button, Checkbox
    public class HSB : Control {
        /// <summary>
        /// left and right are the thumb's edges in scale units. min and max are the scale limits.
        /// </summary>
        protected int left;
        protected int right;

        protected int min;
        protected int max;

        protected int size;

        /// <summary>
        /// These convert between scale units and pixels over the track, which is Width minus 50.
        /// </summary>
        protected double units2Pixels;
        protected double pixels2Units;

        /// <summary>
        /// The region held down: 0 for none, 1 for the left arrow, 2 for the right arrow, 3 for the
        /// thumb.
        /// </summary>
        protected int pressedRegion;
        protected int inc;

        protected int clickedX;
        protected int clickedAt;

        protected int lastLeft;

        protected Attribute aThumbColor;

        /// Gets the increment of the arrow button steps.
        public int Increment {
            get { return inc; }
        }

        /// <summary>
        /// The thumb's left edge, in scale units.
        /// </summary>
        public int Position {
            get { return left; }
        }

        public int EndPosition {
            get { return right; }
        }

        /// Gets the lower mapped value on the scale.
        public int Min {
            get { return min; }
        }

        /// Gets the higher mapped value on the scale.
        public int Max {
            get { return max; }
        }

        public HSB(Sandbox sandbox, int id) :
            base(sandbox, id) {

        }

        /// Outputs the thumb position and the scale of the horizontal scrollbar widget.
        ///
        /// @code
        /// print stdout, control;
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// HSB (20-80 maps to 1000-4000)
        /// @endcode
        public override string Inspect() {
            return string.Format("HSB ({0}-{1} maps to {2}-{3})", left, right, min, max);
        }

        /// @brief Initializes the HSB control to the given width and height, and assigns the positions
        /// to be treated as a different scale.
        public void Constructor(int width, int height, int left, int right, int min, int max) {
            Constructor(width, height);

            // Change needs Width, so it must run after the base constructor has stored the size.
            Change(left, right, min, max);

            pressedRegion = 0;
            inc = 1;

            clickedX = 0;
            clickedAt = 0;

            lastLeft = 0;

            aBorderColor.Assign(0xFF000000);

            SetBorderColor(0xFF000000, 0xFFD77800, 0xFFD77800);

            aBackgroundColor.Assign(0xF0404040);
            SetBackgroundColor(0xF0404040);
            
            aThumbColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
            SubscribeEvent(aThumbColor, "attributeChanged");
            SetThumbColor(0xFFC0C0C0);
        }

        /// <summary>
        /// Shifts the thumb back inside min..max while keeping its width. If the thumb is wider
        /// than max - min, left is pinned to min and right stays beyond max.
        /// </summary>
        private void calcThumb() {
            var diff = right - left;

            if (left < min) {
                left = min;
                right = min + diff;
            }
            else if (right > max) {
                left = max - diff;
                right = max;
            }
        }

        private void recalcSize() {
            var rdiff = max - min;
            var ldiff = right - left;

            // A zero-width scale gives a thumb size of 0, and dragging no longer moves the thumb.
            if (rdiff == 0) {
                units2Pixels = 0;
                pixels2Units = 0;
            }
            else {
                // We need to accommodate for the position markers.
                units2Pixels = (Width - 50) / (double) rdiff;
                // For example, width 250 and scale 0..1000 give 200 px of track: 0.2 px per unit
                // and 5 units per pixel.
                pixels2Units = rdiff / (double) (Width - 50);
            }

            // A thumb spanning 100 units at 0.2 px per unit is 20 px.
            size = (int) Math.Round(ldiff * units2Pixels);
        }

        /// @brief Changes the thumb position and the mappings of the maximum ranges of the HSB.
        ///
        /// @code
        /// hsb.Change(50, 60, 0, 1000);
        /// @endcode
        public void Change(int left, int right, int min, int max) {
            // Reversed pairs are swapped, so Change(60, 50, 1000, 0) equals Change(50, 60, 0,
            // 1000).
            if (left > right)
                Util.Swap(ref left, ref right);

            if (min > max)
                Util.Swap(ref min, ref max);

            var ldiff = right - left;

            // This uses the same clamping as calcThumb: the thumb keeps its width and is shifted
            // back into range.
            if (left < min) {
                left = min;
                right = min + ldiff;
            }
            else if (right > max) {
                left = max - ldiff;
                right = max;
            }

            this.left = left;
            this.right = right;
            this.min = min;
            this.max = max;

            recalcSize();
        }

        /// Resizes the HSB control.
        ///
        /// @code
        /// control.Resize(320, 240);
        /// @endcode
        public override void Resize(int width, int height) {
            base.Resize(width, height);

            recalcSize();
        }

        /// Sets the distance the arrow buttons move the thumb.
        ///
        /// @code
        /// control.SetIncrement(3);
        /// @endcode
        public void SetIncrement(int inc) {
            this.inc = inc;
        }

        /// Sets the position of the HSB thumb.
        ///
        /// @code
        /// control.SetPosition(60);
        /// @endcode
        public void SetPosition(int left) {
            // Keeps the current thumb width and moves its left edge. Change then clamps it into
            // range.
            Change(left, left + (right - this.left), min, max);
        }

        /// Sets the thumb color of the HSB control (all undefined attributes are assigned this color).
        ///
        /// @code
        /// control.SetThumbColor(0xFF000000);
        /// @endcode
        public void SetThumbColor(uint color) {
            aThumbColor.Assign(color);

            SetAttribute("thumb-color", color);
            SetAttribute("hover:thumb-color", color);
            SetAttribute("active:thumb-color", color);
        }
        
        public void SetThumbColor(uint color, uint hoverColor, uint activeColor) {
            aThumbColor.Assign(color);

            SetAttribute("thumb-color", color);
            SetAttribute("hover:thumb-color", hoverColor);
            SetAttribute("active:thumb-color", activeColor);
        }


        public override void onMouseDown(Liquid.Object from, Liquid.Object to, int region) {
            if (to == this) {
                clickedX = Sprockets.Input.MouseXPosition;
                // The thumb's starting left edge is stored so that dragging is computed relative
                // to the press.
                clickedAt = left;

                // The region pressed decides what interrupt does until the mouse is released.
                pressedRegion = region;

                // The echo carries the thumb position at press time, before any movement.
                EchoMessage("clicked", string.Format("{0}", left));
            }
            else {
                base.onMouseDown(from, to, region);
            }
        }

        public override void onMouseUp(Liquid.Object from, Liquid.Object to, int region) {
            if (to == this) {
                pressedRegion = 0;
            }
            else {
                base.onMouseUp(from, to, region);
            }
        }

        protected override void prefresh() {
            base.prefresh();
            syncAttributes(aThumbColor, "thumb-color");
        }

        protected override void interrupt(int deltaTime) {
            base.interrupt(deltaTime);

            // While an arrow is held, the thumb steps by inc on every interrupt, but only while
            // the pointer stays over that same arrow.
            var hoverRegion = GetHoverRegion;

            switch (pressedRegion) {
                case 1:
                    if (hoverRegion == 1) {
                        left -= inc;
                        right -= inc;
                    }

                    break;

                case 2:
                    if (hoverRegion == 2) {
                        left += inc;
                        right += inc;
                    }

                    break;

                case 3:
                    var diff = right - left;

                    // For example, a 30 px drag at 5 units per pixel moves the thumb 150 units
                    // from where it was pressed.
                    left = clickedAt + (int) Math.Round((Sprockets.Input.MouseXPosition - clickedX) * pixels2Units);
                    right = left + diff;

                    break;
            }

            // After any movement the thumb is clamped. hsbChanged is echoed only when the left
            // edge actually changed.
            if (pressedRegion != 0) {
                calcThumb();

                if (left != lastLeft) {
                    EchoMessage("hsbChanged", left.ToString());
                    lastLeft = left;
                }
            }
        }

        protected override void render(Ortho gl) {
            base.render(gl);

            var normal = 0xFFB0B0B0;
            var hover = 0xFFD0D0D0;

            var active = 0xFFF0F0F0;

            var hoverRegion = GetHoverRegion;

            // Pressed takes priority over hover-only, which takes priority over normal.
            gl.Ink = (pressedRegion == 1) ? active : ((IsHoverOnly && (hoverRegion == 1)) ? hover : normal);
            // The left arrow spans x2-32..x2-17 and the right arrow x2-15..x2. Each is 16 px wide,
            // with a 1 px gap between them.
            gl.RectangleFill(x2 - 32, y1, x2 - 17, y2);

            gl.Ink = 0xFFFFFFFF;
            gl.Stamp(x2 - 32, cy - 8, sandbox.GetResourceImage("ArrowLeft"), false);

            // The arrows are linked for hit testing here with steps 1 and 2. The thumb fill below
            // is linked as step 3.
            gl.DepthLink(thisId, 1);
            gl.GhostRectangle(x2 - 32, y1, x2 - 17, y2);

            gl.Ink = (pressedRegion == 2) ? active : ((IsHoverOnly && (hoverRegion == 2)) ? hover : normal);
            gl.RectangleFill(x2 - 15, y1, x2, y2);

            gl.Ink = 0xFFFFFFFF;
            gl.Stamp(x2 - 15, cy - 8, sandbox.GetResourceImage("ArrowRight"), false);

            gl.DepthLink(thisId, 2);
            gl.GhostRectangle(x2 - 15, y1, x2, y2);

            // For example, left 500 with min 0 at 0.2 px per unit gives x = 100. A 20 px size then
            // gives x2pix = 135, since the thumb is drawn 15 px wider than size.
            var x = x1 + (int) Math.Round((left - min) * units2Pixels);
            var x2pix = x + size + 15;

            gl.Ink = aThumbColor.CastToColor();

            gl.DepthLink(thisId, 3);
            gl.RectangleFill(x, y1, x2pix, y2);
        }

        protected override void shutdown() {
            sandbox.ObjectPool.Free(aThumbColor);
            aThumbColor = null;

            base.shutdown();
        }
    }
}
