/*
 * Builds the read-only user guide window: a heading, a version line read from the assembly's own
 * metadata, a scrolling rich-text guide built one section at a time, and a bottom row of web links
 * beside a close button. All content is created once in the constructor and nothing updates it
 * afterwards. Sections are appended in call order, each title in bold and each body in the form's
 * regular font. The caret is then reset so the guide opens at its top. The close button's Cancel
 * result also answers Esc.
 */
using System.Reflection;

namespace MmmStudio;

sealed class GuideForm : Form
{
    public GuideForm()
    {
        Text = L.Text("Informazioni e istruzioni d’uso"); Icon = Ui.AppIcon;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new(690, 540);
        MinimumSize = new(490, 380); ShowInTaskbar = false; MinimizeBox = false;
        Font = new("Segoe UI", 10); BackColor = Ui.Canvas;
        AutoScaleMode = AutoScaleMode.Dpi;

        // Four rows: a fixed 46 px heading, a fixed 28 px version line, the guide taking all
        // remaining height, and a fixed 46 px row for links and the close button. Only the guide
        // grows or shrinks when the window is resized.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new(18, 12, 18, 12) };
        root.RowStyles.Add(new(SizeType.Absolute, 46));
        root.RowStyles.Add(new(SizeType.Absolute, 28));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 46));
        root.Controls.Add(Ui.Label("Guida a FT MMM Studio", false, 19), 0, 0);
        var assembly = typeof(GuideForm).Assembly;
        var version = assembly.GetName().Version!.ToString(3);
        // Single demands exactly one AssemblyMetadata entry keyed ReleaseDate. With none, or with
        // two, it throws and the constructor fails before the window exists. The entry's value may
        // itself be null, which the next line turns into an empty string.
        var releaseDate = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "ReleaseDate").Value;
        root.Controls.Add(Ui.Label(L.Text("Versione {0} · Aggiornamento {1}", version, releaseDate ?? ""), true), 0, 1);
        // DetectUrls is off, so any address inside the guide text stays plain text rather than
        // becoming a clickable link.
        var instructions = new RichTextBox { Dock = DockStyle.Fill, Font = Font, ReadOnly = true, BackColor = Color.White, ForeColor = Ui.Ink, BorderStyle = BorderStyle.FixedSingle, ScrollBars = RichTextBoxScrollBars.Vertical, DetectUrls = false, AccessibleName = L.Text("Guida operativa") };
        // The bold font lives as long as the guide: Mono's RichTextBox measures its text with it
        // again when the window is shown.
        var sectionFont = new Font(Font, FontStyle.Bold);
        // Each call sets SelectionFont before AppendText so the appended text takes that font. The
        // title goes on its own line in bold, then the body follows in the form font and ends with
        // a blank line. Both strings go through L.Text before being appended.
        void section(string title, string body)
        {
            instructions.SelectionFont = sectionFont; instructions.AppendText(L.Text(title) + "\n");
            instructions.SelectionFont = Font; instructions.AppendText(L.Text(body) + "\n\n");
        }
        // Sections appear in exactly the order of these calls, so moving or inserting a call
        // changes where that text sits in the guide.
        section("A cosa serve", "FT MMM Studio analizza l’MP3 selezionato e propone corsie MIDI modificabili. Puoi salvarle in un progetto MAGIX Music Maker (.MMM) e in un file MIDI SMF Tipo 1 (.mid). In Impostazioni puoi attivare Dettato per riconoscere più strumenti. Le parti sono stime e le voci riconosciute vengono escluse.");
        section("1. Imposta le cartelle", "Apri Impostazioni, scegli la Cartella MP3 e la Cartella MMM, poi premi Salva. La cartella Music Maker è facoltativa. Usa Sfoglia nella schermata principale per cambiare cartella. Al riavvio ritrovi l’ultima cartella aperta.");
        section("2. Scegli e ascolta il brano", "La lista mostra gli MP3 e le sottocartelle della cartella aperta. Seleziona una sottocartella e premi Apri cartella, Invio o fai doppio clic. Sali di un livello per tornare indietro. Una volta scelto l’MP3, usa Riproduci, Pausa e il cursore per il preascolto.");
        section("Titolo brano", "La lista mostra Titolo brano e Artista, in quest’ordine. Fai clic su un’intestazione per ordinare e fai clic di nuovo per invertire l’ordine. L’Editor MIDI mostra il titolo e l’artista del brano aperto. Se l’artista è assente, compare un trattino.");
        section("Cerca", "Cerca per titolo o artista nella cartella aperta e nelle sue sottocartelle. Cancella il testo o premi Esc per tornare alla lista della cartella.");
        section("3. Analizza l’MP3", "Premi Analizza MP3 e attendi il risultato. Controlla la durata, i BPM stimati e le corsie proposte. Tutte le corsie proposte sono già spuntate. Togli la spunta a quelle che vuoi escludere. Ripeti l’analisi quando scegli un altro file.");
        section("4. Salva il progetto MMM e il file SMF", "Premi Genera MMM / MID. Il nome proposto riprende quello dell’MP3. Puoi cambiare nome e cartella prima di confermare. Al termine trovi il progetto .MMM e il file .mid (SMF Tipo 1) con lo stesso nome e nella stessa cartella.");
        section("5. Apri il progetto MMM o importa il file SMF", "Puoi esportare entrambi i file su un PC privo di Music Maker. Apri il progetto .MMM in MAGIX Music Maker per modificare l’arrangiamento e i suoni. Importa il file .mid in un programma compatibile con SMF Tipo 1 per usare le note, le tracce e il tempo.");
        section("Editor MIDI", "In Editor MIDI, fai clic sul nome di una traccia per modificarla e usa la casella per includerla nell’ascolto, anche durante la riproduzione. Il programma ricorda spunte, traccia attiva e intervallo per ogni file. Con Salva MIDI… scrivi nel file anche le modifiche a strumento, volume e panorama.");
        section("Apri MIDI…", "Se hai selezionato un MP3, Editor MIDI cerca il file .mid con lo stesso nome nella Cartella MMM, accanto all’MP3 e nelle sottocartelle della Cartella MMM. Se la ricerca trova un risultato, lo apre automaticamente. Usa Apri MIDI… per scegliere manualmente un file.");
        section("Spartito", "Spunta le tracce da visualizzare in Spartito e TAB chitarra. Le viste seguono il cursore. La tablatura usa l’accordatura standard e mostra × per le note che non riesce a collocare. Per cancellare una traccia, selezionala e premi Elimina traccia, poi Salva MIDI…");
        section("TAB chitarra", "In Spartito e TAB, trascina per impostare l’intervallo nella pagina visibile. A riproduzione ferma, fai clic destro per aggiungere una nota o per eliminare una nota esistente.");
        section("Accordi nel TAB", "Nel TAB, sopra le note simultanee riconosciute compare la sigla inglese dell’accordo, ad esempio C, Am, G7 o C/E. Le sigle usano le lettere A–G.");
        section("Spartito", "Lo spartito usa teste, gambi, bandierine, punti e legature per indicare la durata. Le durate fuori griglia sono approssimate. Nel TAB chitarra compaiono le sigle inglesi degli accordi e delle note isolate, per esempio C# per Do diesis.");
        section("Cerca SoundFont con AI", "Nel riquadro SoundFont, Cerca con AI… apre ChatGPT e copia la richiesta. Incollala in ChatGPT e poi incolla nell’editor il link HTTPS diretto al file .sf2. Scarica e carica salva il banco nella Cartella MP3 e lo attiva.");
        section("File e collezioni P2P", "In Cerca con AI…, apri File e collezioni P2P. Cerca con AI oppure apri la scheda Ricerca di qBittorrent. Se il programma manca, usa il link ufficiale. Apri un magnet o un .torrent per proporre la Cartella MP3 e scegliere i file della raccolta.");
        section("Posizione nel brano", "Fai clic sulla barra per spostarti o trascina per scegliere un intervallo. Trascina i bordi o modifica i campi Da e A per regolarlo. L’intervallo si ripete durante la riproduzione. La X rossa ripristina il brano intero. La griglia della traccia selezionata segue la posizione e mette in evidenza le note.");
        section("Kit e librerie di strumenti", "Usa Strumento per scegliere un kit sulle tracce di batteria. Il sintetizzatore Windows offre nove kit nel banco standard. Con SoundFont… puoi caricare una libreria .sf2 e scegliere i kit o gli strumenti che contiene. La libreria viene ricordata per ogni MIDI. Salva MIDI… scrive banco e programma. Per riprodurre gli stessi timbri su un altro sistema, carica la stessa libreria. Le tracce sul canale 10 condividono il kit.");
        section("Acquisisci un MP3 da YouTube Music", "Premi YouTube Music, apri il sito e copia il link del brano dal menu Condividi. Torna in FT MMM Studio, premi Incolla link e poi Salva MP3. Se mancano gli strumenti di conversione, l’app propone di installarli. La Cartella MP3 è la destinazione proposta. Puoi cambiare nome e cartella prima di confermare.");
        section("Segui il salvataggio", "Apri il singolo brano e copia il suo link da Condividi. La finestra distingue download, conversione e verifica. Quando vedi MP3 salvato, puoi chiudere. Gli strumenti che hanno completato il salvataggio vengono riutilizzati nei download successivi.");
        section("Area Amministratore", "Premi il pulsante rotondo con l’icona di FT MMM Studio e inserisci la password. Qui puoi consultare la Cartella MP3 usata per i download.");
        // Appending leaves the caret after the last section. Selecting the empty range at position
        // 0 moves it back so the guide opens at its first heading.
        instructions.Select(0, 0); root.Controls.Add(instructions, 0, 2);

        var links = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        // The link column stretches to take spare width while the button column sizes to fit,
        // which keeps the close button at the right edge.
        links.ColumnStyles.Add(new(SizeType.Percent, 100)); links.ColumnStyles.Add(new(SizeType.AutoSize));
        // WrapContents is false, so the three links stay on one line instead of wrapping under
        // each other.
        var linkRow = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Left, WrapContents = false };
        linkRow.Controls.Add(Ui.WebLink(this, "Orbis Labs", "https://www.orbis-labs.example/"));
        linkRow.Controls.Add(Ui.WebLink(this, "Info Music Maker (MAGIX)", Ui.MusicMakerWebsite));
        linkRow.Controls.Add(Ui.WebLink(this, "GeneralUser GS", "https://generaluser-gs.example/generaluser"));
        links.Controls.Add(linkRow, 0, 0);
        var close = Ui.Button("Chiudi", 105);
        close.Anchor = AnchorStyles.Right;
        // A button whose DialogResult is Cancel closes a form shown as a dialog without needing a
        // Click handler. Setting it as CancelButton further down makes Esc do the same.
        close.DialogResult = DialogResult.Cancel;
        links.Controls.Add(close, 1, 0);
        root.Controls.Add(links, 0, 3);
        CancelButton = close;
        Controls.Add(root);
    }
}
