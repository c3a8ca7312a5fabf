/*
 * Reads a YouTube Music or YouTube link to a single track and saves that track as an MP3 with the
 * outside tools: yt-dlp downloads the audio (with Deno as its JavaScript runtime) and ffmpeg
 * converts it. The tools are looked up in the confirmed settings first, then on PATH and, on
 * Windows, in the WinGet links folder. Save works in a temporary folder and a hidden file beside
 * the destination, checks the MP3 and only then moves it into place; cancelling stops the running
 * tool and removes what was left.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace MmmStudio;

sealed class YouTubeAudio
{
    // Program names and winget identifiers, in the order of the ConversionTools members.
    static readonly (string Name, string Package)[] Programs = [("yt-dlp", "yt-dlp.yt-dlp"), ("ffmpeg", "Gyan.FFmpeg"), ("deno", "DenoLand.Deno")];
    static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    static readonly Regex DownloadPercent = new(@"^\[download\]\s+(\d+(?:\.\d+)?)%");

    /// <summary>
    /// The tools this instance runs. ImportAudioForm records them as confirmed after a save.
    /// </summary>
    internal ConversionTools Tools { get; }

    public YouTubeAudio()
    {
        var found = Locate();
        if (found.Contains(null)) throw new InvalidOperationException(L.Text("Gli strumenti di conversione non sono ancora disponibili. Completa l’installazione e riprova."));
        Tools = new(found[0]!, found[1]!, found[2]!);
    }

    /// <summary>
    /// The winget identifiers of the tools that cannot be found.
    /// </summary>
    internal static string[] MissingPackages()
    {
        var found = Locate();
        return Programs.Where((_, index) => found[index] is null).Select(program => program.Package).ToArray();
    }

    static string?[] Locate()
    {
        var confirmed = Settings.Load().ConfirmedTools;
        string?[] known = [confirmed?.Downloader, confirmed?.Ffmpeg, confirmed?.Deno];
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(folder => folder.Trim('"', ' ')).Where(folder => folder.Length > 0);
        if (Windows) folders = folders.Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links"));
        return Programs.Select((program, index) => known[index] is { } file && File.Exists(file) ? file
            : folders.Select(folder => Path.Combine(folder, Windows ? program.Name + ".exe" : program.Name)).FirstOrDefault(File.Exists)).ToArray();
    }

    /// <summary>
    /// Accepts an HTTPS link to one track on music.youtube.com, youtube.com (watch?v=…) or
    /// youtu.be and gives it back in the plain watch?v= form. Album and playlist links, and any
    /// other text, are refused with the message to show.
    /// </summary>
    internal static bool TryReadTrack(string text, out Uri? track, out string message)
    {
        track = null; message = L.Text("Incolla il link HTTPS di un singolo brano di YouTube Music o YouTube.");
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var link) || link.Scheme != Uri.UriSchemeHttps) return false;
        string? id;
        if (link.Host == "youtu.be") id = link.AbsolutePath.Trim('/');
        else if (link.Host is "music.youtube.com" or "youtube.com" or "www.youtube.com" or "m.youtube.com")
        {
            id = link.AbsolutePath == "/watch" ? Query(link, "v") : null;
            if (id is null && (Query(link, "list") is not null || link.AbsolutePath.StartsWith("/playlist") || link.AbsolutePath.StartsWith("/browse/")))
            { message = L.Text("Questo link apre un album o una playlist. Apri il singolo brano e copia il suo link da Condividi."); return false; }
        }
        else return false;
        if (id is null || !Regex.IsMatch(id, "^[A-Za-z0-9_-]{11}$")) return false;
        track = new Uri((link.Host == "music.youtube.com" ? "https://music.youtube.com" : "https://www.youtube.com") + "/watch?v=" + id);
        message = ""; return true;
    }

    static string? Query(Uri link, string name) => link.Query.TrimStart('?').Split('&').Select(pair => pair.Split(['='], 2))
        .Where(pair => pair.Length == 2 && pair[0] == name).Select(pair => Uri.UnescapeDataString(pair[1])).FirstOrDefault();

    /// <summary>
    /// Asks the downloader for the track's title and turns it into a file name ending in .mp3.
    /// Without a usable title the name is "Brano YouTube" and the video id.
    /// </summary>
    public async Task<string> GetFileName(Uri track, CancellationToken token)
    {
        var title = "";
        var (code, _) = await Run(Tools.Downloader, L.Text("Impossibile avviare yt-dlp."), Downloader(track, "--skip-download", "--print", "title"), line => { if (title.Length == 0) title = line.Trim(); }, token);
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();
        var name = string.Join(" ", new string((code == 0 ? title : "").Select(c => char.IsControl(c) || invalid.Contains(c) ? ' ' : c).ToArray())
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
        if (name.Length > 120) name = name.Substring(0, 120).TrimEnd('.', ' ');
        return (name.Length > 0 ? name : L.Text("Brano YouTube ") + Query(track, "v")) + ".mp3";
    }

    /// <summary>
    /// Downloads the track reporting its percentages, converts it to MP3 reporting null, checks it
    /// and moves it to file, replacing the file there when exists is true.
    /// </summary>
    public async Task Save(Uri track, string file, bool exists, CancellationToken token, IProgress<int?> progress)
    {
        var work = Path.Combine(Path.GetTempPath(), "MmmStudio-" + Guid.NewGuid().ToString("N"));
        var target = Path.GetFullPath(file);
        var converted = Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        Directory.CreateDirectory(work);
        try
        {
            var last = -1;
            var (code, errors) = await Run(Tools.Downloader, L.Text("Impossibile avviare yt-dlp."),
                Downloader(track, "--newline", "-f", "bestaudio/best", "-o", Path.Combine(work, "download.%(ext)s")), line => {
                    if (DownloadPercent.Match(line) is { Success: true } match && (int)Math.Min(100, double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)) is var percent && percent != last)
                        progress.Report(last = percent);
                }, token);
            if (code != 0) throw new InvalidOperationException(L.Text("Errore durante l’acquisizione.") + LastError(errors));
            var download = Directory.GetFiles(work, "download.*").FirstOrDefault(name => !name.EndsWith(".part"))
                ?? throw new InvalidOperationException(L.Text("La conversione non ha prodotto un MP3. Verifica la disponibilità e le dimensioni del brano."));

            progress.Report(null);
            (code, errors) = await Run(Tools.Ffmpeg, L.Text("Impossibile avviare lo strumento di conversione."),
                ["-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-i", download, "-map", "0:a:0", "-c:a", "libmp3lame", "-q:a", "2", "-f", "mp3", converted], _ => { }, token);
            if (code != 0 || !File.Exists(converted) || new FileInfo(converted).Length == 0)
                throw new InvalidOperationException(L.Text("La conversione non ha prodotto un MP3. Verifica la disponibilità e le dimensioni del brano.") + LastError(errors));
            if (!HasMp3Audio(converted)) throw new InvalidOperationException(L.Text("Il file prodotto non contiene una traccia audio MP3 valida."));
            token.ThrowIfCancellationRequested();
            File.Move(converted, target, overwrite: exists);
        }
        finally
        {
            if (File.Exists(converted)) File.Delete(converted);
            Directory.Delete(work, true);
        }
    }

    // The options every downloader call shares, then the call's own, then the link.
    string[] Downloader(Uri track, params string[] options) =>
        ["--ignore-config", "--no-playlist", "--encoding", "utf-8", "--js-runtimes", "deno:" + Tools.Deno, .. options, "--", track.AbsoluteUri];

    static string LastError(string errors) => errors.Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.Length > 0) is { } line ? "\n" + line : "";

    // An MP3 audio stream starts, after any ID3v2 tag, with two frames in a row.
    static bool HasMp3Audio(string file)
    {
        using var stream = File.OpenRead(file);
        try { Id3v2Tag.ReadTag(stream); return Mp3Frame.LoadFromStream(stream) is not null && Mp3Frame.LoadFromStream(stream) is not null; }
        catch (EndOfStreamException) { return false; }
    }

    /// <summary>
    /// Runs a tool, handing each output line to onLine, and returns its exit code and error text.
    /// Cancelling stops the tool (on Windows with the processes it started) and, once it has
    /// ended, throws OperationCanceledException.
    /// </summary>
    static async Task<(int Code, string Errors)> Run(string program, string failure, IEnumerable<string> arguments, Action<string> onLine, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var process = new Process { StartInfo = new(program, string.Join(" ", arguments.Select(Quote)))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        } };
        try { process.Start(); }
        catch (Win32Exception) { throw new InvalidOperationException(failure); }
        using (token.Register(() => Stop(process)))
        {
            var errors = process.StandardError.ReadToEndAsync();
            for (string? line; (line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) is not null;) onLine(line);
            var text = await errors.ConfigureAwait(false);
            await Task.Run(process.WaitForExit).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return (process.ExitCode, text);
        }
    }

    static void Stop(Process process)
    {
        try
        {
            if (Windows) Process.Start(new ProcessStartInfo("taskkill", "/t /f /pid " + process.Id) { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit();
            else process.Kill();
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
    }

    static string Quote(string argument) =>
        argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"') ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
