namespace BrivoZo
{
	/// <summary>
	/// Tiles of the "Icons" tile set (Images\IconSet-2.png) used as tree and list icons.
	/// ProcessManager is the executable icon FilePicker shows for Liquid executables.
	/// </summary>
	public enum CustomBmp
	{
		ProcessManager = 303
	}
}
