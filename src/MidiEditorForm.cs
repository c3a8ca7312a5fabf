/*
 * The MIDI editor: opens a .mid (the MP3's same-named file through MidiFileMatch, or one picked
 * with Apri MIDI…), lists its tracks with play checks and an active track, edits the active
 * track's notes in a grid, its instrument, volume and pan overrides, deletes tracks and saves with
 * MidiDocument.Save. Riproduci sends the checked tracks' cues to the Windows synthesizer or a
 * loaded SoundFont, looping the repeat range set on the timeline, the Da / A fields or the score
 * views. Checks, active track, range and SoundFont are remembered per file.
 */
using MeltySynth;

namespace MmmStudio;

/// <summary>
/// Editor window for one open MIDI document at a time. The loading flag is raised around every
/// change the code makes to the track list, the instrument, volume and pan controls and the range
/// fields. Their change handlers check it, so they do not write overrides or call SetRange back.
/// </summary>
internal sealed class MidiEditorForm : Form
{
    readonly Settings settings;
    readonly string? mp3;
    /// <summary>
    /// Per-file memory of checks, active track, range and SoundFont, stored under the user's local
    /// application data folder in MmmStudio\MidiTracks.
    /// </summary>
    readonly MidiTrackPreferences preferences = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MmmStudio", "MidiTracks"));
    readonly Label title = Ui.Label("Nessun brano aperto", false, 15), details = Ui.Label("Apri un file MIDI per iniziare.", true),
        status = Ui.Label("Apri un file .mid o .midi e spunta le tracce da ascoltare. Usa Tutte le tracce per selezionarle o deselezionarle insieme. Seleziona una riga per modificare le note o scegliere uno strumento General MIDI. La batteria usa il canale 10. L’editor ricorda le spunte e la traccia selezionata per ciascun file. Salva il MIDI per conservare i cambi di timbro.", true);
    /// <summary>
    /// Selection and checks are kept apart: the selected row is the active track being edited, and
    /// the checks choose which tracks play and appear in the score views.
    /// </summary>
    readonly CheckedListBox tracks = new() { Dock = DockStyle.Fill, CheckOnClick = false, IntegralHeight = false };
    readonly CheckBox all = new() { Text = L.Text("Tutte le tracce"), AutoSize = true };
    readonly DataGridView grid = new() { Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    readonly ComboBox instrument = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    readonly NumericUpDown volume = new() { Maximum = 127, Width = 60 }, pan = new() { Maximum = 127, Width = 60 };
    /// <summary>
    /// Range bounds in seconds, shown to one decimal. UpdateTimeline rounds rangeStart and rangeEnd
    /// to fit.
    /// </summary>
    readonly NumericUpDown from = new() { DecimalPlaces = 1, Maximum = 100000, Width = 80 }, to = new() { DecimalPlaces = 1, Maximum = 100000, Width = 80 };
    readonly MidiTimeline timeline = new() { Dock = DockStyle.Fill };
    readonly MidiScoreView score = new(false) { Dock = DockStyle.Fill }, tab = new(true) { Dock = DockStyle.Fill };
    readonly Button add = Ui.Button("Aggiungi nota", 130);
    /// <summary>
    /// Playback clock: Playing reports whether it is enabled, and every 15 ms tick runs Pump to
    /// send the cues that have come due.
    /// </summary>
    readonly System.Windows.Forms.Timer clock = new() { Interval = 15 };
    /// <summary>
    /// Measures the seconds since the last Start, so the playback time is offset plus the elapsed
    /// time.
    /// </summary>
    readonly System.Diagnostics.Stopwatch watch = new();
    CancellationTokenSource? search;
    MidiDocument? document;
    string? file, soundFontPath;
    SoundFont? soundFont;
    IMidiOutput? output;
    /// <summary>
    /// Cues of the checked tracks, built by Start. next is the index of the first cue not yet sent.
    /// </summary>
    List<MidiDocument.Cue> cues = [];
    int next;
    /// <summary>
    /// offset is the playback position while stopped and the start time while playing. rangeStart
    /// and rangeEnd bound the looped range in seconds.
    /// </summary>
    double offset, rangeStart, rangeEnd;
    bool changed, loading;
    /// <summary>
    /// Grid rows last selected to show the sounding notes. UpdateTimeline compares against them so
    /// the selection changes only when the sounding set does.
    /// </summary>
    int[] highlighted = [];

    internal MidiDocument? Document => document;
    internal bool Playing => clock.Enabled;

    public MidiEditorForm(Settings settings, string? mp3)
    {
        this.settings = settings; this.mp3 = mp3;
        Text = L.Text("Editor MIDI"); Icon = Ui.AppIcon; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1180, 780); MinimumSize = new Size(900, 600); Font = new Font("Segoe UI", 10F);
        BackColor = Ui.Canvas; AutoScaleMode = AutoScaleMode.Dpi;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new(14, 10, 14, 10) };
        // A height of 0 marks the one percent row, so the body takes all height the fixed rows
        // leave.
        foreach (int h in new[] { 44, 60, 0, 44, 40, 30 })
            root.RowStyles.Add(h == 0 ? new(SizeType.Percent, 100) : new(SizeType.Absolute, h));
        var open = Ui.Button("Apri MIDI…", 120); var save = Ui.Button("Salva MIDI…", 120, primary: true);
        var play = Ui.Button("Riproduci", 110, symbol: "▶"); var stop = Ui.Button("Ferma", 95, symbol: "■");
        var library = Ui.Button("SoundFont…", 120); var windows = Ui.Button("Usa Windows", 120); var ai = Ui.Button("Cerca con AI…", 130);
        root.Controls.Add(Row(open, save, play, stop, library, windows, ai), 0, 0);
        var header = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        header.Controls.Add(title); header.Controls.Add(details); root.Controls.Add(header, 0, 1);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        // Tracks take 260 px and the note grid 430 px, and the score views get the rest.
        body.ColumnStyles.Add(new(SizeType.Absolute, 260)); body.ColumnStyles.Add(new(SizeType.Absolute, 430)); body.ColumnStyles.Add(new(SizeType.Percent, 100));
        var deleteTrack = Ui.Button("Elimina traccia", 150);
        var left = Column(Ui.Label("Tracce da riprodurre"), all, tracks, Row(deleteTrack));
        grid.Columns.Add(Column("Inizio (tick)", nameof(MidiEditorNote.Start))); grid.Columns.Add(Column("Durata (tick)", nameof(MidiEditorNote.Duration)));
        grid.Columns.Add(Column("Nota MIDI", nameof(MidiEditorNote.Pitch))); grid.Columns.Add(Column("Intensità", nameof(MidiEditorNote.Velocity)));
        grid.Columns.Add(Column("Canale", nameof(MidiEditorNote.Channel)));
        var remove = Ui.Button("Elimina nota", 130);
        var reset = Ui.Button("Ripristina", 105);
        var middle = Column(Ui.Label("Note MIDI"), grid, Row(add, remove),
            Row(Ui.Label("Strumento"), instrument), Row(Ui.Label("Volume"), volume, Ui.Label("Panorama"), pan, reset));
        var views = new TabControl { Dock = DockStyle.Fill };
        views.TabPages.Add(L.Text("Spartito")); views.TabPages.Add(L.Text("TAB chitarra"));
        views.TabPages[0].Controls.Add(score); views.TabPages[1].Controls.Add(tab);
        body.Controls.Add(left, 0, 0); body.Controls.Add(middle, 1, 0); body.Controls.Add(views, 2, 0);
        root.Controls.Add(body, 0, 2);
        root.Controls.Add(timeline, 0, 3);
        var clear = Ui.Button("Brano intero", 130, symbol: "✕"); clear.ForeColor = Color.Firebrick; clear.AccessibleName = L.Text("Azzera intervallo: brano intero");
        from.AccessibleName = L.Text("Inizio intervallo"); to.AccessibleName = L.Text("Fine intervallo");
        root.Controls.Add(Row(Ui.Label("Intervallo (secondi)"), Ui.Label("Da"), from, Ui.Label("A"), to, clear), 0, 4);
        root.Controls.Add(status, 0, 5);
        Controls.Add(root);
        new ToolTip().SetToolTip(timeline, L.Text("Fai clic per spostarti. Trascina per selezionare un intervallo."));
        new ToolTip().SetToolTip(clear, L.Text("Azzera intervallo"));

        // Discard runs first, so unsaved edits are confirmed before the file dialog appears.
        open.Click += (_, _) => { if (Discard()) { using var dialog = new OpenFileDialog { Filter = L.Text("File MIDI (*.mid;*.midi)|*.mid;*.midi") }; if (dialog.ShowDialog(this) == DialogResult.OK) Open(dialog.FileName); } };
        // The dialog only opens when a document is loaded, because document is tested before
        // ShowDialog.
        save.Click += (_, _) => { using var dialog = new SaveFileDialog { Filter = L.Text("File MIDI (*.mid;*.midi)|*.mid;*.midi"), FileName = file ?? "", OverwritePrompt = true }; if (document is not null && dialog.ShowDialog(this) == DialogResult.OK) Save(dialog.FileName); };
        play.Click += (_, _) => Play(); stop.Click += (_, _) => { Stop(); status.Text = L.Text("Riproduzione fermata."); };
        library.Click += (_, _) => { using var dialog = new OpenFileDialog { Title = L.Text("Apri libreria SoundFont"), Filter = "SoundFont (*.sf2)|*.sf2" }; if (dialog.ShowDialog(this) == DialogResult.OK) LoadSoundFont(dialog.FileName); };
        windows.Click += (_, _) => { UseOutput(null, null); status.Text = L.Text("Sintetizzatore Windows"); };
        ai.Click += (_, _) =>
        {
            using var dialog = new SoundFontSearchForm(settings.Music, L.Text(Active?.IsPercussion == true ? "kit di batteria General MIDI" : "strumenti General MIDI"));
            if (dialog.ShowDialog(this) == DialogResult.OK && dialog.FontResult is not null) { UseOutput(dialog.FontResult, dialog.SavedPath); status.Text = L.Text("SoundFont caricato: {0}", Path.GetFileName(dialog.SavedPath)); }
        };
        // Raising loading keeps each item's ItemCheck from queueing its own ChecksChanged. A
        // single ChecksChanged runs after the loop.
        all.CheckedChanged += (_, _) => { if (loading) return; loading = true; for (int i = 0; i < tracks.Items.Count; i++) tracks.SetItemChecked(i, all.Checked); loading = false; ChecksChanged(); };
        // ItemCheck fires before the item's state changes, so ChecksChanged is deferred with
        // BeginInvoke until CheckedItems holds the new state.
        tracks.ItemCheck += (_, _) => { if (!loading) BeginInvoke(new Action(ChecksChanged)); };
        tracks.SelectedIndexChanged += (_, _) => { if (!loading) ShowTrack(); };
        deleteTrack.Click += (_, _) => DeleteTrack(true);
        add.Click += (_, _) => AddNote();
        remove.Click += (_, _) => { if (grid.CurrentRow?.DataBoundItem is MidiEditorNote note) { Active!.Notes.Remove(note); Changed(); } };
        // An invalid entry keeps the cell in edit mode, and ValidCell puts the allowed bounds in
        // the status line. Format errors from the binding are also cancelled.
        grid.CellValidating += (_, e) => e.Cancel = !ValidCell(e.ColumnIndex, e.FormattedValue?.ToString());
        grid.CellValueChanged += (_, _) => Changed();
        grid.DataError += (_, e) => e.Cancel = true;
        // With no override chosen, the first list entry carries a null value, which means the
        // file's own patch.
        instrument.SelectedIndexChanged += (_, _) => { if (!loading && Active is { } t && instrument.SelectedItem is Patch p) { t.PatchOverride = p.Value; Changed(); } };
        volume.ValueChanged += (_, _) => { if (!loading && Active is { } t) { t.VolumeOverride = (int)volume.Value; Changed(); } };
        pan.ValueChanged += (_, _) => { if (!loading && Active is { } t) { t.PanOverride = (int)pan.Value; Changed(); } };
        // After clearing the overrides, ShowTrack refills the instrument, volume and pan controls
        // with the file's original values.
        reset.Click += (_, _) => { if (Active is { } t) { t.PatchOverride = null; t.VolumeOverride = null; t.PanOverride = null; Changed(); ShowTrack(); } };
        timeline.SeekRequested += Seek;
        timeline.RangeRequested += SetRange; score.RangeRequested += SetRange; tab.RangeRequested += SetRange;
        score.NotesChanged += (_, _) => Changed(); tab.NotesChanged += (_, _) => Changed();
        from.ValueChanged += (_, _) => { if (!loading) SetRange((double)from.Value, (double)to.Value); };
        to.ValueChanged += (_, _) => { if (!loading) SetRange((double)from.Value, (double)to.Value); };
        // Asks for the whole song, from 0 to the full duration.
        clear.Click += (_, _) => SetRange(0, document?.DurationSeconds() ?? 0);
        clock.Tick += (_, _) => Pump();
        // The search for a same-named MIDI starts only once the window is visible, so its status
        // messages are seen.
        Shown += (_, _) => FindSameNamed();
        // If the user keeps unsaved edits, closing is cancelled. Otherwise the search is
        // cancelled, playback stops, preferences are saved and the synthesizer is released.
        FormClosing += (_, e) => { e.Cancel = !Discard(); if (!e.Cancel) { search?.Cancel(); Stop(); Remember(); output?.Dispose(); } };
        L.Apply(this);
    }

    MidiDocument.Track? Active => tracks.SelectedItem as MidiDocument.Track;
    internal string Status => status.Text;

    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoSize = true };
        row.Controls.AddRange(controls); return row;
    }

    static TableLayoutPanel Column(params Control[] controls)
    {
        var column = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = controls.Length };
        foreach (var control in controls)
        {
            // The list and the grid share the height left over, and every other row is sized to
            // its content.
            column.RowStyles.Add(control is CheckedListBox or DataGridView ? new(SizeType.Percent, 100) : new(SizeType.AutoSize));
            column.Controls.Add(control);
        }
        return column;
    }

    static DataGridViewTextBoxColumn Column(string header, string property) => new() { HeaderText = L.Text(header), DataPropertyName = property };

    /// <summary>The limits of each grid column, in column order.</summary>
    static readonly (long Min, long Max)[] Limits = [(0, int.MaxValue), (1, int.MaxValue), (0, 127), (1, 127), (1, 16)];

    /// <summary>
    /// Checks a grid entry against the limits of its column (0 start, 1 duration, 2 pitch, 3
    /// velocity, 4 channel). For example, "128" in column 2 fails and the status line asks for an
    /// integer from 0 to 127. Text that is not a whole number fails the same way.
    /// </summary>
    internal bool ValidCell(int column, string? text)
    {
        var (min, max) = Limits[column];
        if (long.TryParse(text, out long value) && value >= min && value <= max) return true;
        status.Text = L.Text("Inserisci un intero da {0} a {1}.", min, max);
        return false;
    }

    /// <summary>
    /// Runs MidiFileMatch.Find on the thread pool with a token that closing the form cancels. The
    /// continuation runs on the UI thread because of FromCurrentSynchronizationContext. It returns
    /// early if the form was disposed meanwhile; otherwise it opens a single match or reports a
    /// failure, several matches or no match.
    /// </summary>
    void FindSameNamed()
    {
        if (mp3 is null) return;
        status.Text = L.Text("Ricerca del MIDI con lo stesso nome…");
        search = new CancellationTokenSource(); var token = search.Token;
        Task.Run(() => MidiFileMatch.Find(mp3, settings.Output, token), token).ContinueWith(task =>
        {
            if (IsDisposed) return;
            if (task.IsCanceled || task.IsFaulted) status.Text = L.Text("Ricerca MIDI interrotta. Usa Apri MIDI… per scegliere il file.");
            else if (task.Result.Ambiguous) status.Text = L.Text("Trovati più MIDI con lo stesso nome. Scegli il file con Apri MIDI…");
            else if (task.Result.FilePath is { } found) Open(found);
            else status.Text = L.Text("MIDI omonimo assente. Usa Apri MIDI… per scegliere un altro file.");
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// The file is parsed before anything else changes, so a read or format error only shows its
    /// message and leaves the current document in place.
    /// </summary>
    internal void Open(string path)
    {
        MidiDocument opened;
        try { opened = new MidiDocument(path); }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException or FormatException)
        { status.Text = error.Message; return; }
        // The previous file's checks and range are saved under its own path before document and
        // file are replaced.
        Stop(); Remember();
        document = opened; file = path; changed = false;
        title.Text = opened.SongTitle ?? Path.GetFileNameWithoutExtension(path);
        details.Text = L.Text("Artista: {0}", opened.SongArtist ?? "—") + "  ·  " + L.Text("{0} tick per quarto", opened.Division);
        // With no saved selection, every track is checked, the first track is active and the range
        // is the whole song.
        var selection = preferences.Load(path, opened.Tracks.Count);
        loading = true;
        tracks.Items.Clear();
        foreach (var track in opened.Tracks) tracks.Items.Add(track, selection?.CheckedTracks.Contains(track.Number) ?? true);
        // FindIndex gives -1 when the remembered track is gone or nothing was remembered. The
        // first track is then chosen, or no row when the file has no tracks.
        tracks.SelectedIndex = opened.Tracks.FindIndex(track => track.Number == selection?.ActiveTrack) is int i and >= 0 ? i : opened.Tracks.Count > 0 ? 0 : -1;
        loading = false;
        tracks.Invalidate();
        // Playback will begin at the start of the range.
        rangeStart = selection?.RangeStart ?? 0; rangeEnd = selection?.RangeEnd ?? opened.DurationSeconds(); offset = rangeStart;
        // Both run explicitly because loading suppressed the list's handlers while it was filled.
        ShowTrack(); ChecksChanged();
        status.Text = L.Text("Aperto: {0}", Path.GetFileName(path));
        // A remembered SoundFont that no longer loads leaves its message in place of the line above.
        if (selection?.SoundFontPath is { } font && font != soundFontPath) LoadSoundFont(font);
    }

    /// <summary>
    /// Stores the track count, the checked track numbers, the active track number (-1 for none),
    /// the range and the SoundFont path. It does nothing until a document has a file path.
    /// </summary>
    void Remember()
    {
        if (document is null || file is null) return;
        preferences.Save(file, new(document.Tracks.Count, Checked().Select(track => track.Number).ToArray(),
            Active?.Number ?? -1, rangeStart, rangeEnd, soundFontPath));
    }

    List<MidiDocument.Track> Checked() => tracks.CheckedItems.Cast<MidiDocument.Track>().ToList();

    /// <summary>
    /// Runs after any change to the checks: it syncs the Tutte le tracce box, refreshes both score
    /// views and rebuilds the cues during playback.
    /// </summary>
    void ChecksChanged()
    {
        // For example, 3 of 3 checked sets the box; 2 of 3, or an empty list, clears it. loading
        // keeps its handler from checking every item again.
        loading = true; all.Checked = tracks.Items.Count > 0 && tracks.CheckedItems.Count == tracks.Items.Count; loading = false;
        score.SetTracks(document, Checked(), Active); tab.SetTracks(document, Checked(), Active);
        // During playback the cues are rendered again and playback resumes from the current time.
        if (Playing) { double now = Now; Silence(); Start(now); }
        UpdateTimeline();
    }

    /// <summary>
    /// Binds the grid to the active track's notes and rebuilds the instrument list for that track.
    /// The list holds the file's own patch first (numbered from 1), then the SoundFont presets or
    /// the General MIDI choices, then a saved override the list lacks.
    /// </summary>
    void ShowTrack()
    {
        var track = Active;
        grid.DataSource = track?.Notes;
        loading = true;
        instrument.Items.Clear();
        if (track is not null)
        {
            instrument.Items.Add(new Patch(L.Text("Timbro del file ({0})", track.OriginalPatch(track.IsPercussion).Program + 1), null));
            if (soundFont is not null)
            {
                // Presets in banks 128 and above are drum kits, so only the kind matching the
                // track is offered.
                var presets = soundFont.Presets.Where(p => p.BankNumber >= 128 == track.IsPercussion).ToList();
                if (presets.Count == 0) status.Text = L.Text(track.IsPercussion ? "Nessun kit nel SoundFont" : "Nessuno strumento melodico nel SoundFont");
                foreach (var p in presets) instrument.Items.Add(new Patch(p.Name, new(p.BankNumber, p.PatchNumber, track.IsPercussion)));
            }
            else if (track.IsPercussion)
                foreach (int kit in new[] { 0, 8, 16, 24, 25, 32, 40, 48, 56 }) instrument.Items.Add(new Patch(L.Text("Batteria · Canale 10") + " " + (kit + 1), new(128, kit, true)));
            else
                for (int program = 0; program < 128; program++) instrument.Items.Add(new Patch((program + 1).ToString(), new(0, program, false)));
            // An override the current list lacks (a preset of a SoundFont no longer loaded) stays listed as saved.
            if (track.PatchOverride is { } saved && !instrument.Items.Cast<Patch>().Any(item => item.Value == saved))
                instrument.Items.Add(new Patch(L.Text("Preset salvato ({0})", $"{saved.Bank}:{saved.Program + 1}"), saved));
            // A track with no override selects the first entry, whose value is null.
            instrument.SelectedIndex = instrument.Items.Cast<Patch>().ToList().FindIndex(item => item.Value == track.PatchOverride);
            volume.Value = track.VolumeOverride ?? track.OriginalVolume; pan.Value = track.PanOverride ?? track.OriginalPan;
        }
        // Clearing highlighted makes the next UpdateTimeline select the sounding rows of the newly
        // shown track.
        add.Enabled = track?.CanAddNotes == true; highlighted = [];
        loading = false;
        score.SetTracks(document, Checked(), track); tab.SetTracks(document, Checked(), track);
    }

    /// <summary>
    /// Instrument list entry. ToString returns Name, which is the text the combo box shows, and a
    /// null Value stands for the file's own patch.
    /// </summary>
    sealed record Patch(string Name, MidiPatch? Value) { public override string ToString() => Name; }

    internal void AddNote()
    {
        if (Active is not { CanAddNotes: true } track || document is null) return;
        // Drums go on channel 10. Otherwise the track's first melodic channel is used;
        // FirstOrDefault gives 0 when there is none, and that falls to channel 1.
        var channel = track.IsPercussion ? 10 : track.MelodicChannels().FirstOrDefault() is int c and > 0 ? c : 1;
        // The new note starts at the tick of the current position and lasts one quarter (Division
        // ticks). It is pitch 36 for drums and 60 (middle C) otherwise, at velocity 100.
        track.Notes.Add(new MidiEditorNote { Start = (long)document.TickAt(offset), Duration = document.Division, Pitch = track.IsPercussion ? 36 : 60, Velocity = 100, Channel = channel });
        Changed();
    }

    /// <summary>
    /// Passing ask as false deletes without a confirmation box. After removal the first remaining
    /// track becomes active.
    /// </summary>
    internal void DeleteTrack(bool ask)
    {
        if (document is null || Active is not { } track) return;
        if (ask && MessageBox.Show(this, L.Text("Eliminare la traccia «{0}»?", track), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        document.RemoveTrack(track);
        // loading keeps the removal and reselection from running ShowTrack early. It runs once
        // afterwards, together with ChecksChanged.
        loading = true; tracks.Items.Remove(track); tracks.SelectedIndex = tracks.Items.Count > 0 ? 0 : -1; loading = false;
        Changed(); ShowTrack(); ChecksChanged();
        status.Text = L.Text("Traccia eliminata. Usa Salva MIDI… per conservare la modifica.");
    }

    /// <summary>
    /// The extension test ignores case, so "Song.MID" is accepted while "Song.txt" is refused
    /// before anything is written.
    /// </summary>
    internal void Save(string path)
    {
        if (document is null) return;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".mid" or ".midi")) { status.Text = L.Text("Usa l’estensione .mid o .midi."); return; }
        try { document.Save(path, replace: true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        { status.Text = error.Message; return; }
        // Once the save succeeds, the new path becomes the file whose preferences are remembered.
        file = path; changed = false; Remember();
        status.Text = L.Text("MIDI salvato: {0}", Path.GetFileName(path));
    }

    /// <summary>
    /// Marks unsaved edits and repaints the grid and both score views.
    /// </summary>
    void Changed() { changed = true; grid.Invalidate(); score.Invalidate(); tab.Invalidate(); }

    /// <summary>
    /// True when there is nothing to lose or the user agrees to drop the edits.
    /// </summary>
    bool Discard() => !changed || MessageBox.Show(this, L.Text("Ci sono modifiche da salvare. Vuoi scartarle?"), Text,
        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

    /// <summary>
    /// A SoundFont that fails to load falls back to the Windows synthesizer. Newlines in the error
    /// text become spaces so the status stays on one line.
    /// </summary>
    internal void LoadSoundFont(string path)
    {
        try { UseOutput(SoundFontSamples.Load(path), path); status.Text = L.Text("SoundFont caricato: {0}", Path.GetFileName(path)); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            UseOutput(null, null);
            status.Text = L.Text("Impossibile caricare il SoundFont.\n{0}", error.Message).Replace('\n', ' ');
        }
    }

    /// <summary>
    /// The time and playing state are read before Stop resets them, so playback resumes at the same
    /// second on the new output. Disposing the old output makes Output build a new one. ShowTrack
    /// refreshes the presets offered for the new font.
    /// </summary>
    void UseOutput(SoundFont? font, string? path)
    {
        bool playing = Playing; double now = Now;
        Stop(); output?.Dispose(); output = null;
        soundFont = font; soundFontPath = path;
        ShowTrack(); Remember();
        if (playing) Start(now);
    }

    /// <summary>
    /// Builds the output on first use: SoundFont synthesis if a font is loaded, or the Windows
    /// synthesizer. If the SoundFont output cannot be created, the font is forgotten and Windows
    /// output is used.
    /// </summary>
    IMidiOutput Output()
    {
        if (output is not null) return output;
        if (soundFont is not null)
            try { return output = new SoundFontOutput(soundFont); }
            catch (Exception error) when (error is InvalidOperationException or IOException)
            { soundFont = null; soundFontPath = null; status.Text = L.Text("SoundFont non disponibile. Sintetizzatore Windows attivo. {0}", error.Message); }
        return output = new WindowsMidiOutput();
    }

    double Now => Playing ? offset + watch.Elapsed.TotalSeconds : offset;

    /// <summary>
    /// Resumes from the current position unless it is before the range or within 10 ms of its end.
    /// For example, with a range of 10–20 s and offset 19.995, playback starts again at 10.
    /// </summary>
    internal void Play()
    {
        if (document is null || Playing) return;
        Start(offset >= rangeEnd - 0.01 || offset < rangeStart ? rangeStart : offset);
    }

    /// <summary>
    /// Cues are rebuilt from the checked tracks on every start, so changes to checks, notes and
    /// overrides are heard. Output errors only set the status line.
    /// </summary>
    void Start(double seconds)
    {
        cues = document!.PlaybackCues(Checked());
        if (cues.Count == 0) { status.Text = L.Text("Il file MIDI non contiene eventi da riprodurre."); return; }
        IMidiOutput midi;
        try { midi = Output(); }
        catch (InvalidOperationException error) { status.Text = error.Message; return; }
        // Controllers and programs up to the start are sent first, so the start sounds as it would.
        (next, var state) = MidiPlaybackState.At(cues, seconds);
        foreach (int message in state) midi.Send(message);
        offset = seconds; watch.Restart(); clock.Start();
        status.Text = L.Text("Riproduzione MIDI in corso…");
    }

    /// <summary>
    /// Sends every cue whose time has passed since the last tick. Several may go out in one tick.
    /// </summary>
    void Pump()
    {
        double now = Now;
        if (now >= rangeEnd)
        {
            // A range shorter than the song loops; the whole song ends.
            bool whole = rangeStart <= 0 && rangeEnd >= document!.DurationSeconds() - 0.01;
            Silence();
            if (whole) { offset = 0; status.Text = L.Text("Riproduzione MIDI terminata."); UpdateTimeline(); return; }
            Start(rangeStart); return;
        }
        while (next < cues.Count && cues[next].Seconds <= now) output!.Send(cues[next++].Message);
        UpdateTimeline();
    }

    /// <summary>
    /// offset is read from Now before the clock stops, because Now only adds elapsed time while
    /// Playing is true. Resetting the output then silences any held notes.
    /// </summary>
    void Silence() { offset = Now; clock.Stop(); watch.Reset(); output?.Reset(); }

    internal void Stop() { if (Playing) Silence(); }

    /// <summary>
    /// A seek during playback restarts from the new second; while stopped it only moves the cursor.
    /// </summary>
    void Seek(double seconds)
    {
        bool playing = Playing; Stop(); offset = seconds;
        if (playing) Start(seconds); else UpdateTimeline();
    }

    internal void SetRange(double start, double end)
    {
        if (document is null) return;
        double duration = document.DurationSeconds();
        // The ends are ordered and clamped to the song. For example, start 40 and end 25 in a 30 s
        // song give 25 to 30.
        rangeStart = Math.Max(0, Math.Min(start, end)); rangeEnd = Math.Min(duration, Math.Max(start, end));
        // A range under 0.05 s, such as a click without a drag, falls back to the whole song.
        if (rangeEnd - rangeStart < 0.05) { rangeStart = 0; rangeEnd = duration; }
        if (offset < rangeStart || offset > rangeEnd) Seek(rangeStart);
        Remember(); UpdateTimeline();
    }

    /// <summary>
    /// Pushes the position and range to the timeline and both score views. During playback it also
    /// selects the grid rows of the active track's notes that are sounding at the current tick.
    /// </summary>
    void UpdateTimeline()
    {
        double duration = document?.DurationSeconds() ?? 0, now = Math.Min(Now, duration);
        bool limited = rangeStart > 0 || rangeEnd < duration - 0.01;
        timeline.UpdatePosition(duration, now, rangeStart, rangeEnd, limited);
        score.UpdatePosition(now, rangeStart, rangeEnd, Playing); tab.UpdatePosition(now, rangeStart, rangeEnd, Playing);
        if (Playing && Active is { } track)
        {
            long tick = (long)document!.TickAt(now);
            int[] sounding = Enumerable.Range(0, track.Notes.Count).Where(i => track.Notes[i].Start <= tick && tick < track.Notes[i].Start + track.Notes[i].Duration).ToArray();
            // The row test keeps the note indices valid as grid row indices.
            if (!sounding.SequenceEqual(highlighted) && grid.Rows.Count == track.Notes.Count)
            {
                grid.ClearSelection(); foreach (int i in sounding) grid.Rows[i].Selected = true;
                if (sounding.Length > 0) grid.FirstDisplayedScrollingRowIndex = sounding[0];
                highlighted = sounding;
            }
        }
        // loading stops the fields' ValueChanged handlers from calling SetRange with the rounded
        // values.
        loading = true;
        from.Value = (decimal)Math.Round(rangeStart, 1); to.Value = (decimal)Math.Round(rangeEnd, 1);
        loading = false;
    }
}
