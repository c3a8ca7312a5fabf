using System.Drawing;
using System.Reflection;
using NAudio.Midi;
using NUnit.Framework;
namespace MmmStudio.Tests;

// Views get a 624-pixel width, so the page's 8 quarters span 48..610 and a quarter is 70.25 px.
[Apartment(ApartmentState.STA)]
public class MidiScoreViewTests {
    // A format 1 file at division 480 and the default 120 BPM: an empty first track, then the notes.
    static MidiDocument Song(params (long Start, long Length, int Pitch)[] notes) {
        var events = new MidiEventCollection(1, 480);
        events.AddTrack(new List<MidiEvent> { new MetaEvent(MetaEventType.EndTrack, 0, 0) });
        var track = new List<MidiEvent>();
        foreach (var (start, length, pitch) in notes) { var on = new NoteOnEvent(start, 1, pitch, 90, (int)length); track.Add(on); track.Add(on.OffEvent); }
        track = track.OrderBy(evt => evt.AbsoluteTime).ToList();
        track.Add(new MetaEvent(MetaEventType.EndTrack, 0, track.Count == 0 ? 0 : track[^1].AbsoluteTime));
        events.AddTrack(track);
        string path = Path.Combine(Path.GetTempPath(), "score-" + Guid.NewGuid().ToString("N") + ".mid");
        MidiFile.Export(path, events);
        try { return new MidiDocument(path); } finally { File.Delete(path); }
    }

    static MidiScoreView View(bool tab, MidiDocument document) {
        var view = new MidiScoreView(tab) { Size = new Size(624, 240) };
        view.SetTracks(document, document.Tracks, document.Tracks[1]);
        return view;
    }

    [Test] public void StringsTakeTheLowestFretsAndMarkWhatNoStringHolds() {
        Assert.That(MidiScoreView.Strings(new[] { 48, 52, 55, 60, 64 }),
            Is.EqualTo(new (int, int?)[] { (4, 3), (3, 2), (2, 0), (1, 1), (0, 0) }));
        Assert.That(MidiScoreView.Strings(new[] { 50 }), Is.EqualTo(new (int, int?)[] { (3, 0) }));
        // Below E2, above the 24th fret of E4, and a seventh note once all six strings are taken.
        Assert.That(MidiScoreView.Strings(new[] { 39, 89 }), Is.EqualTo(new (int, int?)[] { (5, null), (0, null) }));
        Assert.That(MidiScoreView.Strings(new[] { 50, 55, 59, 64, 69, 74, 79 }).Select(place => place.Fret is null),
            Is.EqualTo(new[] { true, false, false, false, false, false, false }));
    }

    [Test] public void PageFollowsTheCursor() {
        var document = Song((0, 480, 60), (4800, 480, 62));
        using var view = View(false, document);
        Assert.That(view.Page, Is.EqualTo((0, 8)));
        Assert.That(view.Marks().Select(mark => mark.Note.Pitch), Is.EqualTo(new[] { 60 }));
        view.UpdatePosition(4.0, 0, 0, true);
        Assert.That(view.Page, Is.EqualTo((8, 16)));
        Assert.That(view.Marks().Select(mark => mark.Tick), Is.EqualTo(new[] { 4800L }));
        view.UpdatePosition(3.99, 0, 0, true);
        Assert.That(view.Page, Is.EqualTo((0, 8)));
        // Dragging past the right edge stops at the page end, 8 quarters = 4 s.
        var (start, end) = view.RangeBetween(5000, 118);
        Assert.That((Math.Round(start, 2), end), Is.EqualTo((0.5, 4.0)));
    }

    [Test] public void ScoreSplitsLengthsIntoTiedShapes() {
        // Five quarters become a tied whole note and quarter; a triplet quarter is 320 ticks.
        using var view = View(false, Song((0, 2400, 67), (2400, 320, 69)));
        var marks = view.Marks();
        Assert.That(marks.Select(mark => (mark.Tick, mark.Length.Quarters, mark.Tied)),
            Is.EqualTo(new[] { (0L, 4d, true), (1920L, 1d, false), (2400L, 2d / 3, false) }));
        Assert.That(marks[2].Length.Triplet, Is.True);
    }

    [Test] public void ChordLabelsStayClearOfEachOther() {
        // A C chord, then G and A one and two ticks later: G moves to the second row, A finds no room.
        using var view = View(true, Song((0, 480, 48), (0, 480, 52), (0, 480, 55), (1, 480, 67), (2, 480, 69), (960, 480, 57), (960, 480, 60), (960, 480, 64)));
        Assert.That(view.ChordLabels(view.Marks()).Select(label => (label.Text, label.Row)),
            Is.EqualTo(new[] { ("C", 0), ("G", 1), ("Am", 0) }));
    }

    [Test] public void TabLeavesPercussionOut() {
        var document = Song((0, 480, 36));
        foreach (var note in document.Tracks[1].Notes) note.Channel = 10;
        using var view = View(true, document);
        Assert.That(view.Marks(), Is.Empty);
        Assert.That(view.AddNoteAt(new Point(100, 100), 3), Is.Null);
    }

    // Right-clicks the view, picks Aggiungi nota qui… and types the fret into the dialog's box, as a user does.
    static void AddByMenu(MidiScoreView view, Point point, string fret) {
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Right, 1, point.X, point.Y, 0) });
        var menu = (ContextMenuStrip)typeof(MidiScoreView).GetField("menu", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(view)!;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) => {
            if (Application.OpenForms.OfType<Form>().FirstOrDefault(form => form.Modal) is not { } dialog) return;
            timer.Stop();
            dialog.Controls[0].Controls.OfType<NumericUpDown>().Single().Text = fret;
            ((Button)dialog.AcceptButton).PerformClick();
        };
        timer.Start();
        menu.Items[0].PerformClick();
    }

    [Test] public void AddsAndDeletesNotesOfTheActiveTrack() {
        var document = Song((0, 480, 60));
        var notes = document.Tracks[1].Notes;
        using var score = View(false, document);
        int changes = 0;
        score.NotesChanged += (_, _) => changes++;
        // The E4 line is 2 half spaces of 5 px above middle C at 240 / 2 + 10; x 190 is just past quarter 2.
        var added = score.AddNoteAt(new Point(190, 120));
        Assert.That((added!.Start, added.Duration, added.Pitch, added.Channel, changes), Is.EqualTo((960L, 480L, 64, 1, 1)));
        Assert.That(notes, Does.Contain(added));
        Assert.That(score.NoteAt(new Point(185, 118)), Is.SameAs(added));
        Assert.That(score.DeleteNoteAt(new Point(185, 118)), Is.True);
        Assert.That((notes.Count, changes), Is.EqualTo((1, 2)));
        Assert.That(score.DeleteNoteAt(new Point(400, 120)), Is.False);
        // Fret 3 on the B string (second from the top, at 240 / 2 - 30 + 16) gives D4.
        using var tab = View(true, document);
        tab.NotesChanged += (_, _) => changes++;
        Assert.That(tab.AddNoteAt(new Point(48, 106), 3)!.Pitch, Is.EqualTo(62));
        // Middle C, sharing tick 0 with D4, moves down to fret 5 on the G string.
        Assert.That(tab.NoteAt(new Point(48, 122)), Is.SameAs(notes[0]));
        // Fret 5 typed in the right-click dialog on the G string, just past quarter 2, gives middle C there.
        AddByMenu(tab, new Point(190, 122), "5");
        Assert.That((notes[^1].Start, notes[^1].Pitch), Is.EqualTo((960L, 60)));
        // While playing, or with no active track, nothing is edited.
        tab.UpdatePosition(0, 0, 0, true);
        Assert.That(tab.AddNoteAt(new Point(48, 106), 3), Is.Null);
        Assert.That(tab.DeleteNoteAt(new Point(48, 122)), Is.False);
        score.SetTracks(document, document.Tracks, null);
        Assert.That(score.AddNoteAt(new Point(190, 120)), Is.Null);
        Assert.That((notes.Count, changes), Is.EqualTo((3, 4)));
    }

    [Test] public void DrawsBothViews() {
        var document = Song((0, 720, 60), (0, 720, 64), (0, 720, 67), (720, 240, 72), (960, 2400, 43), (1920, 120, 90));
        foreach (bool tab in new[] { false, true }) {
            using var view = View(tab, document);
            view.UpdatePosition(0.6, 0.25, 1.5, false);
            using var bitmap = new Bitmap(view.Width, view.Height);
            view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, view.Size));
            if (Environment.GetEnvironmentVariable("MMMSTUDIO_SCORE_PNG") is { } png) bitmap.Save(png + (tab ? "-tab.png" : "-score.png"));
            int dark = 0;
            for (int x = 0; x < bitmap.Width; x += 2) for (int y = 0; y < bitmap.Height; y += 2) if (bitmap.GetPixel(x, y).GetBrightness() < 0.3) dark++;
            Assert.That(dark, Is.GreaterThan(20), dark.ToString());
        }
    }
}
