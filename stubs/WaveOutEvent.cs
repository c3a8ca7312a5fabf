/*
 * Stand-in for NAudio's WaveOutEvent, whose WinMM wave output does not exist under Mono. A thread
 * of its own pulls the provider at playback pace, never more than DesiredLatency ahead of the
 * clock, and when the MMMSTUDIO_WAVE_OUT environment variable names a file, writes what it played
 * there as WAV. PlaybackStopped is raised at the end of the stream or after Stop, through the
 * synchronization context of the creating thread as the real one does.
 */
using NAudio.Wave;

namespace MmmStudio;

internal sealed class WaveOutEvent : IDisposable
{
	private readonly object gate = new();
	private readonly SynchronizationContext? context = SynchronizationContext.Current;
	private IWaveProvider? source;
	private WaveFileWriter? log;
	private Thread? thread;

	public int DesiredLatency { get; set; } = 300;
	public int NumberOfBuffers { get; set; } = 2;
	public PlaybackState PlaybackState { get; private set; }
	public event EventHandler<StoppedEventArgs>? PlaybackStopped;

	public void Init(IWaveProvider provider)
	{
		source = provider;
		string? path = Environment.GetEnvironmentVariable("MMMSTUDIO_WAVE_OUT");
		if (!string.IsNullOrEmpty(path)) log = new WaveFileWriter(path, provider.WaveFormat);
	}

	public void Play()
	{
		if (source == null) throw new InvalidOperationException("Must call Init first");
		lock (gate)
		{
			PlaybackState = PlaybackState.Playing; Monitor.PulseAll(gate);
			if (thread == null) { thread = new Thread(Pump) { IsBackground = true }; thread.Start(); }
		}
	}

	public void Pause()
	{
		lock (gate) if (PlaybackState == PlaybackState.Playing) PlaybackState = PlaybackState.Paused;
	}

	public void Stop()
	{
		Thread? running;
		lock (gate) { PlaybackState = PlaybackState.Stopped; Monitor.PulseAll(gate); running = thread; }
		if (running != null && running != Thread.CurrentThread) running.Join();
	}

	public void Dispose()
	{
		Stop();
		log?.Dispose(); log = null;
	}

	private void Pump()
	{
		WaveFormat format = source!.WaveFormat;
		int size = format.ConvertLatencyToByteSize((DesiredLatency + NumberOfBuffers - 1) / NumberOfBuffers);
		byte[] buffer = new byte[Math.Max(format.BlockAlign, size - size % format.BlockAlign)];
		var clock = new Stopwatch(); long played = 0; Exception? error = null;
		try
		{
			while (true)
			{
				lock (gate)
				{
					// The clock only runs while playing, so a pause does not let the output run ahead.
					while (PlaybackState == PlaybackState.Paused) { clock.Stop(); Monitor.Wait(gate); }
					if (PlaybackState == PlaybackState.Stopped) break;
					clock.Start();
				}
				int read = source.Read(buffer, 0, buffer.Length);
				if (read == 0) break;
				if (log != null) { log.Write(buffer, 0, read); log.Flush(); }
				played += read;
				long ahead = played * 1000 / format.AverageBytesPerSecond - clock.ElapsedMilliseconds - DesiredLatency;
				if (ahead > 0) lock (gate) if (PlaybackState == PlaybackState.Playing) Monitor.Wait(gate, (int)ahead);
			}
		}
		catch (Exception e) { error = e; }
		lock (gate) { PlaybackState = PlaybackState.Stopped; thread = null; }
		var args = new StoppedEventArgs(error);
		if (context == null) PlaybackStopped?.Invoke(this, args);
		else context.Post(_ => PlaybackStopped?.Invoke(this, args), null);
	}
}
