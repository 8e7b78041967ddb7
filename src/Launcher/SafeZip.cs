/*
 * Bounded, traversal-safe archive extraction for launcher install and repair paths.
 * ZIP uncompressed sizes are untrusted metadata, so entry-count, size and ratio
 * budgets are checked before each entry is extracted, and the size caps again on the
 * bytes it actually writes.
 */
using System.IO.Compression;

namespace BrileTec.Launcher;

internal static class SafeZip
{
    /// <summary>
    /// Max uncompressed bytes per archive (ZIP headers are advisory).
    /// </summary>
    public const long DefaultMaxTotalBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>Max single file size.</summary>
    public const long DefaultMaxEntryBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>Guards against millions of tiny incompressible entries passing aggregate bytes.</summary>
    public const int DefaultMaxEntryCount = 200_000;

    /// <summary>Max declared compression ratio per entry; blocks zip-bomb headers.</summary>
    public const long DefaultMaxCompressionRatio = 1000;

    public static void ExtractWithBudget(
        string zipPath,
        string destinationDir,
        long maxTotalBytes = DefaultMaxTotalBytes,
        long maxEntryBytes = DefaultMaxEntryBytes,
        int maxEntryCount = DefaultMaxEntryCount,
        long maxCompressionRatio = DefaultMaxCompressionRatio)
    {
        Directory.CreateDirectory(destinationDir);
        var destFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDir));

        using var archive = ZipFile.OpenRead(zipPath);

        if (archive.Entries.Count > maxEntryCount)
            throw new InvalidDataException($"Archive '{zipPath}' has {archive.Entries.Count} entries, exceeding the {maxEntryCount} cap.");

        long totalActualBytes = 0, totalDeclaredBytes = 0;

        foreach (var entry in archive.Entries)
        {
            // A zero-length Name marks a directory entry even when no trailing slash is present.
            var isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\') || entry.Name.Length == 0;
            // Containment is checked for directory entries too, so they cannot be created outside
            // the destination.
            var entryPath = ResolveContainedPath(destFull, entry.FullName);

            if (isDirectory)
            {
                Directory.CreateDirectory(entryPath);
                continue;
            }

            // Untrusted ZIP64 metadata can declare an entry far smaller or larger than it decompresses to.
            var declared = entry.Length;
            var compressed = entry.CompressedLength;

            if (declared > maxEntryBytes)
                throw new InvalidDataException($"Archive entry '{entry.FullName}' is {declared} bytes, exceeding the {maxEntryBytes} per-file cap.");

            // Decimal division avoids overflow. Example: 1 GiB declared from 1 MiB compressed is a
            // ratio of 1024, which exceeds 1000. A compressed length of zero skips the ratio
            // check.
            if (compressed > 0 && (long)((decimal)declared / compressed) > maxCompressionRatio)
                throw new InvalidDataException($"Archive entry '{entry.FullName}' has a suspicious compression ratio ({declared}:{compressed}).");

            // Declared sizes are totalled first, so an archive that admits its size is refused
            // before it is written; the copy below counts the bytes actually written.
            totalDeclaredBytes += declared;
            if (totalDeclaredBytes > maxTotalBytes)
                throw new InvalidDataException($"Archive '{zipPath}' expands past the {maxTotalBytes} byte total cap.");

            Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
            // Files already in the destination are replaced in place, not staged. The entry keeps
            // its Unix permissions and time, as ExtractToFile would give it.
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows() && (UnixFileMode)(entry.ExternalAttributes >> 16 & 0x1FF) is var mode && mode != UnixFileMode.None)
                options.UnixCreateMode = mode;
            using (var input = entry.Open())
            using (var output = new FileStream(entryPath, options))
            {
                var buffer = new byte[81920]; long written = 0; int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    written += read;
                    totalActualBytes += read;
                    if (written > maxEntryBytes)
                        throw new InvalidDataException($"Archive entry '{entry.FullName}' expands past the {maxEntryBytes} per-file cap.");
                    if (totalActualBytes > maxTotalBytes)
                        throw new InvalidDataException($"Archive '{zipPath}' expands past the {maxTotalBytes} byte total cap.");
                    output.Write(buffer, 0, read);
                }
            }
            File.SetLastWriteTime(entryPath, entry.LastWriteTime.DateTime);
        }
    }

    /// <summary>Rejects ../ traversal and absolute paths without permitting sibling-prefix escapes.</summary>
    private static string ResolveContainedPath(string destFull, string entryName)
    {
        var relative = entryName.Replace('\\', '/');
        var resolved = Path.GetFullPath(Path.Combine(destFull, relative));
        var resolvedFull = Path.TrimEndingDirectorySeparator(resolved);

        // The destination itself is allowed, so an entry like "./" resolves to it.
        var isInside =
            string.Equals(resolvedFull, destFull, StringComparison.OrdinalIgnoreCase) ||
            resolved.StartsWith(destFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        if (!isInside)
            throw new InvalidDataException($"Archive entry '{entryName}' escapes the extraction directory.");

        return resolved;
    }
}
