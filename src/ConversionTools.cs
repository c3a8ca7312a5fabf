namespace MmmStudio;

// The executable paths of the conversion tools.
sealed record ConversionTools(string Downloader, string Ffmpeg, string Deno);
