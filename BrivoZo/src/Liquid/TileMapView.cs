/*
 * Shows part of a TileMap's bitmap inside a scrollable View. Either constructor stores a pooled
 * copy of the map through SetTileMap, sizes the view from the map's Width and Height or from given
 * values, then runs init to scale by the tile set's pixel-to-tile ratio. calcScrollBars sizes the
 * document from rows and columns times tile size. render turns the map's SCX/SCY scroll into
 * texture coordinates on each draw. The view owns its pooled copy and frees it on replacement and
 * at shutdown.
 */
using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid {
    public class TileMapView : View {
        protected TileMap tileMap;
        public TileMap TileMap {
            get {
                return this.tileMap;
            }
        }

        public TileMapView(Sandbox sandbox, int id) : base(sandbox, id) {

        }

        public override string Inspect() {
            return string.Format("TileMapView (Size: {0}x{1})", width, height);
        }

        public void Constructor(TileMap tileMap) {
            if (tileMap == null) {
                RaiseError(ErrorCode.NullObject);

                return;
            }

            // SetTileMap must come before init, which reads this.tileMap.TileSet.
            SetTileMap(tileMap);

            Constructor(tileMap.Width, tileMap.Height);

            init();
        }

        public void Constructor(int width, int height, TileMap tileMap) {
            if (tileMap == null) {
                RaiseError(ErrorCode.NullObject);

                return;
            }

            SetTileMap(tileMap);

            Constructor(width, height);

            init();
        }

        private void init() {
            SetBorderColor(ColorTypes.Black.CastToUInt());
            SetBackgroundColor(ColorTypes.Black.CastToUInt());

            TileSet tileSet = this.tileMap.TileSet;

            int pw = tileSet.PixelWidth, ph = tileSet.PixelHeight;
            int tw = tileSet.TileWidth, th = tileSet.TileHeight;

            // Example: PixelWidth 32 and TileWidth 16 give a horizontal scale of 2.0.
            Scale((double) pw / (double) tw, (double) ph / (double) th);
        }

        protected override void calcScrollBars() {
            viewWidth = width;
            viewHeight = height;
            if (hasHSB) {
                viewHeight -= 17;
            }
            if (hasVSB) {
                viewWidth -= 17;
            }
            if (hasStatusBar) {
                viewHeight -= STATUSBAR;
            }
            // With no map the document is 0 by 0; for example, 40 columns of 16-pixel tiles make
            // it 640 wide.
            documentWidth = tileMap != null ? (tileMap.Columns * tileMap.TileSet.TileWidth) : 0;
            hsbLeft = xOffset;
            hsbRight = xOffset + viewWidth - 1;
            documentHeight = tileMap != null ? (tileMap.Rows * tileMap.TileSet.TileHeight) : 0;
            vsbTop = yOffset;
            vsbBottom = yOffset + viewHeight - 1;
            updateScrollBars();
        }

        public void SetTileMap(TileMap tileMap) {
            if (tileMap == null) {
                RaiseError(ErrorCode.NullObject);

                return;
            }

            // Passing the map already held does nothing. Otherwise the old copy goes back to the
            // pool and the view keeps its own copy, not the caller's object.
            if (this.tileMap != tileMap) {
                this.sandbox.ObjectPool.Free(this.tileMap);
                this.tileMap = null;
                this.tileMap = this.sandbox.ObjectPool.Copy(tileMap) as TileMap;
                inSync = false;
            }
        }

        protected override void render(Ortho gl) {
            if (!tileMap.DoubleBuffered) {
                tileMap.Refresh();
            }

            base.render(gl);

            int scx = tileMap.SCX;
            int scy = tileMap.SCY;
            // u and v are fractions of the map's Width and Height. SCX 32 on a 256-wide map gives
            // u1 = 0.125, and a 128-wide view adds 0.5, giving u2 = 0.625.
            float u1 = (float) scx / (float) tileMap.Width;
            float v1 = (float) scy / (float) tileMap.Height;
            float u2 = u1 + (float) width / (float) tileMap.Width;
            float v2 = v1 + (float) height / (float) tileMap.Height;

            gl.Ink = ColorTypes.White.CastToUInt();
            gl.Stamp(x1, y1, tileMap.Bitmap, width, height, u1, v1, u2, v2, false);
        }
        
        protected override void shutdown() {
            this.sandbox.ObjectPool.Free(this.tileMap);
            this.tileMap = null;

            base.shutdown();
        }
    }
}
