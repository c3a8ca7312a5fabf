/*
 * Draws the checked tracks of a MIDI document one page of quarters at a time, either on a grand
 * staff (Spartito) or as guitar tablature in standard tuning (TAB chitarra). The page is the one
 * holding the playback cursor, which the host pushes in through UpdatePosition. Like MidiTimeline
 * the view turns input into requests: dragging raises RangeRequested within the visible page.
 * While playback is stopped, a right click offers to add a note at the pointer or to delete the
 * active track's note under it; the edit goes to the active track's Notes and raises NotesChanged.
 */
namespace MmmStudio;

internal sealed class MidiScoreView : Control
{
	internal const int PageQuarters = 8, MaxFret = 24;
	/// <summary>
	/// Open strings from the highest, drawn on top, to the lowest: E4 B3 G3 D3 A2 E2.
	/// </summary>
	internal static readonly int[] Tuning = [64, 59, 55, 50, 45, 40];
	/// <summary>
	/// Staff degree of each pitch class within its octave, C = 0 to B = 6; black keys share the
	/// degree of the natural below and are drawn with a sharp.
	/// </summary>
	private static readonly int[] Degrees = [0, 0, 1, 1, 2, 3, 3, 4, 4, 5, 5, 6];
	private static readonly int[] Naturals = [0, 2, 4, 5, 7, 9, 11];
	/// <summary>
	/// Degrees count 7 per octave from MIDI pitch 0, so middle C (60) is 35. Lines sit on odd
	/// degrees: 25 to 33 (G2 to A3, bass) and 37 to 45 (E4 to F5, treble), with middle C's ledger
	/// line between them.
	/// </summary>
	private const int MiddleC = 35, Left = 48, Right = 14, Step = 5, StringGap = 16, StemLength = 35, DragThreshold = 4;
	private readonly bool tab;
	private readonly ContextMenuStrip menu = new();
	private MidiDocument? document;
	private IReadOnlyList<MidiDocument.Track> tracks = [];
	private MidiDocument.Track? active;
	private double position, rangeStart, rangeEnd;
	private bool playing, dragging;
	private int? mouseDownX;
	private int dragX;

	public event Action<double, double>? RangeRequested;
	public event EventHandler? NotesChanged;

	/// <summary>
	/// One drawn note symbol. Row is the staff degree in the score and the string in TAB. Fret is
	/// null for a TAB note that no string can hold (drawn ×). A score note longer than one shape
	/// gives one mark per part, each but the last Tied to the next.
	/// </summary>
	internal readonly record struct Mark(MidiEditorNote Note, MidiDocument.Track Track, long Tick, int X, int Row,
		int? Fret, StaffLength Length, bool Tied);

	public MidiScoreView(bool tab)
	{
		this.tab = tab;
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
			ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		BackColor = Color.White;
		Font = new Font("Segoe UI", 9f);
		AccessibleName = L.Text(tab ? "TAB chitarra" : "Spartito");
	}

	public void SetTracks(MidiDocument? document, IReadOnlyList<MidiDocument.Track> tracks, MidiDocument.Track? active)
	{
		this.document = document;
		this.tracks = tracks;
		this.active = active;
		Invalidate();
	}

	public void UpdatePosition(double seconds, double rangeStart, double rangeEnd, bool playing)
	{
		if (position == seconds && this.rangeStart == rangeStart && this.rangeEnd == rangeEnd && this.playing == playing) return;
		position = seconds;
		this.rangeStart = rangeStart;
		this.rangeEnd = rangeEnd;
		this.playing = playing;
		Invalidate();
	}

	/// <summary>
	/// First quarter and the quarter after the last, counted from 0, of the page holding the
	/// cursor. With 8 quarters a page, a cursor on quarter 8.5 shows quarters 8 to 16.
	/// </summary>
	internal (int First, int End) Page
	{
		get
		{
			// The small offset keeps a cursor set exactly on a page start from rounding back
			// onto the page before.
			int first = document is null ? 0
				: Math.Max(0, (int)Math.Floor(document.TickAt(position) / document.Division / PageQuarters + 1e-9) * PageQuarters);
			return (first, first + PageQuarters);
		}
	}

	/// <summary>
	/// TAB leaves percussion out, since drum notes have no place on a string.
	/// </summary>
	private IEnumerable<MidiDocument.Track> Shown => tracks.Where(track => track.Notes.Count > 0 && !(tab && track.IsPercussion));

	private long PageTick => (long)Page.First * document!.Division;
	private int PageWidth => Math.Max(1, ClientSize.Width - Left - Right);
	private int X(double tick) => Left + (int)Math.Round((tick - PageTick) * PageWidth / ((double)PageQuarters * document!.Division));
	/// <summary>
	/// Inverse of X, clamped to the visible page.
	/// </summary>
	private long TickAt(int x) => PageTick + (long)Math.Round(Math.Clamp((x - Left) / (double)PageWidth, 0, 1) * PageQuarters * document!.Division);
	private int Y(int row) => tab ? ClientSize.Height / 2 - 30 + row * StringGap : ClientSize.Height / 2 + 10 - (row - MiddleC) * Step;

	internal static int Degree(int pitch) => pitch / 12 * 7 + Degrees[pitch % 12];

	/// <summary>
	/// Places simultaneous pitches on the strings, highest pitch first: each takes the highest free
	/// string that holds it within MaxFret, which gives it the lowest fret. An open C chord (48,
	/// 52, 55, 60, 64) thus comes out as frets 3, 2, 0, 1, 0. A pitch that no free string holds
	/// gets no fret and is shown on the string of the nearest open pitch at or below it, or on the
	/// lowest string.
	/// </summary>
	internal static (int String, int? Fret)[] Strings(IReadOnlyList<int> pitches)
	{
		var places = new (int String, int? Fret)[pitches.Count];
		var taken = new bool[Tuning.Length];
		foreach (int i in Enumerable.Range(0, pitches.Count).OrderByDescending(i => pitches[i]))
		{
			int pitch = pitches[i];
			int free = Enumerable.Range(0, Tuning.Length)
				.Where(s => !taken[s] && pitch - Tuning[s] is >= 0 and <= MaxFret).DefaultIfEmpty(-1).First();
			if (free >= 0)
			{
				taken[free] = true;
				places[i] = (free, pitch - Tuning[free]);
				continue;
			}
			int nearest = Array.FindIndex(Tuning, open => open <= pitch);
			places[i] = (nearest < 0 ? Tuning.Length - 1 : nearest, null);
		}
		return places;
	}

	/// <summary>
	/// The symbols of the visible page. In the score each length is split into shapes with
	/// StaffLength.For, and only parts starting on the page are drawn. In TAB the notes of all
	/// shown tracks that start on the same tick are placed together with Strings.
	/// </summary>
	internal List<Mark> Marks()
	{
		var marks = new List<Mark>();
		if (document is null) return marks;
		int division = document.Division;
		long from = PageTick, to = from + (long)PageQuarters * division;
		if (!tab)
		{
			foreach (var track in Shown)
				foreach (var note in track.Notes.Where(note => note.Start < to && note.Start + note.Duration > from))
				{
					var parts = StaffLength.For(note.Duration, division);
					double tick = note.Start;
					for (int i = 0; i < parts.Length; i++)
					{
						if (tick >= from && tick < to)
							marks.Add(new(note, track, (long)tick, X(tick), Degree(note.Pitch), null, parts[i], i < parts.Length - 1));
						tick += parts[i].Quarters * division;
					}
				}
			return marks;
		}
		var starting = Shown.SelectMany(track => track.Notes.Where(note => note.Start >= from && note.Start < to)
			.Select(note => (Track: track, Note: note)));
		foreach (var group in starting.GroupBy(item => item.Note.Start).OrderBy(group => group.Key))
		{
			var items = group.ToArray();
			var places = Strings(items.Select(item => item.Note.Pitch).ToArray());
			for (int i = 0; i < items.Length; i++)
				marks.Add(new(items[i].Note, items[i].Track, group.Key, X(group.Key), places[i].String, places[i].Fret, default, false));
		}
		return marks;
	}

	/// <summary>
	/// TAB names above each group of simultaneous notes, centred on the group. A label goes in the
	/// first of two rows where it clears the label before it, and is left out when neither row has
	/// room. Groups that MidiChordNames does not recognise get no label.
	/// </summary>
	internal List<(string Text, int X, int Row)> ChordLabels(IEnumerable<Mark> marks)
	{
		var labels = new List<(string Text, int X, int Row)>();
		int[] ends = [int.MinValue, int.MinValue];
		foreach (var group in marks.GroupBy(mark => mark.Tick).OrderBy(group => group.Key))
		{
			if (MidiChordNames.TabLabel(group.Select(mark => mark.Note.Pitch)) is not { } text) continue;
			int x = group.First().X, half = TextRenderer.MeasureText(text, Font).Width / 2;
			int row = Array.FindIndex(ends, end => end <= x - half);
			if (row < 0) continue;
			ends[row] = x + half + 2;
			labels.Add((text, x, row));
		}
		return labels;
	}

	/// <summary>
	/// The active track's note whose head or fret number is under the point, if the active track
	/// is shown.
	/// </summary>
	internal MidiEditorNote? NoteAt(Point point) => Marks()
		.Where(mark => mark.Track == active && Math.Abs(mark.X - point.X) <= 7
			&& Math.Abs(Y(mark.Row) - point.Y) <= (tab ? StringGap / 2 : Step + 1))
		.Select(mark => (MidiEditorNote?)mark.Note).FirstOrDefault();

	private bool CanEdit => document is not null && active is not null && !playing;
	private bool CanAdd => CanEdit && active!.CanAddNotes && tracks.Contains(active) && !(tab && active.IsPercussion);

	/// <summary>
	/// Adds a quarter note at the point to the active track, starting on the sixteenth at or before
	/// the pointer. In the score the pitch is the natural note of the nearest line or space; in TAB
	/// it is the nearest string's open pitch plus the fret. The channel is that of the track's
	/// first note, or its first melodic channel, or 1.
	/// </summary>
	internal MidiEditorNote? AddNoteAt(Point point, int fret = 0)
	{
		if (!CanAdd) return null;
		int division = document!.Division;
		long grid = Math.Max(1, division / 4);
		int pitch;
		if (tab) pitch = Tuning[Math.Clamp((int)Math.Round((point.Y - Y(0)) / (double)StringGap), 0, Tuning.Length - 1)] + fret;
		else
		{
			int degree = Math.Max(0, MiddleC + (int)Math.Round((Y(MiddleC) - point.Y) / (double)Step));
			pitch = degree / 7 * 12 + Naturals[degree % 7];
		}
		var note = new MidiEditorNote
		{
			Start = TickAt(point.X) / grid * grid, Duration = division, Pitch = Math.Clamp(pitch, 0, 127), Velocity = 100,
			Channel = active!.Notes.FirstOrDefault()?.Channel ?? active.MelodicChannels().DefaultIfEmpty(1).First()
		};
		active.Notes.Add(note);
		Edited();
		return note;
	}

	internal bool DeleteNoteAt(Point point)
	{
		if (!CanEdit || NoteAt(point) is not { } note) return false;
		active!.Notes.Remove(note);
		Edited();
		return true;
	}

	private void Edited()
	{
		Invalidate();
		NotesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The seconds between two pointer positions, in order and clamped to the visible page.
	/// </summary>
	internal (double Start, double End) RangeBetween(int fromX, int toX)
	{
		double start = document!.SecondsAt(TickAt(Math.Min(fromX, toX))), end = document.SecondsAt(TickAt(Math.Max(fromX, toX)));
		return (start, end);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var graphics = e.Graphics;
		using SolidBrush ink = new(Ui.Ink), muted = new(Ui.Muted), range = new(Color.FromArgb(214, 231, 250));
		bool empty = !Shown.Any();
		string caption = empty ? L.Text(tab ? "Spunta una traccia con note melodiche." : "Spunta una traccia con note MIDI.")
			: L.Text("Quarti {0}–{1}", Page.First + 1, Page.End);
		graphics.DrawString(caption, Font, muted, 8, 6);
		if (document is null) return;
		int top = tab ? Y(0) : Y(45), bottom = tab ? Y(Tuning.Length - 1) : Y(25), right = ClientSize.Width - Right;
		double duration = document.DurationSeconds();
		if (dragging || rangeStart > 0 || rangeEnd < duration - 0.01)
		{
			int a = dragging ? Math.Min(mouseDownX ?? dragX, dragX) : Math.Clamp(X(document.TickAt(rangeStart)), Left, right);
			int b = dragging ? Math.Max(mouseDownX ?? dragX, dragX) : Math.Clamp(X(document.TickAt(rangeEnd)), Left, right);
			if (b > a) graphics.FillRectangle(range, a, top - 24, b - a, bottom - top + 48);
		}
		using Pen grid = new(Color.FromArgb(228, 233, 240)), line = new(Color.FromArgb(120, 134, 153));
		for (int quarter = 0; quarter <= PageQuarters; quarter++)
		{
			int x = Left + quarter * PageWidth / PageQuarters;
			graphics.DrawLine(grid, x, top - 20, x, bottom + 20);
		}
		graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		var marks = Marks();
		if (tab) PaintTab(graphics, marks, line, ink, muted);
		else PaintScore(graphics, marks, line, ink, muted);
		double cursor = document.TickAt(position);
		if (cursor >= PageTick && cursor <= PageTick + (long)PageQuarters * document.Division)
		{
			using Pen accent = new(Ui.Accent, 2);
			graphics.DrawLine(accent, X(cursor), top - 22, X(cursor), bottom + 22);
		}
	}

	private void PaintTab(Graphics graphics, List<Mark> marks, Pen line, Brush ink, Brush muted)
	{
		using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
		using var bold = new Font(Font, FontStyle.Bold);
		for (int s = 0; s < Tuning.Length; s++) graphics.DrawLine(line, Left - 8, Y(s), ClientSize.Width - Right, Y(s));
		for (int i = 0; i < 3; i++) graphics.DrawString("TAB"[i].ToString(), bold, muted, 24, Y(1) + i * StringGap, format);
		foreach (var mark in marks)
		{
			string text = mark.Fret?.ToString() ?? "×";
			var size = graphics.MeasureString(text, Font);
			graphics.FillRectangle(Brushes.White, mark.X - size.Width / 2, Y(mark.Row) - 6, size.Width, 12);
			graphics.DrawString(text, Font, mark.Track == active ? ink : muted, mark.X, Y(mark.Row), format);
		}
		foreach (var (text, x, row) in ChordLabels(marks))
			graphics.DrawString(text, bold, ink, x, Y(0) - 34 + row * 14, format);
	}

	private void PaintScore(Graphics graphics, List<Mark> marks, Pen line, Brush ink, Brush muted)
	{
		for (int degree = 25; degree <= 45; degree += 2)
			if (degree != MiddleC) graphics.DrawLine(line, 8, Y(degree), ClientSize.Width - Right, Y(degree));
		using (var clefs = new Font("Segoe UI Symbol", 30f, GraphicsUnit.Pixel))
		{
			graphics.DrawString("𝄞", clefs, ink, 8, Y(41) - 22);
			graphics.DrawString("𝄢", clefs, ink, 8, Y(29) - 20);
		}
		using var small = new Font(Font.FontFamily, 7f);
		foreach (var mark in marks)
		{
			var brush = mark.Track == active ? ink : muted;
			using Pen pen = new(brush, 1.4f);
			int x = mark.X, y = Y(mark.Row), row = mark.Row;
			var length = mark.Length;
			for (int degree = 47; degree <= row; degree += 2) graphics.DrawLine(pen, x - 9, Y(degree), x + 9, Y(degree));
			for (int degree = 23; degree >= row; degree -= 2) graphics.DrawLine(pen, x - 9, Y(degree), x + 9, Y(degree));
			if (row == MiddleC) graphics.DrawLine(pen, x - 9, y, x + 9, y);
			if (Degrees[mark.Note.Pitch % 12] == Degrees[(mark.Note.Pitch + 11) % 12]) graphics.DrawString("♯", Font, brush, x - 20, y - 8);
			var head = new Rectangle(x - 6, y - Step + 1, 12, 2 * Step - 2);
			if (length.Hollow) graphics.DrawEllipse(pen, head); else graphics.FillEllipse(brush, head);
			if (length.Breve)
			{
				graphics.DrawLine(pen, x - 8, y - Step, x - 8, y + Step);
				graphics.DrawLine(pen, x + 8, y - Step, x + 8, y + Step);
			}
			// Stems go up below the middle line of the note's staff and down from it and above.
			bool up = row < (row >= MiddleC ? 41 : 29);
			int stemX = up ? x + 6 : x - 6, end = up ? y - StemLength : y + StemLength, toward = up ? 1 : -1;
			if (length.Stem) graphics.DrawLine(pen, stemX, y, stemX, end);
			for (int flag = 0; length.Stem && flag < length.Flags; flag++)
				graphics.DrawLine(pen, stemX, end + toward * flag * 6, stemX + 7, end + toward * (flag * 6 + 10));
			if (length.Triplet) graphics.DrawString("3", small, brush, stemX - 4, up ? end - 14 : end);
			// Dots sit in a space, so a note on a line puts them in the space above.
			for (int dot = 0; dot < length.Dots; dot++)
				graphics.FillEllipse(brush, x + 9 + dot * 4, (row % 2 == 1 ? y - Step : y) - 1.5f, 3, 3);
			if (mark.Tied)
			{
				int next = X(mark.Tick + length.Quarters * document!.Division);
				graphics.DrawArc(pen, x + 4, y + (up ? 3 : -11), Math.Max(4, next - x - 8), 8, up ? 0 : 180, 180);
			}
		}
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		if (e.Button != MouseButtons.Left || document is null) return;
		mouseDownX = dragX = e.X;
		Capture = true;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (mouseDownX is not int down || (!dragging && Math.Abs(e.X - down) < DragThreshold)) return;
		dragging = true;
		dragX = e.X;
		Invalidate();
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		if (e.Button == MouseButtons.Left && mouseDownX is int down)
		{
			bool selecting = dragging;
			ClearDrag();
			Capture = false;
			if (!selecting) return;
			var (start, end) = RangeBetween(down, e.X);
			RangeRequested?.Invoke(start, end);
			return;
		}
		if (e.Button != MouseButtons.Right || !CanEdit) return;
		var point = e.Location;
		bool delete = NoteAt(point) is not null;
		if (!delete && !CanAdd) return;
		menu.Items.Clear();
		menu.Items.Add(L.Text(delete ? "Elimina nota" : "Aggiungi nota qui…"), null, (_, _) =>
		{
			if (delete) DeleteNoteAt(point);
			else if (!tab) AddNoteAt(point);
			else if (AskFret() is int fret) AddNoteAt(point, fret);
		});
		menu.Show(this, point);
	}

	protected override void OnMouseCaptureChanged(EventArgs e)
	{
		base.OnMouseCaptureChanged(e);
		if (!Capture) ClearDrag();
	}

	private void ClearDrag()
	{
		mouseDownX = null;
		dragging = false;
		Invalidate();
	}

	private int? AskFret()
	{
		using var form = new Form
		{
			Text = L.Text("Aggiungi nota"), Icon = Ui.AppIcon, StartPosition = FormStartPosition.CenterParent,
			FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
			BackColor = Ui.Canvas, Font = new Font("Segoe UI", 10f), AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(300, 130)
		};
		var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(14, 10, 14, 8) };
		var fret = new NumericUpDown { Minimum = 0, Maximum = MaxFret, Width = 80, AccessibleName = L.Text("Tasto (0 = corda a vuoto)") };
		var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
		var add = Ui.Button("Aggiungi nota", 130, primary: true);
		var cancel = Ui.Button("Annulla", 95);
		add.DialogResult = DialogResult.OK;
		cancel.DialogResult = DialogResult.Cancel;
		actions.Controls.AddRange(new Control[] { add, cancel });
		layout.Controls.AddRange(new Control[] { Ui.Label("Tasto (0 = corda a vuoto)"), fret, actions });
		form.Controls.Add(layout);
		form.AcceptButton = add;
		form.CancelButton = cancel;
		if (form.ShowDialog(this) != DialogResult.OK) return null;
		// Mono's NumericUpDown can leave Value behind the first typed edit, so the shown text counts.
		return int.TryParse(fret.Text, out int typed) ? Math.Clamp(typed, 0, MaxFret) : (int)fret.Value;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) menu.Dispose();
		base.Dispose(disposing);
	}
}
