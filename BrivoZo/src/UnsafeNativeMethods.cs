/*
 * Kernel32 imports for standard handle lookup, console allocation, and the high-resolution
 * performance counter and its frequency.
 */
using System;
using System.Runtime.InteropServices;

namespace BrivoZo
{
	internal static class UnsafeNativeMethods
	{
		[DllImport("Kernel32.dll")]
		public static extern IntPtr GetStdHandle(int nStdHandle);
		
		[DllImport("Kernel32.dll")]
		public static extern int AllocConsole();

		/// <summary>
		/// Elapsed seconds are the difference of two counter readings divided by the ticks per
		/// second from QueryPerformanceFrequency.
		/// </summary>
		[DllImport("Kernel32")]
		public static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

		[DllImport("Kernel32")]
		public static extern bool QueryPerformanceFrequency(out long lpFrequency);
	}
}
