/*
 * Window states, with transitional and settled pairs such as Minimizing and Minimized.
 */
namespace BrivoZo.Liquid
{
	public enum WindowState
	{
		None = 0,
		Opening,
		Opened,
		Moving,
		Minimizing,
		Minimized,
		Restoring,
		Restored,
		Closing,
		Closed,
		Resizing
	}
}
