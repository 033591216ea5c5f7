/*
 * Render modes; None is first and so zero, the default value.
 */
namespace BrivoZo.Exec
{
	public enum RenderMode
	{
		None,
		Point,
		Line,
		Fill
	}
}
