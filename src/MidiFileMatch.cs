/*
 * Locates the MIDI file whose name matches an audio file's base name. The output folder and the
 * audio file's own folder are checked directly first, and the first hit is returned. Otherwise the
 * output folder tree is searched. The result holds one path, or no path with an ambiguity flag
 * when two files share the name.
 */
using System;
using System.IO;
using System.IO.Enumeration;
using System.Threading;

namespace MmmStudio;

internal readonly record struct MidiFileMatch(string? FilePath, bool Ambiguous)
{
    internal static MidiFileMatch Find(string mp3, string outputDirectory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // For C:\a\song.mp3 the name sought is song.mid.
        var name = Path.GetFileNameWithoutExtension(mp3) + ".mid";
        foreach (var directory in new[]
            {
                outputDirectory,
                Path.GetDirectoryName(mp3)
            })
        {
            if (string.IsNullOrWhiteSpace(directory) == false)
            {
                var path = Path.Combine(directory, name);
                if (File.Exists(path))
                {
                    return new MidiFileMatch(path, false);
                }
            }
        }

        // With no output folder the result is default, meaning a null path and no ambiguity.
        if (Directory.Exists(outputDirectory) == false)
        {
            return default;
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = 0
        };
        var entries = new FileSystemEnumerable<string>(
            outputDirectory,
            static (ref FileSystemEntry entry) => entry.ToFullPath(),
            options);
        // Cancellation is checked at each entry, so a long search stops by throwing. Names are
        // compared without regard to case.
        entries.ShouldIncludePredicate = (ref FileSystemEntry entry) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return entry.IsDirectory == false && entry.FileName.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase);
        };
        // Reparse points are not descended into, so linked folders are not searched.
        entries.ShouldRecursePredicate = (ref FileSystemEntry entry) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return (entry.Attributes & FileAttributes.ReparsePoint) == 0;
        };
        string? match = null;
        foreach (var path in entries)
        {
            // A second hit makes the name ambiguous, so the search stops without choosing either
            // path.
            if (match is not null)
            {
                return new MidiFileMatch(null, true);
            }

            match = path;
        }

        return new MidiFileMatch(match, false);
    }
}
