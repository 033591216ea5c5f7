/*
 * Shell line kinds; None is zero and the others follow in declared order.
 */
namespace BrivoZo.Liquid
{
	public enum ShellLineType
	{
		None = 0,
		LineBreak,
		PlasmaLineBreak,
		Text,
		TextEx,
		Header,
		Image,
		Content,
		Details
	};
}
