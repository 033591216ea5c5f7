/*
 * Block kinds, with None as zero and the rest numbered upward in order.
 */
namespace BrivoZo.Liquid
{
	public enum Block
	{
		None = 0,
		If,
		Select,
		While,
		Do,
		For
	}
}
