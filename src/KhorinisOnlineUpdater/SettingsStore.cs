using System;
using System.IO;
using System.Text.Json;

namespace KhorinisOnlineUpdater;

internal static class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Per-user local application data, so each Windows account keeps its own folder and rollback
    /// floor.
    /// </summary>
    private static string DirectoryPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "KhorinisOnline");

    private static string FilePath =>
        Path.Combine(DirectoryPath, "updater-settings.json");

    /// <summary>
    /// Any read or parse failure yields defaults, resetting the rollback floor to 0 instead of
    /// blocking start-up.
    /// </summary>
    public static UpdaterSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new UpdaterSettings();

            return JsonSerializer.Deserialize<UpdaterSettings>(
                File.ReadAllText(FilePath),
                JsonOptions) ?? new UpdaterSettings();
        }
        catch
        {
            return new UpdaterSettings();
        }
    }

    public static void Save(UpdaterSettings settings)
    {
        // Writing to a temporary file and then moving it over the target keeps a crash mid-write
        // from leaving a truncated settings file.
        Directory.CreateDirectory(DirectoryPath);
        var temporaryPath = FilePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporaryPath, FilePath, overwrite: true);
    }
}

internal sealed class UpdaterSettings
{
    /// <summary>
    /// Empty means no folder has been accepted yet.
    /// </summary>
    public string GothicRoot { get; set; } = string.Empty;

    // Rollback-Schutz: höchstes bisher akzeptiertes Release.
    public long HighestAcceptedRelease { get; set; }
}
