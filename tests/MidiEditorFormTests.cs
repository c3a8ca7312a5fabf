/*
 * Tests MidiEditorForm against a MIDI file rebuilt in a fresh folder before each test. The file
 * has a tempo track and two four-note tracks on channels 1 and 2. The tests cover editing and
 * saving, which tracks play, the same-named MIDI search, and loading a SoundFont and falling back
 * from it. They also cover SoundFont downloads from a local HTTPS server run by python3. A
 * hand-built minimal SF2 is used by the SoundFont and download tests. The editor's audio and MIDI
 * output are read from the files named by the MMMSTUDIO_WAVE_OUT and MMMSTUDIO_MIDI_OUT
 * environment variables.
 */
using NAudio.Midi;
using NUnit.Framework;
namespace MmmStudio.Tests;

// The editor runs as the main window opens it; MIDI output goes to the stand-in's log (MMMSTUDIO_MIDI_OUT).
[Apartment(ApartmentState.STA)]
public class MidiEditorFormTests
{
    /// <summary>
    /// folder is a new temp directory for each test and is deleted in TearDown; midi is its
    /// Song.mid.
    /// </summary>
    string folder = "", midi = "";

    [SetUp]
    public void Song()
    {
        folder = Path.Combine(Path.GetTempPath(), "editor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The data variable points at this test's folder, where the editor's remembered choices
        // are written.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // Mono's WinForms context posts through one static control, made on the first UI thread; an
        // earlier test may have run on an STA thread that has ended, so the control is made again here.
        var post = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        // A new posting control is made only when the current one belongs to another thread.
        if (post?.GetValue(null) is Control { InvokeRequired: true })
        {
            var control = new Control(); control.CreateControl(); post.SetValue(null, control);
        }
        midi = Path.Combine(folder, "Song.mid");
        // Format 1 with 480 ticks per quarter note. The tempo event of 500000 µs per quarter note
        // gives 120 BPM.
        var events = new MidiEventCollection(1, 480);
        events.AddTrack([new TempoEvent(500000, 0), new MetaEvent(MetaEventType.EndTrack, 0, 0)]);
        for (int channel = 1; channel <= 2; channel++)
        {
            var track = events.AddTrack();
            track.Add(new TextEvent("Part " + channel, MetaEventType.SequenceTrackName, 0));
            track.Add(new PatchChangeEvent(0, channel, 0));
            for (int beat = 0; beat < 4; beat++)
            {
                // Each beat gets a note of pitch 60 + channel: 61 on channel 1, 62 on channel 2.
                // Each note lasts 240 ticks, half a beat, and is followed by its off event.
                var on = new NoteOnEvent(beat * 480, channel, 60 + channel, 100, 240);
                track.Add(on); track.Add(on.OffEvent);
            }
            // The end-of-track event sits at tick 1920, four beats, which is 2 seconds at 120 BPM.
            track.Add(new MetaEvent(MetaEventType.EndTrack, 0, 4 * 480));
        }
        MidiFile.Export(midi, events);
    }

    [TearDown]
    public void Clean() => Directory.Delete(folder, true);

    static MidiEditorForm Editor(Settings? settings = null, string? mp3 = null)
    {
        // Without explicit settings, the editor uses whatever is saved; the mp3 argument is left
        // null unless a test needs the same-name search.
        var form = new MidiEditorForm(settings ?? Settings.Load(), mp3);
        form.Show(); Application.DoEvents();
        return form;
    }

    static void Wait(double seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // Pumps messages for a fixed time instead of polling a condition, so timers and posted
        // playback events can fire.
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
            // Three rows: the tempo track and the two note tracks.
            Assert.That(tracks.Items.Count, Is.EqualTo(3));
            tracks.SelectedIndex = 1;
            var track = form.Document!.Tracks[1];
            // Adds one note to the selected track 1, so it has 4 + 1 = 5 notes once saved.
            form.AddNote();
            track.PatchOverride = new MidiPatch(0, 40, false);
            // DoEvents lets the check-change handler run before the range is set and the file is
            // saved.
            tracks.SetItemChecked(2, false); Application.DoEvents();
            form.SetRange(0.5, 1.5);
            // Column 2 accepts integers 0–127, so "128" is refused and the status shows that
            // range.
            Assert.That(form.ValidCell(2, "128"), Is.False);
            Assert.That(form.Status, Is.EqualTo(L.Text("Inserisci un intero da {0} a {1}.", 0, 127)));
            // A .txt target is refused by extension; only the .mid save after it writes the file.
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
            // Reopening restores the unchecked track, the selected row and the 0.5–1.5 range, so
            // these were remembered between the two editors.
            Assert.That(tracks.CheckedIndices.Cast<int>(), Is.EqualTo(new[] { 0, 1 }));
            Assert.That(tracks.SelectedIndex, Is.EqualTo(1));
            Assert.That(All(form).OfType<NumericUpDown>().Where(box => box.DecimalPlaces == 1).Select(box => box.Value), Is.EqualTo(new[] { 0.5m, 1.5m }));
            // ask: false skips the confirmation prompt, and the selected track 1 is removed.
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
        // With the MIDI log set, the editor's MIDI output goes to a text file that the test can
        // read.
        Environment.SetEnvironmentVariable("MMMSTUDIO_MIDI_OUT", log);
        using (var form = Editor())
        {
            form.Open(midi);
            var tracks = All(form).OfType<CheckedListBox>().Single();
            tracks.SetItemChecked(2, false); Application.DoEvents();
            form.Play();
            Assert.That(form.Playing, Is.True);
            // The song lasts 2 s at 120 BPM, so after 2.4 s playback has ended and the end status
            // has been posted.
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
        // The damaged file must not throw; the error is reported and no document is loaded.
        Assert.That(() => form.Open(midi), Throws.Nothing);
        Assert.That(form.Document, Is.Null);
    }

    [Test]
    public void SameNamedMidiIsFoundInTheMmmFolder()
    {
        string music = Path.Combine(folder, "mp3"), output = Path.Combine(folder, "mmm"), mp3 = Path.Combine(music, "Tune.mp3");
        Directory.CreateDirectory(music); File.WriteAllText(mp3, "");
        string Search()
        {
            using var form = Editor(new Settings(music, output, ""), mp3);
            // Polls up to 400 times at 0.01 s, about 4 s, while the status still says the search
            // is running.
            for (int i = 0; i < 400 && form.Status == L.Text("Ricerca del MIDI con lo stesso nome…"); i++) Wait(0.01);
            return form.Status;
        }
        Directory.CreateDirectory(Path.Combine(output, "a", "b"));
        // The MMM folder only has empty subfolders, so nothing matches.
        Assert.That(Search(), Is.EqualTo(L.Text("MIDI omonimo assente. Usa Apri MIDI… per scegliere un altro file.")));
        File.Copy(midi, Path.Combine(output, "a", "b", "Tune.mid"));
        // The search goes down into nested folders of the MMM folder and finds a/b/Tune.mid.
        Assert.That(Search(), Is.EqualTo(L.Text("Aperto: {0}", "Tune.mid")));
        File.Copy(midi, Path.Combine(output, "a", "tune.mid"));
        // A second file, a/tune.mid, differs only in letter case and still counts as the same
        // name, so the result is ambiguous.
        Assert.That(Search(), Is.EqualTo(L.Text("Trovati più MIDI con lo stesso nome. Scegli il file con Apri MIDI…")));
    }

    // A SoundFont with one melodic preset and one kit over a looped 16-bit sine, as MeltySynth reads it.
    static byte[] TinySoundFont()
    {
        // Builds a RIFF chunk: four-byte id, little-endian int32 length, then the joined body. No
        // pad byte is added, and every body here has even length.
        static byte[] Chunk(string id, params byte[][] parts)
        {
            var data = parts.SelectMany(part => part).ToArray();
            return [.. System.Text.Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(data.Length), .. data];
        }
        // A LIST chunk is a chunk whose body starts with a four-byte list type.
        static byte[] List(string type, params byte[][] chunks) => Chunk("LIST", [System.Text.Encoding.ASCII.GetBytes(type), .. chunks]);
        // SoundFont names are fixed 20-byte fields, padded with zero bytes.
        static byte[] Name(string name) => System.Text.Encoding.ASCII.GetBytes(name.PadRight(20, '\0'));
        static byte[] U16(params int[] values) => values.SelectMany(value => BitConverter.GetBytes((ushort)value)).ToArray();
        static byte[] U32(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
        // 4410 frames, 0.1 s at 44 100 Hz, of a sine with a 100-sample period.
        const int Length = 4410;
        // The 46 zero samples after the sample data are the trailing silence that the SF2 format
        // asks for after each sample.
        var samples = Enumerable.Range(0, Length + 46).SelectMany(i => BitConverter.GetBytes((short)(i < Length ? 12000 * Math.Sin(i * 2 * Math.PI / 100) : 0))).ToArray();
        // Preset header: name, preset number 0, bank, first bag index, then three zero int32
        // fields. Bank 128 makes "Tiny Kit" a percussion preset.
        byte[] Preset(string name, int bank, int bag) => [.. Name(name), .. U16(0, bank, bag), .. U32(0, 0, 0)];
        // Sample header: start 0, end, loop start 100, loop end 100 before the end, rate 44100,
        // root key 60, no correction, no link. Type 1 (mono) is set for the real sample, and every
        // field is zero for the terminal EOS.
        byte[] Sample(string name, int end, int loop) => [.. Name(name), .. U32(0, end, loop, end > 0 ? end - 100 : 0, end > 0 ? 44100 : 0), 60, 0, .. U16(0, end > 0 ? 1 : 0)];
        // The pdta lists end each table with a terminal record (EOP, EOI, EOS, final bag and
        // generator). Both presets use generator 41 (instrument) to point at instrument 0. That
        // instrument's generators are 54 (sample mode 1, looping) and 53 (sample 0).
        return Chunk("RIFF", System.Text.Encoding.ASCII.GetBytes("sfbk"),
            List("INFO", Chunk("ifil", U16(2, 1)), Chunk("INAM", Name("Tiny"))),
            List("sdta", Chunk("smpl", samples)),
            List("pdta",
                Chunk("phdr", Preset("Tiny Piano", 0, 0), Preset("Tiny Kit", 128, 1), Preset("EOP", 0, 2)),
                Chunk("pbag", U16(0, 0, 1, 0, 2, 0)), Chunk("pmod", new byte[10]), Chunk("pgen", U16(41, 0, 41, 0, 0, 0)),
                Chunk("inst", Name("Tiny"), U16(0), Name("EOI"), U16(1)), Chunk("ibag", U16(0, 0, 2, 0)), Chunk("imod", new byte[10]),
                Chunk("igen", U16(54, 1, 53, 0, 0, 0)), Chunk("shdr", Sample("Tiny", Length, 100), Sample("EOS", 0, 0))));
    }

    [Test]
    public void SoundFontPlaysIsRememberedAndFallsBack()
    {
        string font = Path.Combine(folder, "tiny.sf2"), wave = Path.Combine(folder, "out.wav"), log = Path.Combine(folder, "midi.log");
        // The wave variable captures the synthesized audio. The MIDI log must stay absent while
        // the SoundFont synthesizer is in use.
        File.WriteAllBytes(font, TinySoundFont());
        Environment.SetEnvironmentVariable("MMMSTUDIO_WAVE_OUT", wave);
        Environment.SetEnvironmentVariable("MMMSTUDIO_MIDI_OUT", log);
        using (var form = Editor())
        {
            form.Open(midi);
            form.LoadSoundFont(font);
            Assert.That(form.Status, Is.EqualTo(L.Text("SoundFont caricato: {0}", "tiny.sf2")));
            All(form).OfType<CheckedListBox>().Single().SelectedIndex = 1;
            var instrument = All(form).OfType<ComboBox>().Single();
            // The first list entry is skipped. After it only the melodic preset is offered; the
            // bank-128 kit is not.
            Assert.That(instrument.Items.Cast<object>().Select(item => item.ToString()).Skip(1), Is.EqualTo(new[] { "Tiny Piano" }));
            instrument.SelectedIndex = 1;
            // Choosing "Tiny Piano" sets the track's patch override to bank 0, program 0, not
            // drum.
            Assert.That(form.Document!.Tracks[1].PatchOverride, Is.EqualTo(new MidiPatch(0, 0, false)));
            form.Play(); Wait(0.6); form.Stop();
            form.Save(midi);
        }
        Environment.SetEnvironmentVariable("MMMSTUDIO_WAVE_OUT", null);
        // The synthesizer's audio went to the wave output, and nothing to the Windows MIDI device.
        using (var reader = new NAudio.Wave.WaveFileReader(wave))
        {
            // More than 0.3 s of audio was written, and a peak above 0.01 shows the sine sample
            // was rendered, not silence.
            Assert.That(reader.TotalTime.TotalSeconds, Is.GreaterThan(0.3));
            float loudest = 0;
            for (float[]? frame; (frame = reader.ReadNextSampleFrame()) != null;) loudest = Math.Max(loudest, frame.Max(Math.Abs));
            Assert.That(loudest, Is.GreaterThan(0.01f), "the SoundFont's samples were heard");
        }
        Assert.That(File.Exists(log), Is.False);
        using (var form = Editor())
        {
            form.Open(midi);
            // A fresh editor on the same data folder loads the SoundFont again, so the choice was
            // remembered.
            Assert.That(form.Status, Is.EqualTo(L.Text("SoundFont caricato: {0}", "tiny.sf2")));
            All(form).OfType<Button>().Single(button => button.Text == L.Text("Usa Windows")).PerformClick();
            Assert.That(form.Status, Is.EqualTo(L.Text("Sintetizzatore Windows")));
            form.Play(); Wait(0.2); form.Stop();
            // Switching back to the Windows synthesizer sends MIDI to the log again, and a Reset
            // line appears there.
            Assert.That(File.ReadAllLines(log), Does.Contain("Reset"));
            // A file that is just "RIFF" cannot be parsed, so loading it shows the error message;
            // the comparison uses only the message's start.
            File.WriteAllText(font, "RIFF");
            form.LoadSoundFont(font);
            Assert.That(form.Status, Does.StartWith(L.Text("Impossibile caricare il SoundFont.\n{0}", "").Trim()));
        }
        Environment.SetEnvironmentVariable("MMMSTUDIO_MIDI_OUT", null);
    }

    // Serves /x/Tiny.sf2, /named (Content-Disposition "Kit Bello.sf2") and /page (not a SoundFont) over HTTPS
    // with a certificate made here, trusted through Mono's user store under XDG_CONFIG_HOME.
    static T OverHttps<T>(string folder, byte[] font, Func<string, T> run)
    {
        // The SoundFont bytes are written to a file that the Python server sends for every path
        // except /page.
        File.WriteAllBytes(Path.Combine(folder, "font.bin"), font);
        // The server binds port 0 so the system picks a free port. It prints that port once, and
        // the test reads it as the first output line.
        File.WriteAllText(Path.Combine(folder, "serve.py"), """
            import http.server, ssl, sys
            class H(http.server.BaseHTTPRequestHandler):
                def do_GET(self):
                    body = open(sys.argv[1], 'rb').read() if self.path != '/page' else b'<html>not a SoundFont</html>'
                    self.send_response(200)
                    if self.path == '/named': self.send_header('Content-Disposition', 'attachment; filename="Kit Bello.sf2"')
                    self.send_header('Content-Length', str(len(body))); self.end_headers(); self.wfile.write(body)
                def log_message(self, *args): pass
            server = http.server.ThreadingHTTPServer(('localhost', 0), H)
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); context.load_cert_chain(sys.argv[2], sys.argv[3])
            server.socket = context.wrap_socket(server.socket, server_side=True)
            print(server.server_address[1], flush=True); server.serve_forever()
            """);
        string Run(string file, string arguments)
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string text = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return text.Trim();
        }
        // A one-day self-signed certificate for localhost, with the matching subjectAltName, and
        // an unencrypted key.
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout {folder}/key.pem -out {folder}/cert.pem");
        // Pointing the config variable at a fixed temp folder moves the ApplicationData folder
        // that holds Mono's certificate store.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "mmmstudio-test-config"));
        string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
        Directory.CreateDirectory(trust);
        // The certificate is stored under its openssl subject hash plus ".0", the file name used
        // for certificate folders of this kind.
        string trusted = Path.Combine(trust, Run("openssl", $"x509 -hash -noout -in {folder}/cert.pem") + ".0");
        File.Copy(Path.Combine(folder, "cert.pem"), trusted, true);
        using var python = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", $"{folder}/serve.py {folder}/font.bin {folder}/cert.pem {folder}/key.pem") { UseShellExecute = false, RedirectStandardOutput = true });
        // The finally block kills the server and removes the stored certificate, even when the
        // test inside fails.
        try { return run("https://localhost:" + python.StandardOutput.ReadLine()); }
        finally { python.Kill(); File.Delete(trusted); }
    }

    [Test]
    public void SoundFontDownloadChecksTheBodyAndPicksAFreeName()
    {
        string banks = Path.Combine(folder, "banks");
        Directory.CreateDirectory(banks);
        var names = OverHttps(folder, TinySoundFont(), server =>
        {
            // /page returns HTML, so the body check fails with InvalidDataException and nothing is
            // written to banks.
            Assert.That(async () => await SoundFontDownload.Save(new(server + "/page"), banks, CancellationToken.None),
                Throws.InstanceOf<InvalidDataException>().With.Message.EqualTo(L.Text("Il link deve scaricare direttamente un file SoundFont .sf2.")));
            Assert.That(Directory.GetFiles(banks), Is.Empty);
            // The name comes first from the URL's last segment, then from Content-Disposition. A
            // name already taken gets " (2)", so the two /named downloads give two files.
            return new[] { "/x/Tiny.sf2", "/named", "/named" }.Select(path =>
            {
                var (font, saved) = SoundFontDownload.Save(new(server + path), banks, CancellationToken.None).GetAwaiter().GetResult();
                // The parsed font has two presets; the terminal EOP record is not counted.
                Assert.That(font.Presets, Has.Count.EqualTo(2));
                return Path.GetFileName(saved);
            }).ToArray();
        });
        Assert.That(names, Is.EqualTo(new[] { "Tiny.sf2", "Kit Bello.sf2", "Kit Bello (2).sf2" }));
        Assert.That(Directory.GetFiles(banks).Select(Path.GetFileName), Is.EquivalentTo(names));
    }

    [Test]
    public void AiSearchDownloadsAndLoadsTheSoundFont()
    {
        string music = Path.Combine(folder, "mp3");
        Directory.CreateDirectory(music);
        string? query = null, browser = Path.Combine(folder, "browser.log");
        Environment.SetEnvironmentVariable("MMMSTUDIO_BROWSER_LOG", browser);
        var status = OverHttps(folder, TinySoundFont(), server =>
        {
            using var form = Editor(new Settings(music, folder, ""));
            form.Open(midi);
            // The search dialog is modal, so PerformClick on the search button blocks. This timer
            // fills in the dialog and submits it from inside that modal loop.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var clock = System.Diagnostics.Stopwatch.StartNew();
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<SoundFontSearchForm>().FirstOrDefault(open => open.Modal) is not { } search) return;
                // After 30 seconds the dialog is closed, so a stuck download cannot hang the test.
                if (clock.Elapsed.TotalSeconds > 30) search.Close();
                // query is set on the first pass, so later ticks do not repeat the clicks while
                // the download runs.
                if (query is not null) return;
                query = All(search).OfType<TextBox>().First().Text;
                All(search).OfType<Button>().Single(button => button.Text == L.Text("Copia richiesta e apri ChatGPT")).PerformClick();
                // Any path other than /page gets the SoundFont body, so /banks/Drums.sf2 downloads
                // it under the name Drums.sf2.
                All(search).OfType<TextBox>().Single(box => box.AccessibleName == L.Text("Link al file SoundFont")).Text = server + "/banks/Drums.sf2";
                All(search).OfType<Button>().Single(button => button.Text == L.Text("Scarica e carica")).PerformClick();
            };
            timer.Start();
            All(form).OfType<Button>().Single(button => button.Text == L.Text("Cerca con AI…")).PerformClick();
            timer.Dispose();
            return form.Status;
        });
        Environment.SetEnvironmentVariable("MMMSTUDIO_BROWSER_LOG", null);
        // The search box was prefilled with the General MIDI instruments query.
        Assert.That(query, Is.EqualTo(L.Text("strumenti General MIDI")));
        Assert.That(File.ReadAllLines(browser), Is.EqualTo(new[] { "https://chatgpt.com/" }), "the browser was sent to the AI site");
        Assert.That(status, Is.EqualTo(L.Text("SoundFont caricato: {0}", "Drums.sf2")));
        // With these settings the download is saved in the MP3 folder.
        Assert.That(File.Exists(Path.Combine(music, "Drums.sf2")), Is.True);
    }
}
