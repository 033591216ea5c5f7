/*
 * Screen states from Opening through Closed, with None as zero.
 */
namespace BrivoZo.Liquid
{
	public enum ScreenState
	{
		None,
		Opening,
		Opened,
		Moving,
		Closing,
		Closed
	}
}
