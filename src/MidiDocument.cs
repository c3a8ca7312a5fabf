/*
 * Loads a standard MIDI file through NAudio and accepts only format 0 or 1 files with quarter-note
 * timing. Each track becomes a Track that pairs note-on and note-off events into editable notes.
 * The title and artist come from "Label: value" text events, and the title falls back to the first
 * track's sequence name. Tempo, time and key signature events from every track are collected and
 * sorted, and they drive the tick-to-seconds conversion. RenderTracks is the one path shared by
 * saving (ToEvents, then Save) and previewing (PlaybackCues). It applies the patch, volume and pan
 * overrides and moves overridden melodic channels onto free channels.
 */
using NAudio.Midi;
using System.ComponentModel;

namespace MmmStudio;

sealed class MidiDocument
{
    /// <summary>
    /// Tempo map built once from the tempo events of all tracks; SecondsAt and TickAt delegate to
    /// it.
    /// </summary>
    private readonly MidiTempoMap timing;
    /// <summary>
    /// Tempo, time signature and key signature events from every track, sorted by tick. AddTiming
    /// rebuilds the first exported track from them, and DurationSeconds reads the last one.
    /// </summary>
    private readonly MidiEvent[] timingEvents;
    /// <summary>
    /// Set by the first successful RemoveTrack. Once set, ToEvents gathers all timing into the
    /// first exported track, because the removed track may have been the one holding it.
    /// </summary>
    private bool tracksRemoved;

    internal int Format { get; }
    internal int Division { get; }
    internal string? SongTitle { get; }
    internal string? SongArtist { get; }
    internal List<Track> Tracks { get; } = [];

    internal MidiDocument(string path)
    {
        var file = new MidiFile(path, false);
        Format = file.FileFormat;
        Division = file.DeltaTicksPerQuarterNote;
        // Rejects format 2 and any division outside 1 to 32767. In SMF, a division with the high
        // bit set means SMPTE timing rather than ticks per quarter note.
        if ((Format is 0 or 1) is false || Division is < 1 or > 0x7fff)
        {
            throw new InvalidDataException(L.Text("Sono supportati i file MIDI SMF Tipo 0 e 1 con risoluzione PPQ."));
        }
        for (int i = 0; i < file.Tracks; i++)
        {
            Tracks.Add(new Track(i, file.Events[i], Format));
        }
        // This sequence is lazy and is enumerated twice, once for text and once for timing. It
        // runs through the tracks in file order, so FindTag returns the earliest matching tag.
        IEnumerable<MidiEvent> allEvents = Enumerable.Range(0, file.Tracks).SelectMany(index => file.Events[index]);
        var text = allEvents
            .OfType<TextEvent>()
            .Where(evt => evt.MetaEventType == MetaEventType.TextEvent)
            .ToArray();
        string? tagTitle = FindTag(text, "Title", "Titolo");
        string? firstTitle = file.Tracks == 0
            ? null
            : SongInfo.Clean(file.Events[0].OfType<TextEvent>().FirstOrDefault(evt =>
                evt.MetaEventType == MetaEventType.SequenceTrackName)?.Text);
        SongTitle = tagTitle ?? firstTitle;
        SongArtist = FindTag(text, "Artist", "Artista", "Performer");
        timingEvents = allEvents
            .Where(IsTimingEvent)
            .OrderBy(evt => evt.AbsoluteTime)
            .ToArray();
        timing = new MidiTempoMap(Division, timingEvents.OfType<TempoEvent>());
    }

    /// <summary>
    /// Splits each text at its first colon, trims the label and compares it case-insensitively with
    /// the given labels. For example, "artist : Foo" matches "Artist", and the value becomes
    /// SongInfo.Clean(" Foo"). A colon at index 0 is ignored. When Clean yields null the scan
    /// continues, so the first usable value wins.
    /// </summary>
    private static string? FindTag(IEnumerable<TextEvent> text, params string[] labels)
    {
        foreach (var item in text)
        {
            int colon = item.Text.IndexOf(':');
            if (colon > 0 && labels.Contains(item.Text[..colon].Trim(), StringComparer.OrdinalIgnoreCase)
                && SongInfo.Clean(item.Text[(colon + 1)..]) is { } value)
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Without removals, each rendered track is added as it is. After a removal, the first rendered
    /// track receives every timing event through AddTiming, and later tracks have theirs stripped,
    /// so each tempo change appears exactly once.
    /// </summary>
    internal MidiEventCollection ToEvents()
    {
        var events = new MidiEventCollection(Format, Division);
        foreach (var track in RenderTracks(Tracks))
        {
            if (!tracksRemoved)
            {
                events.AddTrack(track);
                continue;
            }
            if (events.Tracks == 0)
            {
                events.AddTrack(AddTiming(track));
                continue;
            }
            events.AddTrack(track.Where(evt => IsTimingEvent(evt) is false).ToList());
        }
        // Reached when nothing was rendered, for example after every track was removed. The file
        // then keeps one track with the timing events, the tags and an end marker.
        if (events.Tracks == 0)
        {
            events.AddTrack(AddTiming([]));
        }
        return events;
    }

    /// <summary>
    /// Does nothing for a track that is not in the list. The remaining tracks are renumbered from
    /// 1, so removing track 2 of 3 turns the old track 3 into track 2.
    /// </summary>
    internal void RemoveTrack(Track track)
    {
        if (Tracks.Remove(track) is false)
        {
            return;
        }
        tracksRemoved = true;
        for (int i = 0; i < Tracks.Count; i++)
        {
            Tracks[i].Number = i + 1;
        }
    }

    /// <summary>
    /// The track's own timing events and end markers are dropped before the merge, since
    /// timingEvents already holds every timing event. OrderBy is stable, so at equal ticks the
    /// timing events stay ahead of the track's events. Title and artist tags are added at tick 0
    /// only when missing, so tags stored on a removed track survive. The second Insert at index 0
    /// places Artist before Title.
    /// </summary>
    private IList<MidiEvent> AddTiming(IList<MidiEvent> events)
    {
        var combined = timingEvents
            .Concat(events.Where(evt => IsTimingEvent(evt) is false
                && MidiEvent.IsEndTrack(evt) is false))
            .OrderBy(evt => evt.AbsoluteTime)
            .ToList();
        var text = combined.OfType<TextEvent>()
            .Where(evt => evt.MetaEventType == MetaEventType.TextEvent)
            .ToArray();
        if (SongTitle is not null
            && FindTag(text, "Title", "Titolo") is null)
        {
            combined.Insert(0, new TextEvent("Title: " + SongTitle, MetaEventType.TextEvent, 0));
        }
        if (SongArtist is not null
            && FindTag(text, "Artist", "Artista", "Performer") is null)
        {
            combined.Insert(0, new TextEvent("Artist: " + SongArtist, MetaEventType.TextEvent, 0));
        }
        // The input's last event, usually its own end marker, sets a lower bound. This keeps a
        // track's length even though that marker was filtered out above.
        long end = Math.Max(events.LastOrDefault()?.AbsoluteTime ?? 0,
            combined.LastOrDefault()?.AbsoluteTime ?? 0);
        combined.Add(new MetaEvent(MetaEventType.EndTrack, 0, end));
        return combined;
    }

    private static bool IsTimingEvent(MidiEvent evt)
    {
        return evt is MetaEvent { MetaEventType: MetaEventType.SetTempo
            or MetaEventType.TimeSignature
            or MetaEventType.KeySignature };
    }

    /// <summary>
    /// The temporary file has a dot-prefixed random name and sits in the target's directory. A
    /// failed export therefore never touches the target. With replace false, File.Move throws if
    /// the target exists. The finally block removes the temporary file only if it was left behind
    /// by a failure, since a successful move consumes it.
    /// </summary>
    internal void Save(string path, bool replace)
    {
        string temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            MidiFile.Export(temporary, ToEvents());
            File.Move(temporary, path, replace);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Takes the later of the last timing event and the largest Track.EndTick, which includes
    /// edited notes. DefaultIfEmpty yields one null track when there are none, so the result is
    /// SecondsAt(0).
    /// </summary>
    internal double DurationSeconds()
    {
        return SecondsAt(Math.Max(timingEvents.LastOrDefault()?.AbsoluteTime ?? 0,
            Tracks.DefaultIfEmpty().Max(track => track?.EndTick ?? 0)));
    }

    internal double SecondsAt(long tick) => timing.SecondsAt(tick);
    internal double TickAt(double seconds) => timing.TickAt(seconds);

    /// <summary>
    /// Message holds the event packed by NAudio's GetAsShortMessage.
    /// </summary>
    internal readonly record struct Cue(double Seconds, int Message);

    /// <summary>
    /// Meta and system events are dropped and the cues of all selected tracks are merged in tick
    /// order. Seconds come from the whole document's tempo map, even if the tempo track is not
    /// selected.
    /// </summary>
    internal List<Cue> PlaybackCues(IReadOnlyCollection<Track> selection)
    {
        return RenderTracks(selection, preview: true)
            .SelectMany(events => events)
            .Where(IsChannelEvent)
            .OrderBy(evt => evt.AbsoluteTime)
            .Select(evt => new Cue(SecondsAt(evt.AbsoluteTime), evt.GetAsShortMessage()))
            .ToList();
    }

    /// <summary>
    /// Status bytes 0x80 to 0xEF are the channel voice messages, from note-off through pitch bend.
    /// Meta (0xFF) and system events fall outside this range.
    /// </summary>
    private static bool IsChannelEvent(MidiEvent evt)
    {
        int code = (int)evt.CommandCode;
        return code is >= 0x80 and < 0xf0;
    }

    /// <summary>
    /// Percussion banks carry a +128 offset (see OriginalPatch). Without any channel 10 program
    /// change, the fallback is bank 128, program 0.
    /// </summary>
    internal MidiPatch OriginalDrumPatch()
    {
        return Tracks.FirstOrDefault(track => track.HasPercussionProgram)?.OriginalPatch(true)
            ?? new MidiPatch(128, 0, true);
    }

    /// <summary>
    /// Channel 10 is shared by every track, so the first percussion override found acts as the drum
    /// kit for the whole song.
    /// </summary>
    internal MidiPatch? SharedDrumKit => Tracks.Select(track => track.PatchOverride)
        .FirstOrDefault(patch => patch?.Percussion is true);

    /// <summary>
    /// Yields one event list per selected track, lazily. Channels used by tracks without melodic
    /// overrides are reserved together with channel 10. Each overridden track then claims its
    /// channels, moving any that are already taken to the lowest free one. For example, if an
    /// untouched track uses channel 1, an overridden track's channel 1 becomes channel 2.
    /// </summary>
    private IEnumerable<IList<MidiEvent>> RenderTracks(
        IEnumerable<Track> selection, bool preview = false)
    {
        var items = selection.Select(track => (track, track.Events(),
            track.MelodicChannels())).ToArray();
        MidiPatch? drumKit = SharedDrumKit;
        // A preview that leaves out the track setting the drum program would otherwise play drums
        // on the default kit. The song's original kit is injected instead.
        if (drumKit is null && preview && Tracks.Any(track => track.HasPercussionProgram)
            && selection.Any(track => track.HasPercussionProgram) is false)
        {
            drumKit = OriginalDrumPatch();
        }
        // The drum kit is emitted only once, on the first rendered track that plays on channel 10.
        bool drumKitWritten = false;
        HashSet<int> reserved = [10];
        foreach (var (_, trackEvents, _) in items.Where(item => item.track.HasMelodicOverrides is false))
        {
            reserved.UnionWith(trackEvents
                .Where(IsChannelEvent)
                .Select(evt => evt.Channel));
        }
        foreach (var (track, original, melodicChannels) in items)
        {
            bool percussionOverride = drumKit is not null
                && original.Any(evt => IsChannelEvent(evt) && evt.Channel == 10);
            // Returned unchanged: a track with no overrides that either has no channel 10 events
            // or has no drum kit to apply.
            if (track.HasOverrides is false && percussionOverride is false)
            {
                yield return original;
                continue;
            }
            var map = new Dictionary<int, int>();
            var events = new List<MidiEvent>(original.Count + melodicChannels.Count);
            foreach (int channel in track.HasMelodicOverrides ? melodicChannels : [])
            {
                // HashSet.Add returns true when the channel was still free, so the track keeps it.
                // Otherwise the predicate claims the first free candidate as a side effect.
                // FirstOrDefault returns 0 when all 16 channels are taken.
                int target = reserved.Add(channel) ? channel
                    : Enumerable.Range(1, 16).FirstOrDefault(candidate => reserved.Add(candidate));
                if (target == 0)
                {
                    throw new InvalidOperationException(L.Text("Canali MIDI esauriti. Riduci il numero di timbri personalizzati."));
                }
                map.Add(channel, target);
            }
            // Setup events are inserted at tick 0 for each channel the track uses. A patch is
            // written only when its percussion flag matches the channel, so a drum kit goes only
            // to channel 10 and a melodic patch only to the others. The 128 offset is removed for
            // percussion, so bank 136 writes MSB 8.
            foreach (int channel in original.Where(IsChannelEvent).Select(evt => evt.Channel).Distinct())
            {
                int exported = map.GetValueOrDefault(channel, channel);
                MidiPatch? patch = channel == 10
                    ? drumKitWritten ? null : drumKit
                    : track.PatchOverride;
                if (patch is { } selected && selected.Percussion == (channel == 10))
                {
                    events.Add(new ControlChangeEvent(0, exported, MidiController.BankSelect,
                        selected.Percussion ? selected.Bank - 128 : selected.Bank));
                    events.Add(new ControlChangeEvent(0, exported, MidiController.BankSelectLsb, 0));
                    events.Add(new PatchChangeEvent(0, exported, selected.Program));
                    if (channel == 10)
                    {
                        drumKitWritten = true;
                    }
                }
                if (track.VolumeOverride is { } volume)
                {
                    events.Add(new ControlChangeEvent(0, exported, MidiController.MainVolume, volume));
                }
                if (track.PanOverride is { } pan)
                {
                    events.Add(new ControlChangeEvent(0, exported, MidiController.Pan, pan));
                }
            }
            // Original controllers that an override replaces are skipped, so the override holds
            // for the whole song. Program and bank changes are dropped where a new patch applies.
            foreach (MidiEvent source in original)
            {
                if (source is ControlChangeEvent control
                    && ((control.Controller == MidiController.MainVolume && track.VolumeOverride is not null)
                        || (control.Controller == MidiController.Pan && track.PanOverride is not null)))
                {
                    continue;
                }
                if (IsChannelEvent(source)
                    && ((source.Channel != 10 && track.PatchOverride?.Percussion is false)
                        || (source.Channel == 10 && drumKit is not null))
                    && (source is PatchChangeEvent
                        || source is ControlChangeEvent { Controller: MidiController.BankSelect or MidiController.BankSelectLsb }))
                {
                    continue;
                }
                if (IsChannelEvent(source) is false || map.TryGetValue(source.Channel, out int channel) is false)
                {
                    events.Add(source);
                    continue;
                }
                // Only the clone is retargeted to the mapped channel; the source event is left as
                // it was.
                MidiEvent copy = source.Clone();
                copy.Channel = channel;
                events.Add(copy);
            }
            // The stable sort keeps the inserted tick-0 setup events ahead of the original tick-0
            // events.
            yield return events.OrderBy(evt => evt.AbsoluteTime).ToList();
        }
    }

    internal sealed partial class Track
    {
        private readonly IList<MidiEvent> original;
        /// <summary>
        /// Links each note read from the file to its note-on and off events. Notes created after
        /// loading have no entry here.
        /// </summary>
        private readonly Dictionary<MidiEditorNote, (NoteOnEvent On, NoteEvent Off)> pairs = [];

        internal int Number { get; set; }
        internal string? Name { get; }
        internal bool CanAddNotes { get; }
        internal MidiPatch? PatchOverride { get; set; }
        internal int? VolumeOverride { get; set; }
        internal int? PanOverride { get; set; }
        internal bool HasOverrides => PatchOverride is not null || VolumeOverride is not null || PanOverride is not null;
        /// <summary>
        /// A melodic patch, volume or pan override changes the track's own channels, so they are
        /// moved away from channels that untouched tracks share.
        /// </summary>
        internal bool HasMelodicOverrides => PatchOverride?.Percussion is false || VolumeOverride is not null || PanOverride is not null;
        /// <summary>
        /// Reads the first controller value at tick 0, falling back to 100 for volume and 64 for
        /// pan.
        /// </summary>
        internal int OriginalVolume => InitialController(MidiController.MainVolume, 100);
        internal int OriginalPan => InitialController(MidiController.Pan, 64);
        /// <summary>
        /// Covers both the original events and the current notes, so a lengthened or moved note
        /// extends the end.
        /// </summary>
        internal long EndTick
        {
            get
            {
                long source = original.Count == 0 ? 0 : original[^1].AbsoluteTime;
                return Math.Max(source, Notes.Count == 0 ? 0
                    : Notes.Max(note => note.Start + note.Duration));
            }
        }
        internal IEnumerable<TempoEvent> TempoEvents => original.OfType<TempoEvent>();

        /// <summary>
        /// Current notes decide when there are any. Otherwise the track needs at least one channel
        /// event, and all of its channel events must be on channel 10.
        /// </summary>
        internal bool IsPercussion
        {
            get
            {
                if (Notes.Count > 0)
                {
                    return Notes.All(note => note.Channel == 10);
                }
                return original.Any(IsChannelEvent)
                    && original.Where(IsChannelEvent).All(evt => evt.Channel == 10);
            }
        }

        internal bool HasPercussionProgram => original.OfType<PatchChangeEvent>()
            .Any(evt => evt.Channel == 10);

        /// <summary>
        /// Takes the first program change on channel 10 (percussion) or on any other channel. The
        /// bank is the last bank-select MSB on that channel at or before that change's tick. For
        /// example, MSB 8 followed by program 25 on channel 10 gives MidiPatch(136, 25, true).
        /// </summary>
        internal MidiPatch OriginalPatch(bool percussion = false)
        {
            var change = original.OfType<PatchChangeEvent>()
                .FirstOrDefault(evt => (evt.Channel == 10) == percussion);
            int channel = change?.Channel ?? (percussion ? 10 : MelodicChannels().FirstOrDefault());
            int bank = original.OfType<ControlChangeEvent>()
                .Where(evt => evt.Channel == channel && evt.Controller == MidiController.BankSelect
                    && evt.AbsoluteTime <= (change?.AbsoluteTime ?? 0))
                .LastOrDefault()?.ControllerValue ?? 0;
            return new MidiPatch((percussion ? 128 : 0) + bank,
                change?.Patch ?? 0, percussion);
        }

        private int InitialController(MidiController number, int fallback)
        {
            return original.OfType<ControlChangeEvent>()
                .FirstOrDefault(evt => evt.AbsoluteTime == 0 && evt.Controller == number)?.ControllerValue
                ?? fallback;
        }

        /// <summary>
        /// Original note events are left out; the current notes stand in for them, so deleted notes
        /// do not keep their channels. Channel 10 is excluded, and the result is distinct and
        /// ascending.
        /// </summary>
        internal List<int> MelodicChannels()
        {
            return
            [
                .. Notes.Select(note => note.Channel)
                    .Concat(original.Where(IsChannelEvent)
                        .Where(evt => evt is not NoteEvent)
                        .Select(evt => evt.Channel))
                    .Where(channel => channel != 10)
                    .Distinct()
                    .Order()
            ];
        }

        internal BindingList<MidiEditorNote> Notes { get; } = [];

        /// <summary>
        /// Only note-ons with velocity above 0 and an off event linked by NAudio become notes, with
        /// a duration of at least one tick. Unpaired events stay in the original list untouched.
        /// CanAddNotes is false only for the first track of a format 1 file that has no channel
        /// events.
        /// </summary>
        internal Track(int index, IList<MidiEvent> original, int format)
        {
            this.original = original;
            Number = index + 1;
            Name = original.OfType<TextEvent>().FirstOrDefault(evt =>
                evt.MetaEventType == MetaEventType.SequenceTrackName)?.Text;
            foreach (var on in original.OfType<NoteOnEvent>())
            {
                if (on.Velocity == 0 || on.OffEvent is not { } off)
                {
                    continue;
                }
                var note = new MidiEditorNote
                {
                    Start = on.AbsoluteTime,
                    Duration = Math.Max(1, off.AbsoluteTime - on.AbsoluteTime),
                    Pitch = on.NoteNumber,
                    Velocity = on.Velocity,
                    Channel = on.Channel
                };
                Notes.Add(note);
                pairs.Add(note, (on, off));
            }
            CanAddNotes = format == 0 || index > 0 || original.Any(evt =>
                (int)evt.CommandCode is >= 0x80 and < 0xf0);
        }

        /// <summary>
        /// Every paired on/off event is first marked for removal. Unchanged notes restore their
        /// pair, and deleted notes leave theirs removed. Edited or new notes are validated and
        /// regenerated, reusing the original off velocity where there is one. With no changes at
        /// all, a plain copy of the original is returned.
        /// </summary>
        internal IList<MidiEvent> Events()
        {
            var removed = new HashSet<MidiEvent>(ReferenceEqualityComparer.Instance);
            foreach (var pair in pairs.Values)
            {
                removed.Add(pair.On);
                removed.Add(pair.Off);
            }

            var generated = new List<NoteEvent>(Notes.Count * 2);
            foreach (var note in Notes)
            {
                bool paired = pairs.TryGetValue(note, out var pair);
                bool unchanged = paired
                    && note.Start == pair.On.AbsoluteTime
                    && note.Duration == Math.Max(1, pair.Off.AbsoluteTime - pair.On.AbsoluteTime)
                    && note.Pitch == pair.On.NoteNumber
                    && note.Velocity == pair.On.Velocity
                    && note.Channel == pair.On.Channel;
                if (unchanged)
                {
                    removed.Remove(pair.On);
                    removed.Remove(pair.Off);
                    continue;
                }

                // The Start check keeps Start + Duration from overflowing.
                if (note.Start < 0 || note.Duration < 1 || note.Start > long.MaxValue - note.Duration
                    || note.Pitch is < 0 or > 127 || note.Velocity is < 1 or > 127 || note.Channel is < 1 or > 16)
                {
                    throw new InvalidDataException(L.Text("Una nota contiene valori MIDI non validi."));
                }
                generated.Add(new NoteEvent(note.Start, note.Channel,
                    MidiCommandCode.NoteOn, note.Pitch, note.Velocity));
                generated.Add(new NoteEvent(note.Start + note.Duration, note.Channel,
                    MidiCommandCode.NoteOff, note.Pitch, paired ? pair.Off.Velocity : 0));
            }
            if (removed.Count == 0 && generated.Count == 0)
            {
                return original.ToList();
            }
            // The old end marker is dropped and a new one is placed at the later of the original
            // last event and the latest output event.
            var output = original.Where(evt => removed.Contains(evt) is false && MidiEvent.IsEndTrack(evt) is false).ToList();
            output.AddRange(generated);
            output.Add(new MetaEvent(MetaEventType.EndTrack, 0,
                Math.Max(original.Count == 0 ? 0 : original[^1].AbsoluteTime,
                    output.Count == 0 ? 0 : output.Max(evt => evt.AbsoluteTime))));
            // At equal ticks, other events come first, then note-offs, then note-ons, with the end
            // marker last. A note ending exactly where the same pitch restarts is therefore
            // released before the new note starts.
            return output
                .OrderBy(evt => evt.AbsoluteTime)
                .ThenBy(evt => MidiEvent.IsEndTrack(evt) ? 3
                    : evt is NoteEvent ? (MidiEvent.IsNoteOff(evt) ? 1 : 2) : 0)
                .ToList();
        }

        /// <summary>
        /// An unnamed or blank-named track shows a numbered label; a named track shows its number
        /// and name.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Name)
                ? L.Text("Traccia {0}", Number)
                : $"{Number} · {Name}";
        }
    }
}
