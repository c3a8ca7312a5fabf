/*
 * Title and artist of a song. ReadMp3 reads them from the MP3's ID3 tags; a missing or unreadable
 * title falls back to the file name, and a missing artist stays null.
 */
namespace MmmStudio;

internal sealed record SongInfo(string Title, string? Artist)
{
    internal static SongInfo ReadMp3(string file)
    {
        string? title = null, artist = null;
        try
        {
            using var tags = TagLib.File.Create(file);
            title = Clean(tags.Tag.Title);
            artist = Clean(tags.Tag.JoinedPerformers) ?? Clean(tags.Tag.JoinedAlbumArtists);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or TagLib.CorruptFileException or TagLib.UnsupportedFormatException)
        {
            // An unreadable tag leaves the file name as the title.
        }
        return new SongInfo(title ?? Path.GetFileNameWithoutExtension(file), artist);
    }

    /// <summary>The trimmed text, or null when it is null or blank.</summary>
    internal static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}
