/*
 * Checks an installed version directory against a repair manifest and restores differing files
 * from the client archive. User and runtime files, listed in MutableRootFiles or matched by
 * extension or folder, are never checked or restored. The managed content subtree is handled as a
 * whole by ManagedContentRepair. Every other file is extracted individually through a temporary
 * file. All manifest and archive paths are resolved so they stay inside the version directory.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace BrileTec.Launcher;

internal static class Repair
{
	private static readonly string[] MutableRootFiles =
	{
		"imgui.ini",
		"guest.json",
		"talnodor.json",
		"client.settings.json",
		"companion.key"
	};

    /// <summary>
    /// Both versions are trimmed and compared case-insensitively; a blank value on either side
    /// never matches.
    /// </summary>
    public static bool ManifestAppliesToVersion(string? installedVersion, RepairManifest manifest)
        => !string.IsNullOrWhiteSpace(installedVersion) && !string.IsNullOrWhiteSpace(manifest.Version) && string.Equals(installedVersion.Trim(), manifest.Version.Trim(), StringComparison.OrdinalIgnoreCase);

    public static List<string> FindCorruptedFiles(string versionDir, RepairManifest manifest, IProgress<double>? progress = null)
    {
        // The list starts with extra files in the managed subtree, and manifest files that are
        // missing or differ are appended after them.
        var corrupted = ManagedContentRepair.FindObsolete(versionDir, manifest);
        var total = manifest.Files.Count;
        var processed = 0;

        foreach (var file in manifest.Files)
        {
            if (progress is not null && total > 0)
            {
                // The counter advances before the skip checks, so skipped entries still count
                // toward progress.
                processed++;
                progress.Report(processed / (double)total);
            }

            if (string.IsNullOrWhiteSpace(file.Path) || IsMutablePath(file.Path) || !TryResolveInstallPath(versionDir, file.Path, out var fullPath))
            {
                continue;
            }

            if (!File.Exists(fullPath))
            {
                corrupted.Add(file.Path);
                continue;
            }

            if (file.Size > 0 && new FileInfo(fullPath).Length != file.Size)
            {
                corrupted.Add(file.Path);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(file.Sha256) && !string.Equals(Downloader.Sha256Hex(fullPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                corrupted.Add(file.Path);
            }
        }

        return corrupted;
    }

	public static int RestoreFilesFromZip(string versionDir, string zipPath, IEnumerable<string> relativePaths, RepairManifest? manifest = null)
	{
		if (!File.Exists(zipPath))
		{
			return 0;
		}

		var willRestore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var rel in relativePaths)
		{
			if (string.IsNullOrWhiteSpace(rel) || IsMutablePath(rel) || !TryResolveInstallPath(versionDir, rel, out _))
			{
				continue;
			}

			willRestore.Add(NormalizeManifestPath(rel));
		}

		if (willRestore.Count == 0)
		{
			return 0;
		}

		var count = 0;
		var managedPrefix = manifest is null ? null : ManagedContentRepair.ResolvePrefix(manifest);
		if (managedPrefix is not null)
		{
			ManagedContentRepair.ReplaceFromVerifiedZip(versionDir, zipPath, manifest!);
			// The managed subtree was replaced as a whole, so each requested path under the prefix
			// counts as restored. RemoveWhere returns how many were removed.
			count = willRestore.RemoveWhere(p => p.StartsWith(managedPrefix, StringComparison.OrdinalIgnoreCase));
		}
		using var zip = ZipFile.OpenRead(zipPath);
		foreach (var entry in zip.Entries)
		{
			if (string.IsNullOrEmpty(entry.Name))
			{
				continue;
			}

			var normalized = NormalizeManifestPath(entry.FullName);
			if (!willRestore.Contains(normalized))
			{
				continue;
			}

			if (!TryResolveInstallPath(versionDir, entry.FullName, out var destPath))
			{
				continue;
			}

			Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
			// Extracting to a uniquely named sibling and then moving it over the target means a
			// failed extraction never leaves a partial file at destPath.
			var temp = destPath + ".repair-" + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				entry.ExtractToFile(temp, overwrite: true);
				File.Move(temp, destPath, overwrite: true);
				count++;
			}
			finally
			{
				// Cleanup errors are ignored so that they never mask the extraction result or its
				// exception.
				try
				{
					if (File.Exists(temp))
					{
						File.Delete(temp);
					}
				}
				catch
				{
				}
			}
		}

		return count;
	}

	/// <summary>
	/// Empty paths count as mutable, so callers skip them; for example "./logs/x.txt" normalizes to
	/// "logs/x.txt" and returns true.
	/// </summary>
	public static bool IsMutablePath(string path)
	{
		var normalized = NormalizeManifestPath(path);
		if (normalized.Length == 0)
		{
			return true;
		}

		if (MutableRootFiles.Any(p => string.Equals(p, normalized, StringComparison.OrdinalIgnoreCase)))
		{
			return true;
		}

		if (normalized.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
			|| normalized.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(normalized, "data/db/index", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		// Engine-owned runtime data is never treated as launcher-restorable content.
		if (normalized.StartsWith("logs/", StringComparison.OrdinalIgnoreCase)
			|| normalized.StartsWith("state/", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		return false;
	}

	private static bool TryResolveInstallPath(string versionDir, string manifestPath, out string fullPath)
	{
		fullPath = string.Empty;
		if (string.IsNullOrWhiteSpace(manifestPath))
		{
			return false;
		}

		// RepairFile paths are install-relative; rooted paths are refused.
		if (Path.IsPathRooted(manifestPath))
		{
			return false;
		}

		var normalized = NormalizeManifestPath(manifestPath);
		if (normalized.Length == 0)
		{
			return false;
		}

		// RemoveEmptyEntries collapses doubled slashes, so "a//b" resolves like "a/b".
		var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 0 || parts.Any(p => p is "." or ".."))
		{
			return false;
		}

		var baseDir = Path.GetFullPath(versionDir);
		// Appending the separator stops a sibling such as "v10" from passing a prefix check
		// against base "v1".
		var basePrefix = baseDir.EndsWith(Path.DirectorySeparatorChar) ? baseDir : baseDir + Path.DirectorySeparatorChar;
		var candidate = Path.GetFullPath(Path.Combine(basePrefix, Path.Combine(parts)));
		if (!candidate.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		fullPath = candidate;
		return true;
	}

	private static string NormalizeManifestPath(string path)
	{
		// Backslashes become slashes, and leading "./" pairs and leading slashes are stripped, so
		// ".\\a\\b" becomes "a/b".
		var normalized = (path ?? string.Empty).Replace('\\', '/').Trim();
		while (normalized.StartsWith("./", StringComparison.Ordinal))
		{
			normalized = normalized[2..];
		}

		return normalized.TrimStart('/');
	}
}
