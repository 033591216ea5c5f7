/*
 * Signature for comparing two int values, returning an int result.
 */
namespace BrivoZo.Liquid
{
	public delegate int CompareDelegate(int lhs, int rhs);
}
