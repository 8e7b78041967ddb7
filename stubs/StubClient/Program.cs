// Stand-in for the BrileTec game client (BrileTec.Client): prints what the launcher handed it,
// checks a content folder on --validate-content, and exits with the code its environment asks for.
using System.Text.Json;

Console.WriteLine("BrileTec.Client stub");
Console.WriteLine("  arguments: " + (args.Length == 0 ? "(none)" : string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a))));
Console.WriteLine("  working directory: " + Environment.CurrentDirectory);
Console.WriteLine("  WELLATEC_SERVER_TARGET=" + Environment.GetEnvironmentVariable("WELLATEC_SERVER_TARGET"));
Console.WriteLine("  ALDETO_FILE_PERSISTENCE_DIR=" + Environment.GetEnvironmentVariable("ALDETO_FILE_PERSISTENCE_DIR"));
foreach (var name in new[] { "guest.json", "guest-session.json", "talnodor.json" })
    Console.WriteLine($"  {name}: {(File.Exists(name) ? "present" : "absent")}");

var validate = Array.IndexOf(args, "--validate-content");
if (validate >= 0)
{
    var hashAt = Array.IndexOf(args, "--content-hash");
    if (validate + 1 >= args.Length || hashAt < 0 || hashAt + 1 >= args.Length)
        return Fail("usage: --validate-content DIR --content-hash HASH");
    var error = ValidateContent(args[validate + 1]);
    if (error != null) return Fail(error);
    Console.WriteLine($"content valid (hash {args[hashAt + 1]})");
    return 0;
}

var exit = ExitCode();
Console.WriteLine("  exiting with " + exit);
return exit;

static int Fail(string message)
{
    Console.WriteLine("content invalid: " + message);
    return 1;
}

// DIR/content-manifest.json lists tables {fileName, idField}; each table is a JSON array whose rows all carry the id field.
static string? ValidateContent(string dir)
{
    try
    {
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "content-manifest.json")));
        if (!manifest.RootElement.TryGetProperty("tables", out var tables) || tables.ValueKind != JsonValueKind.Array)
            return "content-manifest.json has no \"tables\" array";
        foreach (var table in tables.EnumerateArray())
        {
            var fileName = table.TryGetProperty("fileName", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString()! : "";
            var idField = table.TryGetProperty("idField", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
            if (fileName.Length == 0 || idField.Length == 0) return "a table entry lacks fileName or idField";
            if (Path.IsPathRooted(fileName) || fileName.Split('/', '\\').Contains("..")) return $"table path '{fileName}' leaves the folder";
            var path = Path.Combine(dir, fileName);
            if (!File.Exists(path)) return $"table file '{fileName}' is missing";
            using var rows = JsonDocument.Parse(File.ReadAllText(path));
            if (rows.RootElement.ValueKind != JsonValueKind.Array) return $"table '{fileName}' is not a JSON array";
            var index = 0;
            foreach (var row in rows.RootElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(idField, out _)) return $"row {index} of '{fileName}' has no '{idField}'";
                index++;
            }
        }
        return null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
    {
        return ex.Message;
    }
}

// BRILETEC_STUB_EXIT: one code, or a comma list picked by a run counter (the last code repeats).
static int ExitCode()
{
    var codes = (Environment.GetEnvironmentVariable("BRILETEC_STUB_EXIT") ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(s => int.TryParse(s, out var code) ? code : 0).ToArray();
    if (codes.Length == 0) return 0;
    if (codes.Length == 1) return codes[0];
    var counterPath = Environment.GetEnvironmentVariable("BRILETEC_STUB_EXIT_COUNTER");
    if (string.IsNullOrWhiteSpace(counterPath)) counterPath = Path.Combine(Path.GetTempPath(), "briletec-stub-exit-count");
    var run = File.Exists(counterPath) && int.TryParse(File.ReadAllText(counterPath).Trim(), out var n) ? n : 0;
    File.WriteAllText(counterPath, (run + 1).ToString());
    Console.WriteLine($"  run {run + 1} of exit list {string.Join(",", codes)} (counter {counterPath})");
    return codes[Math.Min(run, codes.Length - 1)];
}
