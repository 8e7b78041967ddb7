using System.IO.Compression;
using System.Text.Json;

namespace BrileTec.Launcher;

internal sealed record LocalCharacter(
    string Id,
    string PlayerId,
    string Name,
    string ClassId,
    int Level,
    DateTime LastSavedUtc,
    string LocalPath);

internal static partial class LocalCharacterStore
{
    public static bool HasEmbeddedServerArtifact(string versionDir) =>
        !string.IsNullOrWhiteSpace(versionDir)
        && (File.Exists(Path.Combine(versionDir, "embedded-server-headless", "BrileTec.Server.dll"))
            || File.Exists(Path.Combine(versionDir, "BrileTec.Server.dll")));

    /// <summary>
    /// Returns null when solo persistence is switched off; isolated mode ignores both environment
    /// variables.
    /// </summary>
    public static string? ResolveRoot()
    {
        if (LauncherDataPaths.IsIsolated) return LauncherDataPaths.SoloRoot;
        var disabled = Environment.GetEnvironmentVariable("ALDETO_SOLO_PERSISTENCE");
        if (disabled is "0" or "false" or "False") return null;
        var configured = Environment.GetEnvironmentVariable("ALDETO_FILE_PERSISTENCE_DIR");
        if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
        return LauncherDataPaths.SoloRoot;
    }

    /// <summary>
    /// Only ids listed under root are deleted, and only by file name inside root/players, so a
    /// stored LocalPath cannot point the delete elsewhere; a reparse point is refused.
    /// </summary>
    public static bool Delete(string? root, string id)
    {
        var item = List(root).SingleOrDefault(x => x.Id == id);
        if (item is null) return false;
        var playersRoot = PathGuard.CombineContained(root, "players");
        var path = PathGuard.CombineContained(playersRoot, Path.GetFileName(item.LocalPath));
        if (IsLink(path)) return false;
        File.Delete(path);
        // Success means the file is gone after the delete.
        return !File.Exists(path);
    }

    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Missing or non-string properties read as an empty string, never null.
    /// </summary>
    private static string ReadString(JsonElement state, string key) =>
        state.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
