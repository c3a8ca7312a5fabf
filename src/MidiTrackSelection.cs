/*
 * Remembered MIDI choices: checked and active tracks, repeat range, and sound bank path.
 */
namespace MmmStudio;

internal sealed record MidiTrackSelection(
	int TrackCount,
	int[] CheckedTracks,
	int ActiveTrack,
	double RangeStart = 0,
	double? RangeEnd = null,
	string? SoundFontPath = null);
