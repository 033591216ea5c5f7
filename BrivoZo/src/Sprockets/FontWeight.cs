/*
 * Font weights from Light at 0 to Bold at 4, rising in declared order.
 */
namespace BrivoZo.Sprockets
{
	public enum FontWeight
	{
		Light = 0,
		Semilight = 1,
		Regular = 2,
		Semibold = 3,
		Bold = 4
	}
}
