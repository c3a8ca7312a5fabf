/*
 * Adapts a MeltySynth synthesizer to NAudio's sample-provider interface. Send and Reset change the
 * synthesizer's state, while Read renders stereo float audio at 44100 Hz. The sync lock keeps
 * those calls from overlapping when they come from different threads.
 */
using System.Runtime.InteropServices;
using System.Text;
using MeltySynth;
using NAudio.Wave;

namespace MmmStudio;

internal sealed class SoundFontSamples : ISampleProvider
{
	private const int SampleRate = 44100;
	private readonly Synthesizer synth;
	private readonly bool hasDrums;
	private readonly bool hasMelody;
	private readonly object sync = new();
	private float[] left = Array.Empty<float>();
	private float[] right = Array.Empty<float>();

	public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);

	internal SoundFontSamples(SoundFont font)
	{
		synth = new Synthesizer(font, SampleRate);
		hasDrums = font.Presets.Any(preset => preset.BankNumber >= 128);
		hasMelody = font.Presets.Any(preset => preset.BankNumber < 128);
	}

	/// <summary>
	/// Loads a SoundFont with MeltySynth, then copies the file's "smpl" chunk into the font's wave
	/// data: Mono's BinaryReader.Read(Span) reads into a copy of the span, so MeltySynth's own read
	/// leaves every sample at zero and the font silent.
	/// </summary>
	internal static SoundFont Load(string path)
	{
		var font = new SoundFont(path);
		using var reader = new BinaryReader(File.OpenRead(path));
		reader.BaseStream.Position = 12;
		while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
		{
			string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
			int size = reader.ReadInt32();
			// A LIST chunk's sub-chunks follow its 4-byte type, so the walk goes on inside it.
			if (id == "LIST") { reader.ReadBytes(4); continue; }
			if (id == "smpl")
			{
				Span<short> samples = MemoryMarshal.CreateSpan(ref MemoryMarshal.GetReference(font.WaveData), font.WaveData.Length);
				reader.ReadBytes(Math.Min(size, samples.Length * 2)).AsSpan().CopyTo(MemoryMarshal.AsBytes(samples));
				break;
			}
			reader.BaseStream.Position += size + (size & 1);
		}
		return font;
	}

	internal void Send(int message)
	{
		int channel = message & 0x0F;
		// Channel 9 is percussion, so its messages are dropped when the font has no presets in
		// bank 128 or above. Other channels' messages are dropped when the font has no presets
		// below bank 128.
		if (channel == 9 ? !hasDrums : !hasMelody) return;
		lock (sync) synth.ProcessMidiMessage(channel, message & 0xF0, (message >> 8) & 0x7F, (message >> 16) & 0x7F);
	}

	internal void Reset()
	{
		lock (sync) synth.Reset();
	}

	public int Read(float[] buffer, int offset, int count)
	{
		// count is in interleaved samples, two per frame. The scratch buffers only grow.
		int frames = count / 2;
		if (left.Length < frames)
		{
			left = new float[frames];
			right = new float[frames];
		}

		lock (sync) synth.Render(left.AsSpan(0, frames), right.AsSpan(0, frames));
		for (int i = 0; i < frames; i++)
		{
			buffer[offset + i * 2] = left[i];
			buffer[offset + i * 2 + 1] = right[i];
		}
		// Always reports the full frame count, so the provider never signals end of stream.
		return frames * 2;
	}
}
