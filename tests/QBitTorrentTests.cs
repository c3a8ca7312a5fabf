/*
 * Checks which text counts as a torrent link, then drives the search form's second tab end to end.
 * The form test puts the stubs folder first on PATH and sets MMMSTUDIO_QBITTORRENT_LOG to a file
 * in a temporary folder, so each launch writes the arguments it got, one per line. Run deletes
 * that file, performs an action, then polls for the file. PATH is restored and the folder removed
 * in finally, even when an assertion fails.
 */
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;
namespace MmmStudio.Tests;

public class QBitTorrentTests {
    /// <summary>
    /// A magnet link needs an xt=urn:btih: parameter anywhere in its query, with a full-length
    /// hash. A web link must be HTTPS with a path ending in .torrent, even if a query follows.
    /// </summary>
    [Test] public void RecognisesTorrentLinks() {
        Assert.Multiple(() => {
            Assert.That(QBitTorrent.IsTorrentLink("magnet:?xt=urn:btih:0123456789ABCDEF0123456789abcdef01234567&dn=Piano"), Is.True);
            Assert.That(QBitTorrent.IsTorrentLink("magnet:?dn=Kit&xt=urn:btih:ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"), Is.True);
            Assert.That(QBitTorrent.IsTorrentLink("https://example.org/banks/Piano.torrent?x=1"), Is.True);
            foreach (string bad in new[] { "", "magnet:?dn=Piano", "magnet:?xt=urn:btih:0123456789abcdef", "magnet:?xt=urn:sha1:0123456789abcdef0123456789abcdef01234567",
                "http://example.org/Piano.torrent", "https://example.org/Piano.sf2", "ftp://example.org/Piano.torrent", "/tmp/Piano.torrent" })
                Assert.That(QBitTorrent.IsTorrentLink(bad), Is.False, bad);
        });
    }

    // Drives the P2P tab with the stubs/qbittorrent stand-in first on PATH; it records its arguments.
    [Test, Apartment(ApartmentState.STA)] public void FormLaunchesQBitTorrentWithFolderAndSource() {
        string work = Path.Combine(Path.GetTempPath(), "qb-" + Guid.NewGuid().ToString("N")), log = Path.Combine(work, "args");
        var up = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
        while (!File.Exists(Path.Combine(up.FullName, "stubs", "qbittorrent"))) up = up.Parent!;
        string stubs = Path.Combine(up.FullName, "stubs");
        Directory.CreateDirectory(work);
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("MMMSTUDIO_QBITTORRENT_LOG", log);
        try {
            using var form = new SoundFontSearchForm(work, "piano");
            // The pumped messages let the tab switch take effect before any button is pressed.
            form.Show(); All(form).OfType<TabControl>().Single().SelectedIndex = 1; Application.DoEvents();
            string[] Run(Action action) {
                File.Delete(log); action();
                // Waits up to 100 × 50 ms = 5 s; if the log never appears, ReadAllLines throws.
                for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(50);
                return File.ReadAllLines(log);
            }
            // The spaces and ampersand must reach the process as one unchanged argument.
            string magnet = "magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=Piano & Kit";
            Assert.That(Run(() => Open(form, magnet)), Is.EqualTo(new[] { "--save-path=" + work, magnet }));
            Assert.That(Run(() => Open(form, "https://example.org/Piano.torrent")), Is.EqualTo(new[] { "--save-path=" + work, "https://example.org/Piano.torrent" }));
            string file = Path.Combine(work, "My Piano.torrent");
            // StartTorrent is private, so it is reached by reflection with a local path containing
            // a space.
            Assert.That(Run(() => typeof(SoundFontSearchForm).GetMethod("StartTorrent", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [file])),
                Is.EqualTo(new[] { "--save-path=" + work, file }));
            // A search launch passes no arguments, so the log exists but is empty.
            Assert.That(Run(() => Click(form, "Cerca in qBittorrent")), Is.Empty);
            File.Delete(log);
            // IsTorrentLink rejects plain HTTP, so nothing may start; the half-second wait gives a
            // stray launch time to write the log.
            Open(form, "http://example.org/Piano.torrent");
            Thread.Sleep(500);
            Assert.That(File.Exists(log), Is.False);
        } finally {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(work, true);
        }
    }

    private static void Open(Form form, string link) {
        All(form).OfType<TextBox>().Single(box => box.AccessibleName == L.Text("Link magnet o .torrent")).Text = link;
        Click(form, "Apri link in qBittorrent");
    }

    private static void Click(Form form, string text) => All(form).OfType<Button>().Single(button => button.Text == L.Text(text)).PerformClick();

    /// <summary>
    /// Depth-first: each child comes before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
}
