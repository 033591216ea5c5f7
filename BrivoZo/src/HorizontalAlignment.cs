namespace BrivoZo
{
	/// <summary>
	/// Signed like VerticalAlignment: Left is -1, Center is 0 and Right is 1.
	/// </summary>
	public enum HorizontalAlignment
	{
		Left = -1,
		Center = 0,
		Right = 1,
	}
}
