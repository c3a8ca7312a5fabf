/*
 * Names chords from MIDI pitches by reducing them to a 12-bit pitch-class mask and comparing
 * rotations of it against a table of chord shapes. Identify first tries the lowest note as root,
 * then each other present class with a slash bass, and TabLabel shows a plain note name when all
 * pitches share one class.
 */
global using static MmmStudio.L;

namespace MmmStudio;

static class MidiChordNames {
    static readonly string[] Names = ["C", "C#", "D", "Eb", "E", "F", "F#", "G", "Ab", "A", "Bb", "B"];
    /// <summary>
    /// Masks are relative to the root with bit n at n semitones, e.g. C-E-G is 145; the first
    /// matching entry wins.
    /// </summary>
    static readonly (int mask, string suffix)[] Chords = [
        (Mask(0, 4, 7), ""), (Mask(0, 3, 7), "m"), (Mask(0, 3, 6), "dim"), (Mask(0, 4, 8), "aug"), (Mask(0, 5, 7), "sus4"), (Mask(0, 2, 7), "sus2"),
        (Mask(0, 4, 7, 10), "7"), (Mask(0, 4, 7, 11), "maj7"), (Mask(0, 3, 7, 10), "m7"), (Mask(0, 3, 7, 11), "m(maj7)"), (Mask(0, 3, 6, 9), "dim7"), (Mask(0, 3, 6, 10), "m7b5"), (Mask(0, 4, 7, 9), "6"), (Mask(0, 3, 7, 9), "m6"), (Mask(0, 4, 7, 2), "add9"), (Mask(0, 3, 7, 2), "m(add9)"), (Mask(0, 4, 7, 10, 2), "9"), (Mask(0, 4, 7, 11, 2), "maj9"), (Mask(0, 3, 7, 10, 2), "m9"), (Mask(0, 5, 7, 10), "7sus4"),
        (Mask(0, 4, 10), "7"), (Mask(0, 4, 11), "maj7"), (Mask(0, 3, 10), "m7")
    ];

    // A chord needs at least three pitch classes.
    internal static string Identify(IEnumerable<int> pitches) {
        var lowest = int.MaxValue; var mask = 0;
        // e.g. 64, 67 and 72 set classes 4, 7 and 0, with bass E.
        foreach (var pitch in pitches) { lowest = Math.Min(lowest, pitch); mask |= 1 << pitch % 12; }
        if (BitOperations.PopCount((uint)mask) < 3) return null;
        var bass = lowest % 12;
        var inversion = Match(mask, bass);
        if (inversion != null) return Names[bass] + inversion;
        // Match against each chord root, then preserve the bass note after a slash.
        for (var root = 0; root < Names.Length; root++) {
            if ((mask & 1 << root) == 0) continue;
            var suffix = Match(mask, root);
            if (suffix != null) return Names[root] + suffix + "/" + Names[bass];
        }
        return null;
    }

    // Parts of a single pitch class show that note; all others get a chord name.
    internal static string TabLabel(IEnumerable<int> pitches) {
        var values = pitches.ToArray();
        // Empty input goes to Identify, whose mask has no bits, so it returns null.
        return values.Length != 0 && values.All(pitch => pitch % 12 == values[0] % 12)
            ? Names[values[0] % 12]
            : Identify(values);
    }

    static string Match(int mask, int root) {
        // Rotates right by root within 12 bits, so the root becomes bit 0.
        var pitches = (mask >> root | mask << 12 - root) & 0xFFF;
        // With no match, FirstOrDefault yields the default tuple, whose suffix is null.
        return Chords.FirstOrDefault(chord => chord.mask == pitches).suffix;
    }

    static int Mask(params int[] notes) => notes.Aggregate(0, (mask, note) => mask | 1 << note);
}
