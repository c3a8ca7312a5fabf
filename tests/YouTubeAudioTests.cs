/*
 * Tests the link parser and the full import of one track to MP3. Media makes a temporary folder
 * that serves as XDG_DATA_HOME and MMMSTUDIO_MEDIA, and has ffmpeg render a three-second 440 Hz
 * tone there as Id.m4a. The form test answers every dialog from a timer while the test thread
 * pumps messages. The cancel test stops a Save through its progress callback.
 */
using System.Diagnostics;
using NUnit.Framework;
namespace MmmStudio.Tests;

// Needs ffmpeg, deno and stubs/yt-dlp on PATH; the stand-in serves MMMSTUDIO_MEDIA/<id>.m4a.
[Apartment(ApartmentState.STA)]
public class YouTubeAudioTests
{
    /// <summary>
    /// Used both as the media file's name and in every link, so each link resolves to the file
    /// Media writes.
    /// </summary>
    const string Id = "aBcDeFgHi_1";
    string folder = "";

    [OneTimeSetUp]
    public void Media()
    {
        folder = Path.Combine(Path.GetTempPath(), "yt-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "out"));
        // Anything written under XDG_DATA_HOME during the run lands in the folder Clean deletes.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Environment.SetEnvironmentVariable("MMMSTUDIO_MEDIA", folder);
        // The title's colon and slash are expected to drop out of the proposed name, giving "Prova
        // brano 1.mp3".
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y -f lavfi -i sine=frequency=440:duration=3 -metadata title=\"Prova: brano/1\" {folder}/{Id}.m4a") { UseShellExecute = false });
        ffmpeg.WaitForExit();
    }

    [OneTimeTearDown]
    public void Clean() => Directory.Delete(folder, true);

    [Test]
    public void LinkRules()
    {
        // Surrounding spaces are trimmed and extra parameters such as si are dropped, leaving only
        // v.
        Assert.That(YouTubeAudio.TryReadTrack(" https://music.youtube.com/watch?v=" + Id + "&si=x ", out var track, out _), Is.True);
        Assert.That(track!.AbsoluteUri, Is.EqualTo("https://music.youtube.com/watch?v=" + Id));
        Assert.That(YouTubeAudio.TryReadTrack("https://youtu.be/" + Id, out track, out _) && track!.Query == "?v=" + Id, Is.True);
        // A playlist link gets its own message, not the generic one.
        Assert.That(YouTubeAudio.TryReadTrack("https://music.youtube.com/playlist?list=OLAK5uy", out track, out var message), Is.False);
        Assert.That(message, Is.EqualTo(L.Text("Questo link apre un album o una playlist. Apri il singolo brano e copia il suo link da Condividi.")));
        foreach (var text in new[] { "", "http://www.youtube.com/watch?v=" + Id, "https://example.com/watch?v=" + Id })
        {
            Assert.That(YouTubeAudio.TryReadTrack(text, out track, out message), Is.False, text);
            Assert.That(message, Is.EqualTo(L.Text("Incolla il link HTTPS di un singolo brano di YouTube Music o YouTube.")));
        }
    }

    [Test]
    public void FormSavesTrackAsMp3()
    {
        var target = Path.Combine(folder, "out", "Prova brano 1.mp3");
        using var form = new ImportAudioForm(Path.Combine(folder, "out"));
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        string? proposed = null; bool done = false, clicked = false; var clock = Stopwatch.StartNew();
        timer.Tick += (_, _) => {
            // The assignment inside the condition makes this block run on the first tick only.
            if (!clicked && (clicked = true)) {
                All(form).OfType<TextBox>().First().Text = "https://music.youtube.com/watch?v=" + Id;
                All(form).OfType<Button>().First(button => button.Text == L.Text("Salva MP3…")).PerformClick();
            }
            // ToArray snapshots the list because pressing buttons closes forms. A save dialog is
            // told apart by its editable combo box: the first proposed name is kept, then replaced
            // with target and accepted.
            foreach (var open in Application.OpenForms.Cast<Form>().Where(open => open != form && open.Visible).ToArray())
                if (All(open).OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle != ComboBoxStyle.DropDownList) is { } name) { proposed ??= name.Text; name.Text = target; ((Button)open.AcceptButton).PerformClick(); }
                // Under Mono, Close on a message box can take the form with it: press the box's button instead.
                else if (All(open).OfType<Button>().FirstOrDefault() is { } button) button.PerformClick();
                else open.Close();
            // Done only once SavedFile is set and every other window has been answered.
            done = form.SavedFile is not null && !Application.OpenForms.Cast<Form>().Any(open => open != form && open.Visible);
        };
        timer.Start(); form.Show();
        // Gives the download and conversion up to 60 s.
        while (!done && clock.Elapsed.TotalSeconds < 60) { Application.DoEvents(); Thread.Sleep(10); }
        timer.Dispose();
        Assert.That(proposed, Is.EqualTo("Prova brano 1.mp3"));
        // On failure, the label texts show the form's last status.
        Assert.That(form.SavedFile, Is.EqualTo(target), string.Join("|", All(form).OfType<Label>().Select(label => label.Text)));
        // Decoding more than 2.5 s of the 3 s tone shows the whole track was converted.
        using var mp3 = new NLayer.MpegFile(target);
        Assert.That(mp3.Duration.TotalSeconds, Is.GreaterThan(2.5));
        Assert.That(Settings.Load().ConfirmedTools!.Downloader, Does.EndWith("yt-dlp"));
    }

    [Test]
    public void CancelledSaveLeavesNoFile()
    {
        var target = Path.Combine(folder, "out", "cancelled.mp3");
        using var cancel = new CancellationTokenSource();
        var progress = new Cancel(cancel);
        // Cancel fires on the first progress report, so Save must throw OperationCanceledException
        // mid-download.
        Assert.That(async () => await new YouTubeAudio().Save(new("https://www.youtube.com/watch?v=" + Id), target, false, cancel.Token, progress),
            Throws.InstanceOf<OperationCanceledException>());
        // No partial output named after the target may remain.
        Assert.That(Directory.GetFiles(Path.GetDirectoryName(target)!, "*cancelled*"), Is.Empty);
    }

    // Cancels on the first percentage, while the download runs.
    sealed class Cancel(CancellationTokenSource source) : IProgress<int?> { public void Report(int? value) => source.Cancel(); }

    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
}
