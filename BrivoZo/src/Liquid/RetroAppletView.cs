/*
 * A view for an applet that draws one sprite-backed bitmap over its background and then the owning
 * AppletKit's object tree. CreateBitmap replaces the bitmap and sprite, render draws the sprite
 * after the base view, and shutdown frees both.
 */
using LiquidCompiler;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class RetroAppletView : View
    {
        protected AppletKit appletKit;
        protected Bitmap bitmap;
        protected Sprite sprite;

        public RetroAppletView(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            int width = !isScrollView ? this.width : documentWidth;
            int height = !isScrollView ? this.height : documentHeight;
            return string.Format("RetroAppletView (Size: {0}x{1})", width, height);
        }

        public void Constructor(int width, int height)
        {
            base.Constructor(width, height);
            SetBorderColor(0x00000000);
            SetBackgroundColor(0x00000000);
            appletKit = process as AppletKit;
        }

        public Bitmap CreateBitmap(int width, int height, bool snap = false)
        {
            // The previous bitmap and sprite go back to the pool first, so only the newest bitmap
            // is kept.
            sandbox.ObjectPool.Free(bitmap);
            bitmap = null;
            sandbox.ObjectPool.Free(sprite);
            sprite = null;
            bitmap = sandbox.ObjectFactory.NewBitmap(width, height, thisId);
            sprite = sandbox.ObjectFactory.NewSprite(bitmap, thisId);
            sprite.Show();
            sprite.Center();
            if (snap)
            {
                // snap stretches the sprite to fill the view. For example, a 640 by 480 view with
                // a 320 by 240 bitmap scales by 2.0 on each axis.
                double ratioX = (double)this.width / width;
                double ratioY = (double)this.height / height;
                sprite.Scale(ratioX, ratioY);
            }
            return bitmap;
        }
        protected override void render(Ortho gl)
        {
            base.render(gl);
            // The sprite is drawn after the base view, so it sits on top of the background and
            // border.
            if (sprite != null)
            {
                sprite.VRender(sprite.LiquidClass, gl);
            }
        }
        protected override void renderChildren(Ortho gl)
        {
            gl.PushMatrix();
            // As in AppletView, a locked view ignores the scroll offsets.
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
            sandbox.ObjectPool.Free(bitmap);
            bitmap = null;
            sandbox.ObjectPool.Free(sprite);
            sprite = null;
            base.shutdown();
            appletKit = null;
        }
    }
}
