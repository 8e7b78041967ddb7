namespace BrileTec.Launcher;

internal static class SecureRelativePath
{
    /// <summary>
    /// A storage key used as one folder name: lowercase ASCII letters and digits only, so it can
    /// never climb, separate, or collide by case; staging folders ("stage-…") do not qualify.
    /// </summary>
    public static bool IsStoragePathComponent(string name) =>
        name is { Length: > 0 and <= 128 } && name.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9'));
}
