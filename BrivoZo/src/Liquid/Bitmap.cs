using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid {
    /// <summary>
    /// An image to draw on: a software rasterizer writing into the image's pixels (0xAABBGGRR).
    /// Every drawing call goes through plot, which keeps to the clip rectangle, combines the
    /// colour with the pixel under it by the pixel operator and writes only the bits of the pixel
    /// mask. Lines follow the stipple (bit n set: the n-th pixel of 32 is drawn); pattern fills
    /// take their colours from the pattern tinted by the ink, leaving its transparent pixels out.
    /// Corners are inclusive.
    /// </summary>
    public class Bitmap : Image {
        protected uint ink;
        protected PixelOperator pixelOperator;
        protected uint pixelMask;
        protected uint lineStipple;
        protected int stippleStep;
        protected Bitmap pattern;
        protected TileSet tileSet;
        protected Font font;
        protected int clipX1, clipY1, clipX2, clipY2;

        /// <summary>
        /// The blit transform from source to target: x' = a x + c y + e, y' = b x + d y + f.
        /// </summary>
        protected double a, b, c, d, e, f;

        public uint Ink {
            get => ink;
            set => ink = value;
        }

        public PixelOperator PixelOperator {
            get => pixelOperator;
            set => pixelOperator = value;
        }

        public uint PixelMask {
            get => pixelMask;
            set => pixelMask = value;
        }

        public uint LineStipple {
            get => lineStipple;
            set => lineStipple = value;
        }

        public TileSet TileSet => tileSet;
        public Font Font => font;

        public Bitmap(Exec.Sandbox sandbox, int id) : base(sandbox, id) {}

        public override string Inspect() {
            return glTexture == null ? "Bitmap" : $"Bitmap (Resolution: {Width}x{Height})";
        }

        public void Constructor() {
            base.Constructor();
            Reset();
        }

        public void Constructor(int width, int height) {
            base.Constructor(width, height);
            Reset();
        }

        public void Constructor(string path) {
            base.Constructor(path);
            Reset();
        }

        public void Constructor(string path, int size) {
            base.Constructor(path, size);
            Reset();
        }

        public void Constructor(string path, int width, int height) {
            base.Constructor(path, width, height);
            Reset();
        }

        /// <summary>
        /// Copies the pixels; the drawing state starts fresh.
        /// </summary>
        public void Constructor(Bitmap bitmap) {
            base.Constructor(bitmap);
            Reset();
        }

        /// <summary>
        /// Restores white ink, Write, the full mask and stipple, the whole image as clip and the
        /// identity blit transform. Pattern, tile set and font are kept.
        /// </summary>
        public void Reset() {
            ink = 0xFFFFFFFF;
            pixelOperator = PixelOperator.Write;
            pixelMask = uint.MaxValue;
            lineStipple = uint.MaxValue;
            clipX1 = 0;
            clipY1 = 0;
            clipX2 = int.MaxValue;
            clipY2 = int.MaxValue;
            BlitReset();
        }

        public void Blend() {
            pixelOperator = PixelOperator.Blend;
        }

        public void Write() {
            pixelOperator = PixelOperator.Write;
        }

        /// <summary>
        /// The bitmap holds its own pool copy of the pattern, tile set and font.
        /// </summary>
        public void SetPattern(Bitmap pattern) {
            if (pattern == this.pattern) return;
            sandbox.ObjectPool.Free(this.pattern);
            this.pattern = sandbox.ObjectPool.Copy(pattern) as Bitmap;
        }

        public void SetTileSet(TileSet tileSet) {
            if (tileSet == this.tileSet) return;
            sandbox.ObjectPool.Free(this.tileSet);
            this.tileSet = sandbox.ObjectPool.Copy(tileSet) as TileSet;
        }

        public void SetFont(Font font) {
            if (font == this.font) return;
            sandbox.ObjectPool.Free(this.font);
            this.font = sandbox.ObjectPool.Copy(font) as Font;
        }

        /// <summary>
        /// Drawing keeps inside the rectangle; the corners may come in either order.
        /// </summary>
        public void Clip(int x1, int y1, int x2, int y2) {
            if (x1 > x2) Util.Swap(ref x1, ref x2);
            if (y1 > y2) Util.Swap(ref y1, ref y2);
            clipX1 = Math.Max(x1, 0);
            clipY1 = Math.Max(y1, 0);
            clipX2 = x2;
            clipY2 = y2;
        }

        #region Pixels

        internal static uint channels(uint p, uint q, Func<int, int, int> fn) {
            uint r = 0;
            for (int s = 0; s < 32; s += 8) {
                r |= (uint) (fn((int) (p >> s) & 255, (int) (q >> s) & 255) & 255) << s;
            }

            return r;
        }

        internal static uint multiply(uint p, uint q) {
            return channels(p, q, (x, y) => x * y / 255);
        }

        internal static uint withAlpha(uint color, int alpha) {
            return (color & 0x00FFFFFF) | ((uint) alpha << 24);
        }

        /// <summary>
        /// src over dst by src's alpha.
        /// </summary>
        internal static uint blend(uint dst, uint src) {
            int sa = (int) (src >> 24);
            if (sa == 255) return src;
            if (sa == 0) return dst;
            int da = (int) (dst >> 24);
            uint rgb = 0;
            for (int s = 0; s < 24; s += 8) {
                int x = (int) (dst >> s) & 255, y = (int) (src >> s) & 255;
                rgb |= (uint) ((x + (y - x) * sa / 255) & 255) << s;
            }
            return rgb | ((uint) (sa + da * (255 - sa) / 255) << 24);
        }

        /// <summary>
        /// A colour from red, green and blue in 0..1 and an alpha in 0..255.
        /// </summary>
        internal static uint rgb(double r, double g, double b, uint alpha = 255) {
            Func<double, uint> level = v => (uint) Math.Max(0, Math.Min(255, Math.Round(v * 255)));
            return level(r) | (level(g) << 8) | (level(b) << 16) | (alpha << 24);
        }

        /// <summary>
        /// A colour from hue in degrees, saturation and value in 0..1; the alpha is kept apart.
        /// </summary>
        internal static uint fromHSV(double h, double s, double v, uint alpha = 255) {
            h = (h % 360 + 360) % 360 / 60;
            int sector = (int) h;
            double fraction = h - sector;
            double p = v * (1 - s), q = v * (1 - s * fraction), t = v * (1 - s * (1 - fraction));
            switch (sector) {
                case 0: return rgb(v, t, p, alpha);
                case 1: return rgb(q, v, p, alpha);
                case 2: return rgb(p, v, t, alpha);
                case 3: return rgb(p, q, v, alpha);
                case 4: return rgb(t, p, v, alpha);
                default: return rgb(v, p, q, alpha);
            }
        }

        internal static void toHSV(uint color, out double h, out double s, out double v) {
            double r = (color & 255) / 255.0, g = ((color >> 8) & 255) / 255.0, b = ((color >> 16) & 255) / 255.0;
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
            v = max;
            s = max == 0 ? 0 : delta / max;
            if (delta == 0) h = 0;
            else if (max == r) h = 60 * ((g - b) / delta);
            else if (max == g) h = 60 * ((b - r) / delta + 2);
            else h = 60 * ((r - g) / delta + 4);
            if (h < 0) h += 360;
        }

        protected uint combine(uint dst, uint src) {
            switch (pixelOperator) {
                case PixelOperator.Write: return src;
                case PixelOperator.Blend: return blend(dst, src);
                case PixelOperator.Min: return channels(dst, src, Math.Min);
                case PixelOperator.Max: return channels(dst, src, Math.Max);
                case PixelOperator.And: return dst & src;
                case PixelOperator.Or: return dst | src;
                case PixelOperator.Xor: return dst ^ src;
                case PixelOperator.Add: return channels(dst, src, (x, y) => Math.Min(x + y, 255));
                case PixelOperator.Sub: return channels(dst, src, (x, y) => Math.Max(x - y, 0));
                case PixelOperator.Avg: return channels(dst, src, (x, y) => (x + y) / 2);
                case PixelOperator.Mult: return multiply(dst, src);
                case PixelOperator.Zero: return 0;
                // The colour changes and the alpha, the shape, stays.
                case PixelOperator.Replace: return (dst & 0xFF000000) | (src & 0x00FFFFFF);
                case PixelOperator.AlphaTest: return (src >> 24) != 0 ? src : dst;
                default: return dst;
            }
        }

        protected bool inClip(int x, int y) {
            return x >= clipX1 && y >= clipY1 && x <= clipX2 && y <= clipY2 && x < Width && y < Height;
        }

        protected void plot(int x, int y, uint color) {
            if (!inClip(x, y)) return;
            int i = y * Width + x;
            uint dst = Data[i];
            Data[i] = (dst & ~pixelMask) | (combine(dst, color) & pixelMask);
        }

        protected void changed() {
            isModified = true;
            isRefreshed = false;
        }

        protected void linePlot(int x, int y) {
            if (((lineStipple >> (stippleStep++ & 31)) & 1) != 0) plot(x, y, ink);
        }

        protected void fillPlot(int x, int y, bool usePattern) {
            if (!usePattern || pattern == null) {
                plot(x, y, ink);
                return;
            }

            int pw = pattern.Width, ph = pattern.Height;
            uint p = pattern.Data[(y % ph + ph) % ph * pw + (x % pw + pw) % pw];
            if ((p >> 24) != 0) plot(x, y, multiply(p, ink));
        }

        protected void span(int x1, int x2, int y, bool usePattern) {
            if (x1 > x2) Util.Swap(ref x1, ref x2);
            x1 = Math.Max(x1, clipX1);
            x2 = Math.Min(x2, Math.Min(clipX2, Width - 1));
            for (int x = x1; x <= x2; x++) {
                fillPlot(x, y, usePattern);
            }
        }

        /// <summary>
        /// Moves (x, y) from the alignment point to the top-left corner of a w x h box: Left/Top
        /// keep it, Center takes half the size off, Right/Bottom all of it.
        /// </summary>
        protected static void align(ref int x, ref int y, int w, int h, HorizontalAlignment hAlign, VerticalAlignment vAlign) {
            x -= w * ((int) hAlign + 1) / 2;
            y -= h * ((int) vAlign + 1) / 2;
        }

        public void Plot(int x, int y) {
            plot(x, y, ink);
            changed();
        }

        public uint Point(int x, int y) {
            if (x < 0 || y < 0 || x >= Width || y >= Height) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return 0;
            }

            return Data[y * Width + x];
        }

        public void Swap(uint oldColor, uint newColor) {
            ReplaceColor(oldColor, newColor);
        }

        public void Swap(uint oldColor, uint newColor, int x, int y, int width, int height) {
            for (int py = Math.Max(y, 0); py < Math.Min(y + height, Height); py++) {
                for (int px = Math.Max(x, 0); px < Math.Min(x + width, Width); px++) {
                    if (Data[py * Width + px] == oldColor) Data[py * Width + px] = newColor;
                }
            }

            changed();
        }

        #endregion

        #region Lines and shapes

        /// <summary>
        /// Bresenham's line, both ends included unless skipFirst leaves out the start (a joint
        /// already drawn).
        /// </summary>
        protected void line(int x1, int y1, int x2, int y2, bool skipFirst = false) {
            int dx = Math.Abs(x2 - x1), sx = x1 < x2 ? 1 : -1;
            int dy = -Math.Abs(y2 - y1), sy = y1 < y2 ? 1 : -1;
            int err = dx + dy;
            while (true) {
                if (!skipFirst) linePlot(x1, y1);
                skipFirst = false;
                if (x1 == x2 && y1 == y2) break;
                int e2 = 2 * err;
                if (e2 >= dy) {
                    err += dy;
                    x1 += sx;
                }

                if (e2 <= dx) {
                    err += dx;
                    y1 += sy;
                }
            }
        }

        public void Line(int x1, int y1, int x2, int y2) {
            stippleStep = 0;
            line(x1, y1, x2, y2);
            changed();
        }

        public void HLine(int x1, int x2, int y) {
            Line(x1, y, x2, y);
        }

        public void VLine(int x, int y1, int y2) {
            Line(x, y1, x, y2);
        }

        /// <summary>
        /// A line of the given length from (x, y) at direction degrees, clockwise from the x axis.
        /// </summary>
        public void Radial(int x, int y, double direction, double length) {
            double r = direction * Math.PI / 180;
            Line(x, y, x + (int) Math.Round(length * Math.Cos(r)), y + (int) Math.Round(length * Math.Sin(r)));
        }

        /// <summary>
        /// An anti-aliased line: each step covers the two pixels nearest the true line, blended by
        /// how close each is.
        /// </summary>
        public void SmoothLine(int x1, int y1, int x2, int y2) {
            bool steep = Math.Abs(y2 - y1) > Math.Abs(x2 - x1);
            if (steep) {
                Util.Swap(ref x1, ref y1);
                Util.Swap(ref x2, ref y2);
            }

            if (x1 > x2) {
                Util.Swap(ref x1, ref x2);
                Util.Swap(ref y1, ref y2);
            }

            PixelOperator saved = pixelOperator;
            pixelOperator = PixelOperator.Blend;
            double gradient = x2 == x1 ? 0 : (double) (y2 - y1) / (x2 - x1);
            double y = y1;
            for (int x = x1; x <= x2; x++) {
                int iy = (int) Math.Floor(y);
                double fraction = y - iy;
                coverPlot(steep ? iy : x, steep ? x : iy, 1 - fraction);
                coverPlot(steep ? iy + 1 : x, steep ? x : iy + 1, fraction);
                y += gradient;
            }

            pixelOperator = saved;
            changed();
        }

        private void coverPlot(int x, int y, double coverage) {
            int alpha = (int) ((ink >> 24) * coverage);
            if (alpha > 0) plot(x, y, withAlpha(ink, alpha));
        }

        public void Triangle(int x1, int y1, int x2, int y2, int x3, int y3) {
            stippleStep = 0;
            line(x1, y1, x2, y2);
            line(x2, y2, x3, y3, true);
            line(x3, y3, x1, y1, true);
            changed();
        }

        protected void triangleFill(int x1, int y1, int x2, int y2, int x3, int y3, bool usePattern) {
            int[] xs = {x1, x2, x3}, ys = {y1, y2, y3};
            int top = Math.Max(Math.Min(y1, Math.Min(y2, y3)), clipY1);
            int bottom = Math.Min(Math.Max(y1, Math.Max(y2, y3)), Height - 1);
            for (int y = top; y <= bottom; y++) {
                // The row runs between the leftmost and rightmost crossing of the three edges.
                double lo = double.MaxValue, hi = double.MinValue;
                for (int i = 0; i < 3; i++) {
                    int j = (i + 1) % 3;
                    if (y < Math.Min(ys[i], ys[j]) || y > Math.Max(ys[i], ys[j])) continue;
                    double xa = ys[i] == ys[j] ? xs[i] : xs[i] + (double) (y - ys[i]) * (xs[j] - xs[i]) / (ys[j] - ys[i]);
                    double xb = ys[i] == ys[j] ? xs[j] : xa;
                    lo = Math.Min(lo, Math.Min(xa, xb));
                    hi = Math.Max(hi, Math.Max(xa, xb));
                }

                span((int) Math.Round(lo), (int) Math.Round(hi), y, usePattern);
            }

            changed();
        }

        public void TriangleFill(int x1, int y1, int x2, int y2, int x3, int y3) {
            triangleFill(x1, y1, x2, y2, x3, y3, false);
        }

        public void TrianglePatternFill(int x1, int y1, int x2, int y2, int x3, int y3) {
            triangleFill(x1, y1, x2, y2, x3, y3, true);
        }

        public void Rectangle(int x1, int y1, int x2, int y2) {
            if (x1 > x2) Util.Swap(ref x1, ref x2);
            if (y1 > y2) Util.Swap(ref y1, ref y2);
            // Each corner is drawn once.
            stippleStep = 0;
            line(x1, y1, x2, y1);
            if (y2 > y1) line(x2, y2, x1, y2);
            for (int y = y1 + 1; y < y2; y++) {
                linePlot(x1, y);
                if (x2 > x1) linePlot(x2, y);
            }

            changed();
        }

        protected void rectangleFill(int x1, int y1, int x2, int y2, bool usePattern) {
            if (y1 > y2) Util.Swap(ref y1, ref y2);
            for (int y = Math.Max(y1, clipY1); y <= Math.Min(y2, Height - 1); y++) {
                span(x1, x2, y, usePattern);
            }

            changed();
        }

        public void RectangleFill(int x1, int y1, int x2, int y2) {
            rectangleFill(x1, y1, x2, y2, false);
        }

        public void RectanglePatternFill(int x1, int y1, int x2, int y2) {
            rectangleFill(x1, y1, x2, y2, true);
        }

        /// <summary>
        /// Half the width of row k of an ellipse whose edge runs through the pixel centres half a
        /// pixel inside the radii, so a circle of radius 3 has a flat top 3 pixels wide.
        /// </summary>
        private static int halfWidth(int rx, int ry, int k) {
            return (int) Math.Floor((rx + 0.5) * Math.Sqrt(Math.Max(0, 1 - k * k / ((ry + 0.5) * (ry + 0.5)))));
        }

        /// <summary>
        /// Outline: row k of each quarter runs from just inside the next row's end to its own end,
        /// so steep and flat parts both stay unbroken. Each pixel is drawn once.
        /// </summary>
        protected void ellipse(int cx, int cy, int rx, int ry, int mode) {
            if (rx < 0 || ry < 0) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            for (int k = 0; k <= ry; k++) {
                int w = halfWidth(rx, ry, k);
                if (mode != 0) {
                    span(cx - w, cx + w, cy + k, mode == 2);
                    if (k != 0) span(cx - w, cx + w, cy - k, mode == 2);
                    continue;
                }

                int outer = k == ry ? -1 : halfWidth(rx, ry, k + 1);
                for (int x = Math.Min(outer + 1, w); x <= w; x++) {
                    plot(cx + x, cy + k, ink);
                    if (x != 0) plot(cx - x, cy + k, ink);
                    if (k == 0) continue;
                    plot(cx + x, cy - k, ink);
                    if (x != 0) plot(cx - x, cy - k, ink);
                }
            }

            changed();
        }

        public void Circle(int cx, int cy, int radius) {
            ellipse(cx, cy, radius, radius, 0);
        }

        public void CircleFill(int cx, int cy, int radius) {
            ellipse(cx, cy, radius, radius, 1);
        }

        public void CirclePatternFill(int cx, int cy, int radius) {
            ellipse(cx, cy, radius, radius, 2);
        }

        public void Ellipse(int cx, int cy, int xRadius, int yRadius) {
            ellipse(cx, cy, xRadius, yRadius, 0);
        }

        public void EllipseFill(int cx, int cy, int xRadius, int yRadius) {
            ellipse(cx, cy, xRadius, yRadius, 1);
        }

        public void EllipsePatternFill(int cx, int cy, int xRadius, int yRadius) {
            ellipse(cx, cy, xRadius, yRadius, 2);
        }

        /// <summary>
        /// A cubic curve from (x0, y0) to (x3, y3) pulled by the two control points, drawn as 32
        /// straight steps.
        /// </summary>
        public void BezierCurve(int x0, int y0, int x1, int y1, int x2, int y2, int x3, int y3) {
            stippleStep = 0;
            int px = x0, py = y0;
            for (int i = 1; i <= 32; i++) {
                double t = i / 32.0, u = 1 - t;
                double w0 = u * u * u, w1 = 3 * u * u * t, w2 = 3 * u * t * t, w3 = t * t * t;
                int nx = (int) Math.Round(w0 * x0 + w1 * x1 + w2 * x2 + w3 * x3);
                int ny = (int) Math.Round(w0 * y0 + w1 * y1 + w2 * y2 + w3 * y3);
                // Each step starts where the last one ended, so that pixel is not drawn twice.
                line(px, py, nx, ny, i > 1);
                px = nx;
                py = ny;
            }

            changed();
        }

        /// <summary>
        /// Fills the area around (x, y) that has the colour of that pixel, through its four
        /// neighbours.
        /// </summary>
        protected void floodFill(int x, int y, bool usePattern) {
            if (!inClip(x, y)) return;
            int w = Width;
            uint target = Data[y * w + x];
            var done = new bool[Data.Length];
            var todo = new Stack<int>();
            todo.Push(y * w + x);
            while (todo.Count != 0) {
                int i = todo.Pop();
                int px = i % w, py = i / w;
                if (done[i] || !inClip(px, py) || Data[i] != target) continue;
                done[i] = true;
                fillPlot(px, py, usePattern);
                if (px > 0) todo.Push(i - 1);
                if (px < w - 1) todo.Push(i + 1);
                if (py > 0) todo.Push(i - w);
                if (py < Height - 1) todo.Push(i + w);
            }

            changed();
        }

        public void FloodFill(int x, int y) {
            floodFill(x, y, false);
        }

        public void FloodPatternFill(int x, int y) {
            floodFill(x, y, true);
        }

        #endregion

        #region Text, tiles and images

        /// <summary>
        /// Draws text in the ink with the bitmap's font; each glyph pixel's coverage scales the
        /// ink's alpha. The box aligned to (x, y) is the text's width by the font's full height,
        /// with the baseline at the font's ascender below its top.
        /// </summary>
        public void Print(int x, int y, string text, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            if (font == null || !font.IsLoaded) {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            align(ref x, ref y, font.GetWidth(text), font.GetFullHeight(), hAlign, vAlign);
            int baseline = y + font.Ascender;
            foreach (char ch in text) {
                // Characters the font lacks are left out, as GetWidth leaves them out.
                if (!font.IsAvailable(ch)) continue;
                var glyph = font.Characters[ch];
                var texture = glyph.Texture;
                if (texture != null) {
                    int gx = x + glyph.Bearing.X, gy = baseline - glyph.Bearing.Y;
                    for (int j = 0; j < texture.Height; j++) {
                        for (int i = 0; i < texture.Width; i++) {
                            uint p = texture.Data[j * texture.Width + i];
                            // A glyph may be white with alpha coverage or grey and opaque.
                            int coverage = Math.Min((int) (p >> 24), (int) (p & 255));
                            if (coverage != 0) plot(gx + i, gy + j, withAlpha(ink, (int) (ink >> 24) * coverage / 255));
                        }
                    }
                }

                x += glyph.Advance;
            }

            changed();
        }

        /// <summary>
        /// Draws one tile of the tile set at its pixel size, tinted by the ink; transparent tile
        /// pixels are left out. Tiles missing from the set draw nothing.
        /// </summary>
        protected void stampTile(int x, int y, int tile) {
            if (tile < 0 || tile >= tileSet.MaxTileCount || !tileSet.IsAvailable(tile)) return;
            Image image = tileSet.Image;
            int tw = tileSet.TileWidth, th = tileSet.TileHeight, pw = tileSet.PixelWidth, ph = tileSet.PixelHeight;
            int sx = tileSet.X1[tile], sy = tileSet.Y1[tile];
            for (int j = 0; j < ph; j++) {
                for (int i = 0; i < pw; i++) {
                    uint p = image.Data[(sy + j * th / ph) * image.Width + sx + i * tw / pw];
                    if ((p >> 24) != 0) plot(x + i, y + j, multiply(p, ink));
                }
            }
        }

        public void StampTile(int x, int y, int tile, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            if (tileSet == null) {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            align(ref x, ref y, tileSet.PixelWidth, tileSet.PixelHeight, hAlign, vAlign);
            stampTile(x, y, tile);
            changed();
        }

        /// <summary>
        /// Each character of tiles is a tile number; they are drawn left to right.
        /// </summary>
        public void StampTiles(int x, int y, string tiles, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            if (tileSet == null) {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            align(ref x, ref y, tiles.Length * tileSet.PixelWidth, tileSet.PixelHeight, hAlign, vAlign);
            foreach (char tile in tiles) {
                stampTile(x, y, tile);
                x += tileSet.PixelWidth;
            }

            changed();
        }

        /// <summary>
        /// Draws the w x h area at (sx, sy) of image with its top-left corner at (x, y). Transparent
        /// pixels are left out.
        /// </summary>
        protected void stamp(int x, int y, Image image, int sx, int sy, int w, int h) {
            for (int j = Math.Max(0, -sy); j < h && sy + j < image.Height; j++) {
                for (int i = Math.Max(0, -sx); i < w && sx + i < image.Width; i++) {
                    uint p = image.Data[(sy + j) * image.Width + sx + i];
                    if ((p >> 24) != 0) plot(x + i, y + j, p);
                }
            }

            changed();
        }

        public void StampImage(int x, int y, Image image, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            if (image == null) {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            align(ref x, ref y, image.Width, image.Height, hAlign, vAlign);
            stamp(x, y, image, 0, 0, image.Width, image.Height);
        }

        /// <summary>
        /// Draws the named sub-texture of image (see LoadSheet).
        /// </summary>
        public void StampImage(int x, int y, Image image, string name, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            if (image == null) {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (!image.HasSubTexture(name)) {
                RaiseError(ErrorCode.ItemNotFound, name);
                return;
            }

            SubTexture subTexture = image.GetSubTexture(name);
            align(ref x, ref y, subTexture.Width, subTexture.Height, hAlign, vAlign);
            stamp(x, y, image, subTexture.X, subTexture.Y, subTexture.Width, subTexture.Height);
        }

        /// <summary>
        /// Draws the tile map's bitmap.
        /// </summary>
        public void StampTileMap(int x, int y, TileMap tileMap, HorizontalAlignment hAlign = HorizontalAlignment.Left, VerticalAlignment vAlign = VerticalAlignment.Top) {
            StampImage(x, y, tileMap?.Bitmap, hAlign, vAlign);
        }

        #endregion

        #region Blitter

        /// <summary>
        /// Fills the whole bitmap with color, ignoring clip, operator and mask.
        /// </summary>
        public void Fill(uint color) {
            Clear(color);
        }

        /// <summary>
        /// Fills the width x height area at (x, y) with color, ignoring clip, operator and mask.
        /// </summary>
        public void Fill(uint color, int x, int y, int width, int height) {
            for (int py = Math.Max(y, 0); py < Math.Min(y + height, Height); py++) {
                for (int px = Math.Max(x, 0); px < Math.Min(x + width, Width); px++) {
                    Data[py * Width + px] = color;
                }
            }

            changed();
        }

        /// <summary>
        /// Copies the width x height area at (x, y) of source to (cx, cy) as it is. Source may be
        /// this bitmap; overlapping areas copy correctly.
        /// </summary>
        public void Copy(Image source, int x, int y, int width, int height, int cx, int cy) {
            uint[] pixels = source == this ? (uint[]) Data.Clone() : source.Data;
            int sw = source.Width, sh = source.Height;
            for (int j = 0; j < height; j++) {
                for (int i = 0; i < width; i++) {
                    int sx = x + i, sy = y + j, dx = cx + i, dy = cy + j;
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= Width || dy >= Height) continue;
                    Data[dy * Width + dx] = pixels[sy * sw + sx];
                }
            }

            changed();
        }

        /// <summary>
        /// Returns the width x height area at (x, y) as text for Paste: Base64 of the width, the
        /// height and the pixels, as CastToBase64 lays out a whole image.
        /// </summary>
        public string Copy(int x, int y, int width, int height) {
            if (width < 1 || height < 1 || x < 0 || y < 0 || x + width > Width || y + height > Height) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return "";
            }

            var data = new byte[8 + width * height * 4];
            BitConverter.GetBytes(width).CopyTo(data, 0);
            BitConverter.GetBytes(height).CopyTo(data, 4);
            int n = 8;
            for (int j = 0; j < height; j++) {
                for (int i = 0; i < width; i++) {
                    BitConverter.GetBytes(Data[(y + j) * Width + x + i]).CopyTo(data, n);
                    n += 4;
                }
            }

            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Draws an area taken with Copy with its top-left corner at (x, y).
        /// </summary>
        public void Paste(int x, int y, string data) {
            byte[] bytes;
            try {
                bytes = Convert.FromBase64String(data);
            }
            catch (FormatException) {
                bytes = new byte[0];
            }

            int width = bytes.Length < 8 ? 0 : BitConverter.ToInt32(bytes, 0);
            int height = bytes.Length < 8 ? 0 : BitConverter.ToInt32(bytes, 4);
            if (width < 1 || height < 1 || bytes.Length - 8L < (long) width * height * 4) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            int n = 8;
            for (int j = 0; j < height; j++) {
                for (int i = 0; i < width; i++) {
                    plot(x + i, y + j, BitConverter.ToUInt32(bytes, n));
                    n += 4;
                }
            }

            changed();
        }

        public void BlitReset() {
            a = d = 1;
            b = c = e = f = 0;
        }

        /// <summary>
        /// Each transform applies to the source before the ones given earlier, so "translate 320,
        /// 0" then "rotate 90" turns the image and then moves it.
        /// </summary>
        public void BlitTranslate(float ox, float oy) {
            e += a * ox + c * oy;
            f += b * ox + d * oy;
        }

        public void BlitScale(float sx, float sy) {
            a *= sx;
            b *= sx;
            c *= sy;
            d *= sy;
        }

        /// <summary>
        /// Turns by theta degrees, clockwise on screen.
        /// </summary>
        public void BlitRotate(float theta) {
            double r = theta * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
            double na = a * cos + c * sin, nb = b * cos + d * sin;
            c = c * cos - a * sin;
            d = d * cos - b * sin;
            a = na;
            b = nb;
        }

        /// <summary>
        /// Slants by sx degrees along x and sy degrees along y.
        /// </summary>
        public void BlitShear(float sx, float sy) {
            double tx = Math.Tan(sx * Math.PI / 180), ty = Math.Tan(sy * Math.PI / 180);
            double na = a + c * ty, nb = b + d * ty;
            c = a * tx + c;
            d = b * tx + d;
            a = na;
            b = nb;
        }

        /// <summary>
        /// Draws image through the blit transform: each target pixel takes the source pixel the
        /// inverse transform lands on. Transparent pixels are left out.
        /// </summary>
        public void BlitImage(Image image) {
            if (image == null) {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            double det = a * d - b * c;
            if (det == 0) return;
            int sw = image.Width, sh = image.Height;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var corner in new[] {(0, 0), (sw, 0), (0, sh), (sw, sh)}) {
                double px = a * corner.Item1 + c * corner.Item2 + e, py = b * corner.Item1 + d * corner.Item2 + f;
                minX = Math.Min(minX, px);
                maxX = Math.Max(maxX, px);
                minY = Math.Min(minY, py);
                maxY = Math.Max(maxY, py);
            }

            for (int y = Math.Max((int) Math.Floor(minY), clipY1); y <= Math.Min((int) Math.Ceiling(maxY), Height - 1); y++) {
                for (int x = Math.Max((int) Math.Floor(minX), clipX1); x <= Math.Min((int) Math.Ceiling(maxX), Width - 1); x++) {
                    double qx = x + 0.5 - e, qy = y + 0.5 - f;
                    int sx = (int) Math.Floor((d * qx - c * qy) / det), sy = (int) Math.Floor((a * qy - b * qx) / det);
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh) continue;
                    uint p = image.Data[sy * sw + sx];
                    if ((p >> 24) != 0) plot(x, y, p);
                }
            }

            changed();
        }

        public void BlitFrustum(Image source, double worldX, double worldY, double worldA, double near, double far, double fovHalf) {
            BlitFrustum(source, worldX, worldY, worldA, near, far, fovHalf, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Draws source as a floor seen in perspective from (worldX, worldY) in source pixels,
        /// facing worldA degrees with a field of view of twice fovHalf. The bottom row of the area
        /// samples the line at far; each row above reaches further beyond near (the top row rows
        /// times (far - near)), as a Mode-7 floor does; the floor repeats.
        /// </summary>
        public void BlitFrustum(Image source, double worldX, double worldY, double worldA, double near, double far, double fovHalf, int x1, int y1, int x2, int y2) {
            if (source == null) {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            if (x1 > x2) Util.Swap(ref x1, ref x2);
            if (y1 > y2) Util.Swap(ref y1, ref y2);
            double left = (worldA - fovHalf) * Math.PI / 180, right = (worldA + fovHalf) * Math.PI / 180;
            double farX1 = worldX + Math.Cos(left) * far, farY1 = worldY + Math.Sin(left) * far;
            double nearX1 = worldX + Math.Cos(left) * near, nearY1 = worldY + Math.Sin(left) * near;
            double farX2 = worldX + Math.Cos(right) * far, farY2 = worldY + Math.Sin(right) * far;
            double nearX2 = worldX + Math.Cos(right) * near, nearY2 = worldY + Math.Sin(right) * near;
            int sw = source.Width, sh = source.Height, rows = y2 - y1 + 1, columns = x2 - x1 + 1;
            for (int y = y1; y <= y2; y++) {
                double depth = (y - y1 + 1.0) / rows;
                double startX = (farX1 - nearX1) / depth + nearX1, startY = (farY1 - nearY1) / depth + nearY1;
                double endX = (farX2 - nearX2) / depth + nearX2, endY = (farY2 - nearY2) / depth + nearY2;
                for (int x = x1; x <= x2; x++) {
                    double t = (x - x1 + 0.5) / columns;
                    int sx = (int) Math.Floor(startX + (endX - startX) * t) % sw;
                    int sy = (int) Math.Floor(startY + (endY - startY) * t) % sh;
                    plot(x, y, source.Data[(sy < 0 ? sy + sh : sy) * sw + (sx < 0 ? sx + sw : sx)]);
                }
            }

            changed();
        }

        #endregion

        protected override void shutdown() {
            sandbox.ObjectPool.Free(pattern);
            pattern = null;
            sandbox.ObjectPool.Free(tileSet);
            tileSet = null;
            sandbox.ObjectPool.Free(font);
            font = null;
            base.shutdown();
        }
    }
}
