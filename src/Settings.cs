/*
 * Saves and loads session settings as JSON under the local application data folder. Load returns
 * the saved record only when it parses and has all three folder paths; otherwise it builds
 * first-run defaults. Save writes to a uniquely named temporary file and moves it over the real
 * one.
 */
using System;
using System.IO;
using System.Text.Json;

namespace MmmStudio;

// The small set of things worth remembering between sessions. An app on someone's own machine can
// write a small file: nothing leaves the computer.
sealed record Settings(
    string Music,
    string Output,
    string Installation,
    // Used when 'settings.json' is absent or damaged.
    string Language = Settings.DefaultLanguage,
    // The executable paths last confirmed for the conversion tools.
    ConversionTools? ConfirmedTools = null,
    // The last folder the person browsed.
    FolderVisit? LastVisit = null)
{
    internal const string DefaultLanguage = "it";

    static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MmmStudio", "settings.json");

    public static Settings Load()
    {
        if (File.Exists(SettingsFile))
        {
            try
            {
                Settings? saved = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile));
                // A file can deserialize to an object without every required member: the three
                // path members are non-nullable in declaration but may still be missing.
                if (saved is not null && saved.Music is not null && saved.Output is not null && saved.Installation is not null)
                {
                    return saved;
                }
            }
            catch (Exception exception) when (exception is IOException or
                JsonException or UnauthorizedAccessException)
            {
                // A damaged settings file is treated as the first run rather than crashing the app;
                // it is rewritten on the next Save.
            }
        }

        return Defaults();
    }

    /// <summary>
    /// First run: music comes from the Music folder; the results default to Documents.
    /// </summary>
    internal static Settings Defaults()
    {
        string musicFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // When the Music folder is missing, Documents serves as the music folder and as the output
        // folder.
        if (!Directory.Exists(musicFolder))
            musicFolder = documents;
        // Installation starts empty. The language takes its default "it", and the confirmed tools
        // and last visit stay null.
        return new Settings(musicFolder, documents, "");
    }

    public void Save()
    {
        // Unlike Load, Save does not catch I/O errors: they reach the caller. The finally block
        // only removes a temporary file that a failed move left.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        string temporary = SettingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, SettingsFile, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}

sealed record FolderVisit(string Root, string Folder);
