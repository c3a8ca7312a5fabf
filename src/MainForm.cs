/*
 * The main window. It opens the last visited folder (or the MP3 folder) and lists its subfolders
 * and MP3s, sortable by title or artist; typed words search the folder tree off the UI thread. A
 * selected MP3 can be previewed through a reader into a WaveOutEvent, analysed into proposed MIDI
 * lanes with Analyzer.FromMp3, and written as a Music Maker project (Maker.Write) with an SMF
 * type 1 .mid of the same name beside it. The header buttons open the guide, the YouTube Music
 * import, the MIDI editor, the settings dialog and, after sign-in, the administrator area.
 */
using System.Globalization;

namespace MmmStudio;

/// <summary>
/// Holds three pieces of state that must agree with the list selection: selectedMp3, the preview
/// objects reader and output, and the draft with its file and stamp. SelectionChanged resets the
/// last two whenever the chosen MP3 changes. The field working marks the one analysis or generation
/// in progress; async continuations and progress reports compare against it and do nothing once it
/// has changed.
/// </summary>
sealed class MainForm : Form
{
    /// <summary>A row of the list: a subfolder or an MP3.</summary>
    sealed record Entry(string Path, bool Folder);

    /// <summary>
    /// Replaced as a whole with `with` copies; it is never changed in place.
    /// </summary>
    Settings settings = Settings.Load();
    /// <summary>The open folder, saved as Settings.LastVisit each time it changes.</summary>
    string folder = "";
    readonly TextBox folderText = FolderText("Cartella aperta");
    readonly TextBox search = new() { Dock = DockStyle.Fill, AccessibleName = L.Text("Cerca per titolo o artista") };
    readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, AccessibleName = L.Text("File MP3 e sottocartelle") };
    readonly Button up = Ui.Button("Sali di un livello", 150), openFolder = Ui.Button("Apri cartella", 130);
    readonly Button play = Ui.Button("▶  Riproduci", 130), pause = Ui.Button("Ⅱ  Pausa", 110);
    readonly Button analyze = Ui.Button("Analizza MP3", 140, true), generate = Ui.Button("Genera MMM / MID", 170, true);
    /// <summary>
    /// Counts whole seconds of the preview; its Maximum is set in Play.
    /// </summary>
    readonly TrackBar position = new() { Dock = DockStyle.Fill, TickStyle = TickStyle.None, Enabled = false, AccessibleName = L.Text("Posizione del preascolto") };
    readonly CheckedListBox lanes = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, AccessibleName = L.Text("Corsie MIDI proposte") };
    readonly Label listInfo = Ui.Label("", true), preview = Ui.Label(""), summary = Ui.Label("", true), status = Ui.Label("Seleziona un MP3 dalla Cartella MP3.");
    readonly ProgressBar progress = new() { Dock = DockStyle.Fill, Visible = false, AccessibleName = L.Text("Avanzamento") };
    /// <summary>
    /// Each tick moves the slider to the playback position through Follow.
    /// </summary>
    readonly System.Windows.Forms.Timer clock = new() { Interval = 200 };
    /// <summary>Column the list is sorted by (-1: folders, then files, by name) and its direction.</summary>
    int sortColumn = -1;
    /// <summary>
    /// Flipped only by a second click on the column already sorted; clicking another column sorts
    /// it ascending.
    /// </summary>
    bool descending;
    /// <summary>Replaced at each new search; the older one is cancelled.</summary>
    CancellationTokenSource? searching;
    /// <summary>
    /// Path of the single selected MP3; null when a folder, or nothing, is selected.
    /// </summary>
    string? selectedMp3;
    /// <summary>
    /// Created together in Play and disposed together in StopPreview, so both are null or both are
    /// set.
    /// </summary>
    MediaFoundationReader? reader;
    WaveOutEvent? output;
    /// <summary>Set while the slider follows playback, so only the person's moves seek.</summary>
    bool following;
    /// <summary>The current analysis, the MP3 it read and that file's size and time when it began.</summary>
    Draft? draft;
    string? draftFile;
    (DateTime, long) draftStamp;
    /// <summary>
    /// Identity of the running analysis or generation; null when idle and after the form closes.
    /// </summary>
    object? working;

    public MainForm()
    {
        // Layout is built and handlers attached before Relabel and Open run, so the first listing
        // already goes through Fill and SelectionChanged with every control in place.
        Text = "FT MMM Studio"; Icon = Ui.AppIcon; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new(1080, 700); MinimumSize = new(940, 620); Font = new("Segoe UI", 10);
        BackColor = Ui.Canvas; AutoScaleMode = AutoScaleMode.Dpi; KeyPreview = true;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new(18, 10, 18, 10) };
        // Header, folder row, search row, a body that takes the remaining height (the 0 entry),
        // progress bar and status line.
        foreach (var height in new[] { 50, 42, 42, 0, 18, 48 })
            root.RowStyles.Add(height == 0 ? new(SizeType.Percent, 100) : new(SizeType.Absolute, height));

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        header.ColumnStyles.Add(new(SizeType.Percent, 100)); header.ColumnStyles.Add(new(SizeType.AutoSize));
        header.Controls.Add(Ui.Label("FT MMM Studio", false, 19), 0, 0);
        var doors = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, WrapContents = false };
        var youTube = Ui.YouTubeButton("YouTube Music", 160);
        var editor = Ui.Button("Editor MIDI", 120);
        var guide = Ui.Button("Guida operativa", 140);
        var options = Ui.Button("Impostazioni", 120);
        var admin = new Button { Size = new(40, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Cursor = Cursors.Hand, Margin = new(8, 0, 0, 0),
            Image = new Bitmap(Ui.AppIcon.ToBitmap(), 24, 24), AccessibleName = L.Text("Area Amministratore"), UseVisualStyleBackColor = false };
        admin.FlatAppearance.BorderSize = 0;
        // Clips the admin button to a 40-pixel circle.
        using (var round = new GraphicsPath()) { round.AddEllipse(0, 0, 40, 40); admin.Region = new(round); }
        doors.Controls.AddRange([youTube, editor, guide, options, admin]);
        header.Controls.Add(doors, 1, 0);
        root.Controls.Add(header, 0, 0);

        var browse = Ui.Button("Sfoglia…", 110);
        root.Controls.Add(Row(1, Ui.Label("Cartella aperta"), folderText, up, browse), 0, 1);
        var hint = Ui.Label("Titolo o artista, anche nelle sottocartelle", true, 9);
        root.Controls.Add(Row(1, Ui.Label("Cerca"), search, hint), 0, 2);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        body.ColumnStyles.Add(new(SizeType.Percent, 56)); body.ColumnStyles.Add(new(SizeType.Percent, 44));
        var files = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new(0, 0, 12, 0) };
        files.RowStyles.Add(new(SizeType.Absolute, 28)); files.RowStyles.Add(new(SizeType.Percent, 100)); files.RowStyles.Add(new(SizeType.Absolute, 44));
        files.Controls.Add(Ui.Label("File MP3 e sottocartelle", false, 11), 0, 0);
        // Headers stay blank here; Relabel writes them in the current language.
        list.Columns.Add("", 330); list.Columns.Add("", 210);
        files.Controls.Add(list, 0, 1);
        listInfo.AutoSize = false; listInfo.Dock = DockStyle.Fill; listInfo.TextAlign = ContentAlignment.MiddleLeft;
        files.Controls.Add(Row(0, listInfo, openFolder), 0, 2);
        body.Controls.Add(files, 0, 0);

        var work = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Margin = Padding.Empty };
        // Preview title, play buttons, slider, analyse button, summary, lanes caption, the lanes
        // list (filling the remaining height) and the generate button.
        foreach (var height in new[] { 28, 42, 45, 48, 28, 28, 0, 46 })
            work.RowStyles.Add(height == 0 ? new(SizeType.Percent, 100) : new(SizeType.Absolute, height));
        preview.AutoSize = false; preview.Dock = DockStyle.Fill; preview.AutoEllipsis = true; preview.TextAlign = ContentAlignment.MiddleLeft;
        work.Controls.Add(preview, 0, 0);
        work.Controls.Add(Flow(play, pause), 0, 1);
        work.Controls.Add(position, 0, 2);
        work.Controls.Add(Flow(analyze), 0, 3);
        summary.AutoSize = false; summary.Dock = DockStyle.Fill; summary.TextAlign = ContentAlignment.MiddleLeft;
        work.Controls.Add(summary, 0, 4);
        work.Controls.Add(Ui.Label("Corsie MIDI proposte", false, 11), 0, 5);
        work.Controls.Add(lanes, 0, 6);
        work.Controls.Add(Flow(generate), 0, 7);
        body.Controls.Add(work, 1, 0);
        root.Controls.Add(body, 0, 3);
        root.Controls.Add(progress, 0, 4);
        status.AutoSize = false; status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft;
        root.Controls.Add(status, 0, 5);
        Controls.Add(root);

        // Re-sorts the rows already listed without reading the disk again. Clicking column 1 twice
        // sorts it descending; a click on column 0 then sorts that column ascending.
        list.ColumnClick += (_, e) => { descending = e.Column == sortColumn && !descending; sortColumn = e.Column; Fill(list.Items.Cast<ListViewItem>().ToArray()); };
        list.SelectedIndexChanged += (_, _) => SelectionChanged();
        list.ItemActivate += (_, _) => OpenSelected();
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { OpenSelected(); e.Handled = true; } };
        openFolder.Click += (_, _) => OpenSelected();
        // GetParent is null at a drive root, where Up does nothing.
        up.Click += (_, _) => { if (Directory.GetParent(folder) is { } parent) Open(parent.FullName); };
        browse.Click += (_, _) => { if (Ui.PickFolder(this, "Scegli la cartella MP3", folder) is { } picked) Open(picked); };
        // Every keystroke starts a new search, which cancels the one before it.
        search.TextChanged += async (_, _) => await Search();
        // KeyPreview lets the form see Escape before the focused control; Escape only clears a
        // non-empty search box.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && search.TextLength > 0) { search.Clear(); e.Handled = true; } };
        play.Click += (_, _) => Play();
        pause.Click += (_, _) => { output?.Pause(); ShowPreview(); };
        // Only moves made while following is false seek the audio; moves made by code set
        // following around them.
        position.ValueChanged += (_, _) => { if (!following && reader is not null) reader.CurrentTime = TimeSpan.FromSeconds(position.Value); };
        clock.Tick += (_, _) => Follow();
        analyze.Click += async (_, _) => await Analyze();
        generate.Click += async (_, _) => await Generate();
        guide.Click += (_, _) => { using var form = new GuideForm(); form.ShowDialog(this); };
        youTube.Click += (_, _) => ImportFromYouTube();
        // The preview is stopped before the editor opens; the editor gets the selected MP3, which
        // may be null.
        editor.Click += (_, _) => { StopPreview(); using var form = new MidiEditorForm(settings, selectedMp3); form.ShowDialog(this); };
        options.Click += (_, _) => ChangeSettings();
        admin.Click += (_, _) =>
        {
            using var login = new LoginForm();
            if (login.ShowDialog(this) != DialogResult.OK) return;
            // The administrator area opens only after the login dialog returns OK.
            using var area = new AdminForm(settings.Music); area.ShowDialog(this);
        };
        // Clearing working makes pending analysis reports and results do nothing after the window
        // closes.
        FormClosed += (_, _) => { searching?.Cancel(); working = null; StopPreview(); clock.Dispose(); };

        Relabel();
        var visit = settings.LastVisit;
        // The last visit is reused only when it was recorded under the current MP3 folder;
        // otherwise listing starts at the MP3 folder.
        Open(visit is not null && visit.Root == settings.Music ? visit.Folder : settings.Music);
    }

    /// <summary>A read-only folder path box; the caller fills it.</summary>
    internal static TextBox FolderText(string accessibleName) =>
        new() { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, AccessibleName = L.Text(accessibleName) };

    /// <summary>A one-line row of controls at their own widths, except the one at stretch.</summary>
    static TableLayoutPanel Row(int stretch, params Control[] controls)
    {
        // Row(1, label, box, up, browse) gives column 1 the full remaining width with the box
        // stretched left to right, while the other columns size to their controls and stay
        // left-anchored. A label in the stretch column fills it instead.
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = controls.Length, RowCount = 1, Margin = Padding.Empty };
        for (int i = 0; i < controls.Length; i++)
        {
            row.ColumnStyles.Add(i == stretch ? new(SizeType.Percent, 100) : new(SizeType.AutoSize));
            if (i != stretch) controls[i].Anchor = AnchorStyles.Left;
            else if (controls[i] is Label) controls[i].Dock = DockStyle.Fill;
            else controls[i].Anchor = AnchorStyles.Left | AnchorStyles.Right;
            row.Controls.Add(controls[i], i, 0);
        }
        return row;
    }

    static FlowLayoutPanel Flow(params Control[] controls)
    {
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        flow.Controls.AddRange(controls);
        return flow;
    }

    /// <summary>Captions built from templates, set again after the language changes.</summary>
    void Relabel()
    {
        // Column headers are rewritten and the preview and draft captions rebuilt through
        // ShowPreview and ShowDraft.
        list.Columns[0].Text = L.Text("Titolo brano"); list.Columns[1].Text = L.Text("Artista");
        ShowPreview();
        if (draft is not null) ShowDraft();
    }

    /// <summary>
    /// Null unless exactly one row is selected; every row's Tag is an Entry because both Item
    /// overloads set it.
    /// </summary>
    Entry? Selected => list.SelectedItems.Count == 1 ? (Entry)list.SelectedItems[0].Tag : null;

    void Open(string path)
    {
        folder = path; folderText.Text = path;
        // Up is disabled at a drive root, where there is no parent to open.
        up.Enabled = Directory.GetParent(path) is not null;
        var visit = new FolderVisit(settings.Music, path);
        // Settings are saved only when the visit differs by value; a failed save is shown in the
        // status line but the folder still opens.
        if (settings.LastVisit != visit)
        {
            settings = settings with { LastVisit = visit };
            try { settings.Save(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { status.Text = L.Text("Impossibile memorizzare l’ultima cartella aperta. ") + error.Message; }
        }
        // Clearing the search text shows the folder through its TextChanged handler.
        if (search.TextLength > 0) search.Clear(); else ShowFolder();
    }

    void OpenSelected()
    {
        if (Selected is { Folder: true } entry) Open(entry.Path);
    }

    void ShowFolder()
    {
        // If reading the folder fails, items stays empty, so Fill still clears the list and the
        // error shows in the info line.
        var items = new List<ListViewItem>();
        try
        {
            // Subfolders and MP3s are each ordered by name ignoring case in the current culture;
            // only files ending in .mp3, in any case, are listed.
            var folders = Directory.GetDirectories(folder).OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToArray();
            var mp3s = Directory.GetFiles(folder).Where(file => file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToArray();
            items.AddRange(folders.Select(path => Item(new(path, true), L.Text("[Cartella] {0}", Path.GetFileName(path)), "")));
            // Each MP3's title and artist are read on the UI thread while the folder is listed.
            items.AddRange(mp3s.Select(path => Item(path, SongInfo.ReadMp3(path))));
            listInfo.Text = items.Count == 0 ? L.Text("Questa cartella non contiene MP3 o sottocartelle.")
                : L.Text("MP3 {0}  ·  Sottocartelle {1}", mp3s.Length, folders.Length);
        }
        catch (DirectoryNotFoundException) { listInfo.Text = L.Text("Cartella non disponibile. Sali di un livello."); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { listInfo.Text = L.Text("Impossibile leggere la cartella aperta. ") + error.Message; }
        Fill(items);
    }

    /// <summary>
    /// An MP3 with no artist shows an en dash in the artist column.
    /// </summary>
    static ListViewItem Item(string file, SongInfo info) => Item(new(file, false), info.Title, info.Artist ?? "–");

    static ListViewItem Item(Entry entry, string title, string artist) => new([title, artist]) { Tag = entry };

    /// <summary>Lists the items with folders first, in the chosen column's order.</summary>
    void Fill(IEnumerable<ListViewItem> items)
    {
        // OrderBy is stable, so folders come first and, with no sort column, the constant ThenBy
        // keeps the given order. Sorting uses the displayed text, so folders, whose artist is
        // empty, still stay above files.
        var ordered = items.OrderBy(item => ((Entry)item.Tag).Folder ? 0 : 1);
        ordered = sortColumn < 0 ? ordered.ThenBy(_ => 0)
            : descending ? ordered.ThenByDescending(item => item.SubItems[sortColumn].Text, StringComparer.CurrentCultureIgnoreCase)
            : ordered.ThenBy(item => item.SubItems[sortColumn].Text, StringComparer.CurrentCultureIgnoreCase);
        var sorted = ordered.ToArray();
        // BeginUpdate and EndUpdate batch the rebuild into a single redraw.
        list.BeginUpdate(); list.Items.Clear(); list.Items.AddRange(sorted); list.EndUpdate();
        // Clearing the items drops the selection, so the selection state is re-evaluated.
        SelectionChanged();
    }

    async Task Search()
    {
        // A blank or whitespace-only query shows the open folder instead of searching.
        searching?.Cancel(); searching = null;
        if (search.Text.Trim().Length == 0) { ShowFolder(); return; }
        var operation = searching = new CancellationTokenSource();
        // Folder and query are captured before the await so later edits cannot change this search.
        string where = folder, query = search.Text;
        listInfo.Text = L.Text("Ricerca MP3 nelle sottocartelle…");
        try
        {
            // The token also goes to Task.Run, so a search cancelled before it starts never runs.
            var found = await Task.Run(() => Mp3LibrarySearch.Find(where, query, CultureInfo.CurrentCulture, operation.Token), operation.Token);
            // A newer search has replaced this one; its results are dropped.
            if (searching != operation) return;
            Fill(found.Select(hit => Item(hit.File, hit.Info)));
            listInfo.Text = found.Length == 0 ? L.Text("Nessun brano trovato.") : L.Text("Brani trovati: {0}", found.Length);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { if (searching == operation) listInfo.Text = L.Text("Impossibile leggere la cartella aperta. ") + error.Message; }
    }

    /// <summary>A new selection stops the preview and drops the analysis of another MP3.</summary>
    void SelectionChanged()
    {
        // Fill and other list changes land here too. When the selected MP3 is the same as before,
        // it returns early and keeps the preview and the analysis.
        var entry = Selected;
        openFolder.Enabled = entry is { Folder: true };
        if (openFolder.Enabled) status.Text = L.Text("Apri la cartella con Invio o doppio clic.");
        var mp3 = entry is { Folder: false } ? entry.Path : null;
        if (mp3 == selectedMp3) return;
        StopPreview(); ClearDraft(); selectedMp3 = mp3;
        if (mp3 is not null) status.Text = L.Text("Analizza l’MP3 selezionato per vedere le corsie proposte.");
        ShowPreview();
    }

    void ImportFromYouTube()
    {
        // The import dialog opens only when the MP3 folder exists.
        if (!Directory.Exists(settings.Music)) { status.Text = L.Text("Scegli una cartella MP3 disponibile."); return; }
        string? saved;
        using (var import = new ImportAudioForm(settings.Music)) { import.ShowDialog(this); saved = import.SavedFile; }
        // The import records the tools it used in the settings file.
        settings = Settings.Load() with { LastVisit = settings.LastVisit };
        if (saved is null) return;
        // Opening the saved file's folder relists it, and selecting the new MP3 there goes through
        // SelectionChanged.
        Open(Path.GetDirectoryName(saved)!);
        foreach (ListViewItem item in list.Items)
            if (((Entry)item.Tag).Path == saved) { item.Selected = true; item.EnsureVisible(); }
        status.Text = L.Text("MP3 salvato. ") + Path.GetFileName(saved);
    }

    void ChangeSettings()
    {
        using var dialog = new SettingsForm(settings);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Saved is set by SettingsForm whenever it returns OK.
        var old = settings; settings = dialog.Saved!;
        if (settings.Language != old.Language)
        {
            // Any language other than "en" falls back to Italian.
            L.Language = settings.Language == "en" ? "en" : "it";
            foreach (Form form in Application.OpenForms) L.Apply(form);
            Relabel();
            // Redoes the search, or relists the folder when the query is empty, so folder captions
            // and counts appear in the new language; the returned task is discarded.
            _ = Search();
        }
        // A changed MP3 folder is opened from its root.
        if (settings.Music != old.Music) Open(settings.Music);
    }

    void Play()
    {
        if (selectedMp3 is null) { status.Text = L.Text("Seleziona un MP3."); return; }
        try
        {
            // Reader and output are built once per selection; pressing Play after Pause resumes
            // the same pair.
            if (output is null)
            {
                reader = new MediaFoundationReader(selectedMp3);
                output = new WaveOutEvent();
                output.PlaybackStopped += (sender, e) =>
                {
                    // Only the current output's stop is handled; events from an output that has
                    // since been replaced are ignored.
                    if (sender != output) return;
                    StopPreview();
                    if (e.Exception is { } error) preview.Text = L.Text("Preascolto non disponibile. ") + error.Message;
                };
                output.Init(reader);
                // Maximum is at least 1, so a track shorter than a second still has a valid range;
                // a track of 185.7 s gives 185. Following is set because changing Maximum can move
                // Value, and that must not seek.
                following = true; position.Maximum = Math.Max(1, (int)reader.TotalTime.TotalSeconds); following = false;
            }
            output.Play(); clock.Start();
            ShowPreview();
        }
        catch (Exception error)
        {
            StopPreview();
            preview.Text = L.Text("Preascolto non disponibile. ") + error.Message;
        }
    }

    void Follow()
    {
        if (reader is null) return;
        // Current time can pass the truncated maximum, for example 185.9 s against 185, so the
        // value is clamped.
        following = true; position.Value = Math.Min(position.Maximum, (int)reader.CurrentTime.TotalSeconds); following = false;
    }

    void StopPreview()
    {
        // The timer stops first so Follow never reads a disposed reader.
        clock.Stop();
        output?.Dispose(); reader?.Dispose(); output = null; reader = null;
        following = true; position.Value = 0; following = false;
        ShowPreview();
    }

    void ShowPreview()
    {
        // Uses the selected row's title only while it is an MP3.
        var title = list.SelectedItems.Count == 1 && selectedMp3 is not null ? list.SelectedItems[0].Text : L.Text("Seleziona un MP3");
        preview.Text = L.Text("Preascolto: ") + title;
        var playing = output?.PlaybackState == PlaybackState.Playing;
        play.Enabled = selectedMp3 is not null && !playing; pause.Enabled = playing;
        position.Enabled = reader is not null;
    }

    static (DateTime, long) Stamp(string file)
    {
        var info = new FileInfo(file);
        // A missing file stamps as the default pair; Analyze and Generate compare stamps to see
        // whether the MP3 changed on disk.
        return info.Exists ? (info.LastWriteTimeUtc, info.Length) : default;
    }

    void ClearDraft()
    {
        draft = null; draftFile = null; lanes.Items.Clear(); summary.Text = "";
    }

    void ShowDraft()
    {
        // Duration shows as minutes and seconds, so 245 seconds reads 4:05.
        summary.Text = L.Text("{0} BPM stimati  ·  {1}  ·  {2} corsie", draft!.Tempo, TimeSpan.FromSeconds(draft.Seconds).ToString(@"m\:ss"), draft.Parts.Count);
        // Lanes keep their check state by position and any extra lane starts checked. With old
        // checks on, off, on and four new lanes, the result is on, off, on, on; after ClearDraft
        // the list is empty, so every lane starts checked.
        var checks = Enumerable.Range(0, lanes.Items.Count).Select(lanes.GetItemChecked).ToArray();
        lanes.Items.Clear();
        for (int i = 0; i < draft.Parts.Count; i++)
            lanes.Items.Add(L.Text("{0}  ·  {1} note", draft.Parts[i].Name, draft.Parts[i].Notes.Count), i >= checks.Length || checks[i]);
        lanes.Invalidate();
    }

    void Busy(object? operation)
    {
        working = operation;
        analyze.Enabled = generate.Enabled = operation is null;
        // Resets the bar to a continuous 0 each time; Generate switches it to marquee afterwards.
        progress.Style = ProgressBarStyle.Continuous; progress.Value = 0; progress.Visible = operation is not null;
    }

    async Task Analyze()
    {
        if (selectedMp3 is not { } file) { status.Text = L.Text("Seleziona un MP3."); return; }
        ClearDraft();
        // The stamp is taken before the analysis so a file changed during it can be detected
        // afterwards.
        var operation = new object(); var stamp = Stamp(file);
        Busy(operation); status.Text = L.Text("Analisi MP3 avviata…");
        // Reports are posted to the UI thread and dropped once this analysis is over.
        var report = new Progress<(int Percent, string Message)>(step =>
        {
            if (working != operation) return;
            // Percentages above 100 are clamped, and messages are translated through L.Text.
            progress.Value = Math.Min(100, step.Percent); status.Text = L.Text(step.Message);
        });
        try
        {
            var result = await Task.Run(() => Analyzer.FromMp3(file, report));
            // The result is dropped when the selection has moved to another file or the form has
            // closed.
            if (selectedMp3 != file || working != operation) return;
            if (Stamp(file) != stamp) { status.Text = L.Text("L’MP3 è cambiato durante l’analisi. Ripeti l’analisi."); return; }
            draft = result; draftFile = file; draftStamp = stamp;
            ShowDraft();
            status.Text = L.Text("Analisi completata. Scegli le corsie da salvare.");
        }
        catch (InvalidDataException error) { if (selectedMp3 == file) status.Text = error.Message; }
        catch (Exception error) { if (selectedMp3 == file) status.Text = L.Text("Analisi interrotta.") + " " + error.Message; }
        finally { if (!IsDisposed) Busy(null); }
    }

    async Task Generate()
    {
        if (draft is null || draftFile is null) { status.Text = L.Text("Analizza il file prima di generare."); return; }
        // The MP3 is checked again, because it may have changed since the analysis.
        if (Stamp(draftFile) != draftStamp) { ClearDraft(); status.Text = L.Text("L’MP3 è cambiato. Ripeti l’analisi."); return; }
        // Only checked lanes are kept, in list order; unchecking everything gives a draft with no
        // parts.
        var chosen = draft with { Parts = lanes.CheckedIndices.Cast<int>().Select(index => draft.Parts[index]).ToList() };
        using var save = new SaveFileDialog
        {
            Title = L.Text("Salva il progetto Music Maker"), Filter = L.Text("Progetto Music Maker (*.mmm)|*.mmm"),
            FileName = Path.GetFileNameWithoutExtension(draftFile) + ".mmm", InitialDirectory = Directory.Exists(settings.Output) ? settings.Output : "",
            DefaultExt = "mmm", AddExtension = true, OverwritePrompt = true, RestoreDirectory = true,
        };
        if (save.ShowDialog(this) != DialogResult.OK) { status.Text = L.Text("Salvataggio annullato."); return; }
        var project = save.FileName;
        if (!Path.GetExtension(project).Equals(".mmm", StringComparison.OrdinalIgnoreCase))
        { status.Text = L.Text("Usa l’estensione .mmm per il nome del progetto."); return; }
        // The MIDI file shares the project's name: song.mmm gives song.mid.
        var midi = Path.ChangeExtension(project, ".mid");
        // Only the MIDI file needs this question; the save dialog already asks before replacing
        // the .mmm. No is the default button.
        if (File.Exists(midi) && MessageBox.Show(this, L.Text("Sostituire il file MIDI esistente?\n{0}", midi), Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        { status.Text = L.Text("Salvataggio annullato."); return; }
        var operation = new object();
        Busy(operation); progress.Style = ProgressBarStyle.Marquee; status.Text = L.Text("Generazione MMM e MIDI avviata…");
        // Only the listed exception types become a status message; the success message follows
        // only when no exception was thrown.
        try { await Task.Run(() => Write(project, midi, chosen)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or ArgumentException)
        { status.Text = L.Text("Generazione interrotta.") + " " + error.Message; return; }
        finally { if (!IsDisposed) Busy(null); }
        status.Text = L.Text("Progetto MMM e MIDI salvati.");
        MessageBox.Show(this, L.Text("Generazione completata.\n\n{0}\n{1}\n\nCorsie: {2}\nTempo: {3} BPM", project, midi,
            string.Join(", ", chosen.Parts.Select(part => part.Name)), chosen.Tempo), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Writes both files. Files being replaced are moved to a recovery folder first and put back
    /// when either write fails.
    /// </summary>
    static void Write(string project, string midi, Draft draft)
    {
        // A unique folder under the temp path holds the files being replaced.
        var recovery = Path.Combine(Path.GetTempPath(), "MmmStudio-" + Guid.NewGuid().ToString("N"));
        var replaced = new[] { project, midi }.Where(File.Exists).ToArray();
        Directory.CreateDirectory(recovery);
        foreach (var file in replaced) File.Move(file, Path.Combine(recovery, Path.GetFileName(file)));
        try { Maker.Write(project, draft); ExportMidi(midi, draft); }
        catch
        {
            try
            {
                // File.Delete does nothing for a missing file, so partial outputs are removed
                // whichever write failed. The originals then return from the recovery folder.
                foreach (var file in new[] { project, midi }) File.Delete(file);
                foreach (var file in replaced) File.Move(Path.Combine(recovery, Path.GetFileName(file)), file);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { throw new IOException(L.Text("Impossibile ripristinare il progetto dopo un errore di salvataggio. Cartella di recupero: {0}", recovery), error); }
            // When restoring succeeds, the write error itself reaches the caller; when restoring
            // fails, the thrown IOException names the recovery folder that still holds the
            // originals.
            throw;
        }
        // Runs only after both writes succeed and discards the replaced files.
        Directory.Delete(recovery, true);
    }

    /// <summary>
    /// SMF type 1: a tempo track, then one track per lane with its name, program and notes.
    /// Percussion lanes play on channel 10, the others take the remaining channels in turn.
    /// </summary>
    static void ExportMidi(string path, Draft draft)
    {
        // 480 ticks per quarter note; the tempo event holds microseconds per quarter, so 120 BPM
        // gives 500,000.
        const int division = 480;
        var events = new MidiEventCollection(1, division);
        events.AddTrack([new TempoEvent(60_000_000 / draft.Tempo, 0)]);
        int melodic = 0;
        foreach (var part in draft.Parts)
        {
            // Channels are 1-based. melodic % 15 + 1 cycles through 1 to 15, and values from 10 up
            // shift by one, so melodic lanes use 1–9 and 11–16 and leave 10 to percussion. The
            // 10th melodic lane gets 11, the 15th 16, and the 16th wraps to 1.
            int channel = part.IsPercussion ? 10 : melodic++ % 15 + 1;
            if (!part.IsPercussion && channel >= 10) channel++;
            var track = events.AddTrack();
            track.Add(new TextEvent(part.Name, MetaEventType.SequenceTrackName, 0));
            track.Add(new PatchChangeEvent(0, channel, part.Program));
            foreach (var note in part.Notes)
            {
                // A note at beat 2.25 starts at tick 1080; a length that rounds to 0 ticks is kept
                // at 1 so each note has a matching off event.
                var on = new NoteOnEvent((long)Math.Round(note.Beat * division), channel, note.Pitch, note.Velocity,
                    Math.Max(1, (int)Math.Round(note.Length * division)));
                track.Add(on); track.Add(on.OffEvent);
            }
        }
        // Readies the tracks for writing, including event order and end-of-track markers.
        events.PrepareForExport();
        MidiFile.Export(path, events);
    }
}

/// <summary>
/// Impostazioni: the MP3, MMM and optional Music Maker folders, picked with Sfoglia…, and the
/// language. Salva writes the settings file only when the MP3 and MMM folders exist.
/// </summary>
sealed class SettingsForm : Form
{
    /// <summary>
    /// The boxes are read-only, so folders change only through Sfoglia… or the defaults button.
    /// </summary>
    readonly TextBox music = MainForm.FolderText("Cartella MP3"), output = MainForm.FolderText("Cartella MMM"), installation = MainForm.FolderText("Cartella Music Maker");
    readonly ComboBox language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, AccessibleName = L.Text("Lingua") };
    readonly Label message = Ui.Label("", true);

    public SettingsForm(Settings settings)
    {
        Text = L.Text("Impostazioni"); Icon = Ui.AppIcon; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(660, 470); MinimumSize = new(560, 509); ShowInTaskbar = false; MinimizeBox = false;
        Font = new("Segoe UI", 10); BackColor = Ui.Canvas; AutoScaleMode = AutoScaleMode.Dpi;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 11, Padding = new(18, 12, 18, 12) };
        root.ColumnStyles.Add(new(SizeType.Percent, 100)); root.ColumnStyles.Add(new(SizeType.AutoSize));
        // Eleven rows: title, three caption and box pairs, the note, the language row, the message
        // filling the spare height, and the buttons.
        foreach (var height in new[] { 42, 26, 40, 26, 40, 26, 40, 24, 44, 0, 46 })
            root.RowStyles.Add(height == 0 ? new(SizeType.Percent, 100) : new(SizeType.Absolute, height));
        root.Controls.Add(Ui.Label("Impostazioni", false, 19), 0, 0);
        // Puts the caption in one row and the box with its own Sfoglia… button in the next.
        void folder(int row, string caption, TextBox box, string title)
        {
            root.Controls.Add(Ui.Label(caption), 0, row);
            box.Anchor = AnchorStyles.Left | AnchorStyles.Right; box.Dock = DockStyle.None;
            root.Controls.Add(box, 0, row + 1);
            var pick = Ui.Button("Sfoglia…", 110);
            pick.Click += (_, _) => { if (Ui.PickFolder(this, title, box.Text) is { } picked) box.Text = picked; };
            root.Controls.Add(pick, 1, row + 1);
        }
        folder(1, "Cartella MP3", music, "Scegli la cartella MP3");
        folder(3, "Cartella MMM", output, "Scegli la cartella MMM");
        folder(5, "Cartella Music Maker", installation, "Cartella Music Maker");
        root.Controls.Add(Ui.Label("La cartella Music Maker è facoltativa. Puoi lasciarla vuota.", true, 9), 0, 7);
        var languageRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var caption = Ui.Label("Lingua"); caption.Margin = new(0, 8, 12, 0);
        languageRow.Controls.AddRange([caption, language]);
        root.Controls.Add(languageRow, 0, 8);
        message.AutoSize = false; message.Dock = DockStyle.Fill;
        root.Controls.Add(message, 0, 9); root.SetColumnSpan(message, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var save = Ui.Button("Salva", 105, true); var cancel = Ui.Button("Annulla", 95); var defaults = Ui.Button("Cartelle predefinite", 170);
        cancel.DialogResult = DialogResult.Cancel;
        actions.Controls.AddRange([save, cancel, defaults]);
        root.Controls.Add(actions, 0, 10); root.SetColumnSpan(actions, 2);
        Controls.Add(root);
        AcceptButton = save; CancelButton = cancel;

        music.Text = settings.Music; output.Text = settings.Output; installation.Text = settings.Installation;
        // Index 1 stands for English, any other stored language for Italian.
        language.Items.AddRange(["Italiano", "English"]); language.SelectedIndex = settings.Language == "en" ? 1 : 0;
        defaults.Click += (_, _) =>
        {
            // The same folders a first run starts with.
            var first = Settings.Defaults();
            music.Text = first.Music; output.Text = first.Output; installation.Text = first.Installation;
        };
        save.Click += (_, _) =>
        {
            // The Music Maker folder is not checked, so it may be empty or missing.
            if (!Directory.Exists(music.Text) || !Directory.Exists(output.Text))
            { message.Text = L.Text("Scegli una cartella MP3 e una cartella MMM disponibili."); return; }
            var result = settings with { Music = music.Text, Output = output.Text, Installation = installation.Text, Language = language.SelectedIndex == 1 ? "en" : "it" };
            // The dialog closes only after the settings file is written; a failed write keeps it
            // open with the error shown.
            try { result.Save(); Saved = result; DialogResult = DialogResult.OK; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { message.Text = error.Message; }
        };
    }

    /// <summary>The settings written by Salva; null until then.</summary>
    internal Settings? Saved { get; private set; }
}
