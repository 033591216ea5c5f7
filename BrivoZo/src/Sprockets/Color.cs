using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrivoZo.Sprockets
{
	/// <summary>
	/// Colours are uint 0xAABBGGRR: red in the low byte, alpha in the high byte, the order a
	/// colour literal #RRGGBBAA is stored in and the byte order of texture data.
	/// </summary>
	public static partial class Color
	{
		public struct RGBA
		{
			public uint UInt;
		}

		public const uint Black = 0xFF000000;
		public const uint White = 0xFFFFFFFF;
		public const uint LiquidBlue = 0xFFFF0000;
		public const uint LiquidRed = 0xFF0000FF;

		/// <summary>
		/// Named colours, plus palettes keyed "name.index" (c64.0 … c64.15, cga.0 … cga.15).
		/// </summary>
		public static Dictionary<string, uint> CLUT = newCLUT();

		private static uint[] plasmaWheel;
		private static int plasmaIndex;
		private static readonly System.Random random = new System.Random();

		/// <summary>
		/// The current colour of the wheel that UpdatePlasmaColor turns.
		/// </summary>
		public static uint Plasma => plasmaWheel == null ? White : plasmaWheel[plasmaIndex];

		/// <summary>
		/// An opaque colour with random channels.
		/// </summary>
		public static uint Random => 0xFF000000 | (uint)random.Next(0x1000000);

		private static Dictionary<string, uint> newCLUT()
		{
			var clut = new Dictionary<string, uint>
			{
				["black"] = 0xFF000000, ["gray"] = 0xFF808080, ["silver"] = 0xFFC0C0C0, ["white"] = 0xFFFFFFFF,
				["red"] = 0xFF0000FF, ["orange"] = 0xFF00A5FF, ["yellow"] = 0xFF00FFFF, ["green"] = 0xFF00C000,
				["cyan"] = 0xFFFFFF00, ["blue"] = 0xFFFF0000, ["purple"] = 0xFF800080
			};
			// Written #RRGGBB as usual; Cast turns them into 0xAABBGGRR.
			string[] c64 = { "000000", "FFFFFF", "880000", "AAFFEE", "CC44CC", "00CC55", "0000AA", "EEEE77",
				"DD8855", "664400", "FF7777", "333333", "777777", "AAFF66", "0088FF", "BBBBBB" };
			string[] cga = { "000000", "0000AA", "00AA00", "00AAAA", "AA0000", "AA00AA", "AA5500", "AAAAAA",
				"555555", "5555FF", "55FF55", "55FFFF", "FF5555", "FF55FF", "FFFF55", "FFFFFF" };
			for (int i = 0; i < 16; i++)
			{
				clut["c64." + i] = Cast("#" + c64[i]);
				clut["cga." + i] = Cast("#" + cga[i]);
			}
			return clut;
		}

		/// <summary>
		/// Builds the 360-step colour wheel (one hue a degree) that Plasma cycles through.
		/// </summary>
		public static void Init()
		{
			plasmaWheel = new uint[360];
			for (int i = 0; i < 360; i++)
			{
				HSV2RGB(i, 1f, 1f, out float r, out float g, out float b);
				plasmaWheel[i] = Cast((byte)r, (byte)g, (byte)b, 1f);
			}
			plasmaIndex = 0;
		}

		/// <summary>
		/// Turns the wheel one step: once per update frame, a full turn every 6 seconds at 60 Hz.
		/// </summary>
		public static void UpdatePlasmaColor()
		{
			if (plasmaWheel == null)
				Init();
			plasmaIndex = (plasmaIndex + 1) % plasmaWheel.Length;
		}

		/// <summary>
		/// "#RRGGBB" (opaque) or "#RRGGBBAA", as colour literals are written, or a CLUT name. Anything
		/// else gives 0.
		/// </summary>
		public static uint Cast(string color)
		{
			if (color == null)
				return 0;
			string s = color.Trim();
			if (CLUT != null && CLUT.TryGetValue(s.ToLower(), out uint named))
				return named;
			if (s.StartsWith("#"))
				s = s.Substring(1);
			if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
				return 0;
			if (s.Length == 6)
				rgba = (rgba << 8) | 0xFF;
			return SwapBytes(rgba);
		}

		/// <summary>
		/// "#RRGGBBAA": 0x80FF0000 gives "#0000FF80".
		/// </summary>
		public static string Cast(uint color)
		{
			return "#" + SwapBytes(color).ToString("X8");
		}

		/// <summary>
		/// Alpha 0..1 is rounded to a byte: 0.5 gives 0x80.
		/// </summary>
		public static uint Cast(byte r, byte g, byte b, float a)
		{
			return r | ((uint)g << 8) | ((uint)b << 16) | ((uint)toByte(a * 255f) << 24);
		}

		private static uint SwapBytes(uint c)
		{
			return (c >> 24) | ((c >> 8) & 0xFF00) | ((c << 8) & 0xFF0000) | (c << 24);
		}

		private static byte toByte(float v)
		{
			return (byte)Math.Max(0f, Math.Min(255f, (float)Math.Round(v)));
		}

		public static byte GetRed(uint c) => (byte)c;

		public static byte GetGreen(uint c) => (byte)(c >> 8);

		public static byte GetBlue(uint c) => (byte)(c >> 16);

		public static byte GetAlpha(uint c) => (byte)(c >> 24);

		private static uint fromChannels(float r, float g, float b, float a)
		{
			return toByte(r) | ((uint)toByte(g) << 8) | ((uint)toByte(b) << 16) | ((uint)toByte(a) << 24);
		}

		/// <summary>
		/// Red, green and blue add and clip at 255; alpha is the first colour's.
		/// </summary>
		public static uint Add(uint a, uint b)
		{
			return fromChannels(GetRed(a) + GetRed(b), GetGreen(a) + GetGreen(b), GetBlue(a) + GetBlue(b), GetAlpha(a));
		}

		/// <summary>
		/// Red, green and blue subtract and clip at 0; alpha is the first colour's.
		/// </summary>
		public static uint Subtract(uint a, uint b)
		{
			return fromChannels(GetRed(a) - GetRed(b), GetGreen(a) - GetGreen(b), GetBlue(a) - GetBlue(b), GetAlpha(a));
		}

		/// <summary>
		/// Every channel, alpha too, is the product of the two over 255: white leaves a colour as it
		/// is, black gives black.
		/// </summary>
		public static uint Multiply(uint a, uint b)
		{
			return fromChannels(GetRed(a) * GetRed(b) / 255f, GetGreen(a) * GetGreen(b) / 255f,
				GetBlue(a) * GetBlue(b) / 255f, GetAlpha(a) * GetAlpha(b) / 255f);
		}

		/// <summary>
		/// Tints src by dst (a modulate, as Multiply): a white glyph pixel mixed with an ink takes
		/// the ink, and a tint mixed with the inherited tint gives the tint of both.
		/// </summary>
		public static uint Mix(uint src, uint dst)
		{
			return Multiply(src, dst);
		}

		/// <summary>
		/// Scales red, green and blue by 1 + f, clipping at 255, as Darken scales them by 1 - f:
		/// 1 doubles them (a text view's current line on its dark background); alpha stays.
		/// </summary>
		public static uint Lighten(uint c, float f)
		{
			return fromChannels(GetRed(c) * (1 + f), GetGreen(c) * (1 + f), GetBlue(c) * (1 + f), GetAlpha(c));
		}

		/// <summary>
		/// Moves red, green and blue the fraction f of the way to black (1 gives black); alpha stays.
		/// </summary>
		public static uint Darken(uint c, float f)
		{
			return Gradient(c, c & 0xFF000000, f);
		}

		/// <summary>
		/// Replaces alpha with a (0..1).
		/// </summary>
		public static uint WithAlpha(uint c, float a)
		{
			return (c & 0x00FFFFFF) | ((uint)toByte(a * 255f) << 24);
		}

		/// <summary>
		/// Inverts red, green and blue; alpha stays.
		/// </summary>
		public static uint Negative(uint c)
		{
			return c ^ 0x00FFFFFF;
		}

		/// <summary>
		/// Every channel from a (t = 0) to b (t = 1); t is clamped to 0..1.
		/// </summary>
		public static uint Gradient(uint a, uint b, float t)
		{
			t = Math.Max(0f, Math.Min(1f, t));
			return fromChannels(GetRed(a) + (GetRed(b) - GetRed(a)) * t, GetGreen(a) + (GetGreen(b) - GetGreen(a)) * t,
				GetBlue(a) + (GetBlue(b) - GetBlue(a)) * t, GetAlpha(a) + (GetAlpha(b) - GetAlpha(a)) * t);
		}

		/// <summary>
		/// Swaps the red and blue bytes: 0xAABBGGRR and System.Drawing's 0xAARRGGBB turn into each
		/// other.
		/// </summary>
		public static uint SwapRedBlue(uint c)
		{
			return (c & 0xFF00FF00) | ((c & 0xFF) << 16) | ((c >> 16) & 0xFF);
		}

		/// <summary>
		/// h in degrees (any value, taken modulo 360), s and v in 0..1; r, g and b come out in
		/// 0..255. For example (120, 1, 1) gives pure green.
		/// </summary>
		public static void HSV2RGB(float h, float s, float v, out float r, out float g, out float b)
		{
			h = ((h % 360f) + 360f) % 360f / 60f;
			int sector = (int)h % 6;
			float f = h - (int)h;
			float p = v * (1f - s);
			float q = v * (1f - s * f);
			float t = v * (1f - s * (1f - f));
			switch (sector)
			{
				case 0: r = v; g = t; b = p; break;
				case 1: r = q; g = v; b = p; break;
				case 2: r = p; g = v; b = t; break;
				case 3: r = p; g = q; b = v; break;
				case 4: r = t; g = p; b = v; break;
				default: r = v; g = p; b = q; break;
			}
			r *= 255f;
			g *= 255f;
			b *= 255f;
		}
	}
}
