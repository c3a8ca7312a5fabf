/*
 * Stand-in for NAudio's MidiOut, whose WinMM MIDI devices do not exist under Mono. It acts as one
 * output device: each short message it receives is appended as a hex line (and each Reset as the
 * line "Reset") to the file named by the MMMSTUDIO_MIDI_OUT environment variable, when set.
 */
namespace MmmStudio;

internal sealed class MidiOut : IDisposable
{
	internal sealed record Capabilities(string ProductName);

	private readonly string? log = Environment.GetEnvironmentVariable("MMMSTUDIO_MIDI_OUT");

	public MidiOut(int deviceNo) { }

	public static int NumberOfDevices => 1;
	public static Capabilities DeviceInfo(int deviceNo) => new("MmmStudio MIDI log");

	public void Send(int message) => Write(message.ToString("X6"));
	public void Reset() => Write("Reset");
	public void Dispose() { }

	private void Write(string line)
	{
		if (!string.IsNullOrEmpty(log)) File.AppendAllText(log, line + Environment.NewLine);
	}
}
