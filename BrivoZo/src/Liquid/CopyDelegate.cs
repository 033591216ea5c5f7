/*
 * Signature that takes a parent id and an id and returns an int.
 */
namespace BrivoZo.Liquid
{
	public delegate int CopyDelegate(int parentId, int id);
}
