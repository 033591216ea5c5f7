namespace BrivoZo
{
	/// <summary>
	/// None (0) is the default value, so an unset operator means no operation rather than Write.
	/// The comments group the members by kind, and the numbers rise through the groups without
	/// gaps.
	/// </summary>
	public enum PixelOperator
	{
		// Special operator
		None = 0,

		// Standard operators
		Write = 1,
		Blend = 2,
		Min = 3,
		Max = 4,

		// Bitwise operators
		And = 5,
		Or = 6,
		Xor = 7,

		// Alternate R+G+B+A arithmetic operators
		Add = 8,
		Sub = 9,
		Avg = 10,

		// Alternate R*G*B*A arithmetic operators
		Mult = 11,
		Zero = 12,
		Replace = 13,

		// Alternate Alpha channel operator
		AlphaTest = 14
	}
}
