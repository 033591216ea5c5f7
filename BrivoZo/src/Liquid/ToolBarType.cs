/*
 * Toolbar item kinds, with None as zero and the others numbered upward.
 */
namespace BrivoZo.Liquid
{
	public enum ToolBarType
	{
		None = 0,
		Plasma,
		Button,
		Text,
		Separator
	}
}
