/*
 * Vertical alignment as -1, 0 and 1, so Center is the default zero value.
 */
namespace BrivoZo
{
	public enum VerticalAlignment
	{
		Top = -1,
		Center = 0,
		Bottom = 1,
	}
}
