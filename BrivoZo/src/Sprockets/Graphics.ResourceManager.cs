using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using FreeImageAPI;
using StbTrueTypeSharp;

namespace BrivoZo.Sprockets
{
	public static partial class Graphics
	{
		/// <summary>
		/// Loads images (FreeImage) into textures, saves pixel data, and rasterizes fonts
		/// (stb_truetype).
		/// </summary>
		public static partial class ResourceManager
		{
			public static GLTexture LoadBitmap(string path)
			{
				return LoadImage(path);
			}

			/// <summary>
			/// Any format FreeImage reads (by signature, else by extension), as 32-bit colours top
			/// row first; null if the file cannot be read.
			/// </summary>
			public static GLTexture LoadImage(string path)
			{
				// the native library takes this machine's separators, not the code's backslashes
				path = path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
				FREE_IMAGE_FORMAT format = FreeImage.GetFileType(path, 0);
				if (format == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
					format = FreeImage.GetFIFFromFilename(path);
				if (format == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
					return null;
				FIBITMAP loaded = FreeImage.Load(format, path, 0);
				if (loaded.IsNull)
					return null;
				FIBITMAP bitmap = FreeImage.ConvertTo32Bits(loaded);
				FreeImage.Unload(loaded);
				if (bitmap.IsNull)
					return null;
				int width = (int)FreeImage.GetWidth(bitmap);
				int height = (int)FreeImage.GetHeight(bitmap);
				int pitch = (int)FreeImage.GetPitch(bitmap);
				IntPtr bits = FreeImage.GetBits(bitmap);
				var data = new uint[width * height];
				var row = new int[width];
				for (int y = 0; y < height; y++)
				{
					// FreeImage's rows run bottom-up, as blue, green, red, alpha bytes.
					Marshal.Copy(bits + (height - 1 - y) * pitch, row, 0, width);
					for (int x = 0; x < width; x++)
						data[y * width + x] = Color.SwapRedBlue((uint)row[x]);
				}
				FreeImage.Unload(bitmap);
				return new GLTexture(width, height, data);
			}

			/// <summary>
			/// Writes width x height colours (top row first) to path in the given format. JPEG is
			/// saved without alpha, GIF with a 256-colour palette. False if FreeImage cannot.
			/// </summary>
			public static bool SaveImage(FREE_IMAGE_FORMAT format, FREE_IMAGE_SAVE_FLAGS flags, string path, int width, int height, uint[] data)
			{
				path = path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
				FIBITMAP bitmap = FreeImage.Allocate(width, height, 32);
				if (bitmap.IsNull)
					return false;
				int pitch = (int)FreeImage.GetPitch(bitmap);
				IntPtr bits = FreeImage.GetBits(bitmap);
				var row = new int[width];
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
						row[x] = (int)Color.SwapRedBlue(data[y * width + x]);
					Marshal.Copy(row, 0, bits + (height - 1 - y) * pitch, width);
				}
				if (format == FREE_IMAGE_FORMAT.FIF_JPEG || format == FREE_IMAGE_FORMAT.FIF_GIF)
				{
					FIBITMAP converted = FreeImage.ConvertTo24Bits(bitmap);
					FreeImage.Unload(bitmap);
					bitmap = converted;
					if (format == FREE_IMAGE_FORMAT.FIF_GIF && !bitmap.IsNull)
					{
						converted = FreeImage.ColorQuantize(bitmap, FREE_IMAGE_QUANTIZE.FIQ_WUQUANT);
						FreeImage.Unload(bitmap);
						bitmap = converted;
					}
					if (bitmap.IsNull)
						return false;
				}
				bool saved = FreeImage.Save(format, bitmap, path, flags);
				FreeImage.Unload(bitmap);
				return saved;
			}

			/// <summary>
			/// Rasterizes the codes first..last of a TrueType/OpenType font at fontSize pixels to the
			/// em (FreeType's pixel size). Each glyph gets its own texture and a cell in the font's
			/// packed texture.
			/// </summary>
			public static unsafe GLFont LoadFont(string path, int fontSize, int first, int last)
			{
				byte[] file = File.ReadAllBytes(path);
				StbTrueType.stbtt_fontinfo info = StbTrueType.CreateFont(file, 0);
				if (info == null)
					throw new InvalidDataException("Not a font: " + path);
				try
				{
					float scale = StbTrueType.stbtt_ScaleForMappingEmToPixels(info, fontSize);
					var characters = new Dictionary<int, GLCharacter>();
					// Glyphs go in rows of a 512-pixel-wide sheet, one pixel apart.
					const int SHEET_WIDTH = 512;
					int penX = 0, penY = 0, rowHeight = 0;
					var cells = new Dictionary<int, System.Drawing.Point>();
					for (int code = first; code <= last; code++)
					{
						int x0, y0, x1, y1, advance, bearing;
						StbTrueType.stbtt_GetCodepointBitmapBox(info, code, scale, scale, &x0, &y0, &x1, &y1);
						StbTrueType.stbtt_GetCodepointHMetrics(info, code, &advance, &bearing);
						int w = Math.Max(0, x1 - x0), h = Math.Max(0, y1 - y0);
						var coverage = new byte[w * h];
						if (w > 0 && h > 0)
							fixed (byte* output = coverage)
								StbTrueType.stbtt_MakeCodepointBitmap(info, output, w, h, w, scale, scale, code);
						var pixels = new uint[w * h];
						for (int i = 0; i < pixels.Length; i++)
							pixels[i] = coverage[i] == 0 ? 0u : 0x00FFFFFFu | ((uint)coverage[i] << 24);
						characters[code] = new GLCharacter
						{
							Texture = new GLTexture(w, h, pixels),
							Bearing = new System.Drawing.Point(x0, -y0),
							Size = new System.Drawing.Point(w, h),
							Advance = (int)Math.Round(advance * scale)
						};
						if (penX + w > SHEET_WIDTH)
						{
							penX = 0;
							penY += rowHeight + 1;
							rowHeight = 0;
						}
						cells[code] = new System.Drawing.Point(penX, penY);
						penX += w + 1;
						rowHeight = Math.Max(rowHeight, h);
					}
					int sheetHeight = Math.Max(1, penY + rowHeight);
					var sheet = new uint[SHEET_WIDTH * sheetHeight];
					foreach (var cell in cells)
					{
						GLTexture glyph = characters[cell.Key].Texture;
						for (int y = 0; y < glyph.Height; y++)
							Array.Copy(glyph.Data, y * glyph.Width, sheet, (cell.Value.Y + y) * SHEET_WIDTH + cell.Value.X, glyph.Width);
					}
					var font = new GLFont
					{
						Characters = characters,
						FontName = fontName(info, path),
						FontSize = fontSize,
						Texture = new GLTexture(SHEET_WIDTH, sheetHeight, sheet, OpenTK.Graphics.OpenGL.TextureWrapMode.ClampToEdge, false),
						Tiles = new GLTile[last + 1]
					};
					var tiles = new GLTileSet(font.Texture, 0, 0, 0, 0, last + 1);
					foreach (var cell in cells)
					{
						GLTexture glyph = characters[cell.Key].Texture;
						tiles.AddTile(cell.Key, cell.Value.X, cell.Value.Y, cell.Value.X + glyph.Width, cell.Value.Y + glyph.Height);
					}
					Array.Copy(tiles.Tiles, font.Tiles, last + 1);
					return font;
				}
				finally
				{
					info.Dispose();
				}
			}

			/// <summary>
			/// The family name in the font's name table (Windows Unicode, then Macintosh Roman), else
			/// the file name.
			/// </summary>
			private static unsafe string fontName(StbTrueType.stbtt_fontinfo info, string path)
			{
				int length;
				sbyte* name = StbTrueType.stbtt_GetFontNameString(info, &length, 3, 1, 0x409, 1);
				if (name != null && length > 0)
					return Encoding.BigEndianUnicode.GetString((byte*)name, length);
				name = StbTrueType.stbtt_GetFontNameString(info, &length, 1, 0, 0, 1);
				if (name != null && length > 0)
					return Encoding.ASCII.GetString((byte*)name, length);
				return Path.GetFileNameWithoutExtension(path);
			}
		}
	}
}
