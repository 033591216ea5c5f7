/*
 * Process kinds numbered from zero, with None first and Console last.
 */
namespace BrivoZo
{	
	public enum ProcessType
	{
		None,
		Library,
		Process,
		Widget,
		App,
		RetroApp,
		Applet,
		RetroApplet,
		GLApp,
		Console
	}
}
