/*
 * Holds an image as an array of 32-bit pixels inside a GL texture, with file loading and saving,
 * pixel access, scrolling, rescaling, base64 transfer and named sprite-sheet regions. Every
 * Constructor overload runs the parameterless one first, directly or through another overload;
 * that one resets the fields and registers the imageRescaled and imageResized events, and the
 * overload then builds or loads the texture. Methods that change pixels edit Data in place, set
 * isModified and clear isRefreshed. SwapBuffers and Sync later call glTexture.Update and set
 * isRefreshed again. Errors go through RaiseError followed by an early return, and some callers
 * that chain steps check process.IsErrorRaised before going on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using OpenTK.Graphics.OpenGL;
using Color = BrivoZo.Sprockets.Color;
using Graphics = BrivoZo.Sprockets.Graphics;

namespace BrivoZo.Liquid {
    public class Image : Document {
        /// <summary>
        /// Upper bound for every width, height and size check here. It is taken from
        /// Graphics.MaxTextureSize when the parameterless Constructor runs.
        /// </summary>
        protected int maxTextureSize;
        protected Graphics.GLTexture glTexture;
        /// <summary>
        /// When true, SwapBuffers clears the pixels after each update and Sync does nothing.
        /// </summary>
        protected bool doubleBuffered;
        /// <summary>
        /// Every pixel change clears this flag, and it is set again once glTexture.Update has been
        /// called, so SwapBuffers and Sync call Update only when something changed.
        /// </summary>
        protected bool isRefreshed;
        /// <summary>
        /// Regions filled by LoadSheet, keyed by lowercased name.
        /// </summary>
        protected Dictionary<string, SubTexture> subTextures;

        public int MaxTextureSize => maxTextureSize;
        public Graphics.GLTexture GLTexture => glTexture;
        /// <summary>
        /// These properties all read through glTexture, so they need a texture to exist. After a
        /// failed size check in a Constructor overload, glTexture stays null.
        /// </summary>
        public int Width => glTexture.Width;
        public int Height => glTexture.Height;
        public int Size => glTexture.Size;
        /// <summary>
        /// Data is the texture's own array, not a copy. Writes through it change the image
        /// directly, which is why the editing methods mark the image modified themselves.
        /// </summary>
        public uint[] Data => glTexture.Data;
        public TextureWrapMode TextureWrapMode => glTexture.TextureWrapMode;
        public bool LinearFilter => glTexture.LinearFilter;
        public bool DoubleBuffered => doubleBuffered;

        public bool IsRefreshed {
            get => isRefreshed;
            set => isRefreshed = value;
        }

        public Image(Exec.Sandbox sandbox, int id) : base(sandbox, id) {}

        public override string Inspect() {
            return $"Image (Resolution: {Width}x{Height})";
        }

        public override string[] ToStream() {
            // The image serializes as its path alone, with null turned into an empty string; the
            // pixels are not included.
            return new[] {path ?? ""};
        }

        public void Constructor() {
            // This resets all state, so every other overload calls it first and then fills
            // glTexture; until then the texture is null.
            base.Constructor();
            dataType = DataType.Image;
            fileFilter = process.FileManager.GetImageFileFilter();
            path = "";
            maxTextureSize = Graphics.MaxTextureSize;
            glTexture = null;
            doubleBuffered = false;
            isRefreshed = false;
            subTextures = new Dictionary<string, SubTexture>();
            RegisterEvent("imageRescaled");
            RegisterEvent("imageResized");
        }

        public void Constructor(int width, int height) {
            Constructor();

            // Both sides must lie in 1..maxTextureSize. On failure the error is raised and
            // glTexture stays null.
            if (width < 1 || width > maxTextureSize || height < 1 || height > maxTextureSize) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            glTexture = new Graphics.GLTexture(width, height);
        }

        public void Constructor(int width, int height, uint[] data) {
            Constructor();

            if (width < 1 || width > maxTextureSize || height < 1 || height > maxTextureSize) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            glTexture = new Graphics.GLTexture(width, height, data);
        }

        public void Constructor(string path) {
            Constructor();
            // loadFile raises FileNotFound or Denied itself and leaves glTexture null on failure.
            loadFile(path);
        }

        public void Constructor(string path, int size) {
            Constructor(path);
            // Rescaling a texture that failed to load would read a null texture, so the error
            // check comes first.
            if (process.IsErrorRaised) return;
            Rescale(size);
        }

        public void Constructor(string path, int width, int height) {
            Constructor(path);
            if (process.IsErrorRaised) return;
            Rescale(width, height);
        }

        public void Constructor(Image image) {
            Constructor();

            int iWidth = image.Width;
            int iHeight = image.Height;
            // Cloning gives the copy its own pixel array, so drawing on one image never changes
            // the other. Wrap mode, filter and path are carried over too.
            var data = (uint[])image.Data.Clone();
            TextureWrapMode wrapMode = image.TextureWrapMode;
            bool smooth = image.LinearFilter;
            glTexture = new Graphics.GLTexture(iWidth, iHeight, data, wrapMode, smooth);
            path = image.Path;
        }

        public void Constructor(Image image, int size) {
            Constructor(image);
            Rescale(size);
        }

        public void Constructor(Image image, int width, int height) {
            Constructor(image);
            Rescale(width, height);
        }

        /// <summary>
        /// Replaces the texture with a fresh 256x256 one filled with the colour computed from
        /// Color.Plasma, and drops all sub-textures. The image is marked modified and not
        /// refreshed, so the new pixels count as unsaved and go through Update on the next swap.
        /// </summary>
        private void init() {
            glTexture?.Free();
            glTexture = null;

            glTexture = new Graphics.GLTexture(256, 256);
            doubleBuffered = false;
            subTextures = new Dictionary<string, SubTexture>();
            Data.Fill(Color.Negative(Color.Plasma));

            isModified = true;
            isRefreshed = false;
        }

        protected override void create() {
            // Sets up a new document with no file, using init for the pixels.
            initFileStructure();
            init();

            isModified = true;
            isRefreshed = false;
        }

        protected override void createFile(string path) {
            // The default image is written to disk straight away, so the chosen extension must be
            // one saveFile knows, or creation ends in BadFileFormat.
            initFileStructure(path);
            init();
            saveFile();
        }

        protected override void loadFile(string path) {
            // FindMedia returns an empty string when nothing matches, which becomes FileNotFound
            // with only the file name in the message.
            string fullPath = process.FileManager.FindMedia(path);
            if (fullPath == "") {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }

            initFileStructure(fullPath);

            // The old texture is freed before loading, so a failed load leaves glTexture null
            // rather than holding the previous image.
            glTexture?.Free();
            glTexture = null;

            // Loads from this.path as recorded by initFileStructure, not from the raw argument.
            glTexture = Graphics.ResourceManager.LoadImage(this.path);
            if (glTexture == null) {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            doubleBuffered = false;

            // isRefreshed is set true here, so SwapBuffers and Sync skip Update until the first
            // edit.
            isModified = false;
            isRefreshed = true;
        }

        protected override void saveFile() {
            // Starts at -1, FreeImage's unknown format, until the extension matches. The save
            // flags stay 0 except for JPEG.
            FreeImageAPI.FREE_IMAGE_FORMAT imageFormat = (FreeImageAPI.FREE_IMAGE_FORMAT) (-1);
            FreeImageAPI.FREE_IMAGE_SAVE_FLAGS saveFormat = 0;

            // The extension is lowercased, so .PNG and .png both match. Anything not listed raises
            // BadFileFormat and nothing is written.
            switch (System.IO.Path.GetExtension(path).ToLower()) {
                case ".bmp":
                    imageFormat = FreeImageAPI.FREE_IMAGE_FORMAT.FIF_BMP;
                    break;
                case ".gif":
                    imageFormat = FreeImageAPI.FREE_IMAGE_FORMAT.FIF_GIF;
                    break;
                case ".jpg":
                    imageFormat = FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JPEG;
                    saveFormat = FreeImageAPI.FREE_IMAGE_SAVE_FLAGS.JPEG_QUALITYNORMAL;
                    break;
                case ".jpeg":
                    imageFormat = FreeImageAPI.FREE_IMAGE_FORMAT.FIF_JPEG;
                    saveFormat = FreeImageAPI.FREE_IMAGE_SAVE_FLAGS.JPEG_QUALITYNORMAL;
                    break;
                case ".png":
                    imageFormat = FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG;
                    break;
                case ".tga":
                    imageFormat = FreeImageAPI.FREE_IMAGE_FORMAT.FIF_TARGA;
                    break;
                default:
                    RaiseError(ErrorCode.BadFileFormat, "");
                    return;
            }

            // On failure isModified stays set, so the image still counts as unsaved.
            if (!Graphics.ResourceManager.SaveImage(imageFormat, saveFormat, path, Width, Height, Data)) {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            isModified = false;
            BroadcastEvent("dataSaved", "");
        }

        /// <summary>
        /// Copies each packed pixel into an RGBA struct through its UInt field; the result is
        /// detached from Data.
        /// </summary>
        public Color.RGBA[] CastToRGBA() {
            var pixels = new Color.RGBA[Size];
            for (int index = 0; index < Size; index++) {
                pixels[index].UInt = Data[index];
            }

            return pixels;
        }

        public string CastToBase64(bool compressed = false) {
            // Layout: width, then height, as four-byte integers in BitConverter's machine byte
            // order, then four bytes per pixel in the same order. For a 2x3 image that is 8 + 6*4
            // = 32 bytes before base64.
            var data = new byte[Data.Length * 4 + 8];

            int count = 0;
            var bytes = BitConverter.GetBytes(Width);
            bytes.CopyTo(data, count);
            count += 4;

            bytes = BitConverter.GetBytes(Height);
            bytes.CopyTo(data, count);
            count += 4;

            foreach (var color in Data) {
                bytes = BitConverter.GetBytes(color);
                data[count] = bytes[0];
                data[count + 1] = bytes[1];
                data[count + 2] = bytes[2];
                data[count + 3] = bytes[3];
                count += 4;
            }

            // With compressed set, the bytes go through Compression.Compress first, and
            // CastFromBase64 must be called with the same flag.
            return compressed ? Convert.ToBase64String(Compression.Compress(data)) 
                : Convert.ToBase64String(data);
        }

        public void CastFromBase64(string s, bool compressed = false) {
            byte[] data;
            if (!compressed) {
                data = Convert.FromBase64String(s);
            }
            else {
                data = Compression.Decompress(Convert.FromBase64String(s));
            }

            // Eight bytes is the smallest input that holds the width and height header.
            if (data.Length < 8) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            int count = 0;
            int iWidth = BitConverter.ToInt32(data, count);
            count += 4;

            int iHeight = BitConverter.ToInt32(data, count);
            count += 4;

            if (iWidth < 1 || iWidth > maxTextureSize || iHeight < 1 || iHeight > maxTextureSize) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            // The product is taken in long so a large width and height cannot overflow int and
            // slip past the check. Extra bytes after the pixels are ignored.
            if (data.Length - 8L < (long) iWidth * iHeight * 4L) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            // Resize gives a zeroed array of exactly iWidth*iHeight pixels, which the loop below
            // then fills starting from byte offset 8.
            Resize(iWidth, iHeight);

            int iSize = Data.Length;
            int index = 0;
            while (index < iSize) {
                var color = BitConverter.ToUInt32(data, count);
                Data[index++] = color;
                count += 4;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Rotates each column of the inclusive rectangle down by one pixel. The bottom pixel at y2
        /// is saved, every pixel moves down one row, and the saved pixel lands at y1. A column
        /// A,B,C from top to bottom becomes C,A,B.
        /// </summary>
        protected void rollDown(int x1, int y1, int x2, int y2) {
            for (int x = x1; x <= x2; x++) {
                // h1 trails h2 by one row, and both walk upward by Width per step.
                int h1 = (y2 - 1) * Width + x;
                int h2 = y2 * Width + x;
                uint color = Data[h2];
                for (int y = y2; y >= y1 + 1; y--) {
                    Data[h2] = Data[h1];
                    h1 -= Width;
                    h2 -= Width;
                }

                Data[h2] = color;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Rotates each row left by one. The pixel at x1 is saved, the rest shift left, and the
        /// saved pixel is written at x2. With x1 equal to x2 the inner loop never runs and the
        /// pixel is put back unchanged.
        /// </summary>
        protected void rollLeft(int x1, int y1, int x2, int y2) {
            for (int y = y1; y <= y2; y++) {
                int h1 = y * Width + x1 + 1;
                int h2 = y * Width + x1;
                uint color = Data[h2];
                for (int x = x1; x <= x2 - 1; x++) {
                    Data[h2] = Data[h1];
                    h1++;
                    h2++;
                }

                Data[h2] = color;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Mirror of rollLeft: the pixel at x2 is saved and wrapped round to x1.
        /// </summary>
        protected void rollRight(int x1, int y1, int x2, int y2) {
            for (int y = y1; y <= y2; y++) {
                int h1 = y * Width + x2 - 1;
                int h2 = y * Width + x2;
                uint color = Data[h2];
                for (int x = x2; x >= x1 + 1; x--) {
                    Data[h2] = Data[h1];
                    h1--;
                    h2--;
                }

                Data[h2] = color;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Mirror of rollDown: the top pixel at y1 wraps to y2, so A,B,C becomes B,C,A.
        /// </summary>
        protected void rollUp(int x1, int y1, int x2, int y2) {
            for (int x = x1; x <= x2; x++) {
                int h1 = (y1 + 1) * Width + x;
                int h2 = y1 * Width + x;
                uint color = Data[h2];
                for (int y = y1 + 1; y <= y2; y++) {
                    Data[h2] = Data[h1];
                    h1 += Width;
                    h2 += Width;
                }

                Data[h2] = color;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Same walk as rollDown, but the vacated top pixel becomes 0 instead of taking the bottom
        /// one. A,B,C becomes 0,A,B, and C is lost.
        /// </summary>
        protected void scrollDown(int x1, int y1, int x2, int y2) {
            for (int x = x1; x <= x2; x++) {
                int h1 = (y2 - 1) * Width + x;
                int h2 = y2 * Width + x;
                for (int y = y2; y >= y1 + 1; y--) {
                    Data[h2] = Data[h1];
                    h1 -= Width;
                    h2 -= Width;
                }

                Data[h2] = 0;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Like rollLeft, but x2 is filled with 0 after the shift.
        /// </summary>
        protected void scrollLeft(int x1, int y1, int x2, int y2) {
            for (int y = y1; y <= y2; y++) {
                int h1 = y * Width + x1 + 1;
                int h2 = y * Width + x1;
                for (int x = x1; x <= x2 - 1; x++) {
                    Data[h2] = Data[h1];
                    h1++;
                    h2++;
                }

                Data[h2] = 0;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Like rollRight, but x1 is filled with 0 after the shift.
        /// </summary>
        protected void scrollRight(int x1, int y1, int x2, int y2) {
            for (int y = y1; y <= y2; y++) {
                int h1 = y * Width + x2 - 1;
                int h2 = y * Width + x2;
                for (int x = x2; x >= x1 + 1; x--) {
                    Data[h2] = Data[h1];
                    h1--;
                    h2--;
                }

                Data[h2] = 0;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Like rollUp, but y2 is filled with 0 after the shift.
        /// </summary>
        protected void scrollUp(int x1, int y1, int x2, int y2) {
            for (int x = x1; x <= x2; x++) {
                int h1 = (y1 + 1) * Width + x;
                int h2 = y1 * Width + x;
                for (int y = y1 + 1; y <= y2; y++) {
                    Data[h2] = Data[h1];
                    h1 += Width;
                    h2 += Width;
                }

                Data[h2] = 0;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Fills every pixel. The default 0 is also what SwapBuffers uses to clear a
        /// double-buffered image.
        /// </summary>
        public void Clear(uint ink = 0) {
            Data.Fill(ink);

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// The flag is set before SwapBuffers, so this first swap already clears the pixels after
        /// the update.
        /// </summary>
        public void DoubleBuffer() {
            doubleBuffered = true;
            SwapBuffers();
        }

        /// <summary>
        /// No range check here. An index outside 0..Size-1 throws IndexOutOfRangeException from the
        /// array instead of raising a script error as Peek does.
        /// </summary>
        public uint FastPeek(int index) {
            return Data[index];
        }

        public void FastPoke(int index, uint color) {
            Data[index] = color;

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Flips vertically by swapping row y with row Height-1-y across the top half. Height/2
        /// rounds down, so with an odd height the middle row stays put; for Height 5, rows 0 and 4
        /// swap, and so do rows 1 and 3.
        /// </summary>
        public void Flip() {
            for (int y = 0; y < Height / 2; y++) {
                int h1 = y * Width;
                int h2 = (Height - 1 - y) * Width;
                for (int x = 0; x < Width; x++) {
                    uint temp = Data[h1];
                    Data[h1] = Data[h2];
                    Data[h2] = temp;
                    h1++;
                    h2++;
                }
            }

            isModified = true;
            isRefreshed = false;
        }

        public uint[] GetData() {
            // Returns a copy, so changing it does not touch the image until it is passed to
            // SetData.
            return (uint[]) Data.Clone();
        }

        public uint Peek(int index) {
            if (index < 0 || index >= Size) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return 0;
            }

            return Data[index];
        }

        public void Poke(int index, uint color) {
            if (index < 0 || index >= Size) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            Data[index] = color;

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Only pixels equal to color in all 32 bits are changed: their low 24 bits are kept and
        /// the top byte is replaced. An alpha of 0.5 gives (uint)127.5 = 127, so the top byte
        /// becomes 0x7F.
        /// </summary>
        public void ReplaceAlpha(uint color, float alpha) {
            if (alpha < 0 || alpha > 1) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            var a = (uint) (alpha * 255) << 24;
            for (int i = 0; i < Size; i++) {
                uint c = Data[i];
                if (c == color) {
                    Data[i] = (c & 0x00FFFFFF) | a;
                }
            }

            isModified = true;
            isRefreshed = false;
        }

        public void ReplaceColor(uint oldColor, uint newColor) {
            for (int i = 0; i < Size; i++) {
                if (Data[i] == oldColor) {
                    Data[i] = newColor;
                }
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Fits the image inside a size-by-size square while keeping its proportions, then, with
        /// pad set, centres it on a zero-filled square of exactly that size. Images already within
        /// the square are not enlarged.
        /// </summary>
        public void Rescale(int size, bool pad = true) {
            if (size < 1 || size > maxTextureSize) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            int width = Width;
            int height = Height;
            if (width > size || height > size) {
                if (width > height) {
                    // Example: 400x200 with size 100 gives a ratio of 0.25, so the result is
                    // 100x50. The shorter side is truncated, so a very thin image can reach 0,
                    // which the inner Rescale rejects.
                    double ratio = size / (double) width;
                    width = size;
                    height = (int) (height * ratio);
                }
                else {
                    double ratio = size / (double) height;
                    width = (int) (width * ratio);
                    height = size;
                }
            }

            Rescale(width, height);
            if (process.IsErrorRaised) return;
            // An image already square at the target size needs no padding.
            if (width == size && height == size) return;

            if (pad) {
                var padded = new Graphics.GLTexture(size, size);
                padded.Data.Fill(0U);

                // These offsets are integer halves of the spare space. For 100x50 in 100, x1 is 0
                // and y1 is 25, so rows 25 to 74 hold the image. With an odd gap, the extra row or
                // column goes below or to the right.
                int x1 = (size - width) / 2;
                int y1 = (size - height) / 2;

                // The source is read row after row with stride width, since the texture was just
                // rescaled to width by height.
                int h1 = 0;
                for (int y = 0; y < height; y++) {
                    int h2 = (y + y1) * size + x1;
                    for (int x = 0; x < width; x++) {
                        padded.Data[h2 + x] = glTexture.Data[h1++];
                    }
                }

                glTexture.Free();
                glTexture = null;
                glTexture = padded;
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Resamples with FreeImage's box filter into a new texture. When the size is unchanged,
        /// nothing happens and no event is sent.
        /// </summary>
        public void Rescale(int width, int height) {
            if (width < 1 || width > maxTextureSize || height < 1 || height > maxTextureSize) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (Width == width && Height == height) {
                return;
            }

            // At 32 bits per pixel each scanline is a multiple of four bytes, so pixel i sits at
            // byte i*4 with no row padding.
            var sourceBitmap = FreeImageAPI.FreeImage.Allocate(Width, Height, 32);
            int size = Width * Height;
            var pixels = FreeImageAPI.FreeImage.GetBits(sourceBitmap);
            for (int i = 0; i < size; i++) {
                uint c = Data[i];
                // The low and third bytes are swapped on the way into the bitmap and swapped back
                // on the way out, so Data keeps its own channel order around FreeImage's.
                uint r = c & 0xFFU;
                uint g = (c >> 8) & 0xFFU;
                uint b = (c >> 16) & 0xFFU;
                uint a = c >> 24;
                Marshal.WriteInt32(pixels, i * 4, (int) ((b) | (g << 8) | (r << 16) | (a << 24)));
            }

            var rescaledBitmap = FreeImageAPI.FreeImage.Rescale(sourceBitmap, width, height,
                FreeImageAPI.FREE_IMAGE_FILTER.FILTER_BOX);
            size = width * height;
            pixels = FreeImageAPI.FreeImage.GetBits(rescaledBitmap);
            var imageData = new uint[size];
            for (int i = 0; i < size; i++) {
                int c = Marshal.ReadInt32(pixels, i * 4);
                var r = (uint) (c & 0xFF);
                var g = (uint) (c >> 8) & 0xFF;
                var b = (uint) (c >> 16) & 0xFF;
                var a = (uint) (c >> 24);
                imageData[i] = (b) | (g << 8) | (r << 16) | (a << 24);
            }

            // Both native bitmaps are unloaded before the texture is replaced, and the old texture
            // is freed before the new one is built.
            FreeImageAPI.FreeImage.Unload(sourceBitmap);
            FreeImageAPI.FreeImage.Unload(rescaledBitmap);

            glTexture.Free();
            glTexture = null;
            glTexture = new Graphics.GLTexture(width, height, imageData);

            isModified = true;
            isRefreshed = false;
            BroadcastEvent("imageRescaled", "");
        }

        /// <summary>
        /// Contents are never kept: a new size gets a fresh texture, and the same size is just
        /// cleared to 0. imageResized is sent either way.
        /// </summary>
        public void Resize(int width, int height) {
            if (glTexture == null) {
                glTexture = new Graphics.GLTexture(width, height);
            }
            else if (Width != width || Height != height) {
                glTexture.Free();
                glTexture = null;
                glTexture = new Graphics.GLTexture(width, height);
            }
            else {
                Data.Fill(0U);
            }

            isModified = true;
            isRefreshed = false;
            BroadcastEvent("imageResized", "");
        }

        /// <summary>
        /// Rolls the whole image. count is checked here and again in the overload.
        /// </summary>
        public void Roll(ScrollDirection scrollDirection, int count = 1) {
            if (count < 0 || count > 255) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            Roll(scrollDirection, 0, 0, Width - 1, Height - 1, count);
        }

        /// <summary>
        /// Corners are inclusive and may come in either order; they are swapped so that x1&lt;=x2
        /// and y1&lt;=y2. Each pass moves the pixels by one, so count 3 runs the helper three times
        /// and count 0 leaves the image untouched.
        /// </summary>
        public void Roll(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            if (x1 < 0 || x1 >= Width || x2 < 0 || x2 >= Width) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (y1 < 0 || y1 >= Height || y2 < 0 || y2 >= Height) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (count < 0 || count > 255) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (x1 > x2) {
                Util.Swap(ref x1, ref x2);
            }

            if (y1 > y2) {
                Util.Swap(ref y1, ref y2);
            }

            while (count > 0) {
                switch (scrollDirection) {
                    case ScrollDirection.Up:
                        rollUp(x1, y1, x2, y2);
                        break;
                    case ScrollDirection.Down:
                        rollDown(x1, y1, x2, y2);
                        break;
                    case ScrollDirection.Left:
                        rollLeft(x1, y1, x2, y2);
                        break;
                    case ScrollDirection.Right:
                        rollRight(x1, y1, x2, y2);
                        break;
                    // An unknown direction is caught on the first pass, so nothing moves; with
                    // count 0 it is never noticed.
                    default:
                        RaiseError(ErrorCode.IllegalQuantity, "");
                        return;
                }

                count--;
            }
        }

        public void Scroll(ScrollDirection scrollDirection, int count = 1) {
            if (count < 0 || count > 255) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            Scroll(scrollDirection, 0, 0, Width - 1, Height - 1, count);
        }

        /// <summary>
        /// Same checks and order as Roll, but the vacated edge is filled with 0 instead of wrapped
        /// pixels.
        /// </summary>
        public void Scroll(ScrollDirection scrollDirection, int x1, int y1, int x2, int y2, int count = 1) {
            if (x1 < 0 || x1 >= Width || x2 < 0 || x2 >= Width) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (y1 < 0 || y1 >= Height || y2 < 0 || y2 >= Height) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (count < 0 || count > 255) {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (x1 > x2) {
                Util.Swap(ref x1, ref x2);
            }

            if (y1 > y2) {
                Util.Swap(ref y1, ref y2);
            }

            while (count > 0) {
                switch (scrollDirection) {
                    case ScrollDirection.Up:
                        scrollUp(x1, y1, x2, y2);
                        break;
                    case ScrollDirection.Down:
                        scrollDown(x1, y1, x2, y2);
                        break;
                    case ScrollDirection.Left:
                        scrollLeft(x1, y1, x2, y2);
                        break;
                    case ScrollDirection.Right:
                        scrollRight(x1, y1, x2, y2);
                        break;
                    default:
                        RaiseError(ErrorCode.IllegalQuantity, "");
                        return;
                }

                count--;
            }
        }

        /// <summary>
        /// Copies into the existing array rather than replacing it, so the texture keeps its own
        /// buffer. A length mismatch raises Denied and changes nothing.
        /// </summary>
        public void SetData(uint[] data) {
            if (data.Length != Data.Length) {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            for (int index = 0; index < data.Length; index++) {
                Data[index] = data[index];
            }

            isModified = true;
            isRefreshed = false;
        }

        /// <summary>
        /// Turning double buffering off still swaps once, but without clearing, since
        /// doubleBuffered is already false.
        /// </summary>
        public void SingleBuffer() {
            doubleBuffered = false;
            SwapBuffers();
        }

        /// <summary>
        /// Passes the filter choice to the texture; pixels and flags are not touched.
        /// </summary>
        public void Smooth(bool linearFilter) {
            glTexture.Smooth(linearFilter);
        }

        /// <summary>
        /// Calls glTexture.Update only when pixels changed since the last update. For a
        /// double-buffered image it then clears the pixels so the next frame starts from 0, and
        /// that clear makes the following swap update again.
        /// </summary>
        public void SwapBuffers(bool clearScreen = true) {
            if (!isRefreshed) {
                glTexture.Update();
                isRefreshed = true;
            }

            if (clearScreen && doubleBuffered) {
                Clear();
            }
        }

        /// <summary>
        /// Acts only on single-buffered images; double-buffered ones are updated only through
        /// SwapBuffers.
        /// </summary>
        public void Sync() {
            if (!doubleBuffered && !isRefreshed) {
                glTexture.Update();
                isRefreshed = true;
            }
        }

        /// <summary>
        /// Coordinates are taken modulo 1 and scaled to pixels, rounding by truncation. x = 1.25 on
        /// a 256-wide image becomes 0.25, which is column 64.
        /// </summary>
        public uint Sample(double x, double y) {
            x %= 1;
            y %= 1;

            int sx = (int) (x * Width);
            int sy = (int) (y * Height);
            return Data[sy * Width + sx];
        }

        // Sub-texture methods.

        public bool HasSubTexture(string name) {
            // Names are lowercased on every lookup to match the keys LoadSheet stores.
            name = name.ToLower();
            return subTextures.ContainsKey(name);
        }

        public SubTexture GetSubTexture(string name) {
            name = name.ToLower();
            if (!subTextures.ContainsKey(name)) {
                RaiseError(ErrorCode.ItemNotFound, name);
                // After ItemNotFound is raised, a zeroed SubTexture is returned so callers still
                // get a value.
                return new SubTexture();
            }

            return subTextures[name];
        }

        public List<string> GetSubTextureNames() {
            var itemList = new List<string>();
            foreach (var elem in subTextures) {
                itemList.Add(elem.Key);
            }

            return itemList;
        }

        /// <summary>
        /// Reads an XML texture atlas: the TextureAtlas root names the image in imagePath, and each
        /// child gives name, x, y, width and height. The image is loaded over this one, and the
        /// regions replace the old ones.
        /// </summary>
        public void LoadSheet(string path, string stripText = "") {
            var spriteSheet = new XmlDocument();
            // With no resolver, external resources named in the XML are not fetched.
            spriteSheet.XmlResolver = null;
            string sheetPath = process.FileManager.FindMedia(path);
            if (sheetPath == "") {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }

            spriteSheet.Load(sheetPath);

            var rootNode = spriteSheet.DocumentElement.SelectSingleNode("/TextureAtlas");

            // Load the texture atlas image.
            string imagePath = rootNode.Attributes["imagePath"].InnerText;
            string imageFullPath = process.FileManager.FindMedia(imagePath);
            if (imageFullPath == "") {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(imagePath));
                return;
            }

            // loadFile runs FindMedia again on the already resolved path.
            loadFile(imageFullPath);

            // Load the sub-texture data.
            subTextures.Clear();

            foreach (var node in rootNode.ChildNodes) {
                var attributes = ((XmlNode) node).Attributes;

                // Names are lowercased first, and stripText is matched against the lowercased name
                // and cut off its end.
                string name = attributes["name"].InnerText.ToLower();

                if (stripText != "" && name.EndsWith(stripText)) {
                    name = name.Substring(0, name.Length - stripText.Length);
                }

                int x = Util.Int(attributes["x"].InnerText);
                int y = Util.Int(attributes["y"].InnerText);
                int tileWidth = Util.Int(attributes["width"].InnerText);
                int tileHeight = Util.Int(attributes["height"].InnerText);

                // A repeated name with the same rectangle is ignored. One with a different
                // rectangle raises DuplicateKey and stops, keeping the regions read so far.
                if (!subTextures.ContainsKey(name)) {
                    var subTexture = new SubTexture {
                        X = x,
                        Y = y,
                        Width = tileWidth,
                        Height = tileHeight,
                    };

                    subTextures.Add(name, subTexture);
                }
                else {
                    var subTexture = subTextures[name];
                    if (subTexture.X != x || subTexture.Y != y || subTexture.Width != tileWidth ||
                        subTexture.Height != tileHeight) {
                        RaiseError(ErrorCode.DuplicateKey, name);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Frees the GL texture before the base class disposes.
        /// </summary>
        protected override void dispose() {
            glTexture?.Free();
            base.dispose();
        }

        /// <summary>
        /// References are dropped after base.shutdown, which runs with the texture and regions
        /// still set.
        /// </summary>
        protected override void shutdown() {
            glTexture = null;
            base.shutdown();
            subTextures = null;
        }

        /// <summary>
        /// Pixel rectangle of one named region in the atlas image, as read from the sheet.
        /// </summary>
        public struct SubTexture {
            public int X;
            public int Y;
            public int Width;
            public int Height;
        }
    }
}
