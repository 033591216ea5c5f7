namespace BrivoZo.Liquid
{
	/// <summary>
	/// Values run from 0 to 4 and do not match the Windows Forms MessageBoxIcon values, so they
	/// cannot be cast between the two types.
	/// </summary>
	public enum MessageBoxIcon
	{
		/// <summary>Specifies that the message box should contain no symbols.</summary>
		None,

		/// <summary>Specifies that the message box should contain an X symbol.</summary>
		Error,

		/// <summary>Specifies that the message box should contain an 'i' symbol.</summary>
		Info,

		/// <summary>Specifies that the message box should contain a question mark.</summary>
		Question,

		/// <summary>Specifies that the message box should contain an exclamation mark.</summary>
		Warning
	}
}
