/*
 * Shows a fixed-size view into a tile map that follows the map's scroll position. The sprite keeps
 * a pooled copy of the map and uses the map's bitmap as its image. Each render refreshes the map
 * when it is not double buffered, points the texture window at the scroll offset, stamps the map's
 * background through it, and then lets Sprite.render draw the image with the same window over
 * that.
 */
using System;

using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class TileMapSprite : Sprite
    {
        protected TileMap tileMap;

		public TileMap TileMap
		{
			get { return this.tileMap; }
		}

        public TileMapSprite(Sandbox sandbox, int id) : base(sandbox, id)
        {

        }

        public override string Inspect()
        {
            return "TileMapSprite";
        }


        public void Constructor(TileMap tileMap)
        {
            if (tileMap == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            Constructor(tileMap.Bitmap);

            SetTileMap(tileMap);
        }

        /// <summary>
        /// Like the single-argument overload, then sets the drawn size to the given width and
        /// height; the collision radius keeps the value derived from the bitmap size.
        /// </summary>
        public void Constructor(int width, int height, TileMap tileMap)
        {
            if (tileMap == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            Constructor(tileMap.Bitmap);

            SetTileMap(tileMap);

            this.vWidth = width;
            this.vHeight = height;
        }


        /// <summary>
        /// Frees the previous map, stores a pooled copy and makes the map's bitmap the sprite
        /// image; null raises NullObject and the same map changes nothing.
        /// </summary>
        public void SetTileMap(TileMap tileMap)
        {
            if (tileMap == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (this.tileMap != tileMap)
            {
                this.sandbox.ObjectPool.Free(this.tileMap);

                this.tileMap = null;

				this.tileMap = this.sandbox.ObjectPool.Copy(tileMap) as TileMap;

                SetImage(tileMap.Bitmap);
            }
        }

        protected override void render(Ortho gl)
        {
			// Maps that are not double buffered are refreshed on every render; double-buffered
			// ones are drawn as they stand.
			if (!tileMap.DoubleBuffered)
				tileMap.Refresh();

            Bitmap bitmap = this.tileMap.Background;

            int x = tileMap.SCX;
            int y = tileMap.SCY;
            int x1 = -(int)Math.Round(this.vWidth * this.anchorX);
            int y1 = -(int)Math.Round(this.vHeight * this.anchorY);
            int x2 = x1 + this.vWidth;
            int y2 = y1 + this.vHeight;

            // The window starts at the scroll position and spans the drawn size, e.g. scroll y 64
            // on a 512-high map with height 128 gives 0.125 to 0.375. The fields are set so
            // base.render reuses this window.
            this.tx1 = (float)x / tileMap.Width;
            this.ty1 = (float)y / tileMap.Height;
            this.tx2 = this.tx1 + (float)vWidth / tileMap.Width;
            this.ty2 = this.ty1 + (float)vHeight / tileMap.Height;

            float tx1 = !mirrorX ? this.tx1 : this.tx2;
            float ty1 = !mirrorY ? this.ty1 : this.ty2;
            float tx2 = !mirrorX ? this.tx2 : this.tx1;
            float ty2 = !mirrorY ? this.ty2 : this.ty1;

            gl.Ink = 0xFFFFFFFF;
            gl.Stamp(shader, x1, y1, bitmap, vWidth, vHeight, tx1, ty1, tx2, ty2);

            // Draws the map's bitmap over the background with the same window, along with outline,
            // collision circle and ghost rectangle.
            base.render(gl);
        }

        protected override void shutdown()
        {
            this.sandbox.ObjectPool.Free(this.tileMap);
            this.tileMap = null;

            // Call base last.
            base.shutdown();
        }
    }

}
