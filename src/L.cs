/*
 * Translates interface strings between Italian and English at run time, using one table keyed by
 * the Italian text and a reversed copy keyed by the English text. The current Language value
 * decides which table a lookup uses, and any string missing from that table comes back unchanged.
 * The formatting overload translates a composite template before filling its placeholders. Apply
 * walks a control tree, replacing button, label and form captions and any non-null accessible
 * names with their translations. Because the text already shown on a control is the lookup key,
 * switching languages means setting Language and then running Apply again over the open windows.
 */
namespace MmmStudio;

/// <summary>
/// Static and stateless apart from Language, so every form shares one current language. The two
/// tables are built once, when the type is first used, and the members here only read them
/// afterwards.
/// </summary>
internal static class L
{
    /// <summary>
    /// Only the exact, case-sensitive value "en" selects English. "it" and any other value,
    /// including "EN", an unknown code or null, fall to the Italian branch of Text. Setting it
    /// affects only later lookups: text already placed on controls stays as it is until Apply runs
    /// over those controls again. Strings obtained earlier from Text also stay in the old language.
    /// </summary>
    internal static string Language { get; set; } = "it";

    /// <summary>
    /// Source table, keyed by the Italian text exactly as the code passes it and mapping it to
    /// English. The ordinal comparer means a key must match character for character. Typographic
    /// apostrophes (’), the single ellipsis character (…), doubled spaces around the · separator,
    /// embedded \n line breaks and trailing spaces such as in "Brano YouTube " are all part of the
    /// key, so a plain apostrophe or three dots will miss. Entries with placeholders must carry the
    /// same indexes in both languages, though their order may move: "{0} BPM stimati" becomes
    /// "Estimated {0} BPM". Dialog filter entries keep the pattern after the | unchanged so the
    /// dialog still filters by extension.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["Cerca"] = "Search",
        ["Titolo o artista, anche nelle sottocartelle"] = "Title or artist, including subfolders",
        ["Cerca per titolo o artista"] = "Search by title or artist",
        ["Ricerca MP3 nelle sottocartelle…"] = "Searching MP3 files in subfolders…",
        ["Nessun brano trovato."] = "No songs found.",
        ["Brani trovati: {0}"] = "Songs found: {0}",
        ["Cerca per titolo o artista nella cartella aperta e nelle sue sottocartelle. Cancella il testo o premi Esc per tornare alla lista della cartella."] = "Search by title or artist in the open folder and its subfolders. Clear the text or press Esc to return to the folder list.",
        ["Lo spartito usa teste, gambi, bandierine, punti e legature per indicare la durata. Le durate fuori griglia sono approssimate. Nel TAB chitarra compaiono le sigle inglesi degli accordi e delle note isolate, per esempio C# per Do diesis."] = "The score uses noteheads, stems, flags, dots, and ties to show duration. Off-grid lengths are approximated. Guitar TAB shows English chord and isolated-note names, for example C# for C sharp.",
        ["Artista"] = "Artist",
        ["Titolo brano"] = "Song title",
        ["Artista: {0}"] = "Artist: {0}",
        ["Nessun brano aperto"] = "No song open",
        ["Riproduci"] = "Play",
        ["La lista mostra Titolo brano e Artista, in quest’ordine. Fai clic su un’intestazione per ordinare e fai clic di nuovo per invertire l’ordine. L’Editor MIDI mostra il titolo e l’artista del brano aperto. Se l’artista è assente, compare un trattino."] = "The list shows Song title and Artist, in that order. Click a heading to sort, then click again to reverse the order. The MIDI Editor shows the song title and artist. A dash indicates missing artist information.",
        ["Accordi nel TAB"] = "Chords in TAB",
        ["Nel TAB, sopra le note simultanee riconosciute compare la sigla inglese dell’accordo, ad esempio C, Am, G7 o C/E. Le sigle usano le lettere A–G."] = "In TAB, the English chord symbol appears above recognized simultaneous notes, for example C, Am, G7, or C/E. Chord symbols use the letters A–G.",
        ["SoundFont diretto"] = "Direct SoundFont",
        ["File e collezioni P2P"] = "P2P files and collections",
        ["Cerca file .sf2 e raccolte distribuibili. In qBittorrent, usa la scheda Ricerca con le estensioni di ricerca configurate."] = "Find .sf2 files and collections licensed for sharing. Use qBittorrent’s Search tab with configured search plugins.",
        ["Cerca in qBittorrent"] = "Search in qBittorrent",
        ["Cerca torrent con AI"] = "Find torrents with AI",
        ["Link magnet o .torrent"] = "Magnet or .torrent link",
        ["Apri link in qBittorrent"] = "Open link in qBittorrent",
        ["Apri file .torrent…"] = "Open .torrent file…",
        ["Scarica qBittorrent dal sito ufficiale"] = "Download qBittorrent from the official site",
        ["Cerca sul web file SoundFont .sf2 o collezioni di SoundFont per {0} distribuiti legalmente via BitTorrent. Indica la fonte, la licenza e un link magnet o .torrent pubblicato dalla fonte. Riporta solo link che puoi verificare."] = "Search the web for SoundFont .sf2 files or collections for {0} legally distributed via BitTorrent. Give the source, license, and a magnet or .torrent link published by the source. List only links you can verify.",
        ["Incolla un link magnet valido o un link HTTPS a un file .torrent."] = "Paste a valid magnet link or an HTTPS link to a .torrent file.",
        ["qBittorrent non trovato. Usa il link ufficiale e riprova dopo l’installazione."] = "qBittorrent was not found. Use the official link and try again after installation.",
        ["Ricerca copiata. Incollala nella scheda Ricerca di qBittorrent."] = "Query copied. Paste it into the qBittorrent Search tab.",
        ["Controlla in qBittorrent la Cartella MP3 e scegli i file da scaricare."] = "Check the MP3 folder in qBittorrent and choose the files to download.",
        ["Aggiungi nota qui…"] = "Add note here…",
        ["Tasto (0 = corda a vuoto)"] = "Fret (0 = open string)",
        ["In Cerca con AI…, apri File e collezioni P2P. Cerca con AI oppure apri la scheda Ricerca di qBittorrent. Se il programma manca, usa il link ufficiale. Apri un magnet o un .torrent per proporre la Cartella MP3 e scegliere i file della raccolta."] = "In Search with AI…, open P2P files and collections. Search with AI or open qBittorrent’s Search tab. If qBittorrent is unavailable, use the official link. Open a magnet or .torrent to suggest the MP3 folder and choose files from the collection.",
        ["In Spartito e TAB, trascina per impostare l’intervallo nella pagina visibile. A riproduzione ferma, fai clic destro per aggiungere una nota o per eliminare una nota esistente."] = "In Score and TAB, drag to set the range within the visible page. When playback is stopped, right-click to add a note or delete an existing note.",
        ["Elimina traccia"] = "Delete track",
        ["Eliminare la traccia «{0}»?"] = "Delete track “{0}”?",
        ["Traccia eliminata. Usa Salva MIDI… per conservare la modifica."] = "Track deleted. Use Save MIDI… to keep the change.",
        ["Spartito"] = "Score",
        ["TAB chitarra"] = "Guitar TAB",
        ["Quarti {0}–{1}"] = "Beats {0}–{1}",
        ["Spunta una traccia con note melodiche."] = "Check a track with melodic notes.",
        ["Spunta una traccia con note MIDI."] = "Check a track with MIDI notes.",
        ["Cerca con AI…"] = "Search with AI…",
        ["Cerca SoundFont con AI"] = "Find a SoundFont with AI",
        ["kit di batteria General MIDI"] = "General MIDI drum kits",
        ["strumenti General MIDI"] = "General MIDI instruments",
        ["Strumenti o kit da cercare"] = "Instruments or kits to search for",
        ["Link al file SoundFont"] = "SoundFont file link",
        ["Copia richiesta e apri ChatGPT"] = "Copy prompt and open ChatGPT",
        ["In ChatGPT incolla la richiesta e avvia la ricerca. Poi incolla qui il link diretto al file .sf2."] = "Paste the prompt into ChatGPT and start the search. Then paste the direct .sf2 file link here.",
        ["Cartella MP3: {0}"] = "MP3 folder: {0}",
        ["Cerca sul web un SoundFont .sf2 per {0}. Indica la licenza, la pagina ufficiale e, se disponibile, un link HTTPS diretto al file .sf2."] = "Search the web for a SoundFont .sf2 for {0}. Give the license, the official page, and a direct HTTPS link to the .sf2 file if available.",
        ["Richiesta copiata."] = "Prompt copied.",
        ["Scarica e carica"] = "Download and load",
        ["Incolla un link HTTPS diretto al file .sf2."] = "Paste a direct HTTPS link to the .sf2 file.",
        ["Imposta una Cartella MP3 disponibile prima di scaricare."] = "Set an available MP3 folder before downloading.",
        ["Download del SoundFont in corso…"] = "Downloading SoundFont…",
        ["Download annullato."] = "Download cancelled.",
        ["SoundFont non scaricato. {0}"] = "SoundFont download failed. {0}",
        ["Il link deve scaricare direttamente un file SoundFont .sf2."] = "The link must download a SoundFont .sf2 file directly.",
        ["Spunta le tracce da visualizzare in Spartito e TAB chitarra. Le viste seguono il cursore. La tablatura usa l’accordatura standard e mostra × per le note che non riesce a collocare. Per cancellare una traccia, selezionala e premi Elimina traccia, poi Salva MIDI…"] = "Check the tracks you want to view in Score and Guitar TAB. Both views follow the cursor. TAB uses standard tuning and shows × for notes it cannot place. To delete a track, select it, click Delete track, then click Save MIDI…",
        ["Nel riquadro SoundFont, Cerca con AI… apre ChatGPT e copia la richiesta. Incollala in ChatGPT e poi incolla nell’editor il link HTTPS diretto al file .sf2. Scarica e carica salva il banco nella Cartella MP3 e lo attiva."] = "Under SoundFont, Search with AI… opens ChatGPT and copies the prompt. Paste it into ChatGPT, then paste the direct HTTPS .sf2 file link into the editor. Download and load saves and activates the SoundFont in the MP3 folder.",
        ["Ricerca del MIDI con lo stesso nome…"] = "Looking for a MIDI file with the same name…",
        ["Trovati più MIDI con lo stesso nome. Scegli il file con Apri MIDI…"] = "Several MIDI files have the same name. Choose one with Open MIDI…",
        ["MIDI omonimo assente. Usa Apri MIDI… per scegliere un altro file."] = "No matching MIDI was found. Use Open MIDI… to choose a file.",
        ["Ricerca MIDI interrotta. Usa Apri MIDI… per scegliere il file."] = "The MIDI search could not finish. Use Open MIDI… to choose a file.",
        ["Se hai selezionato un MP3, Editor MIDI cerca il file .mid con lo stesso nome nella Cartella MMM, accanto all’MP3 e nelle sottocartelle della Cartella MMM. Se la ricerca trova un risultato, lo apre automaticamente. Usa Apri MIDI… per scegliere manualmente un file."] = "If you selected an MP3, MIDI Editor looks for a .mid file with the same name in the MMM Folder, beside the MP3, and in the MMM Folder's subfolders. When it finds a match, it opens it automatically. Use Open MIDI… to choose a file manually.",
        ["Kit e librerie di strumenti"] = "Drum kits and instrument libraries",
        ["Usa Windows"] = "Use Windows",
        ["Sintetizzatore Windows"] = "Windows synthesizer",
        ["Apri libreria SoundFont"] = "Open SoundFont library",
        ["Nessun kit nel SoundFont"] = "No drum kits in this SoundFont",
        ["Nessuno strumento melodico nel SoundFont"] = "No melodic instruments in this SoundFont",
        ["Preset salvato ({0})"] = "Saved preset ({0})",
        ["Impossibile caricare il SoundFont.\n{0}"] = "Could not load the SoundFont.\n{0}",
        ["SoundFont non disponibile. Sintetizzatore Windows attivo. {0}"] = "SoundFont unavailable. Using the Windows synthesizer. {0}",
        ["SoundFont caricato: {0}"] = "SoundFont loaded: {0}",
        ["Usa Strumento per scegliere un kit sulle tracce di batteria. Il sintetizzatore Windows offre nove kit nel banco standard. Con SoundFont… puoi caricare una libreria .sf2 e scegliere i kit o gli strumenti che contiene. La libreria viene ricordata per ogni MIDI. Salva MIDI… scrive banco e programma. Per riprodurre gli stessi timbri su un altro sistema, carica la stessa libreria. Le tracce sul canale 10 condividono il kit."] = "Use Instrument to choose a kit on drum tracks. The standard Windows synthesizer bank provides nine kits. Use SoundFont… to load an .sf2 library and choose its kits or instruments. The app remembers the library for each MIDI file. Save MIDI… writes the bank and program. Load the same library to hear the same sounds on another system. Tracks on channel 10 share the kit.",
        ["Azzera intervallo"] = "Clear range",
        ["Azzera intervallo: brano intero"] = "Clear range and play the full song",
        ["Fai clic per spostarti. Trascina per selezionare un intervallo."] = "Click to seek. Drag to select a range.",
        ["Fai clic sulla barra per spostarti o trascina per scegliere un intervallo. Trascina i bordi o modifica i campi Da e A per regolarlo. L’intervallo si ripete durante la riproduzione. La X rossa ripristina il brano intero. La griglia della traccia selezionata segue la posizione e mette in evidenza le note."] = "Click the timeline to seek or drag to choose a range. Drag the handles or edit the From and To fields to adjust it. The selected range repeats during playback. The red X restores the full song. The selected track’s grid follows the playback position and highlights the notes.",
        ["A"] = "To",
        ["Brano intero"] = "Full song",
        ["Da"] = "From",
        ["Fine intervallo"] = "Range end",
        ["Inizio intervallo"] = "Range start",
        ["Intervallo (secondi)"] = "Range (seconds)",
        ["Panorama"] = "Pan",
        ["Posizione nel brano"] = "Song position",
        ["Ripristina"] = "Reset",
        ["In Editor MIDI, fai clic sul nome di una traccia per modificarla e usa la casella per includerla nell’ascolto, anche durante la riproduzione. Il programma ricorda spunte, traccia attiva e intervallo per ogni file. Con Salva MIDI… scrivi nel file anche le modifiche a strumento, volume e panorama."] = "In the MIDI Editor, click a track name to edit it and use its checkbox to include it in playback, even while playing. The app remembers the checkboxes, active track, and range for each file. Save MIDI… writes instrument, volume, and pan changes to the file.",
        ["Accedi"] = "Sign in",
        ["Accesso amministratore"] = "Administrator sign-in",
        ["Acquisisci da YouTube Music"] = "Import from YouTube Music",
        ["Acquisisci un brano"] = "Import a track",
        ["Acquisizione annullata."] = "Import cancelled.",
        ["Acquisizione interrotta."] = "Import stopped.",
        ["Acquisizione interrotta.\n{0}"] = "Import stopped.\n{0}",
        ["Amministratore"] = "Administrator",
        ["Analizza MP3"] = "Analyze MP3",
        ["Analizza il file prima di generare."] = "Analyze the file before creating a project.",
        ["Analizza l’MP3 selezionato per vedere le corsie proposte."] = "Analyze the selected MP3 to see the suggested tracks.",
        ["Analisi MP3 avviata…"] = "Analyzing MP3…",
        ["Analisi completata. Scegli le corsie da salvare."] = "Analysis complete. Choose which tracks to save.",
        ["Analisi interrotta."] = "Analysis stopped.",
        ["Annulla"] = "Cancel",
        ["Appunti non disponibili. Usa Ctrl+V nel campo del link."] = "Clipboard unavailable. Use Ctrl+V in the link field.",
        ["Apri YouTube Music"] = "Open YouTube Music",
        ["Apri cartella"] = "Open folder",
        ["Apri la cartella con Invio o doppio clic."] = "Press Enter or double-click to open the folder.",
        ["Avanzamento"] = "Progress",
        ["Avvio del download…"] = "Starting download…",
        ["Brano YouTube "] = "YouTube track ",
        ["Cartella MMM"] = "MMM folder",
        ["Cartella Music Maker"] = "Music Maker folder",
        ["Cartella aperta"] = "Current folder",
        ["Cartella MP3"] = "MP3 folder",
        ["Cartella non disponibile. Sali di un livello."] = "This folder is unavailable. Go up one level.",
        ["Cartelle predefinite"] = "Default folders",
        ["Cassa"] = "Kick",
        ["Charleston"] = "Hi-hat",
        ["Chiudi"] = "Close",
        ["Completa l’installazione nel terminale, poi premi Salva MP3."] = "Finish installation in the terminal, then click Save MP3.",
        ["Conversione e verifica del file MP3…"] = "Converting and checking the MP3 file…",
        ["Copia il link da Condividi in YouTube Music e incollalo qui."] = "In YouTube Music, copy the link from Share and paste it here.",
        ["Corsie MIDI proposte"] = "Suggested MIDI tracks",
        ["Download e conversione in MP3…"] = "Downloading and converting to MP3…",
        ["Download del brano: {0}%"] = "Downloading track: {0}%",
        ["Errore durante l’acquisizione."] = "An error occurred during import.",
        ["File MP3 e sottocartelle"] = "MP3 files and subfolders",
        ["Genera MMM / MID"] = "Create MMM / MID",
        ["Generazione MMM e MIDI avviata…"] = "Creating the MMM project and MIDI file…",
        ["Generazione interrotta."] = "Project creation stopped.",
        ["Gli strumenti di conversione non sono ancora disponibili. Completa l’installazione e riprova."] = "The conversion tools are unavailable. Complete the installation and try again.",
        ["Guida a FT MMM Studio"] = "FT MMM Studio guide",
        ["Editor MIDI"] = "MIDI editor",
        ["Apri MIDI…"] = "Open MIDI…",
        ["Salva MIDI…"] = "Save MIDI…",
        ["Ferma"] = "Stop",
        ["Aggiungi nota"] = "Add note",
        ["Elimina nota"] = "Delete note",
        ["Traccia MIDI"] = "MIDI track",
        ["Tutte le tracce"] = "All tracks",
        ["Tracce da riprodurre"] = "Tracks to play",
        ["Strumento"] = "Instrument",
        ["Timbro del file"] = "Instrument from file",
        ["Timbro del file ({0})"] = "Instrument from file ({0})",
        ["Batteria · Canale 10"] = "Drums · Channel 10",
        ["Canali MIDI esauriti. Riduci il numero di timbri personalizzati."] = "No free MIDI channels. Reduce the number of custom instruments.",
        ["Note MIDI"] = "MIDI notes",
        ["Inizio (tick)"] = "Start (ticks)",
        ["Durata (tick)"] = "Duration (ticks)",
        ["Nota MIDI"] = "MIDI note",
        ["Una nota contiene valori MIDI non validi."] = "A note contains invalid MIDI values.",
        ["Intensità"] = "Velocity",
        ["Canale"] = "Channel",
        ["Apri un file MIDI per iniziare."] = "Open a MIDI file to get started.",
        ["File MIDI (*.mid;*.midi)|*.mid;*.midi"] = "MIDI files (*.mid;*.midi)|*.mid;*.midi",
        ["Inserisci un intero da {0} a {1}."] = "Enter a whole number from {0} to {1}.",
        ["Aperto: {0}"] = "Opened: {0}",
        ["MIDI salvato: {0}"] = "MIDI saved: {0}",
        ["Usa l’estensione .mid o .midi."] = "Use the .mid or .midi extension.",
        ["Ci sono modifiche da salvare. Vuoi scartarle?"] = "There are unsaved changes. Discard them?",
        ["{0} tick per quarto"] = "{0} ticks per quarter note",
        ["Traccia {0}"] = "Track {0}",
        ["Il file MIDI non contiene eventi da riprodurre."] = "The MIDI file has no events to play.",
        ["Nessuna uscita MIDI disponibile in Windows."] = "No MIDI output is available in Windows.",
        ["Riproduzione MIDI in corso…"] = "Playing MIDI…",
        ["Riproduzione MIDI terminata."] = "MIDI playback complete.",
        ["Riproduzione fermata."] = "Playback stopped.",
        ["Sono supportati i file MIDI SMF Tipo 0 e 1 con risoluzione PPQ."] = "Supports SMF Type 0 and 1 MIDI files with PPQ timing.",
        ["Apri un file .mid o .midi e spunta le tracce da ascoltare. Usa Tutte le tracce per selezionarle o deselezionarle insieme. Seleziona una riga per modificare le note o scegliere uno strumento General MIDI. La batteria usa il canale 10. L’editor ricorda le spunte e la traccia selezionata per ciascun file. Salva il MIDI per conservare i cambi di timbro."] = "Open a .mid or .midi file and check the tracks you want to hear. Use All tracks to select or clear them together. Select a row to edit notes or choose a General MIDI instrument. Drums use channel 10. The editor remembers the playback selection and active track for each file. Save the MIDI file to keep instrument changes.",
        ["Guida operativa"] = "User guide",
        ["Configura Dettato…"] = "Set up Dettato…",
        ["Trascrizione multistrumento in corso…"] = "Transcribing instruments…",
        ["Impossibile avviare Dettato."] = "Could not start Dettato.",
        ["Trascrizione Dettato interrotta. Verifica l’installazione del motore."] = "Dettato transcription stopped. Check the engine installation.",
        ["Vuoi installare Dettato in un ambiente Python dedicato? Serve Python 3.10 o successivo. Il primo utilizzo scarica i modelli."] = "Install Dettato in a dedicated Python environment? Python 3.10 or later is required. The first run downloads the models.",
        ["Versione {0} · Aggiornamento {1}"] = "Version {0} · Updated {1}",
        ["Impossibile aprire il browser. "] = "Could not open the browser. ",
        ["Impossibile avviare l’installazione. "] = "Could not start installation. ",
        ["Impossibile avviare yt-dlp."] = "Could not start yt-dlp.",
        ["Impossibile avviare lo strumento di conversione."] = "Could not start the conversion tool.",
        ["Impossibile memorizzare gli strumenti per il prossimo download."] = "Could not remember the tools for the next download.",
        ["Il file prodotto non contiene una traccia audio MP3 valida."] = "The output file does not contain a valid MP3 audio track.",
        ["Impossibile leggere la cartella aperta. "] = "Could not read the current folder. ",
        ["Impossibile memorizzare l’ultima cartella aperta. "] = "Could not remember the last folder. ",
        ["Impostazioni"] = "Settings",
        ["Incolla il link HTTPS di un singolo brano di YouTube Music o YouTube."] = "Paste the HTTPS link to a single YouTube Music or YouTube track.",
        ["Incolla link"] = "Paste link",
        ["Info Music Maker (MAGIX)"] = "About Music Maker (MAGIX)",
        ["Informazioni e istruzioni d’uso"] = "About and instructions",
        ["La cartella Music Maker è facoltativa. Puoi lasciarla vuota."] = "The Music Maker folder is optional. You can leave it blank.",
        ["La conversione non ha prodotto un MP3. Verifica la disponibilità e le dimensioni del brano."] = "Conversion produced no MP3. Check that the track is available and within the size limit.",
        ["L’analisi non ha ricavato note strumentali utilizzabili."] = "Analysis found no usable instrumental notes.",
        ["L’analisi supporta MP3 mono e stereo."] = "Analysis supports mono and stereo MP3 files.",
        ["L’MP3 è cambiato durante l’analisi. Ripeti l’analisi."] = "The MP3 changed during analysis. Analyze it again.",
        ["L’MP3 è cambiato. Ripeti l’analisi."] = "The MP3 changed. Analyze it again.",
        ["Lettura e analisi dell’MP3…"] = "Reading and analyzing the MP3…",
        ["Licenze"] = "Licenses",
        ["Lingua"] = "Language",
        ["Link del brano"] = "Track link",
        ["MP3 salvato. "] = "MP3 saved. ",
        ["MP3 salvato.\n{0}"] = "MP3 saved.\n{0}",
        ["Modello di progetto mancante."] = "Project template is missing.",
        ["Modello di progetto non valido."] = "Project template is invalid.",
        ["Nessun link negli appunti."] = "No link in the clipboard.",
        ["Password errata. Riprova."] = "Incorrect password. Try again.",
        ["Posizione del preascolto"] = "Preview position",
        ["Preascolto non disponibile. "] = "Preview unavailable. ",
        ["Preascolto: "] = "Preview: ",
        ["Progetto Music Maker (*.mmm)|*.mmm"] = "Music Maker project (*.mmm)|*.mmm",
        ["Questa cartella non contiene MP3 o sottocartelle."] = "This folder contains no MP3 files or subfolders.",
        ["Questo link apre un album o una playlist. Apri il singolo brano e copia il suo link da Condividi."] = "This link opens an album or playlist. Open the individual track and copy its link from Share.",
        ["Ricerca del titolo del brano…"] = "Looking up the track title…",
        ["Ricostruzione delle parti strumentali…"] = "Reconstructing instrumental parts…",
        ["Rullante"] = "Snare",
        ["Sali di un livello"] = "Up one level",
        ["Salva"] = "Save",
        ["Salva MP3…"] = "Save MP3…",
        ["Salva il brano come MP3"] = "Save the track as MP3",
        ["Salva il progetto Music Maker"] = "Save Music Maker project",
        ["Salvataggio annullato."] = "Save cancelled.",
        ["Scegli la cartella MMM"] = "Choose the MMM folder",
        ["Scegli la cartella MP3"] = "Choose the MP3 folder",
        ["Scegli un MP3 compreso tra 2 secondi e 60 minuti."] = "Choose an MP3 between 2 seconds and 60 minutes long.",
        ["Scegli un brano per cui è autorizzato il download."] = "Choose a track you are authorized to download.",
        ["Scegli una cartella MP3 disponibile."] = "Choose an available MP3 folder.",
        ["Scegli una cartella MP3 e una cartella MMM disponibili."] = "Choose available MP3 and MMM folders.",
        ["Seleziona un MP3"] = "Select an MP3",
        ["Seleziona un MP3."] = "Select an MP3.",
        ["Seleziona un MP3 dalla Cartella MP3."] = "Select an MP3 from the MP3 folder.",
        ["Sfoglia…"] = "Browse…",
        ["Stima del tempo e del battere…"] = "Estimating tempo and beat…",
        ["Strumenti di conversione"] = "Conversion tools",
        ["Strumenti mancanti: {0}.\n\nVuoi installarli ora con Gestione pacchetti Windows?"] = "Missing tools: {0}.\n\nInstall them now with Windows Package Manager?",
        ["Struttura MMM attesa assente nel modello."] = "The expected MMM structure is missing from the template.",
        ["Il brano è troppo breve o quasi silenzioso per creare una bozza."] = "The track is too short or too quiet to create a draft.",
        ["Usa l’estensione .mmm per il nome del progetto."] = "Use the .mmm extension for the project name.",
        ["Usa l’estensione .mp3."] = "Use the .mp3 extension.",
        ["▶  Riproduci"] = "▶  Play",
        ["Ⅱ  Pausa"] = "Ⅱ  Pause",
        ["[Cartella] {0}"] = "[Folder] {0}",
        ["{0}  ·  {1} note"] = "{0}  ·  {1} notes",
        ["MP3 {0}  ·  Sottocartelle {1}"] = "MP3 {0}  ·  Subfolders {1}",
        ["{0} BPM stimati  ·  {1}  ·  {2} corsie"] = "Estimated {0} BPM  ·  {1}  ·  {2} tracks",
        ["Progetto MMM e MIDI salvati."] = "MMM project and MIDI file saved.",
        ["Sostituire il file MIDI esistente?\n{0}"] = "Replace the existing MIDI file?\n{0}",
        ["Impossibile ripristinare il progetto dopo un errore di salvataggio. Cartella di recupero: {0}"] = "Could not restore the project after a save error. Recovery folder: {0}",
        ["Generazione completata.\n\n{0}\n{1}\n\nCorsie: {2}\nTempo: {3} BPM"] = "Export complete.\n\n{0}\n{1}\n\nTracks: {2}\nTempo: {3} BPM",
        ["A cosa serve"] = "What it does",
        ["FT MMM Studio analizza l’MP3 selezionato e propone corsie MIDI modificabili. Puoi salvarle in un progetto MAGIX Music Maker (.MMM) e in un file MIDI SMF Tipo 1 (.mid). In Impostazioni puoi attivare Dettato per riconoscere più strumenti. Le parti sono stime e le voci riconosciute vengono escluse."] = "FT MMM Studio analyzes the selected MP3 and suggests editable MIDI tracks. Save them as a MAGIX Music Maker project (.MMM) and an SMF Type 1 MIDI file (.mid). Enable Dettato in Settings to recognize more instruments. Parts are estimates and recognized vocal tracks are excluded.",
        ["1. Imposta le cartelle"] = "1. Set up folders",
        ["Apri Impostazioni, scegli la Cartella MP3 e la Cartella MMM, poi premi Salva. La cartella Music Maker è facoltativa. Usa Sfoglia nella schermata principale per cambiare cartella. Al riavvio ritrovi l’ultima cartella aperta."] = "Open Settings, choose the MP3 and MMM folders, then click Save. The Music Maker folder is optional. Use Browse on the main screen to change folders. The last folder you opened is restored when you restart the app.",
        ["2. Scegli e ascolta il brano"] = "2. Choose and preview the track",
        ["La lista mostra gli MP3 e le sottocartelle della cartella aperta. Seleziona una sottocartella e premi Apri cartella, Invio o fai doppio clic. Sali di un livello per tornare indietro. Una volta scelto l’MP3, usa Riproduci, Pausa e il cursore per il preascolto."] = "The list shows the MP3 files and subfolders in the current folder. Select a subfolder and click Open folder, press Enter, or double-click it. Use Up one level to go back. Once you select an MP3, use Play, Pause, and the slider to preview it.",
        ["3. Analizza l’MP3"] = "3. Analyze the MP3",
        ["Premi Analizza MP3 e attendi il risultato. Controlla la durata, i BPM stimati e le corsie proposte. Tutte le corsie proposte sono già spuntate. Togli la spunta a quelle che vuoi escludere. Ripeti l’analisi quando scegli un altro file."] = "Click Analyze MP3 and wait for the results. Review the duration, estimated BPM, and suggested tracks. All suggested tracks are selected. Clear the ones you want to exclude. Run the analysis again when you choose a different file.",
        ["4. Salva il progetto MMM e il file SMF"] = "4. Save the MMM project and SMF file",
        ["Premi Genera MMM / MID. Il nome proposto riprende quello dell’MP3. Puoi cambiare nome e cartella prima di confermare. Al termine trovi il progetto .MMM e il file .mid (SMF Tipo 1) con lo stesso nome e nella stessa cartella."] = "Click Create MMM / MID. The suggested name comes from the MP3. You can change the name and folder before confirming. The .MMM project and .mid file (SMF Type 1) share the same name and folder.",
        ["5. Apri il progetto MMM o importa il file SMF"] = "5. Open the MMM project or import the SMF file",
        ["Puoi esportare entrambi i file su un PC privo di Music Maker. Apri il progetto .MMM in MAGIX Music Maker per modificare l’arrangiamento e i suoni. Importa il file .mid in un programma compatibile con SMF Tipo 1 per usare le note, le tracce e il tempo."] = "You can export both files on a PC without Music Maker. Open the .MMM project in MAGIX Music Maker to edit the arrangement and sounds. Import the .mid file into an SMF Type 1 compatible app to use the notes, tracks, and tempo.",
        ["Acquisisci un MP3 da YouTube Music"] = "Import an MP3 from YouTube Music",
        ["Premi YouTube Music, apri il sito e copia il link del brano dal menu Condividi. Torna in FT MMM Studio, premi Incolla link e poi Salva MP3. Se mancano gli strumenti di conversione, l’app propone di installarli. La Cartella MP3 è la destinazione proposta. Puoi cambiare nome e cartella prima di confermare."] = "Click YouTube Music, open the site, and copy the track link from Share. Return to FT MMM Studio, click Paste link, and then Save MP3. If any conversion tools are missing, the app offers to install them. The MP3 folder is suggested by default. You can change the name and folder before confirming.",
        ["Segui il salvataggio"] = "Follow the import",
        ["Apri il singolo brano e copia il suo link da Condividi. La finestra distingue download, conversione e verifica. Quando vedi MP3 salvato, puoi chiudere. Gli strumenti che hanno completato il salvataggio vengono riutilizzati nei download successivi."] = "Copy the individual track link. The window shows download, conversion, and verification. Close it once you see MP3 saved. The tools that completed the save are reused on future downloads.",
        ["Area Amministratore"] = "Administrator area",
        ["Premi il pulsante rotondo con l’icona di FT MMM Studio e inserisci la password. Qui puoi consultare la Cartella MP3 usata per i download."] = "Click the round FT MMM Studio icon and enter the password. Here you can see which MP3 folder is used for downloads.",
    };

    /// <summary>
    /// Reverse table, built from English by swapping each pair, so an English caption can be turned
    /// back into Italian when the user switches back. It must stay declared after English. Static
    /// field initializers run in textual order, and placed above, it would find English still null
    /// and throw. ToDictionary throws on a duplicate key, so if two Italian entries ever shared one
    /// English translation, the type initializer would fail and every call into this class would
    /// throw. Each English value added to the table must therefore be unique. The same ordinal
    /// comparer keeps lookups exact in both directions.
    /// </summary>
    private static readonly Dictionary<string, string> Italian = English
        .ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.Ordinal);

    /// <summary>
    /// Returns the translation of an exact source string for the current language, or the input
    /// itself when no entry matches. Unknown text, user data such as file names, and text already
    /// in the target language therefore pass through untouched. Lookups go one way per language:
    /// English mode translates Italian keys, and Italian mode translates English keys back to their
    /// Italian source. Callers must not pass null, since dictionary lookup rejects a null key with
    /// ArgumentNullException.
    /// </summary>
    internal static string Text(string value)
    {
        // With Language "en", "Annulla" is found in English and yields "Cancel", while "Cancel" is
        // not an Italian key and is returned as "Cancel". With Language "it", "Cancel" is found in
        // Italian and yields "Annulla", and "Annulla" comes back as itself. This keeps repeated
        // calls stable: a string already in the current language is left alone unless it also
        // happens to be a key of the table in use. Apply can therefore run more than once over the
        // same controls.
        return Language == "en"
            ? English.GetValueOrDefault(value, value)
            : Italian.GetValueOrDefault(value, value);
    }

    /// <summary>
    /// Formatting overload for entries with {0}-style placeholders. The template is looked up
    /// before formatting, so callers must pass the untouched source template; a pre-built sentence
    /// never matches a key. Example: in English, Text("Brani trovati: {0}", 12) finds "Songs found:
    /// {0}" and returns "Songs found: 12", and in Italian the same call returns "Brani trovati:
    /// 12". A template with no entry is still formatted as given. A call with only a string
    /// argument binds to the first overload instead, so "{0} tick per quarto" passed alone comes
    /// back with a literal {0}.
    /// </summary>
    internal static string Text(string template, params object[] values)
    {
        // string.Format uses the thread's current culture for numbers and dates, not Language, so
        // a decimal value such as a tempo gets that culture's decimal separator whichever language
        // is chosen. It throws FormatException if the translated template has unbalanced braces or
        // refers to an index beyond the values passed. For this reason both sides of each entry
        // must use the same placeholder indexes.
        return string.Format(Text(template), values);
    }

    /// <summary>
    /// Translates a control and everything it contains, in place. It is meant to run after a form
    /// is built and again after Language changes. It reads each control's current Text as the key,
    /// so it turns Italian captions into English and English captions back into Italian. Captions
    /// with no table entry are left as they are. Composed text such as "Brani trovati: 12" or a
    /// file name shown in a label is not a key, so it keeps its old language until the code that
    /// set it formats it again through Text.
    /// </summary>
    internal static void Apply(System.Windows.Forms.Control control)
    {
        // Only controls derived from ButtonBase (buttons, check boxes, radio buttons), labels
        // (including link labels) and forms have their Text replaced. The Text of any other
        // control, such as a text box holding typed input or a panel, is not touched here.
        if (control is System.Windows.Forms.ButtonBase or System.Windows.Forms.Label or System.Windows.Forms.Form)
        {
            // For a form, Text is the window title, so titles are translated along with captions.
            // The assignment runs even when the lookup returns the same string.
            control.Text = Text(control.Text);
        }

        // Accessible names are translated for every control type, not just the three above. Screen
        // readers therefore hear the current language even on controls whose visible Text this
        // method leaves alone. The property pattern skips a null name, which keeps the
        // null-rejecting lookup in Text from throwing for controls whose accessible name was never
        // set.
        if (control.AccessibleName is { } accessibleName)
        {
            // The exact-match rule applies here too: a name built at run time, or one that differs
            // from its table entry by a single character, is kept unchanged.
            control.AccessibleName = Text(accessibleName);
        }

        // The walk is depth-first, parent before children, over each level's Controls collection.
        // One call on a form therefore reaches controls nested inside panels, group boxes and tab
        // pages at any depth. Only controls that sit in a Controls collection somewhere below the
        // starting control are reached.
        foreach (System.Windows.Forms.Control child in control.Controls)
        {
            // A child whose own Text is skipped, such as a panel or group box, still has its
            // accessible name translated and its children passed through this same call.
            Apply(child);
        }
    }
}
