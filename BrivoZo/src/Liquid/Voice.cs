/*
 * Speaks text through a System.Speech synthesizer sent to the default audio device. Constructor
 * creates it at full volume; if that fails it raises Denied and leaves the field null, and every
 * later method then returns early, with GetInstalledVoices returning null. shutdown drops the
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
    public class Voice : Object
    {
        protected SpeechSynthesizer speechSynthesizer;

        public Voice(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "Voice";
        }

        public void Constructor()
        {
            base.Constructor();

            try
            {
                speechSynthesizer = new SpeechSynthesizer();
                speechSynthesizer.SetOutputToDefaultAudioDevice();

                // Starts at the top of the 0 to 100 scale that Volume later accepts.
                speechSynthesizer.Volume = 100;
            }
            catch
            {
                RaiseError(ErrorCode.Denied, "");
            }
        }

        public List<string> GetInstalledVoices()
        {
            if (speechSynthesizer == null)
            {
                // Null, not an empty list, signals that no synthesizer exists.
                return null;
            }

            List<string> voices = new List<string>();
            foreach (var voice in speechSynthesizer.GetInstalledVoices().ToList())
            {
                voices.Add(voice.VoiceInfo.Name);
            }

            return voices;
        }

        public void SelectVoice(string name)
        {
            if (speechSynthesizer == null)
            {
                return;
            }

            speechSynthesizer.SelectVoice(name);
        }

        public void Speak(string textToSpeak)
        {
            if(speechSynthesizer == null) {
                return;
            }

            // Blocks until the text has been spoken; SpeakAsync queues it and returns at once.
            speechSynthesizer.Speak(textToSpeak);
        }

        public void SpeakAsync(string textToSpeak)
        {
            if (speechSynthesizer == null)
            {
                return;
            }

            speechSynthesizer.SpeakAsync(textToSpeak);
        }

        public void Volume(int volume)
        {
            // Checked before the synthesizer, so a bad value raises an error even without one; a
            // valid value passes straight through, since the synthesizer also uses 0 to 100.
            if (volume < 0 || volume > 100)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (speechSynthesizer == null)
            {
                return;
            }

            speechSynthesizer.Volume = volume;
        }

        protected override void shutdown()
        {
            base.shutdown();

            speechSynthesizer = null;
        }
    }
}
