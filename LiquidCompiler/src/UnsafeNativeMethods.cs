/*
 * Exposes Kernel32 entry points for console setup and high-resolution timing as static extern
 * calls.
 */
namespace LiquidCompiler
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// UnsafeNativeMethods class provide low level native method imports
	/// </summary>
	internal static class UnsafeNativeMethods
	{
		[DllImport("Kernel32.dll")]
		public static extern IntPtr GetStdHandle(int nStdHandle);

		[DllImport("Kernel32.dll")]
		public static extern int AllocConsole();

		/// <summary>
		/// Counter ticks convert to seconds only when divided by the QueryPerformanceFrequency
		/// value; both return false on failure.
		/// </summary>
		[DllImport("Kernel32.dll")]
		public static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

		[DllImport("Kernel32.dll")]
		public static extern bool QueryPerformanceFrequency(out long lpFrequency);
	}
}
