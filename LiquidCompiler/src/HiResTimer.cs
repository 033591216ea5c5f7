/*
 * Reads a high-resolution tick count together with its ticks-per-second frequency. It uses the
 * Windows performance counter when QueryPerformanceFrequency succeeds, and Environment.TickCount
 * otherwise. Elapsed seconds are the difference of two Value readings divided by Frequency.
 */
using System;

namespace LiquidCompiler
{
    public class HiResTimer
    {
        private bool isPerfCounterSupported = false;
        private Int64 frequency = 0;

        public HiResTimer()
        {
            if (UnsafeNativeMethods.QueryPerformanceFrequency(out this.frequency) == false)
            {
                // high-performance counter not supported
                this.isPerfCounterSupported = false;
                // Environment.TickCount counts milliseconds, so a frequency of 1000 keeps
                // Value/Frequency in seconds on the fallback path.
                this.frequency = 1000;
            }
            else
            {
                this.isPerfCounterSupported = true;
            }
        }

        public Int64 Frequency
        {
            get
            {
                return frequency;
            }
        }

        public Int64 Value
        {
            get
            {
                // The choice made in the constructor is fixed, so every reading from one instance
                // uses the same clock and differences stay consistent.
                if (this.isPerfCounterSupported == true)
                {
                    // Get the value here
                    UnsafeNativeMethods.QueryPerformanceCounter(out Int64 timerValLarge);
                    return timerValLarge;
                }
                else
                {
                    // Alternative way using older .NET calls
                    return System.Environment.TickCount;
                }
            }
        }
    }
}
