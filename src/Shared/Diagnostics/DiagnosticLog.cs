/*
 * Writes workflow events as JSON lines to one file per component, rotating to numbered files when
 * a size bound would be exceeded. The constructor fixes the path and the bound. Append serializes
 * outside the lock, then under it creates the directory, refuses reparse points, rotates and
 * appends.
 */
using System.Linq;
using System.Text.Json;

namespace BrileTec.Shared.Diagnostics;

public sealed record WorkflowLogEvent(DateTimeOffset CheckedUtc, string CorrelationId, string Component, string Code, string State, long DurationMs = 0, int? ExitCode = null);

public sealed class WorkflowDiagnosticLog
{
    public const int FileCount = 5;
    /// <summary>
    /// Web defaults give camelCase property names in each line.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly string _path;
    readonly long _maximumBytes;
    readonly object _gate = new();

    public WorkflowDiagnosticLog(string directory, string component, long maximumBytes = 10 * 1024 * 1024)
    {
        // The component becomes part of the file name, so it is limited to 1 to 64 lowercase
        // letters, digits, '-', '_' or '.'.
        if (!ValidLabel(component) || maximumBytes < 256)
            throw new ArgumentException("Invalid diagnostic log configuration.");
        _path = Path.Combine(Path.GetFullPath(directory), component + ".jsonl");
        _maximumBytes = maximumBytes;
    }

    /// <summary>
    /// Appends one event as one JSON line. A write that would pass the size bound first rotates the
    /// file (component.jsonl -> component.1.jsonl ...), keeping at most FileCount files.
    /// </summary>
    public void Append(WorkflowLogEvent entry)
    {
        var line = JsonSerializer.Serialize(entry, Json) + "\n";
        lock (_gate)
        {
            var directory = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(directory);
            RefuseLink(directory);
            RefuseLink(_path);
            // Rotation fires when the current size plus the line's UTF-8 bytes exceeds the bound:
            // with a 1024 bound, a 1000-byte file and a 30-byte line give 1030 and rotate.
            if (File.Exists(_path) && new FileInfo(_path).Length + System.Text.Encoding.UTF8.GetByteCount(line) > _maximumBytes)
            {
                // Going from the highest index down moves 3 to 4, 2 to 3, 1 to 2, then the live
                // file to 1, so nothing is overwritten before it moves and the old 4 is dropped.
                for (var i = FileCount - 1; i >= 1; i--)
                {
                    var from = Rotated(i - 1);
                    var to = Rotated(i);
                    RefuseLink(from);
                    RefuseLink(to);
                    if (File.Exists(from)) File.Move(from, to, overwrite: true);
                }
            }
            File.AppendAllText(_path, line);
        }
    }

    /// <summary>
    /// For a path like app.jsonl, index 2 gives app.2.jsonl.
    /// </summary>
    string Rotated(int index) => index == 0 ? _path : Path.ChangeExtension(_path, null) + "." + index + ".jsonl";

    static bool ValidLabel(string value) => value is { Length: > 0 and <= 64 } && value.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_' or '.');

    static void RefuseLink(string path)
    {
        if (Path.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Diagnostic logs cannot use filesystem links.");
    }
}
