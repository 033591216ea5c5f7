/*
 * Draws a textured rectangle for a graphic element and tests circle collisions against other
 * sprites. It holds a pooled image and shader, a window into the image as normalised texture
 * coordinates, a drawn size in pixels and an anchor point. One of the Constructor overloads must
 * run first; both call the base Constructor(), pick the sandbox's "default" shader and reset the
 * window to the whole image. SetImage, SelectSubTexture and SetTextureCoordinates change the
 * window and size, image events keep the size in step, and render draws from this state each
 * frame. shutdown returns image and shader to the object pool.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class Sprite : GraphicElement
    {
        protected Image image;
        protected Shader shader;
        protected String subTexture;

        /// <summary>
        /// Texture window as fractions 0..1 of the image, where (0,0,1,1) is the whole image;
        /// render swaps the pairs when mirroring.
        /// </summary>
        protected float tx1, ty1, tx2, ty2;
        /// <summary>
        /// Pixel size the window is drawn at; it also sets the anchor offset in render and the
        /// collision radius.
        /// </summary>
        protected int vWidth, vHeight;
        /// <summary>
        /// Fractions of the drawn size placed at the element's origin: 0.5 centres the sprite, 0
        /// puts its left or top edge there.
        /// </summary>
        protected float anchorX, anchorY;
        protected bool mirrorX, mirrorY;
        protected bool showOutline;
        protected bool showCollisionCircle;
        /// <summary>
        /// Unscaled radius in pixels; Intersect, Inside and Touch multiply it by the larger of the
        /// sprite's x-scale and y-scale.
        /// </summary>
        protected int collisionRadius;

		public Image Image
		{
			get { return this.image; }
		}

		public String SubTexture
		{
			get { return this.subTexture; }
		}

		public float TX1
		{
			get { return this.tx1; }
		}

		public float TY1
		{
			get { return this.ty1; }
		}

		public float TX2
		{
			get { return this.tx2; }
		}

		public float TY2
		{
			get { return this.ty2; }
		}

		public int Width
		{
			get { return this.vWidth; }
		}

		public int Height
		{
			get { return this.vHeight; }
		}

        public float AnchorX
		{
			get { return this.anchorX; }
			// Clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0.
			set { this.anchorX = Util.Clamp(value, 0, 1); }
		}

        public float AnchorY
		{
			get { return this.anchorY; }
			set { this.anchorY = Util.Clamp(value, 0, 1); }
		}

        public bool MirrorX
		{
			get { return this.mirrorX; }
			set { this.mirrorX = value; }
		}

        public bool MirrorY
		{
			get { return this.mirrorY; }
			set { this.mirrorY = value; }
		}

        public bool ShowOutline
		{
			set { this.showOutline = value; }
		}

        public bool ShowCollisionCircle
		{
			set { this.showCollisionCircle = value; }
		}

        public int CollisionCircle
		{
			get { return this.collisionRadius; }
			set { this.collisionRadius = value; }
		}

        public Sprite(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return string.Format("Sprite (Resolution: {0}x{1})", this.vWidth, this.vHeight);
        }


        /// <summary>
        /// Builds the sprite on a new blank image of the given size from the object factory,
        /// passing this element's id, and listens to that image's rescale and resize events so the
        /// drawn size follows it.
        /// </summary>
        public void Constructor(int width, int height)
        {
            Constructor();

            // Create an empty image sized to the specified size.
			this.image = this.sandbox.ObjectFactory.NewImage(width, height, thisId);
			SubscribeEvent(this.image, "imageRescaled");
			SubscribeEvent(this.image, "imageResized");

            Shader shader = this.sandbox.GetResourceShader("default");

            SetShader(shader);

            this.subTexture = null;

            this.tx1 = 0;
            this.ty1 = 0;
            this.tx2 = 1;
            this.ty2 = 1;

            this.vWidth = this.image.Width;
            this.vHeight = this.image.Height;

            this.anchorX = 0.5f;
            this.anchorY = 0.5f;

            this.mirrorX = false;
            this.mirrorY = false;

            this.showOutline = false;
            this.showCollisionCircle = false;

            // Half the larger side less one pixel, with integer halves: 64x32 gives max(32,16)-1 =
            // 31.
            this.collisionRadius = Math.Max(vWidth / 2, vHeight / 2) - 1;
        }

        /// <summary>
        /// Same setup as the size overload, but the image goes through SetImage, which stores a
        /// pooled copy and subscribes to its events. A null image raises NullObject and returns
        /// before any setup.
        /// </summary>
        public void Constructor(Image image)
        {
            if (image == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            Constructor();

			SetImage(image);

            Shader shader = this.sandbox.GetResourceShader("default");

            SetShader(shader);

            this.subTexture = null;

            this.tx1 = 0;
            this.ty1 = 0;
            this.tx2 = 1;
            this.ty2 = 1;

            this.vWidth = image.Width;
            this.vHeight = image.Height;

            this.anchorX = 0.5f;
            this.anchorY = 0.5f;

            this.mirrorX = false;
            this.mirrorY = false;

            this.showOutline = false;
            this.showCollisionCircle = false;

            this.collisionRadius = Math.Max(vWidth / 2, vHeight / 2) - 1;
        }

        /// <summary>
        /// True when the scaled collision circles overlap. Positions come from attributes cast to
        /// int. Example: sprites at (0,0) and (30,40) are 50 apart; radii 31 and 15 at scale 1 sum
        /// to 46, so the result is false, while scale 2 on this sprite gives 62+15 = 77 and true.
        /// </summary>
        public bool Intersect(Sprite otherSprite)
        {
            int thisX = GetAttribute("x-position").CastToInt();
            int thisY = GetAttribute("y-position").CastToInt();
            int r1 = this.collisionRadius;
            double scale1 = Math.Max(GetAttribute("x-scale").CastToDouble(), GetAttribute("y-scale").CastToDouble());

            int otherX = otherSprite.GetAttribute("x-position").CastToInt();
            int otherY = otherSprite.GetAttribute("y-position").CastToInt();
            int r2 = otherSprite.CollisionCircle;
            double scale2 = Math.Max(otherSprite.GetAttribute("x-scale").CastToDouble(), otherSprite.GetAttribute("y-scale").CastToDouble());

            var distance = Math.Sqrt(Math.Pow(thisX - otherX, 2) + Math.Pow(thisY - otherY, 2));
            var r = r1 * scale1 + r2 * scale2;

            // Strictly less, so circles that just touch do not count here; Touch covers that case.
            return (distance < r);
        }

        /// <summary>
        /// Sets anchorX straight from the alignment without the property's clamp; any other enum
        /// value leaves it unchanged.
        /// </summary>
        public void HAlign(HorizontalAlignment horizontalAlignment)
        {
            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    this.anchorX = 0;
                    break;
                case HorizontalAlignment.Center:
                    this.anchorX = 0.5f;
                    break;
                case HorizontalAlignment.Right:
                    this.anchorX = 1;
                    break;
            }
        }

        /// <summary>
        /// True when this sprite's scaled circle lies within the other's, that is when the centre
        /// distance plus this radius does not exceed the other radius. Example: other radius 50 and
        /// this 10, both at scale 1, give r = 40, so centres 40 apart count and 41 do not.
        /// </summary>
        public bool Inside(Sprite otherSprite)
        {
            int thisX = GetAttribute("x-position").CastToInt();
            int thisY = GetAttribute("y-position").CastToInt();
            int r1 = this.collisionRadius;
            double scale1 = Math.Max(GetAttribute("x-scale").CastToDouble(), GetAttribute("y-scale").CastToDouble());

            int otherX = otherSprite.GetAttribute("x-position").CastToInt();
            int otherY = otherSprite.GetAttribute("y-position").CastToInt();
            int r2 = otherSprite.CollisionCircle;
            double scale2 = Math.Max(otherSprite.GetAttribute("x-scale").CastToDouble(), otherSprite.GetAttribute("y-scale").CastToDouble());

            var distance = Math.Sqrt(Math.Pow(thisX - otherX, 2) + Math.Pow(thisY - otherY, 2));
            var r = r2 * scale2 - r1 * scale1;

            return (distance <= r);
        }

        public bool HasSubTexture(string name)
        {
            return this.image.HasSubTexture(name);
        }

        public List<string> GetSubTextureNames()
        {
            return this.image.GetSubTextureNames();
        }


        public void SelectSubTexture(string name)
        {
            // Names are matched and stored in lower case, so any casing selects the same
            // sub-texture.
            name = name.ToLower();

            if (!HasSubTexture(name))
            {
                // An unknown name raises ItemNotFound and leaves the window, size and current name
                // unchanged.
                RaiseError(ErrorCode.ItemNotFound, name);

                return;
            }

            Image.SubTexture st = this.image.GetSubTexture(name);

            int x = st.X;
            int y = st.Y;
            int w = st.Width;
            int h = st.Height;
            
            int x1 = x;
            int y1 = y;
            // The end edge is exclusive, for example x 16 and w 16 in a 64-wide image give tx1
            // 0.25 and tx2 0.5.
            int x2 = x + w;
            int y2 = y + h;

            this.tx1 = (float)x1 / this.image.Width;
            this.ty1 = (float)y1 / this.image.Height;
            this.tx2 = (float)x2 / this.image.Width;
            this.ty2 = (float)y2 / this.image.Height;

            // The drawn size becomes the sub-texture's pixel size; collisionRadius is left as it
            // was.
            this.vWidth = w;
            this.vHeight = h;

            this.subTexture = name;
        }

        /// <summary>
        /// Resets the window to the whole image at its full size and clears the selected name.
        /// </summary>
        public void SelectSubTextureFull()
        {
            this.tx1 = 0;
            this.ty1 = 0;
            this.tx2 = 1;
            this.ty2 = 1;

            this.vWidth = this.image.Width;
            this.vHeight = this.image.Height;

            this.subTexture = null;
        }

        /// <summary>
        /// Swaps in a pooled copy of the image, moves the rescale and resize subscriptions and
        /// recomputes size and collision radius. Passing the current image does nothing, and the
        /// texture window is not reset either way.
        /// </summary>
        public void SetImage(Image image)
        {
            if (image == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

			if (this.image != image)
			{
				if (this.image != null)
				{
					UnsubscribeEvent(this.image, "imageRescaled");
					UnsubscribeEvent(this.image, "imageResized");
				}

				this.sandbox.ObjectPool.Free(this.image);

                this.image = null;
				
                this.image = this.sandbox.ObjectPool.Copy(image) as Image;

				SubscribeEvent(image, "imageRescaled");
				SubscribeEvent(image, "imageResized");

				this.vWidth = image.Width;
				this.vHeight = image.Height;

				this.collisionRadius = Math.Max(vWidth / 2, vHeight / 2) - 1;
			}
        }

        /// <summary>
        /// Frees the old shader to the pool and stores a pooled copy of the new one; the same
        /// shader again changes nothing and null raises NullObject.
        /// </summary>
        public void SetShader(Shader shader)
        {
            if (shader == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (this.shader != shader)
            {
                this.sandbox.ObjectPool.Free(this.shader);
                
                this.shader = null;
				
                this.shader = this.sandbox.ObjectPool.Copy(shader) as Shader;
            }
        }

        /// <summary>
        /// Changes only the window; drawn size and collision radius stay, so the new window is
        /// stretched to the current size.
        /// </summary>
        public void SetTextureCoordinates(float tx1, float ty1, float tx2, float ty2)
        {
            this.tx1 = tx1;
            this.ty1 = ty1;
            this.tx2 = tx2;
            this.ty2 = ty2;
        }

        /// <summary>
        /// Sets window and drawn size together and recomputes the collision radius from the new
        /// size.
        /// </summary>
        public void SetTextureCoordinates(float tx1, float ty1, float tx2, float ty2, int vWidth, int vHeight)
        {
            this.tx1 = tx1;
            this.ty1 = ty1;
            this.tx2 = tx2;
            this.ty2 = ty2;
            this.vWidth = vWidth;
            this.vHeight = vHeight;
            this.collisionRadius = Math.Max(vWidth / 2, vHeight / 2) - 1;
        }

        /// <summary>
        /// True when the centre distance and the summed scaled radii round to the same whole
        /// number, e.g. 49.6 and 50 both give 50. Math.Round rounds halves to even by default, so
        /// 50.5 becomes 50.
        /// </summary>
        public bool Touch(Sprite otherSprite)
        {
            int thisX = GetAttribute("x-position").CastToInt();
            int thisY = GetAttribute("y-position").CastToInt();
            int r1 = this.collisionRadius;
            double scale1 = Math.Max(GetAttribute("x-scale").CastToDouble(), GetAttribute("y-scale").CastToDouble());
            
            int otherX = otherSprite.GetAttribute("x-position").CastToInt();
            int otherY = otherSprite.GetAttribute("y-position").CastToInt();
            int r2 = otherSprite.CollisionCircle;
            double scale2 = Math.Max(otherSprite.GetAttribute("x-scale").CastToDouble(), otherSprite.GetAttribute("y-scale").CastToDouble());

            var distance = Math.Sqrt(Math.Pow(thisX - otherX, 2) + Math.Pow(thisY - otherY, 2));
            var r = r1 * scale1 + r2 * scale2;

            return (Math.Round(distance) == Math.Round(r));
        }

        public void VAlign(VerticalAlignment verticalAlignment)
        {
            switch (verticalAlignment)
            {
                case VerticalAlignment.Top:
                    this.anchorY = 0;
                    break;
                case VerticalAlignment.Center:
                    this.anchorY = 0.5f;
                    break;
                case VerticalAlignment.Bottom:
                    this.anchorY = 1;
                    break;
            }
        }

        protected override void eventHandler(Event evt)
        {
            base.eventHandler(evt);

			// Either image event resets the drawn size to the full image size; the texture window
			// is left as is.
			if (evt.Type == "imageRescaled" || evt.Type == "imageResized")
			{
				this.vWidth = image.Width;
				this.vHeight = image.Height;
			}
        }

        protected override void render(Ortho gl)
        {
            // Offsets that put the anchor at the origin: width 64 with anchorX 0.5 gives x1 -32
            // and x2 32, with anchorX 1 gives -64 and 0.
            int x1 = -(int)Math.Round(vWidth * anchorX);
            int y1 = -(int)Math.Round(vHeight * anchorY);
            int x2 = x1 + vWidth;
            int y2 = y1 + vHeight;

            // Mirroring swaps each coordinate pair so the window is sampled back to front.
            float tx1 = !mirrorX ? this.tx1 : this.tx2;
            float ty1 = !mirrorY ? this.ty1 : this.ty2;
            float tx2 = !mirrorX ? this.tx2 : this.tx1;
            float ty2 = !mirrorY ? this.ty2 : this.ty1;
            
            gl.Ink = 0xFFFFFFFF;
            gl.Stamp(shader, x1, y1, image, vWidth, vHeight, tx1, ty1, tx2, ty2);

            if (showOutline)
            {
                gl.Ink = 0xFF000000;
                // The outline starts one pixel outside the top-left corner of the drawn area.
                gl.Rectangle(x1 - 1, y1 - 1, x2, y2);
            }

            if (showCollisionCircle)
            {
                // The circle is centred on the drawn area and drawn with the unscaled radius.
                int cx = x1 + vWidth / 2;
                int cy = y1 + vHeight / 2;

                gl.Ink = BrivoZo.Sprockets.Color.Negative(BrivoZo.Sprockets.Color.Plasma);
                gl.LineWidth(4);
                gl.Circle(cx, cy, this.collisionRadius);
                gl.LineWidth(1);
            }

            Shader defaultShader = sandbox.GetResourceShader("default");

            // The ghost rectangle over the drawn area is added only when a shader other than the
            // sandbox's default is in use.
            if (this.shader != defaultShader)
            {
                gl.GhostRectangle(x1, y1, x2 - 1, y2 - 1);
            }
        }

        protected override void shutdown()
        {
            this.sandbox.ObjectPool.Free(this.image);
            this.image = null;

            this.sandbox.ObjectPool.Free(this.shader);
            this.shader = null;

            // Call base last.
            base.shutdown();
        }

    }

}
