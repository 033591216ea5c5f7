using System;

namespace BrivoZo.Liquid {
    /// <summary>
    /// A bitmap with procedural generators. Each generator overwrites every pixel; the ones that
    /// make a brightness (Blobs, CellMachine, PerlinNoise, Particle) draw it in the ink. A seed
    /// gives the same picture each time.
    /// </summary>
    public class Texture : Bitmap {
        public Texture(Exec.Sandbox sandbox, int id) : base(sandbox, id) {}

        public override string Inspect() {
            return glTexture == null ? "Texture" : $"Texture (Resolution: {Width}x{Height})";
        }

        /// <summary>
        /// A new texture is 256x256 and transparent.
        /// </summary>
        public void Constructor() {
            Constructor(256, 256);
        }

        /// <summary>
        /// The ink scaled by a brightness in 0..1, opaque.
        /// </summary>
        private uint shade(double v) {
            return multiply(rgb(v, v, v), ink);
        }

        private void generate(Func<int, int, uint> pixel) {
            int w = Width;
            for (int y = 0; y < Height; y++) {
                for (int x = 0; x < w; x++) {
                    Data[y * w + x] = pixel(x, y);
                }
            }

            changed();
        }

        public void Checkerboard(int xMod, int yMod, uint color1, uint color2) {
            if (xMod < 1 || yMod < 1) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            generate((x, y) => (x / xMod + y / yMod) % 2 == 0 ? color1 : color2);
        }

        /// <summary>
        /// The area of the Mandelbrot set centred on (centerX, centerY). Points that escape are
        /// coloured round the hue circle by how soon they escape; points inside are black.
        /// </summary>
        public void Mandelbrot(double centerX, double centerY, double width, double height, int iterations = 16) {
            int w = Width, h = Height;
            generate((x, y) => {
                double cr = centerX + (x - w / 2.0) * width / w, ci = centerY + (y - h / 2.0) * height / h;
                double zr = 0, zi = 0;
                for (int n = 0; n < iterations; n++) {
                    double t = zr * zr - zi * zi + cr;
                    zi = 2 * zr * zi + ci;
                    zr = t;
                    if (zr * zr + zi * zi > 4) return fromHSV(360.0 * n / iterations, 1, 1);
                }

                return 0xFF000000;
            });
        }

        /// <summary>
        /// Sine waves across, down, diagonally and round the corner, summed and mapped round the
        /// hue circle from hue; timeStep (0..1 a cycle) moves the colours.
        /// </summary>
        public void SinePlasma(double freq, double hue, double timeStep) {
            generate((x, y) => {
                double v = Math.Sin(x * freq) + Math.Sin(y * freq) + Math.Sin((x + y) * freq / 2) + Math.Sin(Math.Sqrt(x * x + y * y) * freq);
                return fromHSV(hue + 360 * ((v + 4) / 8 + timeStep), 1, 1);
            });
        }

        /// <summary>
        /// Random midpoint displacement (diamond-square) plasma: only the first iterations halvings
        /// get new random detail, so fewer iterations make broader clouds. timeStep turns the hue
        /// in degrees; doLoop makes it tile seamlessly.
        /// </summary>
        public void SubPlasma(int seed, int iterations, int timeStep, bool doLoop) {
            var random = new System.Random(seed);
            int n = 1;
            while (n < Math.Max(Width, Height)) n <<= 1;
            int g = doLoop ? n : n + 1;
            var grid = new double[g * g];
            Func<int, int, int> at = (x, y) => doLoop ? (y + n) % n * g + (x + n) % n : y * g + x;
            foreach (var corner in new[] {(0, 0), (n, 0), (0, n), (n, n)}) {
                if (!doLoop || corner.Item1 + corner.Item2 == 0) grid[at(corner.Item1, corner.Item2)] = random.NextDouble();
            }

            double scale = 1;
            for (int step = n, level = 0; step > 1; step /= 2, level++, scale /= 2) {
                int half = step / 2, last = doLoop ? n - 1 : n;
                double amount = level < iterations ? scale : 0;
                for (int y = half; y < n; y += step) {
                    for (int x = half; x < n; x += step) {
                        double sum = grid[at(x - half, y - half)] + grid[at(x + half, y - half)] + grid[at(x - half, y + half)] + grid[at(x + half, y + half)];
                        grid[at(x, y)] = sum / 4 + (random.NextDouble() - 0.5) * amount;
                    }
                }

                for (int y = 0; y <= last; y += half) {
                    for (int x = (y / half) % 2 == 0 ? half : 0; x <= last; x += step) {
                        double sum = 0;
                        int count = 0;
                        foreach (var p in new[] {(x - half, y), (x + half, y), (x, y - half), (x, y + half)}) {
                            if (!doLoop && (p.Item1 < 0 || p.Item2 < 0 || p.Item1 > n || p.Item2 > n)) continue;
                            sum += grid[at(p.Item1, p.Item2)];
                            count++;
                        }

                        grid[at(x, y)] = sum / count + (random.NextDouble() - 0.5) * amount;
                    }
                }
            }

            double min = double.MaxValue, max = double.MinValue;
            foreach (double v in grid) {
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }

            int w = Width, h = Height;
            generate((x, y) => fromHSV((grid[at(x * n / w, y * n / h)] - min) / (max - min + 1e-9) * 360 + timeStep, 1, 1));
        }

        private static double lattice(int x, int y, int z, int seed) {
            uint hash = (uint) (x * 73856093 ^ y * 19349663 ^ z * 83492791) ^ ((uint) seed * 2654435761u);
            hash ^= hash >> 13;
            hash *= 0x5BD1E995;
            hash ^= hash >> 15;
            return (hash & 0xFFFFFF) / (double) 0xFFFFFF;
        }

        private static double smooth(double t) {
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Fractal value noise: iterations octaves, the first with freqX x freqY cells across the
        /// texture, each next with twice as many at half the strength. timeStep moves through a
        /// third dimension (10 steps a cell), so successive steps animate; doLoop makes it tile.
        /// </summary>
        public void PerlinNoise(int seed, int iterations, int freqX, int freqY, int timeStep, bool doLoop) {
            if (iterations < 1 || freqX < 1 || freqY < 1) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            int w = Width, h = Height;
            double z = timeStep / 10.0;
            int iz = (int) Math.Floor(z);
            double fz = smooth(z - iz);
            generate((x, y) => {
                double sum = 0, amplitude = 1, total = 0;
                for (int octave = 0; octave < iterations; octave++) {
                    int cellsX = freqX << octave, cellsY = freqY << octave;
                    double px = (double) x * cellsX / w, py = (double) y * cellsY / h;
                    int ix = (int) px, iy = (int) py;
                    double fx = smooth(px - ix), fy = smooth(py - iy);
                    int x1 = doLoop ? (ix + 1) % cellsX : ix + 1, y1 = doLoop ? (iy + 1) % cellsY : iy + 1;
                    double v = 0;
                    for (int k = 0; k < 2; k++) {
                        double top = lattice(ix, iy, iz + k, seed + octave) * (1 - fx) + lattice(x1, iy, iz + k, seed + octave) * fx;
                        double bottom = lattice(ix, y1, iz + k, seed + octave) * (1 - fx) + lattice(x1, y1, iz + k, seed + octave) * fx;
                        v += (top * (1 - fy) + bottom * fy) * (k == 0 ? 1 - fz : fz);
                    }

                    sum += v * amplitude;
                    total += amplitude;
                    amplitude /= 2;
                }

                return shade(sum / total);
            });
        }

        /// <summary>
        /// Cave-like cells: a random 45% start, then iterations rounds in which a cell lives with
        /// five or more live neighbours of eight, or four if it was alive. Live cells take the
        /// ink, dead ones black. The edges wrap, so it tiles.
        /// </summary>
        public void CellMachine(int seed, int iterations) {
            var random = new System.Random(seed);
            int w = Width, h = Height;
            var cells = new bool[w * h];
            for (int i = 0; i < cells.Length; i++) {
                cells[i] = random.NextDouble() < 0.45;
            }

            for (int round = 0; round < iterations; round++) {
                var next = new bool[cells.Length];
                for (int y = 0; y < h; y++) {
                    for (int x = 0; x < w; x++) {
                        int live = 0;
                        for (int dy = -1; dy <= 1; dy++) {
                            for (int dx = -1; dx <= 1; dx++) {
                                if ((dx != 0 || dy != 0) && cells[(y + dy + h) % h * w + (x + dx + w) % w]) live++;
                            }
                        }

                        next[y * w + x] = live >= 5 || (live == 4 && cells[y * w + x]);
                    }
                }

                cells = next;
            }

            generate((x, y) => cells[y * w + x] ? ink : 0xFF000000);
        }

        /// <summary>
        /// Soft round blobs: iterations rounds of particleCount blobs at random places and sizes,
        /// added up and scaled to full brightness. edgeFade darkens towards the borders.
        /// </summary>
        public void Blobs(int iterations, int particleCount, bool edgeFade) {
            int w = Width, h = Height, size = Math.Min(w, h);
            var field = new double[w * h];
            for (int n = 0; n < iterations * particleCount; n++) {
                int cx = Program.Random.Range(0, w - 1), cy = Program.Random.Range(0, h - 1);
                double r = Program.Random.Range(size / 16.0 + 1, size / 4.0 + 1);
                for (int y = Math.Max(0, (int) (cy - r)); y <= Math.Min(h - 1, (int) (cy + r)); y++) {
                    for (int x = Math.Max(0, (int) (cx - r)); x <= Math.Min(w - 1, (int) (cx + r)); x++) {
                        double d = ((x - cx) * (x - cx) + (y - cy) * (y - cy)) / (r * r);
                        if (d < 1) field[y * w + x] += (1 - d) * (1 - d);
                    }
                }
            }

            double max = 1e-9;
            foreach (double v in field) max = Math.Max(max, v);
            generate((x, y) => {
                double fade = edgeFade ? Math.Min(1, 4.0 * Math.Min(Math.Min(x, w - 1 - x), Math.Min(y, h - 1 - y)) / size) : 1;
                return shade(field[y * w + x] / max * fade);
            });
        }

        /// <summary>
        /// A glowing particle for sprites: the ink fading out from the centre, with a bright streak
        /// through it at angle degrees. The glow is in the alpha.
        /// </summary>
        public void Particle(double angle) {
            int w = Width, h = Height;
            double radius = Math.Min(w, h) / 2.0, r = angle * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
            generate((x, y) => {
                double dx = x + 0.5 - w / 2.0, dy = y + 0.5 - h / 2.0;
                double falloff = Math.Max(0, 1 - Math.Sqrt(dx * dx + dy * dy) / radius);
                double across = Math.Abs(dx * sin - dy * cos) / radius;
                double v = Math.Min(1, falloff * falloff + Math.Max(0, 1 - across * 20) * falloff);
                return withAlpha(ink, (int) ((ink >> 24) * v));
            });
        }
    }
}
