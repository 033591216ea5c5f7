/*
 * Signature for a redo callback that receives a Memento and returns nothing.
 */
namespace BrivoZo.Liquid
{
	public delegate void RedoDelegate(Memento memento);
}
