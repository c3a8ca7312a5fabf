/*
 * Lets the user paste a YouTube Music link, checks it, asks where to save, and downloads the track
 * as an MP3 with cancellable progress. Every edit of the link field runs ValidateLink, which
 * stores the parsed track and enables Save only while no download runs and nothing has been saved.
 * ImportAsync owns the single running operation through the active token source, and the close
 * button and closing event cancel that operation instead of closing the window. On first display
 * the form offers to install missing conversion tools with winget in a terminal. After a
 * successful save it records the tools used and exposes the path through SavedFile.
 */
namespace MmmStudio;

sealed class ImportAudioForm : Form
{
    /// <summary>
    /// Proposed as the save dialog's starting folder, but only if it still exists when the dialog
    /// opens.
    /// </summary>
    readonly string initialFolder;
    readonly TextBox url = new() { Dock = DockStyle.Fill, AccessibleName = L.Text("Link del brano"), MaxLength = 4096 };
    readonly Button import = Ui.Button("Salva MP3…", 125, true), close = Ui.Button("Chiudi", 95), paste = Ui.Button("Incolla link", 105);
    readonly Label status = Ui.Label("");
    readonly ProgressBar progress = new() { Dock = DockStyle.Fill, Visible = false, AccessibleName = L.Text("Avanzamento") };
    /// <summary>
    /// Track parsed by the latest ValidateLink call. ImportAsync reads it as the download source.
    /// </summary>
    Uri? track;
    /// <summary>
    /// Non-null only while ImportAsync runs. It gates the buttons, decides what Close and closing
    /// the window do, and lets late progress reports be ignored.
    /// </summary>
    CancellationTokenSource? active;

    public ImportAudioForm(string initialFolder)
    {
        this.initialFolder = initialFolder; Text = L.Text("Acquisisci da YouTube Music");
        Icon = Ui.AppIcon; StartPosition = FormStartPosition.CenterParent; ClientSize = new(680, 330);
        MinimumSize = new(560, 369); Font = new("Segoe UI", 10); BackColor = Ui.Canvas;
        AutoScaleMode = AutoScaleMode.Dpi; ShowInTaskbar = false; MinimizeBox = false;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new(17, 10, 17, 9) };
        // A height of 0 marks the one row that takes the remaining space, the status row. All the
        // other rows have the fixed pixel heights listed.
        foreach (var height in new[] { 39, 43, 26, 34, 27, 18, 0, 43 })
            root.RowStyles.Add(height == 0 ? new(SizeType.Percent, 100) : new(SizeType.Absolute, height));

        root.Controls.Add(Ui.Label("Acquisisci un brano", false, 19), 0, 0);
        var openRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var open = Ui.YouTubeButton("Apri YouTube Music", 192);
        // UseShellExecute lets the shell open the address in the default browser. If no handler is
        // available, the Win32Exception message is shown in the status line.
        open.Click += (_, _) => { try { Compat.Start(new System.Diagnostics.ProcessStartInfo("https://music.youtube.com/") { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception error) { status.Text = L.Text("Impossibile aprire il browser. ") + error.Message; } };
        openRow.Controls.Add(open); root.Controls.Add(openRow, 0, 1);
        root.Controls.Add(Ui.Label("Copia il link da Condividi in YouTube Music e incollalo qui.", false), 0, 2);
        var linkRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        linkRow.ColumnStyles.Add(new(SizeType.Percent, 100)); linkRow.ColumnStyles.Add(new(SizeType.AutoSize));
        paste.Click += (_, _) => {
            // Empty clipboard text leaves the field unchanged. Setting url.Text raises
            // TextChanged, which runs ValidateLink. ExternalException is raised when the clipboard
            // cannot be opened, for example while another process holds it.
            try { var text = System.Windows.Forms.Clipboard.GetText().Trim(); if (text.Length == 0) { status.Text = L.Text("Nessun link negli appunti."); return; } url.Text = text; url.Focus(); }
            catch (System.Runtime.InteropServices.ExternalException) { status.Text = L.Text("Appunti non disponibili. Usa Ctrl+V nel campo del link."); }
        };
        linkRow.Controls.Add(url, 0, 0); paste.Height = 27; linkRow.Controls.Add(paste, 1, 0); root.Controls.Add(linkRow, 0, 3);
        root.Controls.Add(Ui.Label("Scegli un brano per cui è autorizzato il download.", true, 9), 0, 4);
        root.Controls.Add(progress, 0, 5);
        status.AutoSize = false; status.Dock = DockStyle.Fill; root.Controls.Add(status, 0, 6);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // With right-to-left flow, the first control added sits rightmost, so Save appears to the
        // right of Close.
        buttons.Controls.AddRange([import, close]); root.Controls.Add(buttons, 0, 7);
        Controls.Add(root);

        import.Enabled = false; AcceptButton = import; CancelButton = close;
        url.TextChanged += (_, _) => ValidateLink();
        // While a download runs, this only requests cancellation. The window stays open until the
        // user presses Close again after the operation has finished.
        close.Click += (_, _) => { if (active != null) active.Cancel(); else DialogResult = DialogResult.Cancel; };
        Shown += (_, _) => OfferToolsInstallation();
        import.Click += async (_, _) => await ImportAsync();
        // Closing by any means is refused while an operation is active and triggers its
        // cancellation instead.
        FormClosing += (_, e) => { if (active is { } operation) { e.Cancel = true; operation.Cancel(); } };
    }

    /// <summary>
    /// Null until a save succeeds. Once set, the link field, Paste and Save stay disabled for the
    /// life of the form.
    /// </summary>
    internal string? SavedFile { get; private set; }

    void ValidateLink()
    {
        var valid = YouTubeAudio.TryReadTrack(url.Text, out track, out var message);
        import.Enabled = active is null && SavedFile is null && valid;
        // An empty field shows no error. Otherwise the message from TryReadTrack appears whenever
        // the link is rejected.
        status.Text = valid || url.TextLength == 0 ? "" : message;
    }

    async Task ImportAsync()
    {
        // Stops a second start while one runs, after a save, or when no valid track is stored.
        if (active is not null || SavedFile is not null || track is not { } selectedTrack) return;
        using var operation = new CancellationTokenSource();
        // The progress bar stays hidden until the user has chosen a destination.
        active = operation; progress.Visible = false;
        paste.Enabled = url.Enabled = import.Enabled = false; close.Text = L.Text("Annulla");
        try
        {
            var service = new YouTubeAudio();
            status.Text = L.Text("Ricerca del titolo del brano…"); var name = await service.GetFileName(selectedTrack, operation.Token);
            using var save = new SaveFileDialog
            {
                Title = L.Text("Salva il brano come MP3"), Filter = L.Text("File MP3 (*.mp3)|*.mp3"), FileName = name,
                InitialDirectory = Directory.Exists(initialFolder) ? initialFolder : "", DefaultExt = "mp3",
                AddExtension = true, CheckPathExists = true, OverwritePrompt = true, RestoreDirectory = true,
            };
            // Returning here still runs the finally block, which restores the controls.
            if (save.ShowDialog(this) != DialogResult.OK) { status.Text = L.Text("Salvataggio annullato."); return; }
            if (!Path.GetExtension(save.FileName).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(L.Text("Usa l’estensione .mp3."));
            SetProgress(true, L.Text("Avvio del download…"), 0);
            // Progress raises its callback through the synchronization context captured here, the
            // UI thread. A number switches to a continuous bar, so 42 shows "42%". Null switches
            // to the marquee for conversion and verification.
            var report = new Progress<int?>(value => {
                // Reports are posted asynchronously and can arrive after cancellation, after
                // success or from an older operation. This check drops them so they cannot
                // overwrite the final status.
                if (active != operation || operation.IsCancellationRequested || SavedFile is not null) return;
                if (value is { } percent) SetProgress(false, L.Text("Download del brano: {0}%", percent), percent);
                else SetProgress(true, L.Text("Conversione e verifica del file MP3…"), 0);
            });
            await service.Save(selectedTrack, save.FileName, File.Exists(save.FileName), operation.Token, report);
            SavedFile = save.FileName;
            status.Text = L.Text("MP3 salvato.\n{0}", SavedFile);
            RememberTools(service.Tools);
        }
        catch (OperationCanceledException) { status.Text = L.Text("Acquisizione annullata."); }
        catch (Exception error) { status.Text = L.Text("Acquisizione interrotta.\n{0}", error.Message); }
        finally
        {
            // After a success the link controls stay disabled. After a failure or a cancellation
            // the user can try again.
            active = null; close.Text = L.Text("Chiudi");
            paste.Enabled = url.Enabled = SavedFile is null;
            import.Enabled = SavedFile is null && track is not null;
            progress.Visible = false;
        }
        // The message box opens after the finally block, so the controls are already restored
        // behind it.
        if (SavedFile is not null)
            MessageBox.Show(this, status.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void SetProgress(bool indeterminate, string message, int value = 0)
    {
        progress.Style = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // Only the Value assignment depends on the condition. Visibility and text are always
        // updated. The default range is 0 to 100, so a percent outside it would throw.
        if (!indeterminate) progress.Value = value; progress.Visible = true; status.Text = message;
    }

    void RememberTools(ConversionTools tools)
    {
        // Settings are written only when the recorded tools differ from the ones just used. IO
        // failures do not undo the save; they add a line to the status text shown in the message
        // box.
        try { var settings = Settings.Load(); if (settings.ConfirmedTools != tools) (settings with { ConfirmedTools = tools }).Save(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { status.Text += "\n" + L.Text("Impossibile memorizzare gli strumenti per il prossimo download."); }
    }

    void OfferToolsInstallation()
    {
        try
        {
            var missing = YouTubeAudio.MissingPackages();
            if (missing.Length == 0) return;
            // Maps winget identifiers to display names. Any identifier not listed explicitly is
            // shown as Deno.
            var names = string.Join(", ", missing.Select(package => package switch { "yt-dlp.yt-dlp" => "yt-dlp", "Gyan.FFmpeg" => "FFmpeg", _ => "Deno" }));
            var message = L.Text("Strumenti mancanti: {0}.\n\nVuoi installarli ora con Gestione pacchetti Windows?", names);
            // The default button is No, so pressing Enter declines the installation.
            if (MessageBox.Show(this, message, L.Text("Strumenti di conversione"), MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // /d skips cmd AutoRun commands and /k keeps the terminal open. The & separator runs
            // each install in turn even if an earlier one fails, for example "winget install --id
            // yt-dlp.yt-dlp -e & winget install --id Gyan.FFmpeg -e". The form does not wait for
            // the terminal to finish.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe")) { UseShellExecute = true, Arguments = "/d /k " + string.Join(" & ", missing.Select(package => "winget install --id " + package + " -e")) });
            status.Text = L.Text("Completa l’installazione nel terminale, poi premi Salva MP3.");
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        { status.Text = L.Text("Impossibile avviare l’installazione. ") + error.Message; }
    }
}
