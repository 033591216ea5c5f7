namespace BrivoZo.Liquid
{
	/// <summary>
	/// This enum shares its name with System.Windows.Forms.MessageBoxButtons, so a file that
	/// imports both namespaces must qualify the name. The numbers also differ, because None takes 0
	/// here and Ok is 1, while the Windows Forms OK is 0. A direct cast between the two types
	/// therefore selects the wrong buttons.
	/// </summary>
	public enum MessageBoxButtons
	{
		/// <summary>Specifies that the message box should have no buttons.</summary>
		None,

		/// <summary>Specifies that the message box should show an OK button.</summary>
		Ok,

		/// <summary>Specifies that the message box should show an OK button and a Cancel button.</summary>
		OkCancel,

		/// <summary>Specifies that the message box should show an Abort button, a Retry button, and an Ignore button.</summary>
		AbortRetryIgnore,

		/// <summary>Specifies that the message box should show a Yes button, a No button, and a Cancel button.</summary>
		YesNoCancel,

		/// <summary>Specifies that the message box should show a Yes button and a No button.</summary>
		YesNo,

		/// <summary>Specifies that the message box should show Retry and Cancel buttons.</summary>
		RetryCancel,

		/// <summary>Specifies that the messagebox should show Cancel, Try Again, and Continue buttons.</summary>
		CancelTryContinue,

		/// <summary>Specifies that the messagebox should show Y, N, Y-to-All, N-to-All buttons</summary>
		YesYesAllNoNoAll
	}
}
