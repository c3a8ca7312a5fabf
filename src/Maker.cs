/*
 * Builds a project file by parsing an embedded RIFF-style template into chunk lists, editing
 * copies of them and writing the result. Write reads the template's two top-level chunks and
 * rebuilds one track per slot from template track bodies. It patches length, names and ids into
 * fixed byte offsets and appends each instrument's strings to the string table. MidiProject and
 * MidiEvent encode each instrument's notes as event chunks, which are gathered into the mpli
 * chunk. Read, Container and Flatten do all parsing and serializing, so nested containers must be
 * re-flattened from the inside out before the final write.
 */
global using System;
global using System.Buffers.Binary;
global using System.Collections.Generic;
global using System.Diagnostics;
global using System.Drawing;
global using System.Drawing.Drawing2D;
global using System.IO;
global using System.IO.Compression;
global using System.Linq;
global using System.Numerics;
global using System.Reflection;
global using System.Runtime.InteropServices;
global using System.Text;
global using System.Text.Json;
global using System.Text.RegularExpressions;
global using System.Windows.Forms;
global using NAudio.Midi;
global using NAudio.Wasapi;
global using NAudio.Wave;

namespace MmmStudio;

static class Maker {
    // Builds a project from the embedded template, with one MIDI object per instrument in its slot's track.
    const float SampleRate = 44_100;
    /// <summary>
    /// Track indices below this overwrite a template track in place, and higher ones are inserted
    /// so the list grows.
    /// </summary>
    const int TemplateTrackCount = 4;

    internal static void Write(string output, Draft draft) {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MmmStudio.Template.mmm") ?? throw new InvalidOperationException(L.Text("Modello di progetto mancante."));
        using var source = new MemoryStream();
        stream.CopyTo(source);
        var root = Read(source.ToArray(), 0);
        // The template must hold exactly two top-level chunks: a RIFF of type SEKD with the
        // sequence, then the chunk later rebuilt as the ustr string list.
        if (root.Count != 2 || root[0].Id != "RIFF" || root[0].Type != "SEKD") throw new InvalidDataException(L.Text("Modello di progetto non valido."));

        // Parsing starts at 4 to skip the container's four-byte type.
        var sequence = Read(root[0].Body, 4);
        // checked makes a length beyond the int range throw instead of wrapping.
        var length = checked((int)Math.Round(draft.Seconds * SampleRate));
        var tracks = Read(sequence.Single(c => c.Id == "LIST" && c.Type == "trks").Body, 4);
        var drum = tracks[0];
        var melodicTrack = tracks[2];
        // Captured before the loop because the list entries at 2 and 3 are overwritten by rebuilt
        // tracks while later slots still need the template bodies.
        var emptyTrack = tracks[3];
        // Extra slots take consecutive track indices from 3 upward, in slot visit order.
        var nextTrack = 3;
        var midiProjects = new List<Chunk>();

        var paths = Read(root[1].Body, 4);
        var stringTable = Read(paths.Single(c => c.Type == "ustl").Body, 4);
        using var stringData = new MemoryStream();
        // Seeds the stream with the existing entries so AddString appends after them; Single
        // requires exactly one chunk in the ustl list.
        stringData.Write(stringTable.Single().Body);
        using var stringWriter = new BinaryWriter(stringData);
        // Each entry is id, byte count, then UTF-16 bytes, e.g. "Bass.mid" has 8 characters and so
        // a count of 16.
        void AddString(int id, string name) {
            var bytes = Encoding.Unicode.GetBytes(name);
            stringWriter.Write(id);
            stringWriter.Write(bytes.Length);
            stringWriter.Write(bytes);
        }

        // Slots 0 to 4 are always visited, then the slots of 5 and above that parts use, in
        // ascending order.
        foreach (var slot in new[] { 0, 1, 2, 3, 4 }.Concat(draft.Parts.Where(p => p.Slot >= 5).Select(p => p.Slot).Order())) {
            var assigned = draft.Parts.FirstOrDefault(p => p.Slot == slot);
            // Only slots 0 to 2 can produce a track without a part.
            if (slot > 2 && assigned == null) continue;
            // Slot 0 is treated as drums even without a part.
            var drums = assigned?.IsPercussion == true || slot == 0;
            // e.g. parts in slots 4 and 6 with slot 3 empty get tracks 3 and 4.
            var track = slot <= 2 ? slot : nextTrack++;

            // Drums use track 0's body, slot 1 uses track 1, other slots below 5 use melodicTrack,
            // and melodic slots of 5 and above use emptyTrack.
            var midi = Read((drums ? drum : slot >= 5 ? emptyTrack : slot == 1 ? tracks[1] : melodicTrack).Body, 4);
            // A fresh parse of melodicTrack supplies the objs list, so the replacement below can
            // find one and the added list is not shared.
            if (slot >= 5 && !drums) midi.Add(Read(melodicTrack.Body, 4).Single(c => c.Id == "LIST" && c.Type == "objs"));
            // An empty slot keeps its track but loses its objects.
            if (assigned == null) midi.RemoveAll(c => c.Id == "LIST" && c.Type == "objs");
            else {
                // Each slot owns a pair of string ids, e.g. slot 3 uses 30 for the clip name and
                // 31 for the instrument name.
                var clipNameId = 24 + slot * 2;
                var instrumentNameId = clipNameId + 1;
                // e.g. "Electric Piano" becomes "Electric Pi.mid", at most 15 ASCII bytes.
                var clip = assigned.Name.Length <= 11 ? assigned.Name + ".mid" : assigned.Name[..11] + ".mid";
                AddString(clipNameId, clip);
                if (drums || slot >= 5) AddString(instrumentNameId, assigned.Name);

                if (drums || slot >= 5) {
                    var trackInfo = midi.Single(c => c.Id == "trci").Body;
                    Array.Clear(trackInfo, 44, 28);
                    // At most 23 name bytes end at offset 66, leaving a zero byte at 67 and the id
                    // at 68 to 71, the last bytes of the 28 cleared.
                    var bytes = Encoding.ASCII.GetBytes(assigned.Name[..Math.Min(23, assigned.Name.Length)]);
                    bytes.CopyTo(trackInfo, 44);
                    Put(trackInfo, 45 + bytes.Length, instrumentNameId);
                }

                Replace(midi, c => c.Id == "LIST" && c.Type == "objs", c => {
                    var objects = Read(c.Body, 4);
                    Replace(objects, c => c.Id == "objc", c => {
                        Put(c.Body, 12, length);
                        Put(c.Body, 24, length);
                        // Math.Max keeps this at zero for lengths under 6.
                        Put(c.Body, 100, Math.Max(0, length - 6));
                        // Integer division, e.g. 132,300 gives 44,100 here and 88,200 next.
                        Put(c.Body, 52, length / 3);
                        Put(c.Body, 56, length * 2 / 3);
                        var name = Encoding.ASCII.GetBytes(clip);
                        // The clip name of at most 15 bytes, a zero byte and the 4-byte id take up
                        // to 20 of the 21 cleared bytes.
                        Array.Clear(c.Body, 120, 21);
                        name.CopyTo(c.Body, 120);
                        Put(c.Body, 121 + name.Length, clipNameId);
                        Put(c.Body, 232, track);
                        Put(c.Body, 256, MidiId(slot));
                        return c;
                    });
                    Replace(objects, c => c.Id == "sfnm", c => {
                        var name = Encoding.ASCII.GetBytes(clip);
                        // Holds the name, a zero byte, the 4-byte id and four more zero bytes.
                        var filename = new byte[name.Length + 9];
                        name.CopyTo(filename, 0);
                        Put(filename, name.Length + 1, clipNameId);
                        return new("sfnm", filename);
                    });
                    // e.g. slot 5 writes 249.
                    if (slot >= 3) Put(objects.Single(c => c.Id == "hcin").Body, 0, 244 + slot);
                    // e.g. tempo 120 writes 108.
                    foreach (var m in objects.Where(c => c.Id == "omid" || c.Id == "otrn")) Put(m.Body, 0, draft.Tempo * .9f);
                    return new("LIST", Container("objs", objects));
                });
                // One mprj entry per part, in slot visit order.
                midiProjects.Add(MidiProject(assigned, draft.Tempo, clipNameId, clip));
            }
            Chunk trackChunk = new("LIST", Container("trck", midi));
            if (track < TemplateTrackCount) tracks[track] = trackChunk;
            else tracks.Insert(track, trackChunk);
        }

        // Every list is flattened again because Container copies child bytes, so edits to the
        // tracks list only reach the output through this rebuild.
        Replace(sequence, c => c.Id == "LIST" && c.Type == "trks", _ => new("LIST", Container("trks", tracks)));
        Replace(sequence, c => c.Id == "mpli", _ => new("mpli", Flatten(midiProjects)));
        // SVIP receives the sample length and the tempo as a float.
        var start = sequence.Single(c => c.Id == "SVIP").Body; Put(start, 0, length); Put(start, 32, (float)draft.Tempo);
        var project = sequence.Single(c => c.Id == "PROI").Body; Put(project, 32, (float)draft.Tempo);
        // The sequence must be finished before this, since it is serialized here.
        root[0] = new("RIFF", Container("SEKD", sequence));
        // The stream now holds the template entries plus the new ones.
        Replace(stringTable, c => c.Id == "LIST", _ => new("LIST", stringData.ToArray()));
        Replace(paths, c => c.Type == "ustl", _ => new("LIST", Container("ustl", stringTable)));
        root[1] = new("RIFF", Container("ustr", paths));
        File.WriteAllBytes(output, Flatten(root));
    }

    /// <summary>
    /// e.g. slot 3 gives 8; this matches the id written into the slot's objc chunk and its mprj
    /// header.
    /// </summary>
    static int MidiId(int slot) => 2 * (slot + 1);

    // Builds the MIDI project entry for one instrument's clip.
    static Chunk MidiProject(Part instrument, int tempo, int stringId, string clip) {
        // Fixed header size; the clip name must end before offset 264, where the fixed fields
        // begin.
        var data = new byte[304];
        Put(data, 0, MidiId(instrument.Slot));
        var name = Encoding.ASCII.GetBytes(clip); name.CopyTo(data, 4);
        Put(data, 5 + name.Length, stringId); Put(data, 264, 4); Put(data, 268, 4);
        BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(272), tempo * .9);
        Put(data, 280, 96); Put(data, 288, 0x6C00A2);
        // Channel 9 is the General MIDI percussion channel (channel 10 counted from one).
        var channel = instrument.IsPercussion ? 9 : 0;
        var program = instrument.Program;
        // Events by time; at the same time, note-off comes before note-on.
        var events = instrument.Notes.SelectMany(n => new[] { (Beat: n.Beat, status: 0x90 | channel, Pitch: n.Pitch, Velocity: n.Velocity), (Beat: n.Beat + n.Length, status: 0x80 | channel, Pitch: n.Pitch, Velocity: 0) }).OrderBy(n => n.Beat).ThenBy(n => n.Velocity != 0).ToArray();
        // The count includes the program change added below.
        Put(data, 284, events.Length + 1);
        // The header comes first, then a program change at beat 0, ahead of all note events.
        var chunks = new List<Chunk>(events.Length + 2) { new("mphd", data), MidiEvent(0, 0xC0 | channel, program, 0, tempo) };
        chunks.AddRange(events.Select(n => MidiEvent(n.Beat, n.status, n.Pitch, n.Velocity, tempo)));
        return new("mprj", Flatten(chunks));
    }

    // Events keep both seconds and beats; seconds follow from the tempo.
    static Chunk MidiEvent(double beat, int status, int note, int velocity, int tempo) {
        var data = new byte[48];
        // e.g. beat 3 at 120 bpm gives 1.5 s, stored as 1 whole second and 500 milliseconds.
        var seconds = beat * 60 / tempo;
        var whole = (int)seconds;
        Put(data, 0, whole); Put(data, 4, (int)((seconds - whole) * 1000));
        data[8] = (byte)status; data[9] = (byte)note; data[10] = (byte)velocity;
        BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(16), seconds);
        BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(24), beat);
        return new("mevt", data);
    }

    /// <summary>
    /// Only the first match is replaced; no match throws, so a template missing an expected chunk
    /// fails.
    /// </summary>
    static void Replace(List<Chunk> values, Predicate<Chunk> predicate, Func<Chunk, Chunk> update) {
        var index = values.FindIndex(predicate);
        if (index < 0) throw new InvalidDataException(L.Text("Struttura MMM attesa assente nel modello."));
        values[index] = update(values[index]);
    }

    static void Put(byte[] data, int offset, int number) => BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset), number);
    static void Put(byte[] data, int offset, float number) => BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset), number);
    /// <summary>
    /// Type is the first four body bytes, which is a container's type, or empty for shorter bodies.
    /// </summary>
    record Chunk(string Id, byte[] Body) { public string Type => Body.Length >= 4 ? Encoding.ASCII.GetString(Body, 0, 4) : ""; }

    static List<Chunk> Read(byte[] data, int position) {
        // MMM stores ordinary RIFF bodies, with one pad byte after odd bodies.
        List<Chunk> chunks = [];
        while (position < data.Length) {
            if (data.Length - position < 8) throw new InvalidDataException();
            var id = Encoding.ASCII.GetString(data, position, 4);
            var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position + 4));
            position += 8;
            // Rejects negative sizes and sizes running past the buffer before any copy.
            if (length < 0 || length > data.Length - position) throw new InvalidDataException();
            chunks.Add(new(id, data.AsSpan(position, length).ToArray()));
            // e.g. a 5-byte body moves the position by 6.
            position += length + (length & 1);
        }
        return chunks;
    }

    /// <summary>
    /// The result has no id or size of its own; the caller wraps it in a Chunk, and Flatten adds
    /// those.
    /// </summary>
    static byte[] Container(string type, IEnumerable<Chunk> children) {
        var id = Encoding.ASCII.GetBytes(type);
        var body = Flatten(children);
        var result = new byte[id.Length + body.Length];
        var cursor = 0;
        id.AsSpan().CopyTo(result.AsSpan(cursor, id.Length)); cursor += id.Length;
        body.AsSpan().CopyTo(result.AsSpan(cursor, body.Length)); cursor += body.Length;
        return result;
    }

    static byte[] Flatten(IEnumerable<Chunk> chunks) {
        using var stream = new MemoryStream();
        using var output = new BinaryWriter(stream);
        foreach (var chunk in chunks) {
            output.Write(Encoding.ASCII.GetBytes(chunk.Id)); output.Write(chunk.Body.Length); output.Write(chunk.Body);
            // Matches the padding that Read skips, so a written file parses back the same.
            if (chunk.Body.Length % 2 == 1) output.Write((byte)0);
        }
        return stream.ToArray();
    }
}
