/*
 * Shows a TextMap as a stretched bitmap. It keeps a pool copy of the map and sizes itself from the
 * map's Width and Height. Scale is taken from the tile set's pixel size divided by its tile size.
 * Each render refreshes the map, then stamps the part that starts at the map's SCX and SCY.
 */
using BrivoZo.Exec;

namespace BrivoZo.Liquid {

	/// <summary>Uses for display tile maps.</summary>
	/// <seealso cref="BrivoZo.Liquid.View"/>
	public class TextMapView : View {
		protected TextMap textMap;

		public TextMap TextMap { get { return textMap; } }

		
		public TextMapView(Sandbox sandbox, int id) : base(sandbox, id) {}

		public override string Inspect() { return string.Format("TextMapView (Size: {0}x{1})", width, height); }

		public void Constructor(TextMap textMap) {
			if(textMap == null) { RaiseError(ErrorCode.NullObject, ""); return; }
			// Must run before Constructor(width, height), whose setup uses textMap; init also
			// reads its TileSet.
			SetTextMap(textMap);

			Constructor(textMap.Width, textMap.Height);
			init();
		}

		private void init() {
			SetBorderColor(     0xff000000);
			SetBackgroundColor( 0xff000000);

			TileSet tiles = textMap.TileSet;
			int framebufferWidth =  tiles.PixelWidth;
			int framebufferHeight = tiles.PixelHeight;
			int tileWidth =         tiles.TileWidth;
			int tileHeight =        tiles.TileHeight;
			// For example, a 256-pixel-wide tile set with 8-pixel tiles scales x by 32.
			Scale((double)framebufferWidth / tileWidth, (double)framebufferHeight / tileHeight);
		}

		protected override void calcScrollBars() {
			viewWidth =               width;
			viewHeight =              height;
			if(hasHSB)       { viewHeight -= 17; }
			if(hasVSB)       { viewWidth -= 17;  }
			if(hasStatusBar) { viewHeight -= STATUSBAR;    }
			
			// Columns times tile width in pixels, or 0 while no map is held.
			documentWidth =           textMap != null ? (textMap.Columns * textMap.TileSet.TileWidth) : 0;
			hsbLeft =                 xOffset;
			hsbRight =                xOffset + viewWidth - 1;

			documentHeight =          textMap != null ? (textMap.Rows * textMap.TileSet.TileHeight) : 0;
			vsbTop =                  yOffset;
			vsbBottom =               yOffset + viewHeight - 1;

			updateScrollBars();
		}

		public void SetTextMap(TextMap textMap) {
			if(textMap == null) { RaiseError(ErrorCode.NullObject, ""); return; }
			if(this.textMap != textMap) {
				sandbox.ObjectPool.Free(this.textMap);
				this.textMap = null;
				this.textMap = sandbox.ObjectPool.Copy(textMap) as TextMap;
				// Clears inSync only when the map was replaced.
				inSync = false;
			}
		}

		protected override void render(Ortho gl) {
			// Refreshes the map before its bitmap is stamped.
			textMap.Refresh(false);
			base.render(gl);
			int scx = textMap.SCX, scy = textMap.SCY;
			float u1 = (float)scx / textMap.Width;       /* frame left */
			float v1 = (float)scy / textMap.Height;      /* frame top */

			// Texture coordinates are fractions of the map size. For example, SCX 16, map width
			// 256 and view width 128 give u1 = 0.0625 and u2 = 0.5625.
			float u2 = u1 + (float)this.width  / textMap.Width;
			float v2 = v1 + (float)this.height / textMap.Height;

			gl.Ink = 0xffffffff;
			gl.Stamp(x1, y1, textMap.Bitmap, width, height, u1, v1, u2, v2);
		}

		protected override void shutdown() {
			sandbox.ObjectPool.Free(textMap);
			textMap = null;
			base.shutdown();
		}
	}
}
