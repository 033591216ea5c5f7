/*
 * Shows a scrolling view of a text map: the sprite keeps a pooled copy of the map and uses the
 * map's bitmap as its image. Each render refreshes the map, points the texture window at the map's
 * scroll offset, stamps the map's background bitmap through that window, then lets Sprite.render
 * draw the image over it with the same window, plus outline and collision circle.
 */
using System;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class TextMapSprite : Sprite
    {
        protected TextMap textMap;

		public TextMap TextMap
		{
			get { return this.textMap; }
		}

        public TextMapSprite(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "TextMapSprite";
        }

        /// <summary>
        /// Runs the image constructor on the map's bitmap first, then stores the map; a null map
        /// raises NullObject before either.
        /// </summary>
        public void Constructor(TextMap textMap)
        {
            if (textMap == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            Constructor(textMap.Bitmap);

            SetTextMap(textMap);
        }

        /// <summary>
        /// Frees the previous map, stores a pooled copy of the new one and makes its bitmap the
        /// sprite image; the same map again changes nothing.
        /// </summary>
        public void SetTextMap(TextMap textMap)
        {
            if (textMap == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (this.textMap != textMap)
            {
                this.sandbox.ObjectPool.Free(this.textMap);

                this.textMap = null;

				this.textMap = this.sandbox.ObjectPool.Copy(textMap) as TextMap;

                SetImage(textMap.Bitmap);
            }
        }

        protected override void render(Ortho gl)
        {
            textMap.Refresh(false);

            Bitmap bitmap = this.textMap.Background;

            int x = textMap.SCX;
            int y = textMap.SCY;
            int x1 = -(int)Math.Round(this.vWidth * this.anchorX);
            int y1 = -(int)Math.Round(this.vHeight * this.anchorY);
            int x2 = x1 + this.vWidth;
            int y2 = y1 + this.vHeight;

            // The window starts at the scroll position and spans the drawn size, e.g. scroll x 32
            // on a 256-wide map with width 128 gives 0.125 to 0.625. It is written to the fields
            // so base.render uses the same window.
            this.tx1 = (float)x / textMap.Width;
            this.ty1 = (float)y / textMap.Height;
            this.tx2 = this.tx1 + (float)vWidth / textMap.Width;
            this.ty2 = this.ty1 + (float)vHeight / textMap.Height;

            float tx1 = !mirrorX ? this.tx1 : this.tx2;
            float ty1 = !mirrorY ? this.ty1 : this.ty2;
            float tx2 = !mirrorX ? this.tx2 : this.tx1;
            float ty2 = !mirrorY ? this.ty2 : this.ty1;

            gl.Ink = 0xFFFFFFFF;
            gl.Stamp(shader, x1, y1, bitmap, vWidth, vHeight, tx1, ty1, tx2, ty2);

            base.render(gl);
        }

        protected override void shutdown()
        {
            this.sandbox.ObjectPool.Free(this.textMap);
            this.textMap = null;

            // Call base last.
            base.shutdown();
        }
    }

}
