using System.Text.Json;
using BrileTec.Shared.IO;

namespace BrileTec.Launcher;

/// <summary>
/// What the launcher remembers between runs, in launcher-settings.json under the settings root.
/// A missing or unreadable file reads as the defaults.
/// </summary>
internal sealed record LauncherSettings
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. A property missing from
    /// the file keeps its initializer, so PreferGui stays true.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string? InstallRoot { get; init; }
    public bool ShowDevServers { get; init; }
    public bool PreferGui { get; init; } = true;
    public string? Language { get; init; }
    public bool UseConsoleMenu { get; init; }
    public string? ServerTargetId { get; init; }
    public int LocalServerPort { get; init; } = ServersCatalog.DefaultLocalPort;
    public string? SelectedCharacterId { get; init; }

    public static string FilePath => Path.Combine(LauncherDataPaths.SettingsRoot, "launcher-settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, hence the fallback to
            // defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public static void Save(LauncherSettings settings)
    {
        // Unlike Load, Save lets IO and access failures reach the caller.
        Directory.CreateDirectory(LauncherDataPaths.SettingsRoot);
        SettingsFileTransaction.WriteAtomic(FilePath, JsonSerializer.Serialize(settings, Json));
    }
}
