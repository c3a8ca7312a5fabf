/*
 * Stand-in for NAudio's MediaFoundationReader, whose Windows Media Foundation decoder does not
 * exist under Mono. It decodes the MP3 with the managed NLayer decoder and gives the same
 * WaveStream surface as 32-bit IEEE float samples at the file's own rate and channel count.
 */
using NAudio.Wave;
using NLayer;

namespace MmmStudio;

internal sealed class MediaFoundationReader : WaveStream
{
    private readonly MpegFile file;

    public MediaFoundationReader(string path)
    {
        file = new MpegFile(path);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(file.SampleRate, file.Channels);
    }

    public override WaveFormat WaveFormat { get; }
    public override long Length => file.Length;

    // CurrentTime sets Position from seconds, so the value is aligned to whole sample frames here.
    public override long Position
    {
        get => file.Position;
        set => file.Position = Math.Max(0, Math.Min(Length, value - value % WaveFormat.BlockAlign));
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        file.ReadSamples(buffer, offset, count - count % WaveFormat.BlockAlign);

    protected override void Dispose(bool disposing)
    {
        if (disposing) file.Dispose();
        base.Dispose(disposing);
    }
}
