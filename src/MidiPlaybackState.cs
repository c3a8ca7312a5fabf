/*
 * Rebuilds the playback state at a seek point by scanning cues in order up to the target time. It
 * tracks the last controller, program, pressure and pitch-bend value on each channel, plus the
 * notes still held or sustained. It returns the index of the first cue at or after the target,
 * where playback resumes. It also returns the messages to send first, so the synthesizer matches
 * the state the skipped cues would have left.
 */
namespace MmmStudio;

internal static class MidiPlaybackState
{
	internal static (int Next, List<int> Messages) At(IReadOnlyList<MidiDocument.Cue> cues, double seconds)
	{
		Dictionary<(int Channel, int Number), (int Order, int Value)> controllers = [];
		Dictionary<(int Channel, int Note), List<(int Message, bool Active)>> notes = [];
		bool[] sustain = new bool[16];
		int next = 0;
		while (next < cues.Count && cues[next].Seconds < seconds)
		{
			int message = cues[next].Message;
			int status = message & 0xFF;
			int channel = status & 0x0F;
			int kind = status & 0xF0;
			int first = (message >> 8) & 0x7F;
			int second = (message >> 16) & 0x7F;
			var noteKey = (channel, first);
			// A note-on with velocity 0 counts as a note-off and falls to the next branch.
			if (kind == 0x90 && second != 0)
			{
				if (!notes.TryGetValue(noteKey, out var stack))
				{
					stack = [];
					notes[noteKey] = stack;
				}
				stack.Add((message, true));
			}
			else if (kind == 0x80 || kind == 0x90)
			{
				if (notes.TryGetValue(noteKey, out var stack))
				{
					// Releases the oldest active note of that pitch. Under the sustain pedal the
					// note is kept but marked released, so it is later sent as a note-on followed
					// by a note-off.
					int released = stack.FindIndex(note => note.Active);
					if (released >= 0)
					{
						if (sustain[channel]) stack[released] = stack[released] with { Active = false };
						else stack.RemoveAt(released);
						if (stack.Count == 0) notes.Remove(noteKey);
					}
				}
			}
			else if (kind == 0xB0)
			{
				if (first == 64 || first == 121)
				{
					sustain[channel] = first == 64 && second >= 64;
					if (!sustain[channel])
						foreach (var key in notes.Keys.Where(key => key.Channel == channel).ToArray())
						{
							notes[key].RemoveAll(note => !note.Active);
							if (notes[key].Count == 0) notes.Remove(key);
						}
				}
				if (first >= 123 || first == 120) // All sound off and all notes off clear the channel's notes.
					foreach (var key in notes.Keys.Where(key => key.Channel == channel).ToArray()) notes.Remove(key);
				if (first == 121) // Controller-off also restores this channel's wheel, pressure, and RPN state.
				{
					foreach (var key in controllers.Keys.Where(key =>
							key.Channel == status &&
							key.Number is not (0 or 7 or 10 or 32)).ToArray())
						controllers.Remove(key);
					controllers.Remove((0xE0 | channel, 0));
					controllers.Remove((0xD0 | channel, 0));
				}
				if (first < 120) controllers[(status, first)] = (next, message);
			}
			else if (kind is 0xC0 or 0xD0 or 0xE0) controllers[(status, 0)] = (next, message);
			next++;
		}
		// Controllers come first, ordered by their last occurrence, so sustain is already on
		// before the held notes replay.
		List<int> restored = controllers.Values.OrderBy(entry => entry.Order).Select(entry => entry.Value).ToList();
		foreach (var (key, stack) in notes)
			foreach (var note in stack)
			{
				restored.Add(note.Message);
				if (!note.Active) restored.Add(0x80 | key.Channel | (key.Note << 8));
			}
		return (next, restored);
	}
}
