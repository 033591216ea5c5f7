/*
 * Key codes where control keys take small numbers, while Backspace, Tab, Enter, Escape and Space
 * match their ASCII codes.
 */
namespace BrivoZo
{
	public enum LiquidKey
	{
		None = 0,
		Insert = 2,
		Delete = 3,
		Home = 4,
		End = 5,
		PageUp = 6,
		PageDown = 7,
		Backspace = 8,
		Tab = 9,
		LineFeed = 10,
		ShiftTab = 11,
		Enter = 13,
		Left = 14,
		Right = 15,
		Up = 16,
		Down = 17,
		F1 = 18,
		F2 = 19,
		F3 = 20,
		F4 = 21,
		F5 = 22,
		F6 = 23,
		F7 = 24,
		F8 = 25,
		F9 = 26,
		Escape = 27,
		F10 = 28,
		F11 = 29,
		F12 = 30,
		Space = 32,
		// Printable keys arrive as their ASCII codes.
		Minus = 45,
		Period = 46,
		/// <summary>
		/// A digit key n has code 48 plus n, so D9 is 57.
		/// </summary>
		D0 = 48,
		D9 = 57,
		OpenSquareBracket = 91,
		CloseSquareBracket = 93
	}
}
