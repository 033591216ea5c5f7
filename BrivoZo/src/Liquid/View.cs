using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    /// @class View
    /// @ingroup Object
    /// @brief A control that shows a document, optionally larger than itself.
    ///
    /// A plain view (Constructor(width, height)) has a document of its own size and no scroll bars.
    /// A scroll view (Constructor(width, height, documentWidth, documentHeight)) shows both scroll
    /// bars. Each bar takes 17 pixels from the visible area and the status bar takes STATUSBAR.
    ///
    /// Children are drawn shifted by the scroll offsets (xOffset, yOffset) unless the view is locked.
    /// The bars and the status bar are not in the render tree; the view draws them over its
    /// children.
    ///
    /// This class is extended by Form, ListView, TextView, TreeView and AppView, among others.
    public class View : Control {
        /// The height of the status bar, in pixels.
        public const int STATUSBAR = 20;

        /// <summary>
        /// The visible area, which is the control minus the bars and the status bar.
        /// </summary>
        protected int viewWidth;
        protected int viewHeight;

        protected int documentWidth;
        protected int documentHeight;

        /// <summary>
        /// The scroll offsets: xOffset is the first visible document column and yOffset the first
        /// visible document row.
        /// </summary>
        protected int xOffset;
        protected int yOffset;

        /// <summary>
        /// The visible document range, inclusive, as handed to the bars: hsbLeft..hsbRight and
        /// vsbTop..vsbBottom.
        /// </summary>
        protected int hsbLeft;
        protected int hsbRight;
        protected int vsbTop;
        protected int vsbBottom;

        protected bool hasHSB;
        protected bool hasVSB;
        protected bool hasStatusBar;
        protected bool isScrollView;

        /// <summary>
        /// A locked view draws its children at its origin whatever the offsets.
        /// </summary>
        protected bool isLocked;

        /// <summary>
        /// Left and right texts of the status bar.
        /// </summary>
        protected string statusBar;
        protected string secondaryStatusBar;

        protected HSB hsb;
        protected VSB vsb;

        /// <summary>
        /// The window showing this view, set by the window; it holds no pool reference.
        /// </summary>
        protected Window window;

        public int ViewWidth {
            get { return viewWidth; }
        }

        public int ViewHeight {
            get { return viewHeight; }
        }

        public int DocumentWidth {
            get { return documentWidth; }
        }

        public int DocumentHeight {
            get { return documentHeight; }
        }

        public int XOffset {
            get { return xOffset; }
        }

        public int YOffset {
            get { return yOffset; }
        }

        public bool IsScrollView {
            get { return isScrollView; }
        }

        public bool IsLocked {
            get { return isLocked; }
            set { isLocked = value; }
        }

        public bool HasHSB {
            get { return hasHSB; }
        }

        public bool HasVSB {
            get { return hasVSB; }
        }

        public HSB HSB {
            get { return hsb; }
        }

        public VSB VSB {
            get { return vsb; }
        }

        public Window Window {
            get { return window; }
            set { window = value; }
        }

        public View(Sandbox sandbox, int id) :
            base(sandbox, id) {

        }

        /// Outputs the name and size of the view (the document size for scroll views).
        public override string Inspect() {
            int w = isScrollView ? documentWidth : width;
            int h = isScrollView ? documentHeight : height;

            return string.Format("View (Size: {0}x{1})", w, h);
        }

        /// Initializes a view whose document is its own size, without scroll bars.
        public new void Constructor(int width, int height) {
            base.Constructor(width, height);

            init(width, height, false);
        }

        /// Initializes a scroll view over a document of the given size, with both scroll bars.
        public void Constructor(int width, int height, int documentWidth, int documentHeight) {
            base.Constructor(width, height);

            init(documentWidth, documentHeight, true);
        }

        private void init(int documentWidth, int documentHeight, bool isScrollView) {
            this.documentWidth = documentWidth;
            this.documentHeight = documentHeight;
            this.isScrollView = isScrollView;

            xOffset = 0;
            yOffset = 0;

            hasHSB = false;
            hasVSB = false;
            hasStatusBar = false;
            isLocked = false;

            statusBar = "";
            secondaryStatusBar = "";

            // calcScrollBars is virtual, so subclasses must have stored what theirs reads before
            // calling this constructor.
            if (isScrollView) {
                ShowHSB();
                ShowVSB();
            }
            else {
                calcScrollBars();
            }
        }

        /// <summary>
        /// Derives the visible area and ranges from the control size and the offsets. Subclasses
        /// that compute their document size override this and end with updateScrollBars.
        /// </summary>
        protected virtual void calcScrollBars() {
            viewWidth = width;
            viewHeight = height;
            if (hasHSB) { viewHeight -= 17; }
            if (hasVSB) { viewWidth -= 17; }
            if (hasStatusBar) { viewHeight -= STATUSBAR; }

            updateScrollBars();
        }

        /// <summary>
        /// Keeps the offsets inside the document (a document smaller than the view gives 0), then
        /// places the bars along the visible area and hands them the visible range.
        /// </summary>
        protected void updateScrollBars() {
            xOffset = Util.Clamp(xOffset, 0, Math.Max(documentWidth - viewWidth, 0));
            yOffset = Util.Clamp(yOffset, 0, Math.Max(documentHeight - viewHeight, 0));

            hsbLeft = xOffset;
            hsbRight = xOffset + viewWidth - 1;
            vsbTop = yOffset;
            vsbBottom = yOffset + viewHeight - 1;

            // Bars are 16 pixels thick, drawn one pixel past the visible area so that their
            // border line is the 17th pixel.
            if (hsb != null) {
                hsb.Resize(Math.Max(viewWidth, 1), 16);
                hsb.Move(x1, y1 + viewHeight + 1);
                hsb.Change(hsbLeft, hsbRight, 0, Math.Max(documentWidth, viewWidth) - 1);
            }

            if (vsb != null) {
                vsb.Resize(16, Math.Max(viewHeight, 1));
                vsb.Move(x1 + viewWidth + 1, y1);
                vsb.Change(vsbTop, vsbBottom, 0, Math.Max(documentHeight, viewHeight) - 1);
            }

            inSync = false;
        }

        /// Adds the view's own menus and tool bar buttons. A plain view has none.
        public virtual void AttachMenus(MenuBar menuBar, ToolBar toolBar) {
        }

        /// Removes what AttachMenus added.
        public virtual void DetachMenus(MenuBar menuBar, ToolBar toolBar) {
        }

        /// Sets the document size and recomputes the scroll bars.
        ///
        /// @code
        /// view.ResizeDocument(1024, 768);
        /// @endcode
        public void ResizeDocument(int documentWidth, int documentHeight) {
            this.documentWidth = documentWidth;
            this.documentHeight = documentHeight;

            calcScrollBars();
        }

        /// Resizes the view; the visible area and the bars follow.
        public override void Resize(int width, int height) {
            base.Resize(width, height);

            calcScrollBars();
        }

        /// Shows the horizontal scroll bar.
        public void ShowHSB() {
            if (hsb == null) {
                hsb = sandbox.ObjectFactory.NewHSB(Math.Max(width, 1), 16, 0, 0, 0, 0, thisId);
                hsb.HAlign(HorizontalAlignment.Left);
                hsb.VAlign(VerticalAlignment.Top);
                hsb.SetIncrement(8);
                // The view draws the bar itself, over its children and unshifted by the offsets.
                hsb.IncludeInRenderTree = false;
                hsb.Show();
            }

            hasHSB = true;
            calcScrollBars();
        }

        /// Hides the horizontal scroll bar; the visible area grows by its 17 pixels.
        public void HideHSB() {
            sandbox.ObjectPool.Free(hsb);
            hsb = null;

            hasHSB = false;
            calcScrollBars();
        }

        /// Shows the vertical scroll bar.
        public void ShowVSB() {
            if (vsb == null) {
                vsb = sandbox.ObjectFactory.NewVSB(16, Math.Max(height, 1), 0, 0, 0, 0, thisId);
                vsb.HAlign(HorizontalAlignment.Left);
                vsb.VAlign(VerticalAlignment.Top);
                vsb.SetIncrement(8);
                vsb.IncludeInRenderTree = false;
                vsb.Show();
            }

            hasVSB = true;
            calcScrollBars();
        }

        /// Hides the vertical scroll bar.
        public void HideVSB() {
            sandbox.ObjectPool.Free(vsb);
            vsb = null;

            hasVSB = false;
            calcScrollBars();
        }

        /// Shows the status bar along the bottom of the view.
        public void ShowStatusBar() {
            hasStatusBar = true;
            calcScrollBars();
        }

        public void HideStatusBar() {
            hasStatusBar = false;
            calcScrollBars();
        }

        /// <summary>
        /// The bars report their new position as "hsbChanged" and "vsbChanged" to their parent,
        /// this view, which scrolls to it.
        /// </summary>
        protected override void messageHandler(Message message) {
            if (hsb != null && message.From == hsb && message.Type == "hsbChanged") {
                xOffset = Util.Int(message.Parameters);
                calcScrollBars();
            }
            else if (vsb != null && message.From == vsb && message.Type == "vsbChanged") {
                yOffset = Util.Int(message.Parameters);
                calcScrollBars();
            }
            else {
                base.messageHandler(message);
            }
        }

        /// Draws the children shifted by the scroll offsets, unless the view is locked.
        protected override void renderChildren(Ortho gl) {
            gl.PushMatrix();

            if (!isLocked)
                gl.Translate(x1 - xOffset, y1 - yOffset);
            else
                gl.Translate(x1, y1);

            base.renderChildren(gl);

            gl.PopMatrix();
        }

        /// Draws the bars and the status bar over the children, then closes the control.
        protected override void postRender(Ortho gl) {
            if (hsb != null)
                hsb.VRender(hsb.LiquidClass, gl);

            if (vsb != null)
                vsb.VRender(vsb.LiquidClass, gl);

            // The square left between the two bars.
            if (hsb != null && vsb != null) {
                gl.DepthLink(thisId, 0);
                gl.Ink = 0xF0404040;
                gl.RectangleFill(x1 + viewWidth, y1 + viewHeight, x1 + viewWidth + 16, y1 + viewHeight + 16);
            }

            if (hasStatusBar) {
                int top = y2 - STATUSBAR + 1;

                gl.DepthLink(thisId, 0);
                gl.Ink = 0xFF202020;
                gl.RectangleFill(x1, top, x2, y2);
                gl.Ink = 0xFF000000;
                gl.Line(x1, top, x2, top);

                gl.SetFont(fontCopy);
                gl.Ink = 0xFFC0C0C0;
                gl.Print(x1 + 4, top + STATUSBAR / 2, statusBar, HorizontalAlignment.Left, VerticalAlignment.Center);
                gl.Print(x2 - 4, top + STATUSBAR / 2, secondaryStatusBar, HorizontalAlignment.Right, VerticalAlignment.Center);
            }

            base.postRender(gl);
        }

        protected override void shutdown() {
            sandbox.ObjectPool.Free(hsb);
            hsb = null;

            sandbox.ObjectPool.Free(vsb);
            vsb = null;

            window = null;

            base.shutdown();
        }
    }
}
