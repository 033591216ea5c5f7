/*
 * Menu item states, with None as zero and Separator as the last member.
 */
namespace BrivoZo.Liquid
{
	public enum MenuState
	{
		None = 0,
		Disabled,
		Grayed,
		Enabled,
		Checked,
		Unchecked,
		Separator
	}
}
