/*
 * A side panel that slides in from the left edge of the screen and hosts a SwitcherView.
 * Constructor sizes the panel, leaves it out of the render tree, gives it the highest priority and
 * builds the view with one "Root" entry. Toggle slides the panel in or out. Sliding out finishes
 * by sending a delayed "hideSwitcher" message to itself, which messageHandler turns into Hide.
 * Shutdown returns the view to the sandbox's object pool.
 */
using System;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class Switcher : GraphicElement
    {
        /// <summary>
        /// Length of each slide passed to MoveTo in Toggle.
        /// </summary>
        private const int DURATION = 125;
        protected int width;
        protected int height;
        protected SwitcherView switcherView;

        public int Width
        {
            get
            {
                return this.width;
            }
        }

        public int Height
        {
            get
            {
                return this.height;
            }
        }

        public SwitcherView SwitcherView
        {
            get
            {
                return this.switcherView;
            }
        }

        public Switcher(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "Switcher";
        }

        public void Constructor()
        {
            base.Constructor();
            this.includeInRenderTree = false;
            // A 1920-wide screen gives a 320-wide panel.
            this.width = Program.ScreenWidth / 6;
            this.height = Program.TitleBarHeight + Program.MenuBarHeight + Program.ScreenHeight;
            Font resourceFont = this.sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);
            // One column narrower than the panel, so the right border line that render draws at
            // width - 1 is not covered.
            this.switcherView = this.sandbox.ObjectFactory.NewSwitcherView(this.width - 1, BrivoZo.Program.ScreenHeight - BrivoZo.Program.SandBarHeight - 17 - 1, this.thisId);
            this.switcherView.Show();
            this.switcherView.HAlign(HorizontalAlignment.Left);
            this.switcherView.VAlign(VerticalAlignment.Top);
            // Row 49 is just below the header band and separator line that render draws in rows 0
            // to 48.
            this.switcherView.Move(0, 49);
            this.switcherView.SetBackgroundColor(0U);
            this.switcherView.SetForegroundColor(uint.MaxValue);
            this.switcherView.SetFont(resourceFont);
            this.switcherView.Add(0, -1, 0xFF00FF00, "Root", true);
            this.Priority = int.MaxValue;
        }

        public void Toggle()
        {
            // The slide changes only x, so the current y is kept.
            int y = this.GetAttribute("y-position").CastToInt();
            if (this.isVisible)
            {
                // Slides the panel fully off screen by its own width. It stays visible until the
                // delayed message below arrives.
                this.MoveTo(-this.width, y, DURATION, false);
                this.sandbox.Router.DelayMessage(this, this, "hideSwitcher", "", this.thisId, 225);
                return;
            }
            // The panel must be shown before sliding in, or the animation would not be seen.
            base.Show();
            this.MoveTo(-1, y, DURATION, false);
        }

        protected override void messageHandler(Message message)
        {
            // Only this element's own delayed hide message is handled here. Every other message
            // goes to the base handler.
            if (message.To == this && message.Type == "hideSwitcher")
            {
                base.Hide();
                return;
            }
            base.messageHandler(message);
        }

        protected override void render(Ortho gl)
        {
            gl.Ink = 0xFF303030;
            // Header band in rows 0 to 47.
            gl.RectangleFill(0, 0, this.width - 1, 47);
            gl.Ink = 0xFF000000;
            gl.Line(0, 48, this.width - 1, 48);
            gl.Ink = 0xFC404040;
            gl.RectangleFill(0, 49, this.width - 1, this.height - 1);
            gl.Ink = 0xFF000000;
            gl.Line(this.width - 1, 0, this.width - 1, this.height - 1);
            string text = "Switcher";
            Font resourceFont = this.sandbox.GetResourceFont("Metropolis", 30, FontFamily.Style.Bold);
            int textWidth = resourceFont.GetWidth(text);
            // Centers the title, e.g. a 320 panel and 120-wide text give x = 100.
            int x = (this.width - textWidth) / 2;
            int y = 16;
            gl.SetFont(resourceFont);
            gl.Ink = 0xFF000000;
            // Draws a black copy one pixel down and right first, as a shadow under the colored
            // title.
            gl.Print(x + 1, y + 1, text, HorizontalAlignment.Left, VerticalAlignment.Top);
            gl.Ink = 0xFF00CCFF;
            gl.Print(x, y, text, HorizontalAlignment.Left, VerticalAlignment.Top);
        }

        protected override void shutdown()
        {
            // The view is freed before base shutdown runs.
            this.sandbox.ObjectPool.Free(this.switcherView);
            this.switcherView = null;
            base.shutdown();
        }
    }
}
