using System;
using System.Collections.Generic;
using System.Linq;
using BrivoZo.Exec;

namespace BrivoZo.Liquid {
    /// <summary>
    /// Applies filters to an image in place. Each filter reads the pixels as they are and writes
    /// the result back in one go; the alpha of each pixel is kept unless the filter moves pixels.
    /// Samples outside the image come from the nearest edge pixel.
    /// </summary>
    public class ImageFilter : Object {
        protected Image image;

        public ImageFilter(Sandbox sandbox, int id) : base(sandbox, id) {}

        public override string Inspect() {
            return "ImageFilter";
        }

        /// <summary>
        /// The filter holds its own pool copy of the image.
        /// </summary>
        public void Constructor(Image image) {
            Constructor();

            if (image == null) {
                RaiseError(ErrorCode.NullObject, "");
                return;
            }

            this.image = sandbox.ObjectPool.Copy(image) as Image;
        }

        public Image GetImage() {
            return image;
        }

        #region Helpers

        private int width => image.Width;
        private int height => image.Height;

        private uint at(uint[] pixels, int x, int y) {
            x = Math.Max(0, Math.Min(width - 1, x));
            y = Math.Max(0, Math.Min(height - 1, y));
            return pixels[y * width + x];
        }

        private static int channel(uint c, int shift) {
            return (int) (c >> shift) & 255;
        }

        private static uint rgba(int r, int g, int b, uint alpha) {
            Func<int, uint> level = v => (uint) Math.Max(0, Math.Min(255, v));
            return level(r) | (level(g) << 8) | (level(b) << 16) | (alpha & 0xFF000000);
        }

        /// <summary>
        /// Sets each pixel from its position and the pixels as they were.
        /// </summary>
        private void apply(Func<int, int, uint[], uint> filter) {
            uint[] pixels = image.Data;
            var result = new uint[pixels.Length];
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    result[y * width + x] = filter(x, y, pixels);
                }
            }

            image.SetData(result);
        }

        /// <summary>
        /// Changes each pixel's colour alone.
        /// </summary>
        private void map(Func<uint, uint> filter) {
            apply((x, y, pixels) => filter(pixels[y * width + x]));
        }

        /// <summary>
        /// A 3x3 convolution of the colour channels, the kernel read row by row, plus bias.
        /// </summary>
        private void convolve(int[] kernel, int divisor, int bias) {
            apply((x, y, pixels) => {
                int r = 0, g = 0, b = 0;
                for (int k = 0; k < 9; k++) {
                    uint c = at(pixels, x + k % 3 - 1, y + k / 3 - 1);
                    r += kernel[k] * channel(c, 0);
                    g += kernel[k] * channel(c, 8);
                    b += kernel[k] * channel(c, 16);
                }

                return rgba(r / divisor + bias, g / divisor + bias, b / divisor + bias, pixels[y * width + x]);
            });
        }

        /// <summary>
        /// Each pixel takes the colour at the source position the function gives, nearest pixel.
        /// </summary>
        private void displace(Func<int, int, (double, double)> source) {
            apply((x, y, pixels) => {
                (double sx, double sy) = source(x, y);
                return at(pixels, (int) Math.Floor(sx), (int) Math.Floor(sy));
            });
        }

        private static int luminance(uint c) {
            return (channel(c, 0) * 299 + channel(c, 8) * 587 + channel(c, 16) * 114) / 1000;
        }

        #endregion

        #region Colour

        public void Invert() {
            map(c => c ^ 0x00FFFFFF);
        }

        public void GrayScale() {
            map(c => {
                int l = luminance(c);
                return rgba(l, l, l, c);
            });
        }

        public void Sepia() {
            map(c => {
                int r = channel(c, 0), g = channel(c, 8), b = channel(c, 16);
                return rgba((r * 393 + g * 769 + b * 189) / 1000, (r * 349 + g * 686 + b * 168) / 1000, (r * 272 + g * 534 + b * 131) / 1000, c);
            });
        }

        /// <summary>
        /// Adds h degrees to the hue and s and v (-1..1) to saturation and value.
        /// </summary>
        public void AdjustHSV(float h, float s, float v) {
            map(c => {
                Bitmap.toHSV(c, out double ch, out double cs, out double cv);
                return Bitmap.fromHSV(ch + h, Math.Max(0, Math.Min(1, cs + s)), Math.Max(0, Math.Min(1, cv + v)), c >> 24);
            });
        }

        /// <summary>
        /// Multiplies hue, saturation and value by the factors.
        /// </summary>
        public void ScaleHSV(float h, float s, float v) {
            map(c => {
                Bitmap.toHSV(c, out double ch, out double cs, out double cv);
                return Bitmap.fromHSV(ch * h, Math.Max(0, Math.Min(1, cs * s)), Math.Max(0, Math.Min(1, cv * v)), c >> 24);
            });
        }

        /// <summary>
        /// Adds r, g and b (-1..1 of full strength) to the channels.
        /// </summary>
        public void AdjustRGB(float r, float g, float b) {
            map(c => rgba(channel(c, 0) + (int) (r * 255), channel(c, 8) + (int) (g * 255), channel(c, 16) + (int) (b * 255), c));
        }

        public void ScaleRGB(float r, float g, float b) {
            map(c => rgba((int) (channel(c, 0) * r), (int) (channel(c, 8) * g), (int) (channel(c, 16) * b), c));
        }

        /// <summary>
        /// Runs each channel through a sine wave of the given frequency (waves across 0..255).
        /// </summary>
        public void SineRGB(float rFreq, float gFreq, float bFreq) {
            Func<int, float, int> wave = (v, freq) => (int) (127.5 + 127.5 * Math.Sin(v / 255.0 * freq * 2 * Math.PI));
            map(c => rgba(wave(channel(c, 0), rFreq), wave(channel(c, 8), gFreq), wave(channel(c, 16), bFreq), c));
        }

        /// <summary>
        /// Spreads each channel's levels so that they are used evenly (histogram equalization).
        /// </summary>
        public void EqualizeFull() {
            uint[] pixels = image.Data;
            var lookup = new int[3, 256];
            for (int k = 0; k < 3; k++) {
                var histogram = new int[256];
                foreach (uint c in pixels) histogram[channel(c, k * 8)]++;
                int sum = 0;
                for (int level = 0; level < 256; level++) {
                    sum += histogram[level];
                    lookup[k, level] = (int) ((long) sum * 255 / pixels.Length);
                }
            }

            map(c => rgba(lookup[0, channel(c, 0)], lookup[1, channel(c, 8)], lookup[2, channel(c, 16)], c));
        }

        /// <summary>
        /// Stretches each channel so its darkest level becomes 0 and its brightest 255.
        /// </summary>
        public void EqualizeStretch() {
            uint[] pixels = image.Data;
            int[] low = {255, 255, 255}, high = {0, 0, 0};
            foreach (uint c in pixels) {
                for (int k = 0; k < 3; k++) {
                    low[k] = Math.Min(low[k], channel(c, k * 8));
                    high[k] = Math.Max(high[k], channel(c, k * 8));
                }
            }

            Func<uint, int, int> stretch = (c, k) => high[k] == low[k] ? channel(c, k * 8) : (channel(c, k * 8) - low[k]) * 255 / (high[k] - low[k]);
            map(c => rgba(stretch(c, 0), stretch(c, 1), stretch(c, 2), c));
        }

        /// <summary>
        /// Reduces the colours to 16 by median cut: the colour box with the widest channel is split
        /// at its median until there are 16, and each pixel takes its box's average.
        /// </summary>
        public void MedianCut() {
            uint[] pixels = image.Data;
            var boxes = new List<List<int>> {Enumerable.Range(0, pixels.Length).ToList()};
            Func<List<int>, int, int> range = (box, k) => box.Max(i => channel(pixels[i], k * 8)) - box.Min(i => channel(pixels[i], k * 8));
            while (boxes.Count < 16) {
                List<int> widest = null;
                int widestRange = 0, widestChannel = 0;
                foreach (var box in boxes) {
                    for (int k = 0; k < 3 && box.Count > 1; k++) {
                        int r = range(box, k);
                        if (r > widestRange) {
                            widest = box;
                            widestRange = r;
                            widestChannel = k;
                        }
                    }
                }

                if (widest == null) break;
                int shift = widestChannel * 8;
                widest.Sort((i, j) => channel(pixels[i], shift).CompareTo(channel(pixels[j], shift)));
                int half = widest.Count / 2;
                boxes.Add(widest.GetRange(half, widest.Count - half));
                widest.RemoveRange(half, widest.Count - half);
            }

            var result = (uint[]) pixels.Clone();
            foreach (var box in boxes) {
                if (box.Count == 0) continue;
                uint average = rgba((int) box.Average(i => channel(pixels[i], 0)), (int) box.Average(i => channel(pixels[i], 8)), (int) box.Average(i => channel(pixels[i], 16)), 0);
                foreach (int i in box) result[i] = average | (pixels[i] & 0xFF000000);
            }

            image.SetData(result);
        }

        /// <summary>
        /// Scatters count pixels of color at random places.
        /// </summary>
        public void Pixels(uint color, int count) {
            uint[] pixels = image.GetData();
            for (int n = 0; n < count && pixels.Length > 0; n++) {
                pixels[Program.Random.Range(0, pixels.Length - 1)] = color;
            }

            image.SetData(pixels);
        }

        /// <summary>
        /// Adds random amounts of up to amount to the channels of density percent of the pixels.
        /// </summary>
        public void Noise(int amount, int density) {
            map(c => {
                if (Program.Random.Range(0, 99) >= density) return c;
                int n = Program.Random.Range(-amount, amount);
                return rgba(channel(c, 0) + n, channel(c, 8) + n, channel(c, 16) + n, c);
            });
        }

        #endregion

        #region Neighbourhood

        public void Blur() {
            convolve(new[] {1, 1, 1, 1, 1, 1, 1, 1, 1}, 9, 0);
        }

        public void Sharpen() {
            convolve(new[] {0, -1, 0, -1, 5, -1, 0, -1, 0}, 1, 0);
        }

        public void Emboss() {
            convolve(new[] {-2, -1, 0, -1, 1, 1, 0, 1, 2}, 1, 0);
        }

        /// <summary>
        /// Horizontal edges (changes from top to bottom) show bright on black.
        /// </summary>
        public void EdgeHorizontal() {
            convolve(new[] {-1, -2, -1, 0, 0, 0, 1, 2, 1}, 1, 0);
        }

        public void EdgeVertical() {
            convolve(new[] {-1, 0, 1, -2, 0, 2, -1, 0, 1}, 1, 0);
        }

        /// <summary>
        /// A grey relief lit from the top left.
        /// </summary>
        public void Sculpture() {
            apply((x, y, pixels) => {
                int l = 128 + luminance(at(pixels, x + 1, y + 1)) - luminance(at(pixels, x - 1, y - 1));
                return rgba(l, l, l, pixels[y * width + x]);
            });
        }

        /// <summary>
        /// Each channel takes its brightest value among the pixel and its eight neighbours.
        /// </summary>
        public void Dilate() {
            apply((x, y, pixels) => {
                uint c = pixels[y * width + x];
                for (int k = 0; k < 9; k++) c = Bitmap.channels(c, at(pixels, x + k % 3 - 1, y + k / 3 - 1), Math.Max);
                return (c & 0x00FFFFFF) | (pixels[y * width + x] & 0xFF000000);
            });
        }

        public void Erode() {
            apply((x, y, pixels) => {
                uint c = pixels[y * width + x];
                for (int k = 0; k < 9; k++) c = Bitmap.channels(c, at(pixels, x + k % 3 - 1, y + k / 3 - 1), Math.Min);
                return (c & 0x00FFFFFF) | (pixels[y * width + x] & 0xFF000000);
            });
        }

        /// <summary>
        /// Averages each pixel with the blurLevel pixels to its left.
        /// </summary>
        public void MotionBlur(int blurLevel) {
            if (blurLevel < 1) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            apply((x, y, pixels) => {
                int r = 0, g = 0, b = 0;
                for (int i = 0; i <= blurLevel; i++) {
                    uint c = at(pixels, x - i, y);
                    r += channel(c, 0);
                    g += channel(c, 8);
                    b += channel(c, 16);
                }

                int n = blurLevel + 1;
                return rgba(r / n, g / n, b / n, pixels[y * width + x]);
            });
        }

        /// <summary>
        /// Blends a border of tolerance pixels on each side with the opposite side, so the image
        /// repeats without a visible seam.
        /// </summary>
        public void MakeTileable(int tolerance) {
            if (tolerance < 1 || tolerance > Math.Min(width, height) / 2) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            apply((x, y, pixels) => {
                uint c = pixels[y * width + x];
                // Half of each border mixes in the other side, the edge pixels half and half.
                double wx = Math.Max(0, 1 - Math.Min(x + 0.5, width - 0.5 - x) / tolerance) / 2;
                double wy = Math.Max(0, 1 - Math.Min(y + 0.5, height - 0.5 - y) / tolerance) / 2;
                uint mx = pixels[y * width + (width - 1 - x)], my = pixels[(height - 1 - y) * width + x];
                Func<int, int> mix = k => (int) (channel(c, k) * (1 - wx - wy) + channel(mx, k) * wx + channel(my, k) * wy);
                return rgba(mix(0), mix(8), mix(16), c);
            });
        }

        #endregion

        #region Distortion

        /// <summary>
        /// Moves each pixel by a random amount up to xShift and yShift.
        /// </summary>
        public void MoveDistort(int xShift, int yShift) {
            displace((x, y) => (x + Program.Random.Range(-Math.Abs(xShift), Math.Abs(xShift)), y + Program.Random.Range(-Math.Abs(yShift), Math.Abs(yShift))));
        }

        /// <summary>
        /// Waves: rows shift sideways by up to xVol along a sine of y, columns by up to yVol along a
        /// sine of x; the frequencies are in waves across the image.
        /// </summary>
        public void SineDistort(double xVol, double yVol, double xFreq, double yFreq) {
            displace((x, y) => (x + xVol * Math.Sin(2 * Math.PI * yFreq * y / height), y + yVol * Math.Sin(2 * Math.PI * xFreq * x / width)));
        }

        /// <summary>
        /// Turns the image round its centre by up to degrees at the middle, less further out;
        /// speed is how fast the turn falls off with the distance.
        /// </summary>
        public void Twirl(double degrees, double speed) {
            double radius = Math.Min(width, height) / 2.0;
            displace((x, y) => {
                double dx = x - width / 2.0, dy = y - height / 2.0, r = Math.Sqrt(dx * dx + dy * dy);
                double turn = degrees * Math.PI / 180 * Math.Max(0, 1 - r / radius * speed);
                return (width / 2.0 + dx * Math.Cos(turn) - dy * Math.Sin(turn), height / 2.0 + dx * Math.Sin(turn) + dy * Math.Cos(turn));
            });
        }

        /// <summary>
        /// Mirrors one wedge of the image round its centre into segments wedges.
        /// </summary>
        public void Kaleidoscope(int segments) {
            if (segments < 1) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            double wedge = 2 * Math.PI / segments;
            displace((x, y) => {
                double dx = x - width / 2.0, dy = y - height / 2.0, r = Math.Sqrt(dx * dx + dy * dy);
                double a = (Math.Atan2(dy, dx) % wedge + wedge) % wedge;
                if (a > wedge / 2) a = wedge - a;
                return (width / 2.0 + r * Math.Cos(a), height / 2.0 + r * Math.Sin(a));
            });
        }

        /// <summary>
        /// Log-polar view: across is the angle round the centre, down the logarithm of the
        /// distance from it.
        /// </summary>
        public void LogPolar() {
            double maxR = Math.Log(Math.Sqrt(width * width + height * height) / 2 + 1);
            displace((x, y) => {
                double a = 2 * Math.PI * x / width, r = Math.Exp(maxR * y / height) - 1;
                return (width / 2.0 + r * Math.Cos(a), height / 2.0 + r * Math.Sin(a));
            });
        }

        /// <summary>
        /// The image as the wall of a tunnel seen from inside: across the wall is the angle, along
        /// it the depth dist / distance from the centre. The image repeats.
        /// </summary>
        public void Tunnel(double dist) {
            displace((x, y) => {
                double dx = x - width / 2.0, dy = y - height / 2.0, r = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
                double u = (Math.Atan2(dy, dx) / (2 * Math.PI) + 1) * width, v = dist / r * height;
                return (((u % width) + width) % width, ((v % height) + height) % height);
            });
        }

        /// <summary>
        /// Four half-size copies of the image, two across and two down.
        /// </summary>
        public void Tile() {
            displace((x, y) => (x * 2 % width, y * 2 % height));
        }

        /// <summary>
        /// Wood grain: rings (ringCount across the image) round the centre, warped by the image's
        /// brightness, darken the image along the grain.
        /// </summary>
        public void Wood(int ringCount) {
            double maxR = Math.Sqrt(width * width + height * height) / 2;
            apply((x, y, pixels) => {
                uint c = pixels[y * width + x];
                double dx = x - width / 2.0, dy = y - height / 2.0;
                double ring = Math.Sqrt(dx * dx + dy * dy) / maxR * ringCount + luminance(c) / 255.0;
                double grain = 0.6 + 0.4 * Math.Abs(Math.Sin(ring * Math.PI));
                return rgba((int) (channel(c, 0) * grain), (int) (channel(c, 8) * grain), (int) (channel(c, 16) * grain), c);
            });
        }

        #endregion

        protected override void shutdown() {
            sandbox.ObjectPool.Free(image);
            image = null;
            base.shutdown();
        }
    }
}
