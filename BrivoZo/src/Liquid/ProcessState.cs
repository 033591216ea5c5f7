/*
 * Process states, numbered from zero in order from None through Finished.
 */
namespace BrivoZo.Liquid
{
	public enum ProcessState
	{
		None,
		Ready,
		Running,
		Yielding,
		Waiting,
		Suspended,
		Crashed,
		Stopped,
		Finished
	}
}
