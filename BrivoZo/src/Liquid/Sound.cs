/*
 * Plays an audio file through NAudio as a sandbox object. LoadSound resolves the name through the
 * process file manager, disposes any previous reader and output device, then opens a new
 * AudioFileReader and initialises a WaveOutEvent on it. Every playback and query method shares
 * these two fields and does nothing or returns zero while no device exists. Constructor clears
 * both fields and the path, dispose only stops playback, and shutdown releases and clears the
 * device and the reader.
 */
using System;
using System.IO;
using BrivoZo.Exec;
using NAudio.Wave;

namespace BrivoZo.Liquid
{
    public class Sound : Object
    {
        protected string path;

        protected AudioFileReader audioFile;
        protected WaveOutEvent outputDevice;

        public string Path => path;

        /// <summary>
        /// These state checks read false rather than throwing while no sound is loaded, because the
        /// null-conditional yields null, which never equals a state.
        /// </summary>
        public bool IsPlaying => outputDevice?.PlaybackState == PlaybackState.Playing;

        public bool IsPaused => outputDevice?.PlaybackState == PlaybackState.Paused;

        public bool IsStopped => outputDevice?.PlaybackState == PlaybackState.Stopped;

        public Sound(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            if (audioFile == null)
            {
                return "Sound";
            }

            return $"Sound (Length: {audioFile.Length})";
        }

        public override string[] ToStream()
        {
            // Serialises only the resolved path, or an empty string when none is set.
            return new string[] {path ?? ""};
        }

        public void Constructor()
        {
            base.Constructor();

            this.path = "";

            audioFile = null;
            outputDevice = null;
        }

        public void Constructor(string path)
        {
            Constructor();

            LoadSound(path);
        }

        public double GetCurrentTime()
        {
            if (audioFile == null)
            {
                return 0;
            }

            return audioFile.CurrentTime.TotalSeconds;
        }

        public long GetLength()
        {
            if (audioFile == null)
            {
                return 0;
            }


            // Length counts bytes of the decoded stream, not seconds; GetTotalTime gives seconds.
            return audioFile.Length;
        }

        public long GetPosition()
        {
            if (audioFile == null)
            {
                return 0;
            }

            return audioFile.Position;
        }

        public double GetTotalTime()
        {
            if (audioFile == null)
            {
                return 0;
            }

            return audioFile.TotalTime.TotalSeconds;
        }

        public void LoadSound(string path)
        {
            var realPath = process.FileManager.FindMedia(path);

            // An empty result means the media was not found; the error carries only the file name,
            // without its directory.
            if (realPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path ?? ""));
                return;
            }

            // The old device is released before the reader it plays from.
            outputDevice?.Dispose();
            outputDevice = null;
            audioFile?.Dispose();
            audioFile = null;

            try
            {
                audioFile = new AudioFileReader(realPath);
                outputDevice = new WaveOutEvent();

                outputDevice.Init(audioFile);
                outputDevice.Volume = 1;
            }
            catch
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            // The path changes only after both objects open, so a failed load never records the
            // new path.
            this.path = realPath;
        }

        public void Pause()
        {
            if (outputDevice == null)
            {
                return;
            }

            outputDevice.Pause();
        }

        public void Play()
        {
            if (outputDevice == null)
            {
                return;
            }

            // Play always restarts from the beginning, unlike Resume, which continues from the
            // current position and rewinds only once the end is reached.
            if (audioFile.Position != 0)
            {
                audioFile.Seek(0, SeekOrigin.Begin);
            }

            outputDevice.Play();
        }

        public void Resume()
        {
            if (outputDevice == null)
            {
                return;
            }

            if (audioFile.Position == audioFile.Length)
            {
                audioFile.Seek(0, SeekOrigin.Begin);
            }

            outputDevice.Play();
        }

        public void Stop()
        {
            if (outputDevice == null)
            {
                return;
            }

            outputDevice.Stop();
            // Rewinding after stopping makes a later Resume start from the beginning.
            audioFile.Seek(0, SeekOrigin.Begin);
        }

        public void Volume(int volume)
        {
            // The range is checked before the device, so an out-of-range value raises an error
            // even when nothing is loaded.
            if (volume < 0 || volume > 100)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (outputDevice == null)
            {
                return;
            }

            // Float division maps the percentage to NAudio's 0.0 to 1.0 scale, so 50 gives 0.5,
            // where integer division would give 0.
            outputDevice.Volume = volume / 100f;
        }

        protected override void dispose()
        {
            outputDevice?.Stop();

            base.dispose();
        }

        protected override void shutdown()
        {
            base.shutdown();

            // Release the output device and the reader

            outputDevice?.Dispose();
            audioFile?.Dispose();

            audioFile = null;
            outputDevice = null;
        }
    }
}
