/*
 * Keeps, for each MIDI file, the chosen track selection as a JSON file in the given folder, named
 * from a hash of the MIDI file's full path. Load returns a stored selection only when it parses,
 * has checked tracks and was saved for the same track count; otherwise it returns null. Save goes
 * through a temporary file and logs failures instead of throwing, so neither call can stop an
 * import.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MmmStudio;

// Remembers which imported tracks were wanted. Every Save writes the selection to disk, and every
// Load reads it back. Tracks differ between songs, so the file is keyed by the .mid file's full
// path. Corruption or an unwritable folder is non-fatal: Load returns nothing, and the next Save
// replaces the preference.
sealed class MidiTrackPreferences
{
    readonly string folder;

    public MidiTrackPreferences(string directory) => folder = directory;

    internal MidiTrackSelection? Load(string midiFile, int trackCount)
    {
        try
        {
            string file = FileFor(midiFile);
            if (!File.Exists(file))
                return null;
            MidiTrackSelection? selection = JsonSerializer.Deserialize<MidiTrackSelection>(File.ReadAllText(file));
            // A selection saved for a different number of tracks is dropped: saved with 4 tracks
            // and loaded with 5, it returns null.
            return selection?.TrackCount == trackCount && selection.CheckedTracks is not null
                ? selection : null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            System.Diagnostics.Trace.TraceWarning("MIDI track preferences read failed: {0}",
                exception.Message);
            return null;
        }
    }

    internal void Save(string midiFile, MidiTrackSelection selection)
    {
        string target = FileFor(midiFile);
        // The random suffix gives each save its own temporary name, so two saves for the same file
        // do not write into one temporary file.
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            _ = Directory.CreateDirectory(folder);
            // Written beside the target first, then moved over it, so a failed write never leaves
            // a half-written preference behind.
            File.WriteAllText(temporary, JsonSerializer.Serialize(selection));
            File.Move(temporary, target, overwrite: true);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning("MIDI track preferences write failed: {0}",
                exception.Message);
        }
        finally
        {
            // After a successful move the temporary file is gone, and File.Delete on a missing
            // file does not throw, so this only clears what a failed write left.
            try { File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceWarning("MIDI track preferences cleanup failed: {0}",
                    exception.Message);
            }
        }
    }

    string FileFor(string midiFile)
    {
        // Resolving and upper-casing the path makes "C:\a\Song.mid" and "c:\A\.\song.mid" share
        // one key. The 64-character hex digest holds no path separators.
        string canonical = Path.GetFullPath(midiFile).ToUpperInvariant();
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        return Path.Combine(folder, key + ".json");
    }
}
