/*
 * Stand-in for the FreeImageAPI wrapper (FreeImage.NET), which no package registry serves: only the
 * members the program calls (L/Image.cs save and rescale, the Sprockets image loaders), each a direct
 * P/Invoke of Debian's libfreeimage3 (libfreeimage.so.3). Names and values follow FreeImage.h.
 */
using System;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
	public enum FREE_IMAGE_FORMAT
	{
		FIF_UNKNOWN = -1,
		FIF_BMP = 0,
		FIF_JPEG = 2,
		FIF_PNG = 13,
		FIF_TARGA = 17,
		FIF_GIF = 25
	}

	[Flags]
	public enum FREE_IMAGE_SAVE_FLAGS
	{
		DEFAULT = 0,
		JPEG_QUALITYNORMAL = 0x1000
	}

	public enum FREE_IMAGE_FILTER
	{
		FILTER_BOX = 0
	}

	public enum FREE_IMAGE_QUANTIZE
	{
		FIQ_WUQUANT = 0
	}

	/// <summary>
	/// A handle to a native FreeImage bitmap (FIBITMAP*).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FIBITMAP
	{
		private IntPtr data;

		public bool IsNull => data == IntPtr.Zero;
	}

	public static class FreeImage
	{
		private const string LIBRARY = "libfreeimage.so.3";

		/// <summary>
		/// The masks are FreeImage's defaults for 32 bits: blue in the lowest byte, then green, red
		/// and alpha (little-endian BGRA).
		/// </summary>
		public static FIBITMAP Allocate(int width, int height, int bpp) => Allocate(width, height, bpp, 0x00FF0000, 0x0000FF00, 0x000000FF);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_Allocate")]
		public static extern FIBITMAP Allocate(int width, int height, int bpp, uint redMask, uint greenMask, uint blueMask);

		/// <summary>
		/// Rows run bottom-up, each GetPitch bytes long.
		/// </summary>
		[DllImport(LIBRARY, EntryPoint = "FreeImage_GetBits")]
		public static extern IntPtr GetBits(FIBITMAP dib);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_GetWidth")]
		public static extern uint GetWidth(FIBITMAP dib);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_GetHeight")]
		public static extern uint GetHeight(FIBITMAP dib);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_GetPitch")]
		public static extern uint GetPitch(FIBITMAP dib);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_Rescale")]
		public static extern FIBITMAP Rescale(FIBITMAP dib, int width, int height, FREE_IMAGE_FILTER filter);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_Unload")]
		public static extern void Unload(FIBITMAP dib);

		/// <summary>
		/// Reads the format from the file's signature; FIF_UNKNOWN if it has none.
		/// </summary>
		[DllImport(LIBRARY, EntryPoint = "FreeImage_GetFileType")]
		public static extern FREE_IMAGE_FORMAT GetFileType(string filename, int size);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_GetFIFFromFilename")]
		public static extern FREE_IMAGE_FORMAT GetFIFFromFilename(string filename);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_Load")]
		public static extern FIBITMAP Load(FREE_IMAGE_FORMAT fif, string filename, int flags);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_Save")]
		public static extern bool Save(FREE_IMAGE_FORMAT fif, FIBITMAP dib, string filename, FREE_IMAGE_SAVE_FLAGS flags);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_ConvertTo32Bits")]
		public static extern FIBITMAP ConvertTo32Bits(FIBITMAP dib);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_ConvertTo24Bits")]
		public static extern FIBITMAP ConvertTo24Bits(FIBITMAP dib);

		[DllImport(LIBRARY, EntryPoint = "FreeImage_ColorQuantize")]
		public static extern FIBITMAP ColorQuantize(FIBITMAP dib, FREE_IMAGE_QUANTIZE quantize);
	}
}
