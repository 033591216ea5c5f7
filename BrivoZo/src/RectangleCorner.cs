/*
 * Rectangle corners numbered 1 to 4, with None as 0.
 */
namespace BrivoZo
{
	public enum RectangleCorner
	{
		// None
		None = 0,

		// Corners
		UpperLeft = 1,
		UpperRight = 2,
		LowerLeft = 3,
		LowerRight = 4
	}
}
