/*
 * Searches a folder tree for .mp3 files and returns those whose title or artist contains every
 * query word, ignoring case and accents under the given culture. Inaccessible folders are skipped
 * and folders that are reparse points are not entered. Cancellation is checked on each entry and
 * once more at the end, and it surfaces as OperationCanceledException.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Threading;

namespace MmmStudio;

// An explicit tag search, not continuous directory monitoring.
static class Mp3LibrarySearch
{
    internal static (string File, SongInfo Info)[] Find(
        string folder,
        string query,
        CultureInfo culture,
        CancellationToken token)
    {
        // Splits on whitespace. A blank query yields no words, and All over no words is true, so
        // every MP3 found is returned.
        string[] words = query.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
        var enumeration = new FileSystemEnumerable<string>(
            folder,
            static (ref FileSystemEntry entry) => entry.ToFullPath(),
            new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                // Skip nothing here; reparse directories are kept out of the recursion below.
                AttributesToSkip = 0
            })
        {
            ShouldIncludePredicate = (ref FileSystemEntry entry) =>
            {
                token.ThrowIfCancellationRequested();
                return !entry.IsDirectory && entry.FileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
            },
            // Reparse points are not followed, so a linked folder elsewhere is not walked.
            ShouldRecursePredicate = (ref FileSystemEntry entry) =>
            {
                token.ThrowIfCancellationRequested();
                return (entry.Attributes & FileAttributes.ReparsePoint) == 0;
            },
        };
        var result = new System.Collections.Generic.List<(string File, SongInfo Info)>();
        foreach (string file in enumeration)
        {
            // Tags are read for every MP3 before matching, so search time grows with the library
            // size, not with the number of hits.
            SongInfo info = SongInfo.ReadMp3(file);
            if (Matches(info, words, culture.CompareInfo))
                result.Add((file, info));
        }

        token.ThrowIfCancellationRequested();
        return result.ToArray();
    }

    /// <summary>
    /// Each word may match either field: "beatles help" finds title "Help!" by artist "The
    /// Beatles". When Artist is null, only the title is checked.
    /// </summary>
    static bool Matches(SongInfo info, string[] words, CompareInfo compare) =>
        words.All(word =>
            compare.IndexOf(info.Title, word, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
            || info.Artist is not null && compare.IndexOf(info.Artist, word, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
}
