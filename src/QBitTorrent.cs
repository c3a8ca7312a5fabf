/*
 * Finds the installed qBittorrent client, recognises the torrent links it can open and builds the
 * command line that starts it for SoundFontSearchForm's P2P tab. qBittorrent's own --save-path
 * option proposes the folder in its add-torrent dialog, where the user picks the files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MmmStudio;

static class QBitTorrent
{
    // A BitTorrent info-hash in a magnet link: 40 hex digits or 32 base32 characters.
    private static readonly Regex Magnet = new(@"^magnet:\?(.*&)?xt=urn:btih:([0-9a-f]{40}|[a-z2-7]{32})(&|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The usual install folders come before PATH; returns null when qBittorrent is not installed.
    /// </summary>
    internal static string? Find()
    {
        bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        string name = windows ? "qbittorrent.exe" : "qbittorrent";
        var installs = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(folder => folder != "").Select(folder => Path.Combine(folder, "qBittorrent"));
        // PATH entries may be quoted on Windows; empty entries are skipped.
        var path = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(folder => folder.Trim().Trim('"')).Where(folder => folder != "");
        foreach (string folder in installs.Concat(path))
        {
            try
            {
                string candidate = Path.Combine(folder, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }
        }
        return null;
    }

    /// <summary>
    /// True for a magnet link with a BitTorrent info-hash or an HTTPS link whose path ends in
    /// .torrent; plain http and other schemes are refused.
    /// </summary>
    internal static bool IsTorrentLink(string value)
    {
        if (Magnet.IsMatch(value)) return true;
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? address) && address.Scheme == Uri.UriSchemeHttps
            && address.AbsolutePath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null source is a search: qBittorrent starts with no arguments, since the folder need not
    /// exist then. Otherwise the save path and the source (magnet, URL or .torrent file) are passed.
    /// </summary>
    internal static ProcessStartInfo LaunchInfo(string executable, string folder, string? source)
    {
        string arguments = source == null ? "" : Quote("--save-path=" + folder) + " " + Quote(source);
        return new(executable, arguments) { UseShellExecute = false };
    }

    // Windows command-line quoting: backslashes before a quote or the closing quote are doubled
    // and quotes are escaped, so "C:\Music\" stays one argument ending in a backslash.
    private static string Quote(string argument)
    {
        string escaped = Regex.Replace(argument, @"(\\*)""", @"$1$1\""");
        return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
    }
}
