/*
 * A dialog that helps the user get a SoundFont in three ways: copying an AI search request and
 * opening ChatGPT, launching qBittorrent with a search or a torrent source, or downloading a
 * direct HTTPS link. A download goes from Download to SoundFontDownload.Save. Save streams the
 * file to a temporary file in the folder, checks its header, loads it with MeltySynth, then
 * renames it to a free name. The transfer field is the state they share: while it is set, the
 * close button and window closing cancel the download instead of closing. Success fills FontResult
 * and SavedPath and sets DialogResult to OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltySynth;
namespace MmmStudio;

internal sealed class SoundFontSearchForm : Form {
    /// <summary>
    /// Target folder for downloads and torrent saves; Download and torrent sources require it to
    /// exist.
    /// </summary>
    private readonly string folder;
    private readonly TextBox query = new() { Dock = DockStyle.Fill };
    private readonly TextBox link = new() { Dock = DockStyle.Fill };
    private readonly TextBox torrent = new() { Dock = DockStyle.Fill };
    private readonly Label status = Ui.Label("", true, 10f);
    private readonly Button download = Ui.Button("Scarica e carica", 170, true, "↓");
    private readonly Button cancel = Ui.Button("Chiudi", 105, false, "✕");
    private readonly LinkLabel installTorrent;
    /// <summary>
    /// Non-null only while Download is running; the cancel button and FormClosing use it to cancel
    /// rather than close.
    /// </summary>
    private CancellationTokenSource? transfer;

    internal SoundFontSearchForm(string folder, string initialQuery) {
        this.folder = folder;
        Text = L.Text("Cerca SoundFont con AI");
        Icon = Ui.AppIcon;
        Font = new("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(690, 440);
        MinimumSize = new(630, 478);
        ShowInTaskbar = false;
        // Rows in order: caption, query box, the tabs taking the remaining height, the autosized
        // folder note, the status line and the button row.
        TableLayoutPanel page = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new(14) };
        page.RowStyles.Add(new(SizeType.Absolute, 25)); page.RowStyles.Add(new(SizeType.Absolute, 33));
        page.RowStyles.Add(new(SizeType.Percent, 100)); page.RowStyles.Add(new(SizeType.AutoSize));
        page.RowStyles.Add(new(SizeType.Absolute, 38)); page.RowStyles.Add(new(SizeType.Absolute, 41));
        query.Text = initialQuery; query.AccessibleName = L.Text("Strumenti o kit da cercare");
        link.AccessibleName = L.Text("Link al file SoundFont");
        page.Controls.Add(Ui.Label("Strumenti o kit da cercare", false, 10f));
        page.Controls.Add(query);
        TabControl methods = new() { Dock = DockStyle.Fill };
        TabPage direct = new(L.Text("SoundFont diretto")), peerTab = new(L.Text("File e collezioni P2P"));
        methods.TabPages.AddRange([direct, peerTab]);
        page.Controls.Add(methods);
        TableLayoutPanel directPanel = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(8) };
        TableLayoutPanel peerPanel = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(8) };
        direct.Controls.Add(directPanel); peerTab.Controls.Add(peerPanel);
        Button copyPrompt = Ui.Button("Copia richiesta e apri ChatGPT", 270, false, "⌕");
        directPanel.Controls.Add(copyPrompt);
        Label step = Ui.Label("In ChatGPT incolla la richiesta e avvia la ricerca. Poi incolla qui il link diretto al file .sf2.", true, 10f);
        step.MaximumSize = new(520, 0);
        directPanel.Controls.Add(step); directPanel.Controls.Add(link); directPanel.Controls.Add(download);
        Label peerStep = Ui.Label("Cerca file .sf2 e raccolte distribuibili. In qBittorrent, usa la scheda Ricerca con le estensioni di ricerca configurate.", true, 10f);
        peerStep.MaximumSize = new(520, 0);
        peerPanel.Controls.Add(peerStep);
        Button searchP2P = Ui.Button("Cerca in qBittorrent", 200, false, "⌕");
        Button chatGpt = Ui.Button("Cerca torrent con AI", 190, false, "⌕");
        FlowLayoutPanel peerButtons = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        peerButtons.Controls.AddRange([searchP2P, chatGpt]);
        peerPanel.Controls.Add(peerButtons);
        torrent.AccessibleName = L.Text("Link magnet o .torrent");
        peerPanel.Controls.Add(torrent);
        Button openP2P = Ui.Button("Apri link in qBittorrent", 205, true, "↗");
        Button chooseTorrent = Ui.Button("Apri file .torrent…", 180, false, "📂");
        FlowLayoutPanel p2pButtons = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        p2pButtons.Controls.AddRange([openP2P, chooseTorrent]);
        peerPanel.Controls.Add(p2pButtons);
        installTorrent = Ui.WebLink(this, "Scarica qBittorrent dal sito ufficiale", "https://www.qbittorrent.org/download");
        peerPanel.Controls.Add(installTorrent);
        // Rechecked on each switch to the P2P tab, so the install link hides once qBittorrent is
        // found.
        methods.SelectedIndexChanged += (_, _) => {
            if (methods.SelectedTab == peerTab) installTorrent.Visible = QBitTorrent.Find() == null;
        };
        Label note = Ui.Label(L.Text("Cartella MP3: {0}", folder), true, 10f);
        note.MaximumSize = new Size(475, 0); page.Controls.Add(note);
        status.AutoSize = false; status.Height = 37; status.Dock = DockStyle.Fill; page.Controls.Add(status);
        FlowLayoutPanel buttons = new() { AutoSize = true, Dock = DockStyle.Fill }; buttons.Controls.Add(cancel);
        page.Controls.Add(buttons); Controls.Add(page);
        // The {0} placeholder receives the trimmed query text in CopyPrompt.
        copyPrompt.Click += (_, _) => CopyPrompt("Cerca sul web un SoundFont .sf2 per {0}. Indica la licenza, la pagina ufficiale e, se disponibile, un link HTTPS diretto al file .sf2.");
        chatGpt.Click += (_, _) => CopyPrompt("Cerca sul web file SoundFont .sf2 o collezioni di SoundFont per {0} distribuiti legalmente via BitTorrent. Indica la fonte, la licenza e un link magnet o .torrent pubblicato dalla fonte. Riporta solo link che puoi verificare.");
        // A null source means a search: the search text is copied and qBittorrent opens without a
        // link.
        searchP2P.Click += (_, _) => StartTorrent(null);
        openP2P.Click += (_, _) => {
            string value = torrent.Text.Trim();
            // Invalid input only updates the status line; nothing is launched.
            if (QBitTorrent.IsTorrentLink(value)) StartTorrent(value);
            else status.Text = L.Text("Incolla un link magnet valido o un link HTTPS a un file .torrent.");
        };
        chooseTorrent.Click += (_, _) => {
            using OpenFileDialog dialog = new() { Filter = "BitTorrent (*.torrent)|*.torrent", CheckFileExists = true,
                RestoreDirectory = true, InitialDirectory = Directory.Exists(folder) ? folder : "" };
            // A chosen local .torrent path is passed as the source, the same way a pasted link is.
            if (dialog.ShowDialog(this) == DialogResult.OK) StartTorrent(dialog.FileName);
        };
        download.Click += async (_, _) => await Download();
        // During a download the button reads "Annulla" and cancels; otherwise it closes the form.
        cancel.Click += (_, _) => { if (transfer == null) Close(); else transfer.Cancel(); };
        // Closing mid-download cancels the transfer and keeps the form open; the user must close
        // again after Download's finally clears transfer.
        FormClosing += (_, e) => {
            if (transfer == null) return;
            transfer.Cancel(); e.Cancel = true;
        };
    }

    /// <summary>
    /// Set only by a successful Save; stays null after failure or cancellation.
    /// </summary>
    internal SoundFont? FontResult { get; private set; }
    internal string? SavedPath { get; private set; }

    /// <summary>
    /// The prompt is a format string passed through L.Text with the query. Clipboard or browser
    /// errors are shown in the status line, not thrown.
    /// </summary>
    private void CopyPrompt(string prompt) {
        try {
            Clipboard.SetText(L.Text(prompt, query.Text.Trim()));
            // UseShellExecute lets the URL open in the default browser; the process handle is
            // disposed at once.
            ProcessStartInfo site = new("https://chatgpt.com/") { UseShellExecute = true }; Compat.Start(site)?.Dispose();
            status.Text = L.Text("Richiesta copiata.");
        } catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// The executable check comes first. The folder is checked only when a source is given, so a
    /// search works even without an existing folder.
    /// </summary>
    private void StartTorrent(string? source) {
        try {
            string? executable = QBitTorrent.Find();
            installTorrent.Visible = executable == null;
            if (executable == null) status.Text = L.Text("qBittorrent non trovato. Usa il link ufficiale e riprova dopo l’installazione.");
            else if (source != null && !Directory.Exists(folder)) status.Text = L.Text("Imposta una Cartella MP3 disponibile prima di scaricare.");
            else {
                // For example, the query "piano" copies "SoundFont piano sf2".
                if (source == null) Clipboard.SetText("SoundFont " + query.Text.Trim() + " sf2");
                Process.Start(QBitTorrent.LaunchInfo(executable, folder, source))?.Dispose();
                status.Text = L.Text(source == null ? "Ricerca copiata. Incollala nella scheda Ricerca di qBittorrent."
                    : "Controlla in qBittorrent la Cartella MP3 e scegli i file da scaricare.");
            }
        } catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Validates the link and folder, runs Save under a fresh cancellation source, and restores the
    /// controls whatever the outcome.
    /// </summary>
    private async Task Download() {
        // Guards against a second click while a transfer is running.
        if (transfer != null) return;
        if (!Uri.TryCreate(link.Text.Trim(), UriKind.Absolute, out Uri? address) || address.Scheme != Uri.UriSchemeHttps) { status.Text = L.Text("Incolla un link HTTPS diretto al file .sf2."); return; }
        if (!Directory.Exists(folder)) { status.Text = L.Text("Imposta una Cartella MP3 disponibile prima di scaricare."); return; }
        using CancellationTokenSource request = new(); transfer = request;
        // Disables the inputs so the link cannot change during the transfer.
        download.Enabled = link.Enabled = false; cancel.Text = L.Text("Annulla"); status.Text = L.Text("Download del SoundFont in corso…");
        // The results are assigned only if Save completes. The filter treats only our own cancel
        // as a cancellation; an HttpClient timeout is also an OperationCanceledException but falls
        // through to the generic error message.
        try { (FontResult, SavedPath) = await SoundFontDownload.Save(address, folder, request.Token); }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { status.Text = L.Text("Download annullato."); }
        catch (Exception ex) { status.Text = L.Text("SoundFont non scaricato. {0}", ex.Message); }
        finally { transfer = null; download.Enabled = link.Enabled = true; cancel.Text = L.Text("Chiudi"); }
        // Runs after finally; a modal dialog closes with OK on success.
        if (FontResult != null) DialogResult = DialogResult.OK;
    }
}

internal static class SoundFontDownload {
    /// <summary>
    /// One HttpClient is reused for all downloads.
    /// </summary>
    private static readonly HttpClient Client = new();

    /// <summary>
    /// Returns the parsed font and its final path. The finally deletes the temporary file on every
    /// outcome; after a successful move it no longer exists, and File.Delete ignores missing files.
    /// </summary>
    internal static async Task<(SoundFont font, string path)> Save(Uri address, string folder, CancellationToken token) {
        string? temporary = null;
        try {
            // The GUID name keeps concurrent or leftover partial files from colliding; the leading
            // dot and .part mark it as incomplete.
            temporary = Path.Combine(folder, $".{Guid.NewGuid():N}.part");
            using HttpResponseMessage response = await Client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // Non-success status codes throw HttpRequestException before any file is created.
            response.EnsureSuccessStatusCode();
            await using Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            byte[] signature = new byte[12];
            // Throws EndOfStreamException if the body is shorter than 12 bytes.
            await source.ReadExactlyAsync(signature, token).ConfigureAwait(false);
            // A RIFF header holds "RIFF" in bytes 0–3, the chunk size in 4–7 and the form type in
            // 8–11, which must be "sfbk" for a SoundFont.
            if (!signature.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !signature.AsSpan(8, 4).SequenceEqual("sfbk"u8))
                throw new InvalidDataException(L.Text("Il link deve scaricare direttamente un file SoundFont .sf2."));
            // CreateNew fails rather than overwrite; 64 KB buffer with asynchronous I/O.
            await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                // The signature was already consumed from the stream, so it is written first to
                // keep the file complete.
                await output.WriteAsync(signature, token).ConfigureAwait(false);
                await source.CopyToAsync(output, token).ConfigureAwait(false);
            }
            // A full MeltySynth parse on the thread pool; malformed files throw, and the finally
            // removes the temporary file.
            SoundFont loaded = await Task.Run(() => SoundFontSamples.Load(temporary), token).ConfigureAwait(false);
            // The token given to Task.Run only prevents starting, so cancellation during parsing
            // is checked here.
            token.ThrowIfCancellationRequested();
            // Name preference: encoded Content-Disposition name, quoted plain name, the final URI
            // after redirects, then the original URI. For example, ".../banks/Piano.sf2" gives the
            // stem "Piano".
            string fileName = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                ?? response.RequestMessage?.RequestUri?.LocalPath ?? address.LocalPath;
            string stem = Path.GetFileNameWithoutExtension(Path.GetFileName(fileName));
            // Empty stems or stems with invalid characters fall back to "SoundFont".
            if (string.IsNullOrWhiteSpace(stem) || stem.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) stem = "SoundFont";
            // Attempt 0 tries "Piano.sf2", attempt 1 tries "Piano (2).sf2", and so on.
            for (int attempt = 0; ; attempt++) {
                string destination = Path.Combine(folder, attempt == 0 ? $"{stem}.sf2" : $"{stem} ({attempt + 1}).sf2");
                // File.Move without overwrite throws IOException when the destination exists. Only
                // that case retries; other errors propagate.
                try { File.Move(temporary, destination); return (loaded, destination); }
                catch (IOException) when (File.Exists(destination)) { }
            }
        } finally { if (temporary != null) File.Delete(temporary); }
    }
}
