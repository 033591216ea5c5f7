/*
 * Fit modes numbered from zero in declared order, with None first.
 */
namespace BrivoZo.Sprockets
{
	public enum Fit
	{
		None,
		Center,
		Stretch,
		Fill,
		Fit,
		Tile,
	}
}
