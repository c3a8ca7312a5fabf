using NAudio.Midi;
using NUnit.Framework;
namespace MmmStudio.Tests;

// The editor runs as the main window opens it; MIDI output goes to the stand-in's log (MMMSTUDIO_MIDI_OUT).
[Apartment(ApartmentState.STA)]
public class MidiEditorFormTests
{
    string folder = "", midi = "";

    [SetUp]
    public void Song()
    {
        folder = Path.Combine(Path.GetTempPath(), "editor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        midi = Path.Combine(folder, "Song.mid");
        var events = new MidiEventCollection(1, 480);
        events.AddTrack([new TempoEvent(500000, 0), new MetaEvent(MetaEventType.EndTrack, 0, 0)]);
        for (int channel = 1; channel <= 2; channel++)
        {
            var track = events.AddTrack();
            track.Add(new TextEvent("Part " + channel, MetaEventType.SequenceTrackName, 0));
            track.Add(new PatchChangeEvent(0, channel, 0));
            for (int beat = 0; beat < 4; beat++)
            {
                var on = new NoteOnEvent(beat * 480, channel, 60 + channel, 100, 240);
                track.Add(on); track.Add(on.OffEvent);
            }
            track.Add(new MetaEvent(MetaEventType.EndTrack, 0, 4 * 480));
        }
        MidiFile.Export(midi, events);
    }

    [TearDown]
    public void Clean() => Directory.Delete(folder, true);

    static MidiEditorForm Editor()
    {
        var form = new MidiEditorForm(Settings.Load(), null);
        form.Show(); Application.DoEvents();
        return form;
    }

    static void Wait(double seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(5); }
    }

    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    [Test]
    public void EditsAreSavedAndSelectionIsRemembered()
    {
        using (var form = Editor())
        {
            form.Open(midi);
            var tracks = All(form).OfType<CheckedListBox>().Single();
            Assert.That(tracks.Items.Count, Is.EqualTo(3));
            tracks.SelectedIndex = 1;
            var track = form.Document!.Tracks[1];
            form.AddNote();
            track.PatchOverride = new MidiPatch(0, 40, false);
            tracks.SetItemChecked(2, false); Application.DoEvents();
            form.SetRange(0.5, 1.5);
            Assert.That(form.ValidCell(2, "128"), Is.False);
            Assert.That(form.Status, Is.EqualTo(L.Text("Inserisci un intero da {0} a {1}.", 0, 127)));
            form.Save(Path.Combine(folder, "Song.txt"));
            Assert.That(form.Status, Is.EqualTo(L.Text("Usa l’estensione .mid o .midi.")));
            form.Save(midi);
            Assert.That(form.Status, Is.EqualTo(L.Text("MIDI salvato: {0}", "Song.mid")));
        }
        var saved = new MidiDocument(midi);
        Assert.That(saved.Tracks[1].Notes, Has.Count.EqualTo(5));
        Assert.That(saved.Tracks[1].OriginalPatch().Program, Is.EqualTo(40));
        using (var form = Editor())
        {
            form.Open(midi);
            var tracks = All(form).OfType<CheckedListBox>().Single();
            Assert.That(tracks.CheckedIndices.Cast<int>(), Is.EqualTo(new[] { 0, 1 }));
            Assert.That(tracks.SelectedIndex, Is.EqualTo(1));
            Assert.That(All(form).OfType<NumericUpDown>().Where(box => box.DecimalPlaces == 1).Select(box => box.Value), Is.EqualTo(new[] { 0.5m, 1.5m }));
            form.DeleteTrack(ask: false);
            Assert.That(form.Document!.Tracks, Has.Count.EqualTo(2));
            form.Save(midi);
        }
        Assert.That(new MidiDocument(midi).Tracks, Has.Count.EqualTo(2));
    }

    [Test]
    public void PlaysCheckedTracksThroughTheSynthesizer()
    {
        var log = Path.Combine(folder, "midi.log");
        Environment.SetEnvironmentVariable("MMMSTUDIO_MIDI_OUT", log);
        using (var form = Editor())
        {
            form.Open(midi);
            var tracks = All(form).OfType<CheckedListBox>().Single();
            tracks.SetItemChecked(2, false); Application.DoEvents();
            form.Play();
            Assert.That(form.Playing, Is.True);
            Wait(2.4);
            Assert.That(form.Status, Is.EqualTo(L.Text("Riproduzione MIDI terminata.")));
            Assert.That(form.Playing, Is.False);
        }
        Environment.SetEnvironmentVariable("MMMSTUDIO_MIDI_OUT", null);
        var lines = File.ReadAllLines(log);
        // Channel 1's notes (0x90, pitch 61) sound; unchecked channel 2 stays silent.
        Assert.That(lines.Count(line => line.EndsWith("3D90", StringComparison.OrdinalIgnoreCase)), Is.EqualTo(4), string.Join(",", lines));
        Assert.That(lines.Any(line => line.EndsWith("3E91", StringComparison.OrdinalIgnoreCase)), Is.False);
    }

    [Test]
    public void DamagedFileIsReportedNotThrown()
    {
        File.WriteAllText(midi, "not a MIDI file");
        using var form = Editor();
        Assert.That(() => form.Open(midi), Throws.Nothing);
        Assert.That(form.Document, Is.Null);
    }
}
