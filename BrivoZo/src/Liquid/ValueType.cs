/*
 * Value kinds: Real is zero and so the default, and String is one.
 */
namespace BrivoZo.Liquid
{
	public enum ValueType
	{
		Real = 0,
		String
	}
}
