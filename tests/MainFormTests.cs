/*
 * Drives the whole MainForm on the test thread. Each test gets fresh MP3 and MMM folders under a
 * temp dir, with settings saved under a data dir fixed once per run. MP3s and a media file come
 * from ffmpeg. Clicks, selections and column or key events go through public members or
 * reflection, and Application.DoEvents lets handlers run. Modal dialogs are answered by a WinForms
 * timer in Dialogs, because PerformClick blocks until they close. Most assertions read the joined
 * label texts and compare them with Italian strings, so TearDown puts the language back to
 * Italian.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using NUnit.Framework;
// Every test on one STA thread: Mono posts UI continuations through a control bound to the first
// thread that made one, so a form on a later thread would never see them.
[assembly: Apartment(ApartmentState.STA)]
namespace MmmStudio.Tests;

// Drives MainForm on the test thread: folders in a temp dir, settings under XDG_DATA_HOME (Mono's
// LocalApplicationData, read once by Settings), MP3s made with ffmpeg, dialogs answered from a timer.
public class MainFormTests
{
    /// <summary>
    /// data is shared by the whole fixture; work, music and output are replaced before each test.
    /// </summary>
    string data = "", work = "", music = "", output = "";

    /// <summary>
    /// Set only once, because Settings reads the data location a single time; a new value per test
    /// would not be seen.
    /// </summary>
    [OneTimeSetUp]
    public void Data() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", data = Path.Combine(Path.GetTempPath(), "main-data-" + Guid.NewGuid().ToString("N")));

    [OneTimeTearDown]
    public void CleanData() { if (Directory.Exists(data)) Directory.Delete(data, true); }

    [SetUp]
    public void Folders()
    {
        work = Path.Combine(Path.GetTempPath(), "main-" + Guid.NewGuid().ToString("N"));
        music = Directory.CreateDirectory(Path.Combine(work, "music")).FullName;
        output = Directory.CreateDirectory(Path.Combine(work, "out")).FullName;
        // Every test starts from saved settings that point at this test's own MP3 and MMM folders.
        new Settings(music, output, "").Save();
    }

    /// <summary>
    /// Put back to Italian because the settings test switches to English, and later literal-string
    /// assertions expect Italian labels.
    /// </summary>
    [TearDown]
    public void Clean() { L.Language = "it"; Directory.Delete(work, true); }

    [Test]
    public void StartOpensTheLastVisitedFolderOfTheMp3Folder()
    {
        // A last visit is reopened only when it was recorded under the current MP3 root: (music,
        // rock) opens Rock, but (output, rock) falls back to the MP3 folder.
        var rock = Directory.CreateDirectory(Path.Combine(music, "Rock")).FullName;
        (Settings.Load() with { LastVisit = new(music, rock) }).Save();
        using (var form = Open()) Assert.That(Box(form, "Cartella aperta").Text, Is.EqualTo(rock));
        (Settings.Load() with { LastVisit = new(output, rock) }).Save();
        using (var form = Open()) Assert.That(Box(form, "Cartella aperta").Text, Is.EqualTo(music));
    }

    [Test]
    public void SettingsSaveOnlyAvailableFoldersAndSwitchTheLanguage()
    {
        var other = Directory.CreateDirectory(Path.Combine(work, "other")).FullName;
        using var form = Open();
        string refused = "", kept = "";
        // The dialog's first save uses a folder that does not exist. The status is read and the
        // settings file is checked while the dialog stays open, and only then a valid folder and
        // the second language are saved.
        Dialogs(Button(form, "Impostazioni"), dialog =>
        {
            Box(dialog, "Cartella MMM").Text = Path.Combine(work, "missing");
            Button(dialog, "Salva").PerformClick();
            refused = Shown(dialog); kept = Settings.Load().Output;
            Box(dialog, "Cartella MMM").Text = other;
            All(dialog).OfType<ComboBox>().Single().SelectedIndex = 1;
            Button(dialog, "Salva").PerformClick();
        });
        Assert.That(refused, Does.Contain("Scegli una cartella MP3 e una cartella MMM disponibili."));
        Assert.That(kept, Is.EqualTo(output));
        var saved = Settings.Load();
        // Saving folders resets the last visit to the MP3 root itself, and index 1 of the language
        // list stores "en".
        Assert.That((saved.Music, saved.Output, saved.Language, saved.LastVisit), Is.EqualTo((music, other, "en", new FolderVisit(music, music))));
        // After the save, the main window's captions are already in English without being
        // reopened.
        Assert.That(All(form).OfType<Button>().Select(button => button.Text), Does.Contain("Settings").And.Contain("Up one level"));
        Assert.That(One<ListView>(form).Columns[0].Text, Is.EqualTo("Song title"));
    }

    [Test]
    public void FolderListSortsOpensSubfoldersAndRemembersTheVisit()
    {
        Mp3(Path.Combine(music, "a.mp3"), "0.1*sin(2*PI*440*t)", 1, "-metadata title=Zeta -metadata artist=Alfa");
        Mp3(Path.Combine(music, "b.mp3"), "0.1*sin(2*PI*440*t)", 1, "-metadata title=Alba");
        var sub = Directory.CreateDirectory(Path.Combine(music, "Sub")).FullName;
        using var form = Open();
        var list = One<ListView>(form);
        // Each row is shown as "title/artist". A song with no artist tag shows "–", and a folder
        // row has an empty second column.
        string[] rows() => list.Items.Cast<ListViewItem>().Select(item => item.Text + "/" + item.SubItems[1].Text).ToArray();
        Assert.That(rows(), Is.EqualTo(new[] { "[Cartella] Sub/", "Zeta/Alfa", "Alba/–" }));
        Assert.That(Shown(form), Does.Contain("MP3 2  ·  Sottocartelle 1"));
        // The protected OnColumnClick is called through reflection to act like a header click on
        // the title column.
        var sort = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The first click sorts titles in ascending order and the second in descending order, and
        // the folder row stays first each time.
        sort.Invoke(list, [new ColumnClickEventArgs(0)]);
        Assert.That(rows(), Is.EqualTo(new[] { "[Cartella] Sub/", "Alba/–", "Zeta/Alfa" }));
        sort.Invoke(list, [new ColumnClickEventArgs(0)]);
        Assert.That(rows(), Is.EqualTo(new[] { "[Cartella] Sub/", "Zeta/Alfa", "Alba/–" }));

        Select(form, "[Cartella] Sub");
        Assert.That(Shown(form), Does.Contain("Apri la cartella con Invio o doppio clic."));
        Button(form, "Apri cartella").PerformClick();
        Assert.That(Box(form, "Cartella aperta").Text, Is.EqualTo(sub));
        // Opening the empty Sub folder shows the empty-folder message and saves the visit as
        // (music, sub) straight away.
        Assert.That(Shown(form), Does.Contain("Questa cartella non contiene MP3 o sottocartelle."));
        Assert.That(Settings.Load().LastVisit, Is.EqualTo(new FolderVisit(music, sub)));
        Button(form, "Sali di un livello").PerformClick();
        // Going up returns to the MP3 root with its three rows: one folder and two songs.
        Assert.That((Box(form, "Cartella aperta").Text, list.Items.Count), Is.EqualTo((music, 3)));
    }

    [Test]
    public void FolderErrorsShowTheirMessages()
    {
        // A last visit that points at a plain file makes the listing fail with a read error. A
        // visit to a folder that no longer exists shows the "not available" hint instead.
        var file = Path.Combine(music, "plain.txt"); File.WriteAllText(file, "");
        (Settings.Load() with { LastVisit = new(music, file) }).Save();
        using (var form = Open()) Assert.That(Shown(form), Does.Contain("Impossibile leggere la cartella aperta. "));
        (Settings.Load() with { LastVisit = new(music, Path.Combine(music, "gone")) }).Save();
        using (var form = Open())
        {
            Assert.That(Shown(form), Does.Contain("Cartella non disponibile. Sali di un livello."));
            // A file where the settings folder belongs makes the visit's save fail.
            var folder = Path.GetDirectoryName((string)typeof(Settings).GetField("SettingsFile", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)!;
            // The settings directory is moved aside and a file is put in its place, so writing the
            // settings throws.
            Directory.Move(folder, folder + ".kept"); File.WriteAllText(folder, "");
            // The finally block puts the directory back before the assertion, so later tests can
            // still save settings.
            try { Button(form, "Sali di un livello").PerformClick(); }
            finally { File.Delete(folder); Directory.Move(folder + ".kept", folder); }
            Assert.That(Shown(form), Does.Contain("Impossibile memorizzare l’ultima cartella aperta. "));
        }
    }

    [Test]
    public void SearchFindsSongsInSubfoldersAndEscReturnsToTheFolder()
    {
        var deep = Directory.CreateDirectory(Path.Combine(music, "Deep", "Deeper")).FullName;
        Mp3(Path.Combine(deep, "c.mp3"), "0.1*sin(2*PI*440*t)", 1, "-metadata title=\"Notte fonda\" -metadata artist=Luna");
        Mp3(Path.Combine(music, "d.mp3"), "0.1*sin(2*PI*440*t)", 1, "-metadata title=Giorno");
        using var form = Open();
        var search = Box(form, "Cerca per titolo o artista");
        // The first search is cancelled by the next text.
        search.Text = "giorno"; search.Text = "LUNA";
        // Search runs in the background, so Wait pumps messages until the result label appears.
        // The match is not case-sensitive ("LUNA" finds artist Luna), and it reaches the song two
        // folder levels down.
        Assert.That(Wait(() => Shown(form).Contains("Brani trovati: 1")), Shown(form));
        Assert.That(One<ListView>(form).Items.Cast<ListViewItem>().Select(item => item.Text + "/" + item.SubItems[1].Text), Is.EqualTo(new[] { "Notte fonda/Luna" }));
        search.Text = "sole";
        Assert.That(Wait(() => Shown(form).Contains("Nessun brano trovato.")), Shown(form));
        Assert.That(One<ListView>(form).Items, Is.Empty);
        // The Escape key is sent through the protected OnKeyDown. It clears the box and brings
        // back the root listing: d.mp3 and the Deep folder.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [new KeyEventArgs(Keys.Escape)]);
        Assert.That(search.Text, Is.Empty);
        Assert.That(Shown(form), Does.Contain("MP3 1  ·  Sottocartelle 1"));
    }

    [Test]
    public void DoorsOpenGuideEditorImportAndAdminOnlyAfterSignIn()
    {
        Mp3(Path.Combine(music, "a.mp3"), "0.1*sin(2*PI*440*t)", 1, "-metadata title=Uno");
        const string id = "mAiNfOrM_01";
        // The media variable points at the work folder, where the m4a named after the video id is
        // created next.
        Environment.SetEnvironmentVariable("MMMSTUDIO_MEDIA", work);
        using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y -f lavfi -i sine=frequency=440:duration=3 -metadata title=Nuovo {work}/{id}.m4a") { UseShellExecute = false })!) ffmpeg.WaitForExit();
        using var form = Open();
        Select(form, "Uno");
        // Dialogs returns each dialog type it answered, so each button is shown to open exactly
        // one window of the expected type.
        Assert.That(Dialogs(Button(form, "Guida operativa"), dialog => dialog.Close()), Is.EqualTo(new[] { typeof(GuideForm) }));
        string editor = "";
        Assert.That(Dialogs(Button(form, "Editor MIDI"), dialog => { editor = Shown(dialog); dialog.Close(); }), Is.EqualTo(new[] { typeof(MidiEditorForm) }));
        // The editor looks for the selected MP3's same-named MIDI.
        Assert.That(editor, Does.Contain("Ricerca del MIDI con lo stesso nome…").Or.Contain("MIDI omonimo assente."));
        var round = All(form).OfType<Button>().Single(button => button.AccessibleName == L.Text("Area Amministratore"));
        // Closing the sign-in is a cancel, so the administrator area stays shut.
        Assert.That(Dialogs(round, dialog => dialog.Close()), Is.EqualTo(new[] { typeof(LoginForm) }));

        var target = Path.Combine(music, "Nuovo.mp3");
        bool started = false, named = false;
        // The answer callback is called again on every tick while a dialog is on top. The flags
        // started and named make sure the URL is typed and the file name is filled in only once.
        var opened = Dialogs(All(form).OfType<Button>().Single(button => button.Text == "YouTube Music"), dialog =>
        {
            if (dialog is ImportAudioForm import)
            {
                // The import window is closed only after it has a saved file or shows the
                // interrupted message. Until then the ticks leave it open while the save runs.
                if (!started) { started = true; All(import).OfType<TextBox>().First().Text = "https://music.youtube.com/watch?v=" + id; Button(import, "Salva MP3…").PerformClick(); }
                else if (import.SavedFile is not null || Shown(import).Contains("Acquisizione interrotta")) import.Close();
            }
            else if (All(dialog).OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle == ComboBoxStyle.DropDown) is { } name) { if (!named) { named = true; name.Text = target; ((Button)dialog.AcceptButton).PerformClick(); } }
            else dialog.Close();
        });
        Assert.That(opened, Does.Contain(typeof(ImportAudioForm)));
        Assert.That(Shown(form), Does.Contain("MP3 salvato. Nuovo.mp3"));
        // After the import, the new song is listed and already selected under its title tag.
        Assert.That(One<ListView>(form).SelectedItems.Cast<ListViewItem>().Select(item => item.Text), Is.EqualTo(new[] { "Nuovo" }));
    }

    [Test]
    public void AnalysisProposesLanesAndGenerationWritesTheProjectAndMidi()
    {
        var loop = Path.Combine(music, "Loop.mp3");
        Mp3(loop, "0.8*sin(2*PI*60*t)*exp(-25*mod(t\\,0.5))+0.3*sin(2*PI*110*t)", 9);
        // The silent five-second file is used to check the rejection message in the form.
        Mp3(Path.Combine(music, "Quiet.mp3"), "0", 5);
        using var form = Open();
        var generate = Button(form, "Genera MMM / MID");
        generate.PerformClick();
        Assert.That(Shown(form), Does.Contain("Analizza il file prima di generare."));
        Select(form, "Quiet"); Button(form, "Analizza MP3").PerformClick();
        // Analysis runs in the background, so the test waits for the status text instead of
        // reading it right away.
        Assert.That(Wait(() => Shown(form).Contains("Il brano è troppo breve o quasi silenzioso per creare una bozza.")), Shown(form));

        Select(form, "Loop"); Button(form, "Analizza MP3").PerformClick();
        Assert.That(Wait(() => Shown(form).Contains("Analisi completata. Scegli le corsie da salvare.")), Shown(form));
        // The pattern allows 120–129 BPM, a length of 0:08 or 0:09, and a single-digit lane count.
        Assert.That(Shown(form), Does.Match(@"12\d BPM stimati  ·  0:0[89]  ·  \d corsie"));
        var lanes = One<CheckedListBox>(form);
        Assert.That(lanes.CheckedItems.Count, Is.EqualTo(lanes.Items.Count).And.GreaterThan(1));
        // Unchecking the first lane leaves kept as the labels that the written MIDI tracks must
        // match.
        lanes.SetItemChecked(0, false);
        var kept = lanes.CheckedItems.Cast<string>().ToArray();

        string proposed = "";
        // Builds an answer for the file dialog. It records the proposed name, sets a full path in
        // the MMM folder and accepts. Any other dialog is closed, which declines it.
        Action<Form> save(string name) => dialog =>
        {
            if (All(dialog).OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle == ComboBoxStyle.DropDown) is { } box) { proposed = box.Text; box.Text = Path.Combine(output, name); ((Button)dialog.AcceptButton).PerformClick(); }
            else dialog.Close();
        };
        Dialogs(generate, save("Loop.mmm"), () => Shown(form).Contains("Progetto MMM e MIDI salvati."));
        Assert.That(proposed, Is.EqualTo("Loop.mmm"));
        var project = File.ReadAllBytes(Path.Combine(output, "Loop.mmm"));
        // Bytes 0–3 and 8–11 of the project hold the RIFF id and form type, which must read "RIFF"
        // and "SEKD".
        Assert.That(Encoding.ASCII.GetString(project, 0, 4) + Encoding.ASCII.GetString(project, 8, 4), Is.EqualTo("RIFFSEKD"));
        var midi = new MidiDocument(Path.Combine(output, "Loop.mid"));
        Assert.That(midi.Format, Is.EqualTo(1));
        // Each track after the first must render as a lane label "name  ·  n note", in the same
        // order as the lanes still checked.
        Assert.That(midi.Tracks.Skip(1).Select(track => L.Text("{0}  ·  {1} note", track.Name!, track.Notes.Count)), Is.EqualTo(kept));
        var tempo = new NAudio.Midi.MidiFile(Path.Combine(output, "Loop.mid"), false).Events[0].OfType<NAudio.Midi.TempoEvent>().Single();
        Assert.That(tempo.Tempo, Is.InRange(118, 122));

        // Declining to replace an existing .mid writes neither file.
        File.WriteAllText(Path.Combine(output, "Other.mid"), "x");
        // The prompt to replace Other.mid is closed by the save answer, which declines it. So the
        // old .mid stays "x" and no .mmm is written.
        Dialogs(generate, save("Other.mmm"), () => Shown(form).Contains("Salvataggio annullato."));
        Assert.That((File.ReadAllText(Path.Combine(output, "Other.mid")), File.Exists(Path.Combine(output, "Other.mmm"))), Is.EqualTo(("x", false)));

        // Moving the MP3's write time forward makes the form treat the earlier analysis as out of
        // date.
        File.SetLastWriteTimeUtc(loop, DateTime.UtcNow.AddHours(1));
        generate.PerformClick();
        Assert.That(Shown(form), Does.Contain("L’MP3 è cambiato. Ripeti l’analisi."));
    }

    [Test]
    public void PreviewPlaysPausesSeeksAndStopsOnAnotherSelection()
    {
        Mp3(Path.Combine(music, "a.mp3"), "0.3*sin(2*PI*440*t)", 6, "-metadata title=Primo");
        Mp3(Path.Combine(music, "b.mp3"), "0.3*sin(2*PI*330*t)", 6, "-metadata title=Secondo");
        File.WriteAllText(Path.Combine(music, "c.mp3"), "not audio");
        using var form = Open();
        var (play, pause, slider) = (Button(form, "▶  Riproduci"), Button(form, "Ⅱ  Pausa"), One<TrackBar>(form));
        Select(form, "Primo");
        Assert.That(Shown(form), Does.Contain("Preascolto: Primo"));
        play.PerformClick();
        // Playing turns Play off and Pause on, and sets the slider's maximum to the 6-second
        // length.
        Assert.That((play.Enabled, pause.Enabled, slider.Maximum), Is.EqualTo((false, true, 6)));
        Assert.That(Wait(() => slider.Value >= 1, 10), Is.True);
        pause.PerformClick();
        Assert.That((play.Enabled, pause.Enabled), Is.EqualTo((true, false)));
        // Setting the slider while paused seeks, so after one second of playback the position must
        // be 4 or 5.
        slider.Value = 4;
        play.PerformClick();
        // The condition is never true, so this call just pumps messages for one second.
        Wait(() => false, 1);
        Assert.That(slider.Value, Is.InRange(4, 5));
        Select(form, "Secondo");
        // Choosing another song stops playback and resets the controls to position 0.
        Assert.That((play.Enabled, pause.Enabled, slider.Enabled, slider.Value), Is.EqualTo((true, false, false, 0)));
        Select(form, "c");
        play.PerformClick();
        // c.mp3 holds text, so the preview fails to open and the error message appears.
        Assert.That(Wait(() => Shown(form).Contains("Preascolto non disponibile. ")), Shown(form));
    }

    static void Mp3(string path, string expression, double seconds, string tags = "")
    {
        // The path is quoted and the tags come before it, so titles with spaces and other ffmpeg
        // options reach the output file.
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -y -f lavfi -i \"aevalsrc={expression}:s=44100:d={seconds}\" -ac 2 -c:a libmp3lame -b:a 128k {tags} \"{path}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
    }

    /// <summary>
    /// Shows the form and pumps messages once, so its first folder load and layout are done before
    /// the test looks at it.
    /// </summary>
    static MainForm Open() { var form = new MainForm(); form.Show(); Application.DoEvents(); return form; }

    static void Select(Form form, string title)
    {
        var list = One<ListView>(form);
        list.Items.Cast<ListViewItem>().First(item => item.Text == title).Selected = true;
        // DoEvents lets the selection-changed handlers run before the caller reads the status.
        Application.DoEvents();
    }

    static bool Wait(Func<bool> done, int seconds = 60)
    {
        // Pumps messages every 20 ms until done holds or the limit runs out. The final done() call
        // reports which of the two ended the wait.
        for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(20)) Application.DoEvents();
        return done();
    }

    /// <summary>
    /// Clicks the button, hands the topmost dialog to answer on each later timer tick until every dialog
    /// is closed and done holds, and returns the types of the dialogs seen.
    /// </summary>
    static List<Type> Dialogs(Button button, Action<Form> answer, Func<bool>? done = null)
    {
        var seen = new List<Type>(); Form? shown = null; var clock = Stopwatch.StartNew();
        using var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            // A dialog is answered from the tick after it appeared, once its modal loop runs.
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(open => open is not MainForm && open.Visible);
            // The first tick that sees a new top dialog only remembers it. The next tick answers
            // it, once that dialog's modal loop is pumping.
            if (top is null || top != shown) { shown = top; return; }
            seen.Add(top.GetType());
            // After 90 seconds the dialog is closed instead of answered, so a test that hangs
            // still returns.
            if (clock.Elapsed.TotalSeconds < 90) answer(top); else top.Close();
        };
        timer.Start(); button.PerformClick();
        // Waits until only the main window is still open, and until the caller's extra condition
        // holds if one is given.
        Wait(() => Application.OpenForms.Count == 1 && (done is null || done()));
        timer.Stop();
        return seen.Distinct().ToList();
    }

    /// <summary>
    /// Lists each control before its own descendants, at every depth.
    /// </summary>
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
    static T One<T>(Form form) => All(form).OfType<T>().Single();
    /// <summary>
    /// Captions are written in Italian and passed through L.Text, so the lookup still works after
    /// the language is switched.
    /// </summary>
    static Button Button(Form form, string caption) => All(form).OfType<Button>().First(button => button.Text == L.Text(caption));
    static TextBox Box(Form form, string name) => All(form).OfType<TextBox>().First(box => box.AccessibleName == L.Text(name));
    /// <summary>
    /// Joins all label texts with "|", so one Contains check can look across the status and hint
    /// labels.
    /// </summary>
    static string Shown(Form form) => string.Join("|", All(form).OfType<Label>().Select(label => label.Text));
}
