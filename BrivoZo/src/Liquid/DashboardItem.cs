/*
 * Draws one dashboard row that reports on another sandbox, held in monitor. The row has a
 * backdrop, a text column of that sandbox's name, state and counters starting at x=320, and a
 * scaled thumbnail of its framebuffer centred at (160,100). Constructor(width, height, monitor)
 * must run before render, because render and both helpers read monitor without a null check.
 * Hovering over the thumbnail sets the render engine's ThumbnailSandbox to the monitored sandbox.
 */
namespace BrivoZo.Liquid
{
    using BrivoZo.Exec;
    using static BrivoZo.Sprockets.Graphics;

    public class DashboardItem : GraphicElement
    {
        protected int width;
        protected int height;
        protected Sandbox monitor;

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        public Sandbox Monitor
        {
            get { return monitor; }
        }

        public DashboardItem(Sandbox sandbox, int id)
            : base(sandbox, id)
        {

        }

        public override string Inspect()
        {
            return "DashboardItem";
        }

        /// <summary>
        /// Runs the base parameterless Constructor first, then stores the size and the monitored
        /// sandbox. The Width and Height properties expose these values.
        /// </summary>
        public void Constructor(int width, int height, Sandbox monitor)
        {
            Constructor();

            this.width = width;
            this.height = height;
            this.monitor = monitor;
        }

        /// <summary>
        /// Text is laid out from the top down by advancing lineY. The title is at 20, the optional
        /// underline at 50, the status at 58, and then each counter line follows 16 pixels lower.
        /// The title and status are drawn twice: first offset by one pixel in the shadow ink, then
        /// in place.
        /// </summary>
        private void renderStats(Ortho gl)
        {
            int textX = 320;
            int lineY = 20;

            Font fontTitle = sandbox.GetResourceFont("Metropolis", 30, FontFamily.Style.Bold);
            gl.SetFont(fontTitle);
            gl.Ink = 0xFF000000;
            gl.Print(textX + 1, lineY + 1, monitor.Name, HorizontalAlignment.Left, VerticalAlignment.Top);
            gl.Ink = 0xFFFFFFFF;
            gl.Print(textX, lineY, monitor.Name, HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 30;
            // The underline appears only for the sandbox the render engine currently shows. It
            // runs from x=320 to Width-32.
            if (Program.RenderEngine.ActiveSandbox == monitor)
            {
                gl.Ink = 0xFF0080FF;
                gl.Line(textX, lineY, Width - 32, lineY);
            }

            lineY += 8;

            Font fontStandard = sandbox.GetResourceFont("Code", 12, FontFamily.Style.Regular);
            gl.SetFont(fontStandard);
            uint color = 0;
            string status = "";

            // The crashed state takes precedence over waiting. A sandbox that is neither crashed
            // nor waiting is reported as running.
            if (monitor.IsCrashed)
            {
                color = 0xFF0000FF;
                status = "(CRASHED!)";
            }
            else if (monitor.IsWaiting)
            {
                color = 0xFF00FFFF;
                status = "(WAITING)";
            }
            else
            {
                color = 0xFF00FF00;
                status = "(RUNNING)";
            }

            gl.Ink = 0xFF000000;
            gl.Print(textX + 1, lineY + 1, status, HorizontalAlignment.Left, VerticalAlignment.Top);
            gl.Ink = color;
            gl.Print(textX, lineY, status, HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 16;
            gl.Ink = 0xFFFFFFFF;
            gl.Print(textX, lineY, monitor.GUID.ToString(), HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 16;
            gl.Print(textX, lineY, string.Format("Objects In Use: {0}", monitor.ObjectPool.Count), HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 16;
            gl.Print(textX, lineY, string.Format("Processes: {0}", monitor.ProcessCount), HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 16;
            gl.Print(textX, lineY, string.Format("Background Processes: {0}", monitor.BackgroundProcessCount), HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 16;
            // The three timing lines are labelled in microseconds. GC Time is indented so that it
            // lines up with the other two.
            gl.Print(textX, lineY, string.Format("Evolve Time: {0}us", monitor.EvolveTime), HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 16;
            gl.Print(textX, lineY, string.Format("    GC Time: {0}us", monitor.GCTime), HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 16;
            gl.Print(textX, lineY, string.Format("Render Time: {0}us", monitor.RenderTime), HorizontalAlignment.Left, VerticalAlignment.Top);

            lineY += 16;
        }

        private void renderThumbnail(Ortho gl)
        {
            // Region 1 is the region that the DepthLink call below attaches to the thumbnail
            // drawing.
            if (IsHover && GetHoverRegion == 1)
            {
                Program.RenderEngine.ThumbnailSandbox = monitor;
            }

            gl.DepthLink(thisId, 1);

            int thumbWidth = 256;
            int thumbHeight = 144;
            int centerX = 160;
            int centerY = 100;
            int halfWidth = thumbWidth / 2;
            int halfHeight = thumbHeight / 2;

            GLFramebuffer glFramebuffer = monitor.Compositor.SandboxFramebuffer.GLFramebuffer;

            int widthBar, heightBar;
            double scaleX, scaleY;

            // Computes the scale factors that fit the monitored sandbox's framebuffer into a
            // 256x144 box.
            Sprockets.Graphics.CalcImageScale(glFramebuffer.Width, glFramebuffer.Height,
                thumbWidth, thumbHeight,
                out widthBar, out heightBar, out scaleX, out scaleY);

            // Push and Pop confine the translate and scale to the texture draw. As a result, the
            // frame rectangle afterwards is drawn in unscaled item coordinates.
            gl.PushMatrix();
            gl.Translate(centerX, centerY);
            gl.Ink = 0xFFFFFFFF;
            gl.Scale(scaleX, scaleY);
            gl.Put(0, 0, glFramebuffer.ColorTexture, glFramebuffer.Width, glFramebuffer.Height, true, true);
            gl.PopMatrix();

            gl.Ink = 0xFF000000;
            // The frame spans 160±128 by 100±72, that is, from (32,28) to (288,172).
            gl.Rectangle(centerX - halfWidth, centerY - halfHeight, centerX + halfWidth, centerY + halfHeight);
        }

        protected override void render(Ortho gl)
        {
            // Rows for sandboxes reporting IsDone draw nothing.
            if (monitor.IsDone)
            {
                return;
            }

            // The backdrop ink changes while IsHoverOnly is true. The fill stops at Height-1,
            // which leaves the last row for the separator line.
            gl.Ink = IsHoverOnly ? 0xC0202020 : 0x80202020;
            gl.RectangleFill(0, 0, Width, Height - 1);

            renderStats(gl); //draw stats

            gl.Ink = 0xFF000000;
            gl.Line(0, Height - 1, Width, Height - 1);

            renderThumbnail(gl);
        }
    }
}
