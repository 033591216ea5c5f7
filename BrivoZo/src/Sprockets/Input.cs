using OpenTK;
using OpenTK.Input;

namespace BrivoZo.Sprockets
{
	/// <summary>
	/// Keyboard, mouse and clipboard state. Keys travel as LiquidKey codes for the special keys and
	/// as ASCII for the printable ones (US layout), so Ctrl+C arrives as 99 and Shift+1 as '!'.
	/// </summary>
	public static partial class Input
	{
		// Printable keys without and with Shift.
		private const string NUMBERS = "0123456789", SHIFTED_NUMBERS = ")!@#$%^&*(";

		private static bool shiftLeft, shiftRight, controlLeft, controlRight, altLeft, altRight, capsLock;
		private static readonly bool[] keyPressed = new bool[256];
		private static int mouseX, mouseY, mouseButton, mouseRightButton;
		private static string clipboardBuffer = "";

		/// <summary>
		/// Down (true) or up for each key code 0..255.
		/// </summary>
		public static bool[] KeyState = new bool[256];

		public static bool ShiftKey => shiftLeft || shiftRight;
		public static bool ControlKey => controlLeft || controlRight;
		public static bool AltKey => altLeft || altRight;

		public static int MouseXPosition => mouseX;
		public static int MouseYPosition => mouseY;

		/// <summary>
		/// 1 while the left button is down, else 0.
		/// </summary>
		public static int MouseButton => mouseButton;

		/// <summary>
		/// 1 while the right button is down, else 0.
		/// </summary>
		public static int MouseRightButton => mouseRightButton;

		/// <summary>
		/// The depth link index under the mouse, read by Graphics.Ortho.ReadPixel; 0 is nothing.
		/// </summary>
		public static int MouseZ { get; internal set; }

		public static string ClipboardBuffer => clipboardBuffer;
		public static bool IsClipboardBufferEmpty => clipboardBuffer.Length == 0;

		/// <summary>
		/// Follows the window's modifier keys, which TranslateKey answers with 0 so they never reach
		/// KeyDown. Graphics.InitGL attaches the program's window. Under X11 the window also sends a
		/// key-up for a modifier just after its key-down, so a key-up counts only for a key the
		/// keyboard's own state has released.
		/// </summary>
		internal static void Attach(GameWindow window)
		{
			window.KeyDown += (sender, e) => modifier(e.Key, true);
			window.KeyUp += (sender, e) => { if (!Keyboard.GetState().IsKeyDown(e.Key)) modifier(e.Key, false); };
		}

		private static void modifier(Key key, bool down)
		{
			switch (key)
			{
				case Key.ShiftLeft: shiftLeft = down; break;
				case Key.ShiftRight: shiftRight = down; break;
				case Key.ControlLeft: controlLeft = down; break;
				case Key.ControlRight: controlRight = down; break;
				case Key.AltLeft: altLeft = down; break;
				case Key.AltRight: altRight = down; break;
				case Key.CapsLock: if (down) capsLock = !capsLock; break;
			}
		}

		/// <summary>
		/// The LiquidKey or ASCII code of an OpenTK key, read with the current Shift (and Caps Lock
		/// for letters); 0 for modifiers and keys that have no code.
		/// </summary>
		public static int TranslateKey(Key key)
		{
			bool shift = ShiftKey;
			if (key >= Key.A && key <= Key.Z)
				return (shift != capsLock ? 'A' : 'a') + (key - Key.A);
			if (key >= Key.Number0 && key <= Key.Number9)
				return (shift ? SHIFTED_NUMBERS : NUMBERS)[key - Key.Number0];
			if (key >= Key.Keypad0 && key <= Key.Keypad9)
				return '0' + (key - Key.Keypad0);
			if (key >= Key.F1 && key <= Key.F9)
				return (int)LiquidKey.F1 + (key - Key.F1);
			if (key >= Key.F10 && key <= Key.F12)
				return (int)LiquidKey.F10 + (key - Key.F10);
			switch (key)
			{
				case Key.Insert: return (int)LiquidKey.Insert;
				case Key.Delete: return (int)LiquidKey.Delete;
				case Key.Home: return (int)LiquidKey.Home;
				case Key.End: return (int)LiquidKey.End;
				case Key.PageUp: return (int)LiquidKey.PageUp;
				case Key.PageDown: return (int)LiquidKey.PageDown;
				case Key.BackSpace: return (int)LiquidKey.Backspace;
				case Key.Tab: return (int)(shift ? LiquidKey.ShiftTab : LiquidKey.Tab);
				case Key.Enter:
				case Key.KeypadEnter: return (int)LiquidKey.Enter;
				case Key.Left: return (int)LiquidKey.Left;
				case Key.Right: return (int)LiquidKey.Right;
				case Key.Up: return (int)LiquidKey.Up;
				case Key.Down: return (int)LiquidKey.Down;
				case Key.Escape: return (int)LiquidKey.Escape;
				case Key.Space: return (int)LiquidKey.Space;
				case Key.Minus: return shift ? '_' : '-';
				case Key.Plus: return shift ? '+' : '=';
				case Key.BracketLeft: return shift ? '{' : '[';
				case Key.BracketRight: return shift ? '}' : ']';
				case Key.Semicolon: return shift ? ':' : ';';
				case Key.Quote: return shift ? '"' : '\'';
				case Key.Comma: return shift ? '<' : ',';
				case Key.Period: return shift ? '>' : '.';
				case Key.Slash: return shift ? '?' : '/';
				case Key.BackSlash:
				case Key.NonUSBackSlash: return shift ? '|' : '\\';
				case Key.Tilde: return shift ? '~' : '`';
				case Key.KeypadDivide: return '/';
				case Key.KeypadMultiply: return '*';
				case Key.KeypadMinus: return '-';
				case Key.KeypadPlus: return '+';
				case Key.KeypadDecimal: return '.';
			}
			return 0;
		}

		public static void KeyDown(int key)
		{
			if (key < 0 || key > 255)
				return;
			KeyState[key] = true;
			keyPressed[key] = true;
		}

		/// <summary>
		/// A letter is released in both cases, since Shift may have changed while it was held.
		/// </summary>
		public static void KeyUp(int key)
		{
			if (key < 0 || key > 255)
				return;
			KeyState[key] = false;
			if (char.IsLetter((char)key) && key < 128)
				KeyState[key ^ 0x20] = false;
		}

		/// <summary>
		/// True once for every key down since the last call for that key.
		/// </summary>
		public static bool IsKeyPressed(int key)
		{
			if (key < 0 || key > 255)
				return false;
			bool pressed = keyPressed[key];
			keyPressed[key] = false;
			return pressed;
		}

		public static void MouseMove(int x, int y)
		{
			mouseX = x;
			mouseY = y;
		}

		public static void MouseDown(bool isPressed)
		{
			mouseButton = isPressed ? 1 : 0;
		}

		public static void MouseUp(bool isPressed)
		{
			mouseButton = isPressed ? 1 : 0;
		}

		public static void MouseRightDown(bool isPressed)
		{
			mouseRightButton = isPressed ? 1 : 0;
		}

		public static void MouseRightUp(bool isPressed)
		{
			mouseRightButton = isPressed ? 1 : 0;
		}

		/// <summary>
		/// Polls the pointer once a frame so a release the window never saw (the button let go
		/// outside it) does not leave a button held.
		/// </summary>
		public static void MouseUpdate()
		{
			if (mouseButton == 0 && mouseRightButton == 0)
				return;
			MouseState state = Mouse.GetCursorState();
			if (!state.IsButtonDown(OpenTK.Input.MouseButton.Left))
				mouseButton = 0;
			if (!state.IsButtonDown(OpenTK.Input.MouseButton.Right))
				mouseRightButton = 0;
		}

		public static void SetClipboardText(string text)
		{
			clipboardBuffer = text ?? "";
		}

		public static void ClearClipboardContents()
		{
			clipboardBuffer = "";
		}
	}
}
