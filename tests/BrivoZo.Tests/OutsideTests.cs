/*
 * Runs BASIC programs that use speech, sound, chat and image generation, each through the
 * LiquidBasic fixture. Every program ends with the Trap tail, so a failing command is written as a
 * "trapped" line instead of ending the program. The chat test first runs without a key, then
 * starts a local python server on a free port and writes key and URL files beside the executable.
 * Those files are deleted and the server killed in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

// The BASIC commands that reach outside code: speech through espeak-ng, sounds, and the OpenAI
// service through its stand-in on this machine.
[Collection("program")]
public class OutsideTests {
    /// <summary>
    /// Appended after each program. END stops the main flow before the handler, and the handler
    /// writes the error's text. RESUME NEXT returns to the statement after the failing one, so the
    /// program still reaches its own "END" line.
    /// </summary>
    private const string Trap = "\nEND\noops:\nPRINT #1, \"trapped \"; ERR$(ERR)\nRESUME NEXT\n";

    private readonly LiquidBasic basic;

    public OutsideTests(LiquidBasic basic) {
        this.basic = basic;
    }

    [Fact]
    public void VoicesAreListedAndSpoken() {
        // INSTALLEDVOICES$ is the first line and must name an English voice. VOICE SAY must
        // return, so that END follows as the second line.
        var lines = basic.Run("voice", "TRAP oops\nOPEN \"{out}\" FOR OUTPUT AS #1\nPRINT #1, INSTALLEDVOICES$\nVOICE VOLUME 50\nVOICE SAY \"hello\"\nPRINT #1, \"END\"\nCLOSE #1" + Trap);

        Assert.Contains("en", lines[0]);
        Assert.Equal("END", lines[1]);
    }

    [Fact]
    public void ASoundPlaysAndStopsAndAMissingOneIsAnError() {
        // a second of silence: 8 kHz, 8-bit mono PCM
        using(var wav = new BinaryWriter(File.Create(Path.Combine(basic.Folder, "tone.wav")))) {
            // The RIFF size is 36 header bytes after this field plus the 8000 data bytes.
            wav.Write("RIFF".ToCharArray()); wav.Write(36 + 8000); wav.Write("WAVEfmt ".ToCharArray());
            // The fmt chunk is 16 bytes: format 1 (PCM), 1 channel, 8000 samples a second, 8000
            // bytes a second (8000*1*1), 1-byte blocks, 8 bits a sample.
            wav.Write(16); wav.Write((short)1); wav.Write((short)1); wav.Write(8000); wav.Write(8000); wav.Write((short)1); wav.Write((short)8);
            // 8000 zero bytes at 8000 bytes a second make one second of silence.
            wav.Write("data".ToCharArray()); wav.Write(8000); wav.Write(new byte[8000]);
        }
        var lines = basic.Run("sound", "TRAP oops\nOPEN \"{out}\" FOR OUTPUT AS #1\nSOUND 1 LOAD \"{folder}/tone.wav\"\nSOUND 1 VOLUME 80 PLAY\nPRINT #1, FREESOUND\n" +
            "SOUND 1 PAUSE RESUME STOP FREE\nPRINT #1, FREESOUND\nSOUND 1 LOAD \"{folder}/missing.wav\"\nPRINT #1, \"END\"\nCLOSE #1" + Trap);

        // FREESOUND reads 2 while slot 1 holds the sound and 1 once it is freed. Loading a file
        // that does not exist is trapped as File Not Found.
        Assert.Equal(new[] { "2", "1", "trapped File Not Found error", "END" }, lines);
    }

    [Fact]
    public void ChatWithoutAKeyIsRefusedAndWithOneAnswers() {
        string folder = Path.GetDirectoryName(LiquidBasic.Exe);
        string key = Path.Combine(folder, "OpenAI API Key.txt"), url = Path.Combine(folder, "OpenAI API Url.txt");
        const string program = "TRAP oops\nOPEN \"{out}\" FOR OUTPUT AS #1\nCHAT \"What is 6*7?\" TO A$\nPRINT #1, A$\nPRINT #1, \"END\"\nCLOSE #1";

        // With no key file beside the executable, CHAT raises an error that the handler traps.
        Assert.StartsWith("trapped", basic.Run("nochat", program + Trap)[0]);

        // The loopback port is taken from freePort and given to the server as its argument.
        int port = freePort();
        var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(folder, "../../../../stubs/OpenAIServer/server.py") + "\" " + port) { UseShellExecute = false });
        try {
            File.WriteAllText(key, "sk-" + new string('x', 48));
            File.WriteAllText(url, "http://127.0.0.1:" + port + "/{0}/{1}");
            // Gives the python server a second to start listening before BASIC connects.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal("42", basic.Run("chat", program + Trap)[0]);
        } finally {
            File.Delete(key);
            File.Delete(url);
            server.Kill();
        }
    }

    [Fact]
    public void AnImageOfARefusedSizeIsATrappedError() {
        string key = Path.Combine(Path.GetDirectoryName(LiquidBasic.Exe), "OpenAI API Key.txt");
        try {
            File.WriteAllText(key, "sk-" + new string('x', 48));
            // the error is trapped, and BASIC still runs the program a second later
            Assert.Equal(new[] { "trapped Unable To Generate Image error", "END" }, basic.Run("image",
                "TRAP oops\nOPEN \"{out}\" FOR OUTPUT AS #1\nBITMAP 2 NEW IMAGE \"blue\", 300\nPAUSE 1000\nPRINT #1, \"END\"\nCLOSE #1" + Trap));
        } finally {
            File.Delete(key);
        }
    }

    private static int freePort() {
        // Port 0 lets the system pick a free loopback port. The listener is stopped at once, so
        // the server can bind that port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
