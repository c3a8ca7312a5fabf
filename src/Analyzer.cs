/*
 * Turns an MP3 into a Draft holding tempo, duration and note parts. FromMp3 decodes the file,
 * mixes it to mono and resamples it to 22050 Hz. ReadFeatures then slides a 4096-sample window in
 * 512-sample hops and records one Frame per hop. EstimateTempo scores candidate tempos by
 * autocorrelating a band-onset mix and then searches for the beat phase. Transcribe samples the
 * frames on a half-beat grid to place drum, bass and chord notes, with FollowBass choosing a
 * smooth bass pitch path. Input it rejects is reported as InvalidDataException.
 */
using System.IO;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MmmStudio;
internal static class Analyzer
{
    /// <summary>
    /// One hop is 512 / 22050 ≈ 23.2 ms, the time between frames. The bass range covers MIDI notes
    /// 28 through 55.
    /// </summary>
    private const int Rate = 22050, Hop = 512, Window = 4096, FirstBass = 28, BassCount = 28;
    private const double Step = Hop / (double)Rate;
    /// <summary>
    /// Centers[p] is the equal-tempered frequency of MIDI note p + 21 with A4 = 440 Hz, so
    /// Centers[0] = 27.5 Hz and Centers[48] = 440 Hz.
    /// </summary>
    private static readonly double[] Centers = Enumerable.Range(0, 88)
        .Select(p => 440 * Math.Pow(2, (p + 21 - 69) / 12.0)).ToArray();
    /// <summary>
    /// A Hann window is applied before each FFT to reduce spectral leakage between bins.
    /// </summary>
    private static readonly double[] Taper = Enumerable.Range(0, Window)
        .Select(i => .5 - .5 * Math.Cos(2 * Math.PI * i / (Window - 1))).ToArray();

    /// <summary>
    /// Low, Mid and High are per-bin averages of rising log-magnitude change (spectral flux).
    /// Energy is the window's RMS, Bass is the harmonic salience of each bass pitch, and Chromas
    /// holds 12 pitch-class weights that sum to 1 unless the frame is silent.
    /// </summary>
    private record Frame(float Low, float Mid, float High, float Energy, float[] Bass, float[] Chromas);

    /// <summary>
    /// When estimateOnly is set, the method stops after tempo estimation and returns a Draft with
    /// an empty part list.
    /// </summary>
    public static Draft FromMp3(string path, IProgress<(int, string)>? progress, bool estimateOnly = false)
    {
        progress?.Report((5, "Lettura e analisi dell’MP3…"));
        using var reader = new MediaFoundationReader(path);
        double seconds = reader.TotalTime.TotalSeconds;
        if (seconds is < 2 or > 60 * 60)
            throw new InvalidDataException(L.Text("Scegli un MP3 compreso tra 2 secondi e 60 minuti."));
        ISampleProvider provider = reader.ToSampleProvider();
        // A stereo source is downmixed, a mono source passes through unchanged, and any other
        // channel count is rejected on the next line.
        if (provider.WaveFormat.Channels == 2) provider = new StereoToMonoSampleProvider(provider);
        if (provider.WaveFormat.Channels != 1) throw new InvalidDataException(L.Text("L’analisi supporta MP3 mono e stereo."));
        if (provider.WaveFormat.SampleRate != Rate) provider = new WdlResamplingSampleProvider(provider, Rate);

        List<Frame> frames = ReadFeatures(provider, reader.TotalTime.TotalSeconds, progress);

        // 60 frames is about 1.4 s of audio. The loudness test uses the loudest frame's RMS, so
        // one loud moment is enough to pass.
        if (frames.Count < 60 || frames.Max(f => f.Energy) < .00015f)
            throw new InvalidDataException(L.Text("Il brano è troppo breve o quasi silenzioso per creare una bozza."));

        progress?.Report((67, "Stima del tempo e del battere…"));
        var (bpm, phase) = EstimateTempo(frames);
        // The shorter of the reported length and the span the frames actually cover is used, so
        // later beat counts never reach past the decoded audio.
        double duration = Math.Min(reader.TotalTime.TotalSeconds, frames.Count * Step);
        // Example: 120 BPM over 30 s gives beatSec = 0.5 and count = 60 beats.
        double beatSec = 60.0 / bpm, count = duration / beatSec;
        if (estimateOnly) return new Draft(bpm, duration, new());
        progress?.Report((77, "Ricostruzione delle parti strumentali…"));
        List<Part> parts = Transcribe(frames, phase, beatSec, count);
        if (parts.Count == 0)
            throw new InvalidDataException(L.Text("L’analisi non ha ricavato note strumentali utilizzabili."));
        return new Draft(bpm, duration, parts);
    }

    private static List<Frame> ReadFeatures(ISampleProvider source, double duration, IProgress<(int, string)>? progress)
    {
        int expected = Math.Max(1, (int)(duration / Step)); List<Frame> result = new();
        // Each pass shifts the buffer left by one hop and appends new samples at the end, so the
        // first frames still contain leading zeros. previous holds the prior frame's log
        // magnitudes for the flux calculation.
        float[] rolling = new float[Window], previous = new float[Window / 2];
        var fft = new NAudio.Dsp.Complex[Window]; int last = -1;
        while (true)
        {
            Array.Copy(rolling, Hop, rolling, 0, Window - Hop); int filled = 0;
            // Read may return fewer samples than requested, so the loop keeps reading until the
            // hop is full or the source returns 0.
            while (filled < Hop) { int read = source.Read(rolling, Window - Hop + filled, Hop - filled); if (read == 0) break; filled += read; }
            // A partly filled last hop is zero-padded; a hop with no new samples at all ends the
            // analysis.
            if (filled == 0) break; Array.Clear(rolling, Window - Hop + filled, Hop - filled);
            double rms = 0;
            for (int i = 0; i < Window; i++) { fft[i].X = (float)(rolling[i] * Taper[i]); fft[i].Y = 0; rms += rolling[i] * rolling[i]; }
            // A forward FFT of order 12 covers 2^12 = 4096 points, matching Window. Bin spacing is
            // 22050 / 4096 ≈ 5.38 Hz.
            FastFourierTransform.FFT(true, 12, fft);
            float[] mag = new float[Window / 2]; float low = 0, mid = 0, high = 0;
            for (int i = 1; i < mag.Length; i++)
            {
                mag[i] = MathF.Sqrt(fft[i].X * fft[i].X + fft[i].Y * fft[i].Y);
                float log = MathF.Log(1 + 400 * mag[i]);
                // Only rises in log magnitude count, so decaying sound adds nothing and new onsets
                // stand out.
                float flux = Math.Max(0, log - previous[i]);
                previous[i] = log; double hz = i * Rate / (double)Window;
                // Each divisor is about the number of bins in its band (110 Hz / 5.38 ≈ 20, 1605 /
                // 5.38 ≈ 298, 7100 / 5.38 ≈ 1319), which turns each sum into an average flux per
                // bin.
                if (hz >= 35 && hz < 145) low += flux / 20;
                if (hz >= 145 && hz < 1750) mid += flux / 297;
                if (hz >= 2400 && hz < 9500) high += flux / 1318;
            }
            float[] bass = new float[BassCount]; float[] chromas = new float[12];
            // Each bass pitch sums its fundamental with weaker second and third harmonics read
            // from the spectrum.
            for (int j = 0; j < BassCount; j++) { double hz = Centers[FirstBass + j - 21]; bass[j] = At(mag, hz) + .65F * At(mag, hz * 2) + .26F * At(mag, hz * 3); }
            // MIDI notes 46 to 83 are folded by p % 12 into pitch classes, where 0 is C.
            for (int p = 46; p <= 83; p++) { double hz = Centers[p - 21]; chromas[p % 12] += At(mag, hz) + .2F * At(mag, hz * 2); }
            // The 1e-6 floor avoids dividing by zero, so a silent frame keeps all-zero chromas.
            float total = Math.Max(1e-6F, chromas.Sum()); for (int i = 0; i < 12; i++) chromas[i] /= total;
            result.Add(new(low, mid, high, (float)Math.Sqrt(rms / Window), bass, chromas));
            // Reading progress runs from 5 to 63 percent, and a report is sent only when the
            // whole-number percentage rises.
            int percent = 5 + Math.Min(58, result.Count * 58 / expected);
            if (percent > last) { last = percent; progress?.Report((percent, "Lettura e analisi dell’MP3…")); }
        }
        return result;
    }
    /// <summary>
    /// Linearly interpolates between the two FFT bins around the frequency's fractional bin
    /// position, frequency × 4096 / 22050.
    /// </summary>
    static float At(float[] magnitudes, double frequency)
    {
        double position = frequency * Window / Rate; int i = (int)position;
        return magnitudes[i] + (float)(position - i) * (magnitudes[i + 1] - magnitudes[i]);
    }
    private static (int Bpm, double Phase) EstimateTempo(List<Frame> frames)
    {
        double[] mix = frames.Select(f => .34 * f.Low + .34 * f.Mid + .32 * f.High).ToArray();
        double mean = mix.Average(); var centered = mix.Select(x => x - mean).ToArray();
        double Autocorrelate(double seconds)
        {
            // The lag is counted in frames and the sum is averaged over the overlapping samples.
            // Lags of half the track or more score 0.
            int lag = (int)Math.Round(seconds / Step); if (lag >= centered.Length / 2) return 0;
            double sum = 0; for (int i = lag; i < centered.Length; i++) sum += centered[i] * centered[i - lag]; return sum / (centered.Length - lag);
        }
        // Range(65, 112) tests 65 to 176 BPM. Each score adds correlations at one, two, four and
        // half beats, then scales by up to 20% less the further the tempo is from 112. For
        // example, 176 BPM gets a factor of about 0.80.
        int bestBpm = Enumerable.Range(65, 112).MaxBy(b => { double beat = 60.0 / b; return (.55 * Autocorrelate(beat) + .34 * Autocorrelate(beat * 2) + .25 * Autocorrelate(beat * 4) + .1 * Autocorrelate(beat / 2)) * (1 - .2 * Math.Min(1, Math.Abs(b - 112) / 65.0)); });
        // Tries every frame offset within one beat and keeps the one whose beat grid collects the
        // most low- and mid-band onset. That offset, in seconds, becomes the phase.
        double step = 60.0 / bestBpm; int bestOffset = Enumerable.Range(0, Math.Max(1, (int)Math.Round(step / Step)))
            .MaxBy(offset => { double energy = 0; for (double t = offset * Step; t < (frames.Count - 1) * Step; t += step) { int i = (int)Math.Round(t / Step); energy += frames[i].Low * .65 + frames[i].Mid * .35; } return energy; });
        return (bestBpm, bestOffset * Step);
    }
    private static List<Part> Transcribe(List<Frame> frames, double phase, double beatSec, double count)
    {
        List<Part> parts = new();
        var kick = new List<Note>(); var snare = new List<Note>(); var hat = new List<Note>(); var bass = new List<Note>(); var chords = new List<Note>();
        // Slots quieter than 17% of the 64th-percentile frame energy (never below 1.4e-4) produce
        // no notes.
        double energyGate = Math.Max(14e-5, Quantile(frames.Select(f => f.Energy), .64) * .17);
        float lowGate = Quantile(frames.Select(f => f.Low), .8), midGate = Quantile(frames.Select(f => f.Mid), .82), highGate = Quantile(frames.Select(f => f.High), .69);
        // When the three band gates are tiny together, the track is treated as having no drums and
        // no drum notes are written.
        bool drumSignal = lowGate + midGate + highGate > .007F;
        var global = Enumerable.Range(0, BassCount).Select(j => frames.Average(f => f.Bass[j])).ToArray();
        float registerMax = global.Max();
        // Log-compressed bass salience plus a small bias toward pitches that are strong across the
        // whole track, which steadies the pitch path.
        float[] Features(Frame f) => f.Bass.Select((a, i) => (float)(Math.Log(1 + 1000 * a) + .22 * global[i] / Math.Max(1e-6, registerMax))).ToArray();
        // One slot per half beat, so 60 beats gives 120 slots.
        int slots = (int)Math.Ceiling(count * 2);
        var features = new float[slots][]; for (int a = 0; a < slots; a++) features[a] = Features(Sample(frames, phase + (a * .5 + .21) * beatSec));
        var stable = FollowBass(features);
        bool[] bassActive = new bool[slots];
        for (int a = 0; a < slots; a++)
        {
            double beat = a * .5; if (beat >= count) break;
            var current = Sample(frames, phase + (beat + .11) * beatSec);
            var near = StrongNear(frames, phase + beat * beatSec);
            if (current.Energy < energyGate) continue;
            if (drumSignal)
            {
                // Kicks go on on-beat (even) slots, or on off-beats only when the low band is at
                // least 1.48 times its gate.
                if (near.Low > Math.Max(.002F, lowGate) && (a % 2 == 0 || near.Low > lowGate * 1.48)) Add(kick, beat, .16, 36, 82 + near.Low * 210, count);
                // a % 4 == 2 selects beats 1, 3, 5 and so on, the usual backbeat slots for the
                // snare.
                if (near.Mid > Math.Max(.002F, midGate) && (a % 4 == 2 || near.Mid > midGate * 1.45)) Add(snare, beat, .14, 38, 77 + near.Mid * 230, count);
                // The last half-beat of every four beats (a % 8 == 7) uses pitch 46 instead of 42.
                if (near.High > Math.Max(.0012F, highGate) || (a % 2 == 0 && near.High > highGate * .65)) Add(hat, beat, .10, a % 8 == 7 ? 46 : 42, 59 + near.High * 680, count);
            }
            // The path's pitch counts as sounding only if it carries more than 4.7% of the frame's
            // total bass salience and exceeds a small floor.
            int j = stable[a]; bassActive[a] = current.Bass[j] > Math.Max(.00037F, current.Bass.Sum() * .047F);
            // A bass note starts on each on-beat, or on an off-beat when the pitch changes or the
            // previous slot was silent. It lasts 0.91 beat when the next slot keeps the same
            // pitch, otherwise 0.43.
            if (bassActive[a] && (a % 2 == 0 || a == 0 || j != stable[a - 1] || !bassActive[a - 1])) Add(bass, beat, a % 2 == 0 && a + 1 < stable.Length && j == stable[a + 1] ? .91 : .43, FirstBass + j, 67 + current.Bass[j] * 2600, count);
            if (a % 2 == 0 || near.High > highGate * 1.25)
            {
                int best = 0, third = 0; double score = 0;
                for (int root = 0; root < 12; root++) for (int minor = 0; minor < 2; minor++)
                {
                    int delta = minor == 0 ? 4 : 3;
                    // Scores each major or minor triad by its root, fifth and third chroma
                    // weights. A root that matches the active bass pitch class gets a small bonus.
                    double candidate = current.Chromas[root] + .69 * current.Chromas[(root + 7) % 12] + .59 * current.Chromas[(root + delta) % 12];
                    if (bassActive[a] && root == (FirstBass + j) % 12) candidate += .052;
                    if (candidate > score) { score = candidate; best = root; third = delta; }
                }
                // Voicing: root at MIDI 48 plus the root, the fifth, the octave and the third
                // above the octave. Each successive note starts 0.012 beat later, which gives a
                // slight strum.
                if (score >= .205) { int pitch = 48 + best; foreach (int note in new[] { pitch, pitch + 7, pitch + 12, pitch + third + 12 }) Add(chords, beat + (Array.IndexOf(new[] { pitch, pitch + 7, pitch + 12, pitch + third + 12 }, note) * .012), a % 2 == 0 ? .43 : .31, note, 65 + near.High * 360, count); }
            }
        }
        // Instruments that collected no notes are left out, so a drumless track can yield only
        // Bass and Guitar.
        foreach (var item in new (string, int, List<Note>)[] { ("Cassa", 0, kick), ("Rullante", 3, snare), ("Charleston", 4, hat), ("Bass", 1, bass), ("Guitar", 2, chords) })
            if (item.Item3.Count > 0) parts.Add(new(item.Item1, item.Item2, item.Item3));
        return parts;
    }
    /// <summary>
    /// A Viterbi-style dynamic program chooses one bass pitch per slot. Changing pitch costs 0.25
    /// plus 0.032 per semitone, and a back-pointer table lets the best path be traced backwards
    /// from the highest final score. On ties, the lowest pitch index wins.
    /// </summary>
    private static int[] FollowBass(float[][] features)
    {
        var best = new float[BassCount]; var back = new byte[features.Length, BassCount];
        const float changeCost = .25F, semitoneCost = .032F;
        for (int a = 0; a < features.Length; a++)
        {
            float[] current = new float[BassCount];
            for (int j = 0; j < BassCount; j++)
            {
                float value = float.NegativeInfinity; int previous = 0;
                for (int k = 0; k < BassCount; k++) { float candidate = best[k] - (j == k ? 0 : changeCost + Math.Abs(k - j) * semitoneCost); if (candidate > value) { value = candidate; previous = k; } }
                current[j] = value + features[a][j]; back[a, j] = (byte)previous;
            }
            best = current;
        }
        var stable = new int[features.Length]; int i = Array.IndexOf(best, best.Max());
        for (int a = stable.Length - 1; a >= 0; a--) { stable[a] = i; i = back[a, i]; }
        return stable;
    }
    private static void Add(List<Note> notes, double beat, double length, int pitch, double velocity, double end)
    { if (end - beat > .015) notes.Add(new(beat, Math.Min(end - beat, length), pitch, (int)Math.Clamp(velocity, 45, 114))); }
    /// <summary>
    /// Reads two frames (about 46 ms) later than the requested time, clamped to the first and last
    /// frame.
    /// </summary>
    private static Frame Sample(List<Frame> frames, double time) => frames[Math.Clamp((int)Math.Round(time / Step) + 2, 0, frames.Count - 1)];
    private static (float Low, float Mid, float High) StrongNear(List<Frame> frames, double time)
    {
        float low = 0, mid = 0, high = 0;
        for (int offset = -2; offset <= 2; offset++) { Frame f = Sample(frames, time + offset * Step); low = Math.Max(low, f.Low); mid = Math.Max(mid, f.Mid); high = Math.Max(high, f.High); }
        return (low, mid, high);
    }
    /// <summary>
    /// Uses the lower-index rank, so with 100 values a fraction of 0.8 returns the value at index
    /// 79.
    /// </summary>
    private static float Quantile(IEnumerable<float> values, double fraction) { float[] sorted = values.Order().ToArray(); return sorted[(int)((sorted.Length - 1) * fraction)]; }
}
