/*
 * Signature for a callback that receives a Window and returns nothing.
 */
namespace BrivoZo.Liquid
{
	public delegate void WindowHandler(Window window);
}
