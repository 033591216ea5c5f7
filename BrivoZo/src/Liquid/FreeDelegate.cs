/*
 * Signature for a callback that takes one int id and returns nothing.
 */
namespace BrivoZo.Liquid
{
	public delegate void FreeDelegate(int id);
}
