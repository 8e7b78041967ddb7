/*
 * Names the launcher's current identity by kind and name, defaulting to none.
 */
namespace BrileTec.Launcher;

internal sealed record LauncherIdentity(string Kind, string Name)
{
    public static LauncherIdentity None { get; } = new("none", string.Empty);
}
