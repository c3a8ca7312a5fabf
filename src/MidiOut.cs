/*
 * Gives playback one interface for sending packed short MIDI messages, backed either by a Windows
 * MIDI output device or by a SoundFont synthesizer whose rendered samples play through a
 * WaveOutEvent. Reset and Dispose go straight to the device or synthesizer.
 */
using NAudio.Midi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using MeltySynth;

namespace MmmStudio;

internal interface IMidiOutput : IDisposable
{
	void Send(int message);
	void Reset();
}

internal sealed class WindowsMidiOutput : IMidiOutput
{
	private readonly MidiOut output;

	internal WindowsMidiOutput()
	{
		if (MidiOut.NumberOfDevices == 0)
			throw new InvalidOperationException(L.Text("Nessuna uscita MIDI disponibile in Windows."));

		// Picks the first device whose product name contains "Wavetable". When none matches,
		// FirstOrDefault yields 0, so the first device is used.
		int device = Enumerable.Range(0, MidiOut.NumberOfDevices)
			.FirstOrDefault(index => MidiOut.DeviceInfo(index).ProductName.Contains("Wavetable", StringComparison.OrdinalIgnoreCase));
		output = new MidiOut(device);
	}

	public void Send(int message) => output.Send(message);
	public void Reset() => output.Reset();
	public void Dispose() => output.Dispose();
}

internal sealed class SoundFontOutput : IMidiOutput
{
	private readonly SoundFontSamples samples;
	private readonly WaveOutEvent output;

	internal SoundFontOutput(SoundFont font)
	{
		samples = new SoundFontSamples(font);
		output = new WaveOutEvent { DesiredLatency = 60, NumberOfBuffers = 3 };
		try
		{
			output.Init(new SampleToWaveProvider(samples));
			output.Play();
		}
		catch
		{
			output.Dispose();
			throw;
		}
	}

	public void Send(int message) => samples.Send(message);
	public void Reset() => samples.Reset();
	public void Dispose() => output.Dispose();
}
