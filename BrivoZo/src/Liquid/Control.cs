using System;
using System.Collections.Generic;


using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// @class Control
    /// @ingroup Object
    /// @brief The fundamental widget controller class.
    ///
    /// Control is a rectangular region which implements the properties that are common to all widgets.
    /// At its disposal, a control has access to a border, a background and foreground elements.
    /// The way these three elements are rendered is determined by the control's underlying render
    /// component (more on this later).
    ///
    /// You can set a control's dimensions by passing its constructor a width and a height. They are
    /// aggregated in a public read-only member called Width and Height respectively.
    ///
    /// The alignment of the region's background and border are expressed as a floating point value
    /// ranging from 0 to 1 (0 being aligned to the left of the region, and 1 being aligned to the right
    /// of it). One can set these alignments through the public method HAlign or VAlign, or AnchorX and
    /// AnchorY directly.
    ///
    /// The borderline itself can be turned on or off by setting the public member DrawBorder to true or
    /// false respectively. Similarly, the background region can be toggled through the public member
    /// DrawBackground. By default, both are drawn if an extending class doesn't decide otherwise
    /// in its constructor.
    ///
    /// Controls implement regions, by default. Regions can be described and mapped to by using the
    /// public method Region. Regions are useful for recognizing where on the control's surface the
    /// mouse cursor had hovered and/or clicked on.
    ///
    /// Controls also have access to colors. Colors are represented in unsigned 32-bit integers
    /// in the layout 0xAARRGGBB. Colors can be initialized using the public methods SetBorderColor,
    /// SetBackgroundColor and SetForegroundColor, optionally with separate hover and active colors.
    ///
    /// @code
    /// control.SetBackgroundColor(0xC0000000, 0xC0404040, 0xC0808080);
    /// @endcode
    ///
    /// You can also associate a Font object with a control by calling the public method SetFont.
    ///
    /// There are three render components available: RealTime, Bitmap and DisplayList. These components
    /// draw directly at render time, paint shapes to an off-screen RGBA bitmap texture, and record calls
    /// to a DisplayList object, respectively.
    ///
    /// @image html control.png
    ///
    /// This class is extended by Button, Checkbox, HSB and ErrorReport, among others.
    public class Control : GraphicElement {
        protected int width;
        protected int height;

        /// <summary>
        /// x1,y1 and x2,y2 are inclusive pixel corners in local space. x1 and y1 are always 0, so
        /// x2 = width - 1.
        /// </summary>
        protected int x1, y1;
        protected int x2, y2;
        protected int cx, cy;

        /// <summary>
        /// These are fractions of the size in 0..1. render shifts the control left by width*anchorX
        /// and up by height*anchorY.
        /// </summary>
        protected float anchorX;
        protected float anchorY;

        protected bool drawBackground;
        protected bool drawBorder;

        /// <summary>
        /// The control owns a pooled copy of its font. It is freed when replaced or on shutdown.
        /// </summary>
        protected Font fontCopy;

        /// <summary>
        /// This bitmap exists only in Bitmap mode. UseRealTime and UseDisplayList free it and set
        /// it to null.
        /// </summary>
        protected Bitmap canvas;

        /// <summary>
        /// These texture coordinates are used when stamping canvas. alloc resets them to the full 0..1
        /// range.
        /// </summary>
        protected float tx1;
        protected float ty1;
        protected float tx2;
        protected float ty2;

        protected DisplayList displayList;

        /// <summary>
        /// Maps a step id to a rectangle relative to (x1,y1). postRender links each one for hit
        /// testing.
        /// </summary>
        protected Dictionary<int, Rect> regions;

        /// <summary>
        /// These hold the colour currently drawn, which may be mid-transition. The target colours
        /// per state live under the "", "hover:" and "active:" attribute keys.
        /// </summary>
        protected Attribute aBorderColor;
        protected Attribute aBackgroundColor;
        protected Attribute aForegroundColor;

        /// Returns the width of the graphical component.
        ///
        /// @code
        /// print stdout, control.Width, "x", control.Height;
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// 320 x 240
        /// @endcode
        public int Width {
            get { return width; }
        }

        /// Returns the height of the graphical component.
        ///
        /// @code
        /// print stdout, control.Width, "x", control.Height;
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// 320 x 240
        /// @endcode
        public int Height {
            get { return height; }
        }

        /// Returns the left-right anchor (alignment) of the control.
        ///
        /// @code
        /// print stdout, control.AnchorX;
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// 0.5
        /// @endcode
        ///
        /// @see VAlign, HAlign
        public float AnchorX {
            get { return anchorX; }
            // Values outside 0..1 are clamped, so 1.5 becomes 1.
            set { anchorX = Util.Clamp(value, 0f, 1f); }
        }

        /// Returns the top-down anchor (alignment) of the control.
        ///
        /// @code
        /// print stdout, control.AnchorY;
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// 0.5
        /// @endcode
        ///
        /// @see VAlign, HAlign
        public float AnchorY {
            get { return anchorY; }
            set { anchorY = Util.Clamp(value, 0f, 1f); }
        }

        /// Get/set if the component's background should be drawn.
        ///
        /// @code
        /// if (control.DrawBackground)
        ///     print stdout, "The background will be drawn.";
        /// else
        ///     print stdout, "The background will not be drawn.";
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// The background will be drawn.
        /// @endcode
        public bool DrawBackground {
            get { return drawBackground; }
            set { drawBackground = value; }
        }

        /// Get/set if the component's border should be drawn.
        ///
        /// @code
        /// if (control.DrawBorder)
        ///     print stdout, "The border will be drawn.";
        /// else
        ///     print stdout, "The border will not be drawn.";
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// The border will be drawn.
        /// @endcode
        public bool DrawBorder {
            get { return drawBorder; }
            set { drawBorder = value; }
        }

        /// Gets the Font currently set to the widget.
        ///
        /// @code
        /// stdout << "Current Font: " << (control.Font != null);
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// Current Font: 1
        /// @endcode
        public Font Font {
            get { return fontCopy; }
        }

        /// Gets the Bitmap currently set to the widget.
        ///
        /// @code
        /// stdout << "Current Bitmap: " << (control.Bitmap != null);
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// Current Bitmap: 1
        /// @endcode
        public Bitmap Bitmap {
            get { return canvas; }
        }

        public Control(Sandbox sandbox, int id) :
            base(sandbox, id) {

        }

        /// Outputs the name of the control class.
        ///
        /// @code
        /// print stdout, control;
        /// @endcode
        ///
        /// might print
        ///
        /// @code
        /// Control
        /// @endcode
        public override string Inspect() {
            return "Control";
        }

        /// Initializes the Control dimensions.
        public void Constructor(int width, int height) {
            // Each dimension must be 1..16384. On failure the error is raised before any field,
            // region map or colour attribute is created.
            if (width < 1 || width > 16384) {
                RaiseError(ErrorCode.IllegalQuantity, "");

                return;
            }

            if (height < 1 || height > 16384) {
                RaiseError(ErrorCode.IllegalQuantity, "");

                return;
            }

            Constructor();

            this.width = width;
            this.height = height;

            anchorX = 0.5f;
            anchorY = 0.5f;

            drawBorder = true;
            drawBackground = true;

            // This must run after width and height are stored, because the corners and centre
            // derive from them.
            calcCoordinates();

            canvas = null;

            // A font that is already set is kept. Otherwise Sans 15 is loaded as the default.
            if (fontCopy == null) {
                var defaultFont = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

                SetFont(defaultFont);
            }

            regions = new Dictionary<int, Rect>();

            // Attributes start at 0. The Set*Color calls then assign the current value and the
            // three state keys. Defaults are a transparent border and background and opaque black
            // text.
            aBorderColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
            SetBorderColor(0x00000000);

            aBackgroundColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
            SetBackgroundColor(0x00000000);

            aForegroundColor = sandbox.ObjectFactory.NewAttribute(0u, thisId);
            SubscribeEvent(aForegroundColor, "attributeChanged");
            SetForegroundColor(0xFF000000);

            // Forces the first render to build the bitmap or display list.
            inSync = false;
        }

        /// <summary>
        /// Starts an 80-step transition from the drawn colour toward the state's target colour.
        /// While a transition is running, changes of hover or press state are picked up only after
        /// it ends.
        /// </summary>
        protected void syncAttributes(Attribute attribute, string key) {
            if (attribute.IsInTransition)
                return;

            var clicked = IsClicked;
            var hover = IsHover;

            // A press without hover, such as dragging off the control, falls back to the plain
            // key.
            if (clicked && hover)
                key = "active:" + key;
            else if (hover)
                key = "hover:" + key;

            var currentColor = attribute.CastToColor();
            var targetColor = GetAttribute(key).CastToColor();

            // If the colour already matches the target, no transition is created.
            if (currentColor != targetColor) {
                var transition = sandbox.ObjectFactory.NewTransition(targetColor, 80, thisId);

                attribute.SetTransition(transition);
                sandbox.ObjectPool.Free(transition);

                transition = null;
            }
        }

        /// Calculates origin and end points.
        protected void calcCoordinates() {
            x1 = 0;
            y1 = 0;

            x2 = width - 1;
            y2 = height - 1;

            // The centre is rounded up. For example, width 4 gives x2 = 3 and cx = 2; width 5
            // gives x2 = 4 and cx = 2.
            cx = (int) Math.Ceiling((x1 + x2) / 2.0);
            cy = (int) Math.Ceiling((y1 + y2) / 2.0);
        }

        /// <summary>
        /// Creates the bitmap on first use and resizes it if the control size changed. Otherwise it
        /// clears it. Corners are recomputed whenever the bitmap is created or resized.
        /// </summary>
        protected void alloc() {
            if (canvas == null) {
                canvas = sandbox.ObjectFactory.NewBitmap(width, height, thisId);

                calcCoordinates();
            }
            else if (width != canvas.Width || height != canvas.Height) {
                canvas.Resize(width, height);

                calcCoordinates();
            }
            else {
                canvas.Clear();
            }

            canvas.Reset();
            canvas.Blend();

            tx1 = 0;
            ty1 = 0;
            tx2 = 1;
            ty2 = 1;

            // Any allocation or clear leaves the bitmap blank, so the next render must redraw it.
            inSync = false;
        }

        /// @brief Deletes all of the control's regions.
        ///
        /// @code
        /// control.ClearRegions();
        /// @endcode
        public void ClearRegions() {
            regions.Clear();
        }

        /// @brief Sets the default render component to RealTime for the control.
        ///
        /// @code
        /// control.UseRealTime();
        /// @endcode
        public void UseRealTime() {
            renderComponent = RenderComponent.RealTime;

            sandbox.ObjectPool.Free(canvas);
            canvas = null;

            sandbox.ObjectPool.Free(displayList);
            displayList = null;
        }

        /// Sets the default render component to Bitmap for the control.
        ///
        /// @code
        /// control.UseBitmap();
        /// @endcode
        public void UseBitmap() {
            renderComponent = RenderComponent.Bitmap;
            alloc();

            sandbox.ObjectPool.Free(displayList);
            displayList = null;
        }

        /// Sets the default render component to DisplayList for the control.
        ///
        /// @code
        /// control.UseDisplayList();
        /// @endcode
        public void UseDisplayList() {
            renderComponent = RenderComponent.DisplayList;

            sandbox.ObjectPool.Free(canvas);
            canvas = null;

            // The existing list is freed first, so calling this again replaces the list instead of
            // keeping two.
            sandbox.ObjectPool.Free(displayList);
            displayList = null;

            displayList = sandbox.ObjectFactory.NewDisplayList(thisId);
        }

        /// @{ @name Attributes

        /// @brief Sets the control component to the some horizontal alignment
        ///
        /// @code
        /// control.HAlign(HorizontalAlignment.Left);
        /// @endcode
        ///
        /// @see AnchorX, AnchorY, VAlign
        public virtual void HAlign(HorizontalAlignment horizontalAlignment) {
            // Values other than Left, Center and Right leave anchorX unchanged.
            switch (horizontalAlignment) {
                case HorizontalAlignment.Left:
                    anchorX = 0;

                    break;

                case HorizontalAlignment.Center:
                    anchorX = 0.5f;

                    break;

                case HorizontalAlignment.Right:
                    anchorX = 1;

                    break;
            }
        }

        ///@brief Describes a region to be associated with an interactive step.
        ///
        /// @code
        /// control.Region(1, 0, 0, control.Width - 1, control.Height - 1);
        /// @endcode
        public void Region(int step, int x1, int y1, int x2, int y2) {
            // Coordinates are relative to the control's top-left corner. Reusing a step id
            // replaces its rectangle.
            var rect = new Rect(x1, y1, x2, y2);

            if (regions.ContainsKey(step)) {
                regions[step] = rect;

                return;
            }

            regions.Add(step, rect);
        }

        /// Resizes the control to the given width and height.
        ///
        /// @code
        /// control.Resize(320, 240);
        /// @endcode
        public virtual void Resize(int width, int height) {
            // Bitmap mode reallocates the bitmap at the new size. DisplayList mode is rebuilt on
            // the next render. RealTime needs nothing, since it draws every frame.
            this.width = width;
            this.height = height;

            calcCoordinates();

            if (renderComponent == RenderComponent.Bitmap) {
                alloc();
            } else if (renderComponent == RenderComponent.DisplayList) {
                inSync = false;
            }
        }

        /// @brief Sets the control's background color (all undefined attributes will take up the same color).
        ///
        /// @code
        /// control.SetBackgroundColor(0xC0000000);
        /// @endcode
        public void SetBackgroundColor(uint color) {
            // Assign sets the drawn colour at once, with no transition. All three states then
            // share this colour.
            aBackgroundColor.Assign(color);

            SetAttribute("background-color", color);
            SetAttribute("hover:background-color", color);
            SetAttribute("active:background-color", color);
        }
        
        public void SetBackgroundColor(uint color, uint hoverColor, uint activeColor) {
            aBackgroundColor.Assign(color);

            SetAttribute("background-color", color);
            SetAttribute("hover:background-color", hoverColor);
            SetAttribute("active:background-color", activeColor);
        }

        /// Sets the control's border color (all undefined attributes will take up the same color).
        ///
        /// @code
        /// control.SetBorderColor(0xC0000000);
        /// @endcode
        public void SetBorderColor(uint color) {
            aBorderColor.Assign(color);

            SetAttribute("border-color", color);
            SetAttribute("hover:border-color", color);
            SetAttribute("active:border-color", color);
        }
        
        public void SetBorderColor(uint color, uint hoverColor, uint activeColor) {
            aBorderColor.Assign(color);

            SetAttribute("border-color", color);
            SetAttribute("hover:border-color", hoverColor);
            SetAttribute("active:border-color", activeColor);
        }

        /// Sets the control's font (a copy of the given font is kept).
        ///
        /// @code
        /// control.SetFont(font);
        /// @endcode
        public virtual void SetFont(Font font) {
            if (font == null) {
                RaiseError(ErrorCode.NullObject, "");

                return;
            }

            // Passing the font already held does nothing. Otherwise the old copy is freed and a
            // new copy taken, so the caller keeps ownership of the font it passed.
            if (fontCopy != font) {
                /* Free existing font, if present */
                sandbox.ObjectPool.Free(fontCopy);
                fontCopy = null;

                /* Copy and assign a copy of font to widget */
                fontCopy = sandbox.ObjectPool.Copy(font) as Font;

                inSync = false;
            }
        }

        /// @brief Sets the control's foreground color (all undefined attributes will take up the same color).
        ///
        /// @code
        /// control.SetForegroundColor(0xC0000000);
        /// @endcode
        public void SetForegroundColor(uint color) {
            aForegroundColor.Assign(color);

            SetAttribute("foreground-color", color);
            SetAttribute("hover:foreground-color", color);
            SetAttribute("active:foreground-color", color);
        }

        public void SetForegroundColor(uint color, uint hoverColor, uint activeColor) {
            aForegroundColor.Assign(color);

            SetAttribute("foreground-color", color);
            SetAttribute("hover:foreground-color", hoverColor);
            SetAttribute("active:foreground-color", activeColor);
        }

        /// Assigns texture coordinates to the control.
        ///
        /// @code
        /// control.SetTextureCoordinates(0.5, 0.5, 1, 1);
        /// @endcode
        ///
        /// @note This method works on controls which support bitmaps.
        public void SetTextureCoordinates(float tx1, float ty1, float tx2, float ty2) {
            // inSync is not cleared. The new coordinates take effect on the next Stamp of the
            // bitmap.
            this.tx1 = tx1;
            this.ty1 = ty1;
            this.tx2 = tx2;
            this.ty2 = ty2;
        }

        /// @brief Sets the control component to the some vertical alignment.
        ///
        /// @code
        /// control.VAlign(VerticalAlignment.Top);
        /// @endcode
        ///
        /// @see AnchorX, AnchorY, HAlign
        public virtual void VAlign(VerticalAlignment verticalAlignment) {
            // Values other than Top, Center and Bottom leave anchorY unchanged.
            switch (verticalAlignment) {
                case VerticalAlignment.Top:
                    anchorY = 0;

                    break;

                case VerticalAlignment.Center:
                    anchorY = 0.5f;

                    break;

                case VerticalAlignment.Bottom:
                    anchorY = 1;

                    break;
            }
        }
        /// @}

        /// Synchronizes the color attributes with the current hover/active state.
        protected virtual void prefresh() {
            // Called at the start of every render, so hover and press changes start transitions
            // before any colours are read.
            syncAttributes(aBorderColor, "border-color");
            syncAttributes(aBackgroundColor, "background-color");
            syncAttributes(aForegroundColor, "foreground-color");
        }

        /// Clears the control bitmap before it is redrawn.
        protected virtual void refreshBitmap() {
            canvas.Clear();
            canvas.Reset();
            canvas.Blend();
        }

        /// Refreshes widgets with display list renderers.
        protected virtual void refreshDisplayList() {
        }

        /// Draws the border, background and the render component's content.
        protected override void render(Ortho gl) {
            prefresh();

            var aBdColor = aBorderColor.CastToColor();
            var aBgColor = aBackgroundColor.CastToColor();

            // For example, width 320 with anchorX 0.5 shifts by -160, centring the control on its
            // position. anchorX 1 puts its right edge on the position.
            var offsetX = -(int) Math.Round(width * anchorX);
            var offsetY = -(int) Math.Round(height * anchorY);

            // The matrix pushed here and the clip opened below stay open for subclass drawing.
            // postRender closes them, so the two must stay paired.
            gl.PushMatrix();
            gl.Translate(offsetX, offsetY);

            if (drawBorder) {
                gl.Ink = aBdColor;
                // The border is one pixel outside the inclusive area, which puts it outside the
                // clip opened next.
                gl.Rectangle(x1 - 1, y1 - 1, x2 + 1, y2 + 1);
            }

            // Passing 0 as the clip colour when DrawBackground is off leaves the area unfilled.
            uint bg = drawBackground ? aBgColor : 0;
            gl.ClipBegin(x1, y1, x2, y2, bg, thisId, 0);

            if (renderComponent == RenderComponent.Bitmap) {
                // The bitmap is redrawn only while out of sync. inSync is set afterwards, so a
                // refresh that clears it again is honoured next frame.
                if (!inSync) {
                    refreshBitmap();

                    inSync = true;
                }

                gl.Ink = uint.MaxValue;
                gl.Stamp(x1, y1, canvas, tx1, ty1, tx2, ty2, false);
            }
            else if (renderComponent == RenderComponent.DisplayList) {
                if (!inSync) {
                    refreshDisplayList();

                    inSync = true;
                }

                displayList.DrawList();
            }
        }
        /// Links the regions for hit testing and closes the clipping and matrix opened in render.
        protected override void postRender(Ortho gl) {
            // Regions are linked before ClipEnd and PopMatrix, so their rectangles share the same
            // anchor offset as the drawing.
            foreach (var pair in regions) {
                var step = pair.Key;
                var rect = pair.Value;

                gl.DepthLink(thisId, step);
                gl.GhostRectangle(x1 + rect.X1, y1 + rect.Y1, x1 + rect.X2, y1 + rect.Y2);
            }

            gl.ClipEnd();
            gl.PopMatrix();

            base.postRender(gl);
        }
        /// Releases internal resources.
        protected override void shutdown() {
            // All pooled objects are freed before base.shutdown. regions is dropped only after
            // base.shutdown has run.
            sandbox.ObjectPool.Free(fontCopy);
            fontCopy = null;

            sandbox.ObjectPool.Free(canvas);
            canvas = null;

            sandbox.ObjectPool.Free(displayList);
            displayList = null;

            sandbox.ObjectPool.Free(aBorderColor);
            aBorderColor = null;

            sandbox.ObjectPool.Free(aBackgroundColor);
            aBackgroundColor = null;

            sandbox.ObjectPool.Free(aForegroundColor);
            aForegroundColor = null;

            base.shutdown();

            regions = null;
        }
    }
}
