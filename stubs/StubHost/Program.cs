// Stand-in for the BrileTec download host (client zip, latest-version.json, repair-manifest.json,
// servers.json, launcher update, Studio release) and for the Talnodor accounts service (guest
// tokens, characters, pairing codes). Serves on 127.0.0.1 only; stopping the process is "offline".
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

string[] known = ["port", "client", "version", "content-hash", "artifact-id", "mandatory", "min-launcher", "min-client",
    "launcher-version", "launcher-dir", "guest-online", "studio-dir", "game-ports", "test-version", "test-artifact-id",
    "code-ttl", "accounts-down", "sha256"];
var opt = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
{
    var key = args[i].StartsWith("--") ? args[i][2..] : "";
    if (!known.Contains(key)) { Console.Error.WriteLine($"unknown option '{args[i]}'; known: --{string.Join(" --", known)}"); return 2; }
    opt[key] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
}
string Opt(string key, string fallback) => opt.TryGetValue(key, out var v) ? v : fallback;

if (!opt.TryGetValue("client", out var clientDir) || !Directory.Exists(clientDir))
{
    Console.Error.WriteLine("StubHost: --client DIR is required (a folder holding BrileTec.Client and BrileTec.Client.dll).");
    return 2;
}
var port = int.Parse(Opt("port", "8787"));
var baseUrl = $"http://127.0.0.1:{port}";
var version = Opt("version", "1.0.0");
var artifactId = Opt("artifact-id", "art-" + version);
var testVersion = Opt("test-version", version);
var testArtifactId = Opt("test-artifact-id", opt.ContainsKey("test-version") ? "art-" + testVersion : artifactId);
var mandatory = bool.Parse(Opt("mandatory", "true"));
var gamePorts = Opt("game-ports", "7777,7778").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
var codeTtl = TimeSpan.FromSeconds(int.Parse(Opt("code-ttl", "600")));
var accountsDown = bool.Parse(Opt("accounts-down", "false"));
var releasedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, web);

// The client zip, its hashes and the repair manifest.
var clientFiles = Tree.Read(clientDir);
var contentHash = Opt("content-hash", Tree.Hash(clientFiles));
if (bool.Parse(Opt("guest-online", "false")))
    clientFiles.Add(new("guest-online-v1.json", Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"guestOnline\":true}"), Tree.DefaultMode));
var clientZip = Tree.Zip(clientFiles);
var clientSha = Tree.Sha(clientZip);

// The launcher update.
var launcherVersion = Opt("launcher-version", "1.1.238");
var launcherZip = Tree.Zip(Tree.Read(Opt("launcher-dir", AppContext.BaseDirectory)));

// The Studio release: the folder plus a generated editor-build.json.
byte[]? studioZip = null;
Dictionary<string, object>? studioIdentity = null;
if (opt.TryGetValue("studio-dir", out var studioDir))
{
    var files = Tree.Read(studioDir).Where(f => f.Path != "editor-build.json").ToList();
    var list = files.Select(f => new { path = f.Path, sha256 = Tree.Sha(f.Bytes), byteSize = (long)f.Bytes.Length }).ToArray();
    var listDigest = Tree.Sha(Encoding.UTF8.GetBytes(string.Join("\n", list.Select(f => $"{f.path} {f.sha256} {f.byteSize}"))));
    string Part(string name) => Tree.Sha(Encoding.UTF8.GetBytes(name + "\n" + listDigest));
    string sourceRevision = listDigest[..40], ui = Part("ui"), core = Part("core"), host = Part("host"), schema = Part("schema"), ops = Part("operations");
    // The build id is the identity digest (sha256 of the six identity fields joined with "\n").
    var buildId = Tree.Sha(Encoding.UTF8.GetBytes(string.Join("\n", sourceRevision, ui, core, host, schema, ops)));
    var editorBuild = new
    {
        schemaVersion = 1,
        identity = new { state = "matching", buildId, sourceRevision, uiDigest = ui, coreHash = core, hostHash = host, schemaHash = schema, operationsHash = ops, code = "ok" },
        files = list,
    };
    files.Add(new("editor-build.json", Json(editorBuild), Tree.DefaultMode));
    studioZip = Tree.Zip(files);
    studioIdentity = new() { ["BuildId"] = buildId, ["UiDigest"] = ui, ["CoreHash"] = core, ["SchemaHash"] = schema, ["OperationsHash"] = ops };
}

// The two channels: main at the base, test under /test.
var channels = new Dictionary<string, (string Name, string Version, string ArtifactId)>
{
    [""] = ("main", version, artifactId),
    ["/test"] = ("test", testVersion, testArtifactId),
};
int mainPort = gamePorts.Length > 0 ? gamePorts[0] : 7777, testPort = gamePorts.Length > 1 ? gamePorts[1] : mainPort;
var servers = Json(new
{
    schemaVersion = 1,
    defaultTargetId = "main",
    targets = new object[]
    {
        new { id = "main", label = "Live", labelKey = "gui.server.main", host = "127.0.0.1", port = mainPort },
        new { id = "test", label = "Test", labelKey = "gui.server.dev", host = "127.0.0.1", port = testPort, downloadsBaseUrl = baseUrl + "/test" },
        new { id = "staff", label = "Staff", host = "127.0.0.1", port = mainPort, staffOnly = true },
    },
});
var routes = new Dictionary<string, (string Type, byte[] Body)>();
foreach (var (prefix, ch) in channels)
{
    var b = baseUrl + prefix;
    var latest = new Dictionary<string, object?>
    {
        ["version"] = ch.Version, ["releaseId"] = "rel-" + ch.Version, ["artifactId"] = ch.ArtifactId, ["channel"] = ch.Name,
        ["contentHash"] = contentHash, ["hashContractVersion"] = 1, ["mandatory"] = mandatory,
        ["minLauncherVersion"] = Opt("min-launcher", ""), ["assetUrl"] = b + "/client", ["repairManifestUrl"] = b + "/repair-manifest.json",
        // --sha256 claims another hash than the zip's, to try a download that fails its integrity check.
        ["sha256"] = Opt("sha256", clientSha), ["sizeBytes"] = clientZip.Length, ["minClientBuild"] = Opt("min-client", ""), ["releasedAt"] = releasedAt,
    };
    if (studioZip != null && studioIdentity != null)
        latest["studio"] = new Dictionary<string, object>(studioIdentity)
        {
            ["AssetUrl"] = b + "/studio.zip", ["Sha256"] = Tree.Sha(studioZip), ["SizeBytes"] = studioZip.Length,
            ["MinimumWorkspaceSchema"] = 1, ["MaximumWorkspaceSchema"] = 1,
        };
    routes[prefix + "/latest-version.json"] = ("application/json", Json(latest));
    routes[prefix + "/repair-manifest.json"] = ("application/json", Json(new
    {
        version = ch.Version, sha256 = clientSha,
        files = clientFiles.Select(f => new { path = f.Path, sha256 = Tree.Sha(f.Bytes), size = (long)f.Bytes.Length }),
        excludedPaths = Array.Empty<string>(),
    }));
    routes[prefix + "/launcher-manifest.json"] = ("application/json", Json(new
    {
        launcherVersion, sha256 = Tree.Sha(launcherZip), sizeBytes = launcherZip.Length, assetUrl = b + "/launcher", releasedAt,
    }));
    routes[prefix + "/client"] = ("application/zip", clientZip);
    routes[prefix + "/launcher"] = ("application/zip", launcherZip);
    routes[prefix + "/servers.json"] = ("application/json", servers);
    if (studioZip != null) routes[prefix + "/studio.zip"] = ("application/zip", studioZip);
}

// Accounts state, guarded by one lock.
var gate = new object();
var bearers = new Dictionary<string, string>();             // token -> subject
var characters = new Dictionary<string, List<Character>>();  // subject -> characters
var codes = new Dictionary<string, (DateTime Expires, bool Used)>();
var accountCount = 0;
const string CodeAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ23456789";

string Mint(string subject)
{
    string Part(int n) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(n)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    var token = $"{Part(12)}.{Part(24)}.{Part(32)}";
    lock (gate)
    {
        bearers[token] = subject;
        if (!characters.ContainsKey(subject))
            characters[subject] =
            [
                new() { ServerId = Guid.NewGuid().ToString("N")[..12], CharacterName = "brakka", DisplayName = "Brakka", ClassId = "warrior", Level = 12, LastSavedUtc = DateTime.UtcNow.AddHours(-5) },
                new() { ServerId = Guid.NewGuid().ToString("N")[..12], CharacterName = "ilwen", DisplayName = "Ilwen", ClassId = "mage", Level = 7, LastSavedUtc = DateTime.UtcNow.AddDays(-2) },
            ];
    }
    return token;
}

(string Code, long ExpiresAtUnix) NewCode()
{
    lock (gate)
    {
        string code;
        do code = new string(RandomNumberGenerator.GetItems<char>(CodeAlphabet, 6)); while (codes.ContainsKey(code));
        var expires = DateTime.UtcNow + codeTtl;
        codes[code] = (expires, false);
        return (code, new DateTimeOffset(expires).ToUnixTimeSeconds());
    }
}

(int, object) Accounts(HttpListenerRequest req, string path, JsonElement body)
{
    if (accountsDown) return (503, new { error = "unavailable" });
    string Str(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    if (req.HttpMethod == "POST" && path == "/api/aldeto/guest/token")
    {
        var key = Str("token").Trim();
        if (key.Length == 0) return (400, new { error = "token_required" });
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var subject = "guest:" + Convert.ToHexStringLower(hash)[..40];
        var name = Str("name").Trim();
        if (name.Length == 0) name = $"Guest{100 + (((hash[0] << 8) | hash[1]) % 9900)}";
        return (200, new { subject, displayName = name, token = Mint(subject), expiresAtUnix = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds() });
    }
    if (req.HttpMethod == "POST" && path == "/api/aldeto/device/codes")
    {
        var (code, expiresAtUnix) = NewCode();
        Console.WriteLine($"pairing code: {code}");
        return (200, new { code, expiresAtUnix });
    }
    if (req.HttpMethod == "POST" && path == "/api/aldeto/device/exchange")
    {
        var code = Str("code").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(code, "^[A-Z2-9]{6}$")) return (400, new { error = "invalid_code" });
        lock (gate)
        {
            if (!codes.TryGetValue(code, out var entry)) return (404, new { error = "code_not_found" });
            if (entry.Used) return (409, new { error = "code_used" });
            if (entry.Expires <= DateTime.UtcNow) return (410, new { error = "code_expired" });
            codes[code] = entry with { Used = true };
            var userId = $"acct:{++accountCount}";
            return (200, new { token = Mint(userId), displayName = "Player " + code, userId });
        }
    }
    if (path == "/api/aldeto/characters" || path.StartsWith("/api/aldeto/characters/"))
    {
        var auth = req.Headers["Authorization"] ?? "";
        lock (gate)
        {
            if (!auth.StartsWith("Bearer ") || !bearers.TryGetValue(auth[7..].Trim(), out var subject)) return (401, new { error = "unauthorized" });
            var list = characters[subject];
            if (path == "/api/aldeto/characters" && req.HttpMethod == "GET") return (200, list.ToArray());
            var parts = path.Split('/');   // "", api, aldeto, characters, {id}, delete-request
            if (parts.Length != 6 || parts[5] != "delete-request") return (404, new { error = "not_found" });
            var character = list.FirstOrDefault(c => c.ServerId == Uri.UnescapeDataString(parts[4]));
            if (character == null) return (404, new { error = "character_not_found" });
            if (req.HttpMethod == "POST") { character.DeletionRequestId = Guid.NewGuid(); character.DeletionRequestedUtc = DateTime.UtcNow; }
            else if (req.HttpMethod == "DELETE") { character.DeletionRequestId = null; character.DeletionRequestedUtc = null; }
            else return (405, new { error = "method_not_allowed" });
            return (200, character);
        }
    }
    return (404, new { error = "not_found" });
}

async Task Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;
    var path = req.Url!.AbsolutePath;
    int status; string type = "application/json"; byte[] body;
    try
    {
        if (path.StartsWith("/api/aldeto/"))
        {
            var element = default(JsonElement);
            if (req.HasEntityBody)
            {
                try { element = (await JsonDocument.ParseAsync(req.InputStream)).RootElement; }
                catch (JsonException) { element = default; }
            }
            (status, var value) = Accounts(req, path, element);
            body = Json(value);
        }
        else if (path == "/pair" && req.HttpMethod == "GET")
        {
            var (code, _) = NewCode();
            Console.WriteLine($"pairing code: {code} (valid {codeTtl.TotalMinutes:0.#} min)");
            (status, type, body) = (200, "text/plain", Encoding.UTF8.GetBytes(code + "\n"));
        }
        else if (routes.TryGetValue(path, out var route) && req.HttpMethod == "GET")
            (status, type, body) = (200, route.Type, route.Body);
        else
            (status, body) = (routes.ContainsKey(path) ? 405 : 404, Json(new { error = "not_found" }));
    }
    catch (Exception ex)
    {
        (status, body) = (500, Json(new { error = ex.Message }));
    }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url!.PathAndQuery} -> {status} ({body.Length} bytes)");
    try
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.Close();
    }
    catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { ctx.Response.Abort(); }
}

// Game server ports: accept and close, so latency pings answer.
foreach (var gamePort in gamePorts.Distinct())
{
    try
    {
        var tcp = new TcpListener(IPAddress.Loopback, gamePort);
        tcp.Start();
        _ = Task.Run(async () => { while (true) (await tcp.AcceptTcpClientAsync()).Dispose(); });
    }
    catch (SocketException ex) { Console.WriteLine($"warning: game port {gamePort} not available: {ex.Message}"); }
}

var listener = new HttpListener();
listener.Prefixes.Add(baseUrl + "/");
try { listener.Start(); }
catch (HttpListenerException ex) { Console.Error.WriteLine($"StubHost: cannot listen on {baseUrl}: {ex.Message}"); return 3; }
Console.WriteLine($"StubHost on {baseUrl}  (client {version}, test channel {testVersion}, launcher {launcherVersion}{(accountsDown ? ", accounts DOWN" : "")})");
Console.WriteLine($"  client zip: {clientFiles.Count} files, {clientZip.Length} bytes, sha256 {clientSha}, contentHash {contentHash}");
foreach (var route in routes.Keys.Where(k => !k.StartsWith("/test/"))) Console.WriteLine($"  GET {baseUrl}{route}   (also {baseUrl}/test{route})");
Console.WriteLine($"  GET {baseUrl}/pair  (new pairing code)   accounts: {baseUrl}/api/aldeto/...   game ports: {string.Join(",", gamePorts)}");
Console.WriteLine($"pairing code: {NewCode().Code} (valid {codeTtl.TotalMinutes:0.#} min)");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

/// <summary>One character row, serialized camelCase as the accounts service sends it.</summary>
sealed class Character
{
    public string ServerId { get; set; } = "";
    public string CharacterName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ClassId { get; set; } = "";
    public int Level { get; set; }
    public DateTime LastSavedUtc { get; set; }
    public bool Deleted { get; set; }
    public Guid? DeletionRequestId { get; set; }
    public DateTime? DeletionRequestedUtc { get; set; }
}

record TreeFile(string Path, byte[] Bytes, UnixFileMode Mode);

static class Tree
{
    public const UnixFileMode DefaultMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Every file under the folder, relative paths with '/', sorted ordinally.</summary>
    public static List<TreeFile> Read(string dir) => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
        .Select(f => new TreeFile(Path.GetRelativePath(dir, f).Replace('\\', '/'), File.ReadAllBytes(f),
            OperatingSystem.IsWindows() ? DefaultMode : File.GetUnixFileMode(f)))
        .OrderBy(f => f.Path, StringComparer.Ordinal).ToList();

    /// <summary>Default content hash: sha256 over "path\nsha256\n" of every file.</summary>
    public static string Hash(IEnumerable<TreeFile> files)
        => Sha(Encoding.UTF8.GetBytes(string.Concat(files.Select(f => f.Path + "\n" + Sha(f.Bytes) + "\n"))));

    /// <summary>A deterministic zip (fixed timestamps) that keeps each file's unix mode.</summary>
    public static byte[] Zip(IEnumerable<TreeFile> files)
    {
        var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var file in files)
            {
                var entry = zip.CreateEntry(file.Path, CompressionLevel.Optimal);
                entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                entry.ExternalAttributes = (int)file.Mode << 16;
                using var stream = entry.Open();
                stream.Write(file.Bytes);
            }
        return memory.ToArray();
    }
}
