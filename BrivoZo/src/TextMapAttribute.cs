/*
 * Blink 1, Bold 2 and Underline 4 are bits; combinations are their sums, e.g. 1+2=3.
 */
namespace BrivoZo
{
	public enum TextMapAttribute
	{
		None = 0,
		
		// Single
			 
		Blink = 1,
		Bold = 2,

		// Double

		BlinkBold = 3,
		Underline = 4,
		
		// Triple

		BlinkUnderline = 5,
		BoldUnderline = 6,

		// Quadruple

		BlinkBoldUnderline = 7
	}
}
