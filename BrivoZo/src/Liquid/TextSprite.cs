/*
 * Renders a caption in a font by drawing it into an owned bitmap that serves as the sprite image.
 * The Constructor stores caption and font, builds the bitmap, then runs Sprite's image constructor
 * on it. SetCaption and SetFont only clear inSync; the next render rebuilds the bitmap before
 * drawing, so changes appear at draw time.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class TextSprite : Sprite
    {
        protected string caption;
        protected Font font;
        protected Bitmap bitmap;

		public string Caption
		{
			get { return this.caption; }
		}

		public Font Font
		{
			get { return this.font; }
		}

        public TextSprite(Sandbox sandbox, int id) : base(sandbox, id)
        {

        }

        public override string Inspect()
        {
            return "TextSprite";
        }


        /// <summary>
        /// Order matters: refreshBitmap needs the font, and Constructor(bitmap) needs the bitmap it
        /// creates. A null font raises NullObject and nothing is set.
        /// </summary>
        public void Constructor(string caption, Font font)
        {
            if (font == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            this.caption = caption;

            SetFont(font);

            refreshBitmap();

            Constructor(bitmap);
        }

        /// <summary>
        /// Prepares the bitmap at the requested size: the first call creates it and makes it the
        /// sprite image, a new size resizes it and the drawn size, and the same size clears it to
        /// transparent. Each path then calls Reset and Blend and marks the sprite out of sync.
        /// </summary>
        protected void alloc(int width, int height)
        {
            // Create a bitmap part of the drawable object that is sized to the specified size.
            if (this.bitmap == null)
            {
                bitmap = this.sandbox.ObjectFactory.NewBitmap(width, height, this.thisId);

                SetImage(bitmap);
            }
            else if (width != this.bitmap.Width || height != this.bitmap.Height)
            {
                this.bitmap.Resize(width, height);

                this.vWidth = width;
                this.vHeight = height;
            }
            else
            {
                this.bitmap.Clear(0x00000000);
            }

            this.bitmap.Reset();
            this.bitmap.Blend();

			this.inSync = false;
        }

        protected void refreshBitmap()
        {
            // Two pixels are added to each measured side, e.g. a caption 40 wide in a 12-high font
            // gives a 42x14 bitmap with the text centred at (21,7).
            int width = font.GetWidth(caption) + 2;
            int height = font.GetFullHeight() + 2;

            alloc(width, height);

            uint ink = 0xFFFFFFFF;

            bitmap.SetFont(font);
            bitmap.Write();
            bitmap.Ink = ink;
            bitmap.Print(bitmap.Width / 2, bitmap.Height / 2, caption, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        public void SetCaption(string caption)
        {
            this.caption = caption;

			this.inSync = false;
        }

        public void SetFont(Font font)
        {
            if (font == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (this.font != font)
            {
                this.sandbox.ObjectPool.Free(this.font);

                this.font = null;
                this.font = this.sandbox.ObjectPool.Copy(font) as Font;

				this.inSync = false;
            }
        }

        protected override void render(Ortho gl)
        {
            if (!inSync)
            {
                refreshBitmap();

                // Set after refreshBitmap, because alloc clears inSync while rebuilding.
                inSync = true;
            }

            base.render(gl);
        }

        protected override void shutdown()
        {
            this.sandbox.ObjectPool.Free(this.font);
            this.font = null;

            this.sandbox.ObjectPool.Free(this.bitmap);
            this.bitmap = null;

            // Call base last.
            base.shutdown();
        }
    }

}
