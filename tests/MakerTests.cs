/*
 * Writes a Draft with Maker.Write and walks the RIFF tree of the file that comes out. It checks
 * the chunk layout, the timing values, the UTF-16 strings and the MIDI event bytes. Chunks splits
 * any body into (id, body) pairs. Its start position is 4 to skip a form type, or 0 for bodies
 * that have none.
 */
using System.Text;
using NUnit.Framework;
namespace MmmStudio.Tests;

public class MakerTests
{
    // Chunks of a RIFF body from position: id and body, skipping the pad byte after odd bodies.
    static List<(string Id, byte[] Body)> Chunks(byte[] data, int position = 4)
    {
        var list = new List<(string, byte[])>();
        // Each step jumps over the 8-byte header, the body and one pad byte when the length is
        // odd. A 5-byte body moves the position by 8 + 5 + 1 = 14.
        for (int length; position < data.Length; position += 8 + length + (length & 1))
        {
            length = BitConverter.ToInt32(data, position + 4);
            list.Add((Encoding.ASCII.GetString(data, position, 4), data.Skip(position + 8).Take(length).ToArray()));
        }
        return list;
    }

    static string Type(byte[] body) => Encoding.ASCII.GetString(body, 0, 4);

    [Test]
    public void WriteBuildsOneTrackPerSlotAndOneEntryPerPart()
    {
        var notes = new List<Note> { new(0, 1, 36, 100), new(1, .5, 38, 90) };
        var names = new[] { "Drums", "Bass", "Guitar", "Hats", "Perc", "Electric Piano" };
        var slots = new[] { 0, 1, 2, 3, 4, 6 };
        // Six parts share the same two notes. The Draft has tempo 120 and length 3.
        var draft = new Draft(120, 3, slots.Select((s, i) => new Part(names[i], s, notes)).ToList());
        var output = Path.GetTempFileName();
        try
        {
            Maker.Write(output, draft);
            var root = Chunks(File.ReadAllBytes(output), 0);
            Assert.That(root.Select(c => c.Id + Type(c.Body)), Is.EqualTo(new[] { "RIFFSEKD", "RIFFustr" }));
            var sequence = Chunks(root[0].Body);
            Assert.That(sequence.Select(c => c.Id), Is.EqualTo(new[] { "LIST", "mpli", "SVIP", "PROI" }));
            var tracks = Chunks(sequence[0].Body);
            Assert.That(tracks.Select(c => Type(c.Body)), Is.EqualTo(Enumerable.Repeat("trck", 6)));
            Assert.That(tracks.Select(t => Chunks(t.Body).Select(c => c.Id)), Has.All.EqualTo(new[] { "trci", "LIST" }));
            // The mpli body has no form type, so its mprj entries are read from position 0, one
            // per part.
            Assert.That(Chunks(sequence[1].Body, 0).Select(c => c.Id), Is.EqualTo(Enumerable.Repeat("mprj", 6)));
            // For the three-second draft, the first int32 of SVIP must be 132 300, which is 3 × 44
            // 100.
            Assert.That(BitConverter.ToInt32(sequence[2].Body, 0), Is.EqualTo(132_300));
            Assert.That(new[] { sequence[2].Body, sequence[3].Body }.Select(b => BitConverter.ToSingle(b, 32)), Has.All.EqualTo(120f));
            var strings = Chunks(Chunks(root[1].Body)[0].Body);
            Assert.That(strings.Select(c => c.Id), Is.EqualTo(new[] { "LIST" }));
            var text = Encoding.Unicode.GetString(strings[0].Body);
            // Besides the part names, the string table must hold "Electric Pi.mid", the first
            // eleven characters of "Electric Piano" followed by .mid.
            foreach (var name in names.Append("Electric Pi.mid")) Assert.That(text, Does.Contain(name));
        }
        finally { File.Delete(output); }
    }

    [Test]
    public void AnExplicitDrumFlagOverridesTheSlotDefault()
    {
        // Slot 3 with Drum: false sets the flag against whatever the slot would pick on its own.
        var draft = new Draft(120, 3, [new Part("Keys", 3, [new(0, 1, 60, 100)], Drum: false)]);
        var output = Path.GetTempFileName();
        try
        {
            Maker.Write(output, draft);
            var sequence = Chunks(Chunks(File.ReadAllBytes(output), 0)[0].Body);
            var events = Chunks(Chunks(sequence[1].Body, 0).Single().Body, 0).Where(c => c.Id == "mevt");
            // Byte 8 of each event holds the status. It must be program change, note-on and
            // note-off, all on the first MIDI channel.
            Assert.That(events.Select(c => c.Body[8]), Is.EqualTo(new byte[] { 0xC0, 0x90, 0x80 }));
        }
        finally { File.Delete(output); }
    }
}
