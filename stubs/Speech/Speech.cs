/*
 * Stand-in for System.Speech, which Mono does not have: only the members the program calls
 * (L/Voice.cs). Speech goes through Debian's espeak-ng; the voices are its languages ("en-us"),
 * which is also what SelectVoice takes. Volume 0-100 is espeak-ng's amplitude (100 its default).
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace System.Speech.Synthesis
{
	public class VoiceInfo
	{
		public string Name { get; internal set; }
	}

	public class InstalledVoice
	{
		public VoiceInfo VoiceInfo { get; internal set; }
	}

	public class SpeechSynthesizer
	{
		private string voice = "en";

		public int Volume { get; set; } = 100;

		/// <summary>
		/// espeak-ng always plays on the default device.
		/// </summary>
		public void SetOutputToDefaultAudioDevice()
		{
		}

		public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
		{
			var voices = new List<InstalledVoice>();
			Process espeak = start("--voices", false);
			espeak.StandardOutput.ReadLine(); // the column titles
			string line;
			while ((line = espeak.StandardOutput.ReadLine()) != null)
			{
				string[] columns = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (columns.Length > 1)
					voices.Add(new InstalledVoice { VoiceInfo = new VoiceInfo { Name = columns[1] } });
			}
			espeak.WaitForExit();
			return voices.AsReadOnly();
		}

		public void SelectVoice(string name)
		{
			voice = name;
		}

		public void Speak(string textToSpeak)
		{
			say(textToSpeak).WaitForExit();
		}

		public void SpeakAsync(string textToSpeak)
		{
			say(textToSpeak);
		}

		private Process say(string text)
		{
			Process espeak = start("-v \"" + voice + "\" -a " + Volume + " --stdin", true);
			espeak.StandardInput.Write(text);
			espeak.StandardInput.Close();
			return espeak;
		}

		private static Process start(string arguments, bool input)
		{
			return Process.Start(new ProcessStartInfo("espeak-ng", arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = input,
				RedirectStandardOutput = !input
			});
		}
	}
}
