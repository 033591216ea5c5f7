using System.Runtime.InteropServices;

namespace BrivoZo.Sprockets
{
	/// <summary>
	/// This is a separate class from the UnsafeNativeMethods class in BrivoZo; the two
	/// namespaces keep them apart.
	/// </summary>
	internal static class UnsafeNativeMethods
	{
		[DllImport("Kernel32.dll")]
		public static extern bool Beep(int dwFreq, int dwDuration);
	}
}
