/*
 * Signature for a callback that receives an int return value.
 */
namespace BrivoZo.Liquid
{
	public delegate void WindowPostHandler(int returnValue);
}
