/*
 * One editable note of a MIDI track, in ticks. It stays a plain class with reference equality,
 * because MidiDocument.Track keys its original event pairs by the note while its fields change.
 */
namespace MmmStudio;

internal sealed class MidiEditorNote
{
    public long Start { get; set; }
    public long Duration { get; set; }
    public int Pitch { get; set; }
    public int Velocity { get; set; }
    /// <summary>1 to 16, as NAudio numbers channels.</summary>
    public int Channel { get; set; }
}
