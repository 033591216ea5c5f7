namespace BrivoZo
{
	/// <summary>
	/// What the program expects to run at start (Program.BOOT_MODE).
	/// </summary>
	public enum BootMode
	{
		APPLET,
		APP,
		BASIC,
		SHELL,
		ORBITAL,
		SCHEMA
	}
}
