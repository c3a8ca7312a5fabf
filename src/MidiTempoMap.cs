/*
 * Builds a sorted list of tempo segments once. Both conversions then binary-search for the last
 * segment starting at or before the input.
 */
using NAudio.Midi;

namespace MmmStudio;

/// <summary>
/// Converts between file ticks and musical seconds across a MIDI tempo automation.
/// Each segment carries its own seconds-per-tick so a tempo change affects only the ticks after it.
/// </summary>
internal sealed class MidiTempoMap
{
	private readonly record struct Segment(long Tick, double Seconds, double SecondsPerTick);
	private readonly List<Segment> segments;

	internal MidiTempoMap(int division, IEnumerable<TempoEvent> tempoEvents)
	{
		// Before any tempo event, the MIDI default of 500,000 microseconds per quarter note
		// applies.
		segments = [new(0, 0, 0.5 / division)];
		foreach (var tempo in tempoEvents.OrderBy(evt => evt.AbsoluteTime))
		{
			var previous = segments[^1];
			long tick = tempo.AbsoluteTime;
			double seconds = previous.Seconds + (tick - previous.Tick) * previous.SecondsPerTick;
			// Example: with division 480 and a 1,000,000 µs tempo at tick 960, that tick falls at
			// 960 × 0.5/480 = 1 s, and tick 1440 maps to 1 + 480/480 = 2 s. Math.Max keeps
			// SecondsPerTick above zero for the division in TickAt.
			var next = new Segment(tick, seconds, Math.Max(1, tempo.MicrosecondsPerQuarterNote) / (1_000_000.0 * division));
			// A change on the same tick replaces the segment, including the default one at tick 0.
			if (tick == previous.Tick) segments[^1] = next; else segments.Add(next);
		}
	}

	internal double SecondsAt(long tick)
	{
		int low = 0, high = segments.Count;
		while (low + 1 < high)
		{
			int middle = (low + high) / 2;
			if (segments[middle].Tick <= tick) low = middle; else high = middle;
		}
		var segment = segments[low];
		return segment.Seconds + (tick - segment.Tick) * segment.SecondsPerTick;
	}

	internal double TickAt(double seconds)
	{
		int low = 0, high = segments.Count;
		while (low + 1 < high)
		{
			int middle = (low + high) / 2;
			if (segments[middle].Seconds <= seconds) low = middle; else high = middle;
		}
		var segment = segments[low];
		return segment.Tick + (seconds - segment.Seconds) / segment.SecondsPerTick;
	}
}
