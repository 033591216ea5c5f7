namespace BrivoZo
{
	/// <summary>
	/// A dialog's return value is the number of the button chosen, counted from 1 left to right:
	/// Ok and Yes are the first button.
	/// </summary>
	public enum MessageBoxSelection
	{
		Ok = 1,
		Yes = 1
	}
}
