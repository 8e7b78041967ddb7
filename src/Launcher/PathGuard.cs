namespace BrileTec.Launcher;

/// <summary>
/// Combines a single leaf with a base directory and refuses anything that is not an
/// immediate child of it. A plain `StartsWith(baseDir)` check would pass for a path that
/// just *shares the string prefix* without being a child (base `C:\Versions\v1`,
/// leaf `..\v10\evil.exe` -> `C:\Versions\v10\evil.exe`), and a rooted `leaf` (`C:\...`)
/// makes `Path.Combine` discard `baseDir` entirely.
/// </summary>
internal static class PathGuard
{
	public static string CombineContained(string baseDir, string leaf)
	{
		if (string.IsNullOrWhiteSpace(leaf))
			throw new InvalidOperationException("Refusing empty path segment.");

		// The separator is trimmed so that "C:\a\" and "C:\a" compare as equal.
		var fullBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
		var candidate = Path.GetFullPath(Path.Combine(baseDir, leaf));
		// A leaf such as "sub\file" resolves to a parent below the base, so this check rejects it;
		// only single-level names pass.
		var candidateParent = Path.GetDirectoryName(candidate);

		// Only an immediate child of the base is accepted.
		if (candidateParent is null ||
			!string.Equals(Path.TrimEndingDirectorySeparator(candidateParent), fullBase, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException($"Refusing path outside '{baseDir}': '{leaf}'.");
		}

		return candidate;
	}
}
