/*
 * A view for an applet process that draws the children of its owning AppletKit's object tree
 * instead of its own. The kit is looked up once in Constructor. If the owning process is not an
 * AppletKit, renderChildren draws nothing.
 */
using LiquidCompiler;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class AppletView : View
    {
        protected AppletKit appletKit;
        public AppletView(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            int width = !isScrollView ? this.width : documentWidth;
            int height = !isScrollView ? this.height : documentHeight;
            return string.Format("AppletView (Size: {0}x{1})", width, height);
        }

        public void Constructor(int width, int height)
        {
            base.Constructor(width, height);
            SetBorderColor(0x00000000);
            SetBackgroundColor(0x00000000);
            appletKit = process as AppletKit;
        }

        protected override void renderChildren(Ortho gl)
        {
            gl.PushMatrix();
            // A locked view translates only to its corner and ignores the scroll offsets.
            if (!isLocked)
                gl.Translate(x1 - xOffset, y1 - yOffset);
            else
                gl.Translate(x1, y1);
            if (appletKit != null)
                sandbox.ObjectTrees.RenderChildren(appletKit.ThisId, gl);
            gl.PopMatrix();
        }

        protected override void shutdown()
        {
            base.shutdown();
            appletKit = null;
        }
    }
}
