/*
 * Signature for an undo callback that receives a Memento and returns nothing.
 */
namespace BrivoZo.Liquid
{
	public delegate void UndoDelegate(Memento memento);
}
