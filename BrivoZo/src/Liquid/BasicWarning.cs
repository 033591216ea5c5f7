/*
 * Warning kinds numbered from zero in declared order, starting with None.
 */
namespace BrivoZo.Liquid
{
	public enum BasicWarning
	{
		None,
		Unknown,
		RedoFromStart,
		ExtraIgnored
	}
}
