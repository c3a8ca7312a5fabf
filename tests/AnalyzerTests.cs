/*
 * Decodes MP3s that ffmpeg renders from a formula and checks what Analyzer.FromMp3 makes of them.
 * One test checks tempo, length and a Bass part on a kick-and-bass loop. The other checks that too
 * short or silent audio raises InvalidDataException. Each test deletes its temp file in a finally
 * block.
 */
using System.Diagnostics;
using NUnit.Framework;
namespace MmmStudio.Tests;

// MP3s are made at test time with ffmpeg and decoded through the MediaFoundationReader stand-in.
public class AnalyzerTests
{
    /// <summary>
    /// Writes a stereo 128 kbit/s MP3 at 44.1 kHz to a fresh temp path and waits for ffmpeg to
    /// exit, so the file is complete before it is returned.
    /// </summary>
    static string Mp3(string expression, double seconds)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp3");
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -y -f lavfi -i \"aevalsrc={expression}:s=44100:d={seconds}\" -ac 2 -c:a libmp3lame -b:a 128k {path}") { UseShellExecute = false });
        ffmpeg.WaitForExit();
        return path;
    }

    [Test]
    public void FromMp3FindsTempoAndPartsOfAKickAndBassLoop()
    {
        // A decaying 60 Hz kick every half second (120 BPM) over a steady 110 Hz bass tone.
        string path = Mp3("0.8*sin(2*PI*60*t)*exp(-25*mod(t\\,0.5))+0.3*sin(2*PI*110*t)", 9);
        try
        {
            // The kick decays every 0.5 s, so beats are 0.5 s apart, which gives 60 / 0.5 = 120
            // BPM; the range allows 2 BPM either way.
            var draft = Analyzer.FromMp3(path, null);
            Assert.That(draft.Tempo, Is.InRange(118, 122));
            Assert.That(draft.Seconds, Is.InRange(8.5, 9.5));
            Assert.That(draft.Parts.Select(p => p.Name), Does.Contain("Bass"));
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Two rejected cases: a 1-second tone, too short, and 5 seconds of zero signal, silent.
    /// </summary>
    [TestCase("0.5*sin(2*PI*220*t)", 1)]
    [TestCase("0", 5)]
    public void FromMp3RejectsShortOrSilentAudio(string expression, double seconds)
    {
        string path = Mp3(expression, seconds);
        try { Assert.Throws<InvalidDataException>(() => Analyzer.FromMp3(path, null)); }
        finally { File.Delete(path); }
    }
}
