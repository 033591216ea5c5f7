/*
 * Scroll directions numbered 1 to 4, with None as 0.
 */
namespace BrivoZo
{
	public enum ScrollDirection
	{
		// None
		None = 0,

		// Wheels
		Up = 1,
		Down = 2,
		Left = 3,
		Right = 4
	}
}
