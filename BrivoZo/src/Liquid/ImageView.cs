/*
 * Displays one Image through an owned Sprite inside a View, with optional scrolling and zooming.
 * The constructor passes the image to sandbox.ObjectPool.Copy, builds the sprite, picks a plain or
 * scrolling base layout, and places the sprite for the current zoom. calcScrollBars then derives
 * the document size from image size times zoom. Wheel input scrolls vertically, or zooms when
 * Control is held, and each zoom step re-places the sprite and recalculates the scroll bars.
 * shutdown frees the image, shader and sprite through the pool.
 */
using BrivoZo.Sprockets;
using System;
using System.Linq;

namespace BrivoZo.Liquid
{
    public class ImageView : View
    {
        protected MenuBar menuBar;
        protected bool canZoom;
        protected double zoom;
        protected Image image;
        protected Shader shader;
        protected Sprite sprite;

        public double Zoom
        {
            get => zoom;
        }

        public Image Image
        {
            get => image;
        }

        public Shader Shader
        {
            get => shader;
        }

        public Sprite Sprite
        {
            get => sprite;
        }

        public ImageView(Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            int w = isScrollView ? documentWidth : width;
            int h = isScrollView ? documentHeight : height;
            return $"ImageView (Size: {w}x{h})";
        }

        public void Constructor(int width, int height, Image image, bool isScrollView, bool canZoom)
        {
            // A null image raises NullObject and returns before any base Constructor call, so the
            // view is left without a size or a sprite.
            if (image == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }
            this.image = sandbox.ObjectPool.Copy(image) as Image;
            image.Smooth(true);
            sprite = sandbox.ObjectFactory.NewSprite(image, thisId);
            this.canZoom = canZoom;
            zoom = 1;
            // The plain layout is used only when scrolling is not requested and the image fits. A
            // 640x480 view given an 800x600 image gets an 800x600 document even with isScrollView
            // false.
            if (!isScrollView && width >= image.Width && height >= image.Height)
                Constructor(width, height);
            else
                Constructor(width, height, image.Width, image.Height);
            SetBorderColor(0xFF000000);
            SetBackgroundColor(0xFF101010);
            sprite.Show();
            // At zoom 1 an 800x600 image puts the sprite at (400, 300).
            int x = (int)Math.Round(image.Width * zoom / 2);
            int y = (int)Math.Round(image.Height * zoom / 2);
            sprite.Move(x, y);
            sprite.Scale(zoom);
        }

        protected override void calcScrollBars()
        {
            viewWidth = width;
            viewHeight = height;
            // Each present scroll bar takes 17 pixels off the visible area, and the hsb/vsb ranges
            // span that area in document coordinates. Width 300 with a vertical bar and xOffset 50
            // gives hsbLeft 50 and hsbRight 332. An 800-pixel-wide image at zoom 1.5 gives
            // documentWidth 1200.
            if (hasHSB)
                viewHeight -= 17;
            if (hasVSB)
                viewWidth -= 17;
            if (hasStatusBar)
                viewHeight -= STATUSBAR;
            documentWidth = sprite != null ? (int)Math.Round(image.Width * zoom) : 0;
            hsbLeft = xOffset;
            hsbRight = xOffset + viewWidth - 1;
            documentHeight = sprite != null ? (int)Math.Round(image.Height * zoom) : 0;
            vsbTop = yOffset;
            vsbBottom = yOffset + viewHeight - 1;
            updateScrollBars();
        }

        public override void AttachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            base.AttachMenus(menuBar, toolBar);

        }

        public override void DetachMenus(MenuBar menuBar, ToolBar toolBar)
        {
            base.DetachMenus(menuBar, toolBar);

        }

        public void CanZoom(bool canZoom)
        {
            this.canZoom = canZoom;
        }

        public void SetImage(Image image)
        {
            if (image == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }
            // Passing the current image does nothing. Otherwise the old pooled copy is freed
            // before the new one is copied, and the sprite keeps its position.
            if (this.image != image)
            {
                sandbox.ObjectPool.Free(this.image);
                this.image = null;
                this.image = sandbox.ObjectPool.Copy(image) as Image;
                sprite.SetImage(image);
                calcScrollBars();
            }
        }

        public void SetShader(Shader shader)
        {
            if (shader == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }
            if (this.shader != shader)
            {
                sandbox.ObjectPool.Free(this.shader);
                this.shader = null;
                this.shader = sandbox.ObjectPool.Copy(shader) as Shader;
                sprite.SetShader(shader);
            }
        }

        public void ZoomIn(double factor)
        {
            if (canZoom)
            {
                // The limit is checked before adding, so zoom 4.95 plus 0.1 reaches 5.05. After
                // that, calls leave zoom unchanged but still re-place the sprite and recalculate.
                if (zoom < 5)
                    zoom += factor;
                int x = (int)Math.Round(image.Width * zoom / 2);
                int y = (int)Math.Round(image.Height * zoom / 2);
                sprite.Move(x, y);
                sprite.Scale(zoom);
                calcScrollBars();
            }
        }

        public void ZoomOut(double factor)
        {
            if (canZoom)
            {
                // The same pattern applies downwards: 0.55 minus 0.1 gives 0.45, after which zoom
                // stays put.
                if (zoom > 0.5)
                    zoom -= factor;
                int x = (int)Math.Round(image.Width * zoom / 2);
                int y = (int)Math.Round(image.Height * zoom / 2);
                sprite.Move(x, y);
                sprite.Scale(zoom);
                calcScrollBars();
            }
        }

        public override void onMouseWheel(Object from, Object to, int delta)
        {
            if (to == this || to == sprite)
            {
                if (!Input.ControlKey)
                {
                    // Each wheel unit moves yOffset by 100 pixels, and only the lower bound 0 is
                    // enforced here. Wheel events aimed at other targets are not passed to base.
                    yOffset -= delta * 10 * 10;
                    if (yOffset < 0)
                        yOffset = 0;
                    calcScrollBars();
                }
                else
                {
                    if (delta < 0)
                        ZoomOut(0.1);
                    else if (delta > 0)
                        ZoomIn(0.1);
                }
            }
        }

        protected override void messageHandler(Message message)
        {
            base.messageHandler(message);
        }

        protected override void shutdown()
        {
            // Pooled objects are freed before base.shutdown. shader is still null here if
            // SetShader was never called.
            sandbox.ObjectPool.Free(image);
            image = null;
            sandbox.ObjectPool.Free(shader);
            shader = null;
            sandbox.ObjectPool.Free(sprite);
            sprite = null;
            base.shutdown();
            menuBar = null;
        }
    }
}
