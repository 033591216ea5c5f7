/*
 * Sound helpers: Beep plays the Windows system beep, or passes a frequency and duration to a
 * native beep call.
 */
using NAudio.Wave;
using System.Media;
using System.Speech.Synthesis;

namespace BrivoZo.Sprockets
{
    public static class Audio
    {
        public static void Beep()
        {
            SystemSounds.Beep.Play();
        }

        public static void Beep(int frequency, int duration)
        {
                UnsafeNativeMethods.Beep(frequency, duration);
        }
    }
}
