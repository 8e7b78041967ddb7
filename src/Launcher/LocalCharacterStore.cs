/*
 * Lists and deletes solo characters saved as JSON under root/players, where the root comes from
 * isolation mode and environment variables. Delete finds the id through List and then removes just
 * that file, and neither method follows a reparse point.
 */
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
    /// <summary>
    /// The server dll counts whether it sits in the embedded-server-headless subfolder or directly
    /// in the version folder.
    /// </summary>
    public static bool HasEmbeddedServerArtifact(string versionDir) =>
        !string.IsNullOrWhiteSpace(versionDir)
        && (File.Exists(Path.Combine(versionDir, "embedded-server-headless", "BrileTec.Server.dll"))
            || File.Exists(Path.Combine(versionDir, "BrileTec.Server.dll")));

    public static string? ResolveRoot()
    {
        // Isolated mode always uses SoloRoot and ignores both environment variables.
        if (LauncherDataPaths.IsIsolated) return LauncherDataPaths.SoloRoot;
        var disabled = Environment.GetEnvironmentVariable("ALDETO_SOLO_PERSISTENCE");
        // A null root turns solo persistence off, and List then returns no characters.
        if (disabled is "0" or "false" or "False") return null;
        var configured = Environment.GetEnvironmentVariable("ALDETO_FILE_PERSISTENCE_DIR");
        if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
        return LauncherDataPaths.SoloRoot;
    }

    public static bool Delete(string? root, string id)
    {
        var item = List(root).SingleOrDefault(x => x.Id == id);
        if (item is null) return false;
        // The path is rebuilt through PathGuard from the bare file name under players rather than
        // taken as listed.
        var playersRoot = PathGuard.CombineContained(root, "players");
        var path = PathGuard.CombineContained(playersRoot, Path.GetFileName(item.LocalPath));
        // A link is left in place and false is returned, as for an unknown id.
        if (IsLink(path)) return false;
        File.Delete(path);
        // True only if the file is actually gone afterwards.
        return !File.Exists(path);
    }

    /// <summary>
    /// The solo characters saved under root/players/*.json, newest first. A file that is not a JSON
    /// object, or has no name, is skipped; a link is never read.
    /// </summary>
    public static IReadOnlyList<LocalCharacter> List(string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return [];
        var players = Path.Combine(root, "players");
        if (!Directory.Exists(players)) return [];
        var result = new List<LocalCharacter>();
        foreach (var path in Directory.EnumerateFiles(players, "*.json"))
        {
            try
            {
                if (IsLink(path)) continue;
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var state = document.RootElement;
                if (state.ValueKind != JsonValueKind.Object || ReadString(state, "name").Length == 0) continue;
                var file = Path.GetFileNameWithoutExtension(path);
                var playerId = ReadString(state, "playerId");
                // A missing, non-integer or out-of-range level falls back to 1.
                var level = state.TryGetProperty("level", out var l) && l.ValueKind == JsonValueKind.Number && l.TryGetInt32(out var parsed) ? parsed : 1;
                // A timestamp without a zone is read as UTC, and an absent or unparseable one
                // falls back to the file's last write time.
                var saved = DateTime.TryParse(ReadString(state, "lastSavedUtc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var when)
                    ? when : File.GetLastWriteTimeUtc(path);
                // For hero.json with an empty playerId, the id is local:hero and the player id is
                // hero.
                result.Add(new LocalCharacter("local:" + file, playerId.Length == 0 ? file : playerId,
                    ReadString(state, "name"), ReadString(state, "classId"), level, saved, path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return result.OrderByDescending(c => c.LastSavedUtc).ToArray();
    }

    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static string ReadString(JsonElement state, string key) =>
        state.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
