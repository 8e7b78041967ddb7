/*
 * Test fixtures for the launcher. SandboxProfile isolates one test: it saves, then overrides,
 * environment variables, console streams and the launcher language, and points launcher paths at a
 * temp folder, restoring all of it on Dispose. ClientRelease builds one client zip and the
 * latest-version and repair JSON that describe it; ReleaseHost.Publish puts these on a loopback
 * HttpListener, and UseConfig can point the launcher's config at the host's Url. RecordingFlowView
 * gathers view messages and answers questions from a queue.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrileTec.Launcher;

namespace WellaTec.Tests;

/// <summary>
/// One test's world: a temp profile root (--profile-root), HOME and XDG folders inside it, a launcher.json
/// through WELLATEC_CONFIG, the accounts address on a closed port, and captured console streams. All of it
/// is put back on Dispose.
/// </summary>
internal sealed class SandboxProfile : IDisposable
{
    /// <summary>
    /// Only these variables are snapshotted and restored; a variable a test sets outside this list
    /// stays changed.
    /// </summary>
    private static readonly string[] Variables =
        ["WELLATEC_CONFIG", AccountsService.UrlVariable, "WELLATEC_DEV", "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values from before the
    /// sandbox overwrote them.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly TextReader _in = Console.In;
    private readonly TextWriter _out = Console.Out, _error = Console.Error;
    private readonly string _language = LauncherLocalization.CurrentLanguage;
    /// <summary>
    /// Replaced by each UseConsole, so Output holds only what was written since the last call.
    /// </summary>
    private StringWriter _output = new();

    /// <summary>
    /// The GUID in "N" form (32 hex digits) keeps folders apart between tests.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "wellatec-sf-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Dir, "home");
    /// <summary>
    /// A new layout on each access, rooted where a profile root puts installs.
    /// </summary>
    public InstallLayout Layout => new(Path.Combine(Dir, "install"));
    public string Output => _output.ToString();

    public SandboxProfile()
    {
        // Dir must exist before UseConfig writes launcher.json into it.
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        // Setting null removes the variable.
        Environment.SetEnvironmentVariable("WELLATEC_DEV", null);
        // Each ClosedUrl call probes its own free port.
        Environment.SetEnvironmentVariable(AccountsService.UrlVariable, ClosedUrl());
        UseConfig(ClosedUrl());
        LauncherDataPaths.Configure(["--profile-root", Dir]);
    }

    public void UseConfig(string repo)
    {
        var path = Path.Combine(Dir, "launcher.json");
        // Serializes to a one-field object {"repo": ...}.
        File.WriteAllText(path, JsonSerializer.Serialize(new { repo }));
        Environment.SetEnvironmentVariable("WELLATEC_CONFIG", path);
    }

    public void UseConsole(string input)
    {
        // Stdout and stderr share one writer, so Output interleaves both in write order.
        _output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(_output);
        Console.SetError(_output);
    }

    /// <summary>An account session in the state folder, so a launch needs no sign-in.</summary>
    public void SignIn()
    {
        Directory.CreateDirectory(Layout.StateDir);
        File.WriteAllText(Path.Combine(Layout.StateDir, "talnodor.json"), """{"token":"t0","displayName":"Tester"}""");
    }

    public void Dispose()
    {
        Console.SetIn(_in);
        Console.SetOut(_out);
        Console.SetError(_error);
        // A saved null removes the variable again.
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        LauncherDataPaths.Configure([]);
        LauncherLocalization.SetLanguage(_language);
        // Only IOException is swallowed, so a file still in use does not fail teardown.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    /// <summary>An address on 127.0.0.1 where nothing listens.</summary>
    public static string ClosedUrl()
    {
        // Port 0 lets the OS pick a free port; it is read and the listener stopped, leaving a port
        // where nothing listens for now.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port;
    }

    public static byte[] Zip(params (string Name, string Text, UnixFileMode Mode)[] entries)
    {
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            foreach (var (name, text, mode) in entries)
            {
                var entry = archive.CreateEntry(name);
                // Fixed time, so entry timestamps do not follow the clock.
                entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                // Unix permissions go in the upper 16 bits of the external attributes, e.g. 0755
                // becomes 0755 << 16.
                entry.ExternalAttributes = (int)mode << 16;
                using var stream = entry.Open();
                stream.Write(Encoding.UTF8.GetBytes(text));
            }
        // Read after the archive is disposed, since disposing writes the central directory.
        return output.ToArray();
    }

    /// <summary>
    /// 64 lowercase hex digits, the form compared against served hashes.
    /// </summary>
    public static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>
/// A client release as the download host publishes it: a stand-in BrileTec.Client script that hands its
/// target to handoff.txt and exits with the code in the file exit-code (else 0), and its library.
/// </summary>
internal sealed record ClientRelease(string Version, string ContentHash = "c1", bool Mandatory = true, string ArtifactId = "a1")
{
    public const string Dll = "stand-in client library";
    /// <summary>
    /// Binary triples for owner, group and other: rwxr-xr-x (0755) and rw-r--r-- (0644).
    /// </summary>
    private const UnixFileMode Executable = (UnixFileMode)0b111_101_101, Plain = (UnixFileMode)0b110_100_100;
    /// <summary>
    /// printf '%s' writes the target without a newline; if exit-code exists its contents become the
    /// exit status.
    /// </summary>
    private const string Script = "#!/bin/sh\nprintf '%s' \"$WELLATEC_SERVER_TARGET\" > handoff.txt\n" +
                                  "[ -f exit-code ] && exit \"$(cat exit-code)\"\nexit 0\n";
    private static readonly (string Name, string Text, UnixFileMode Mode)[] Entries =
        [("BrileTec.Client", Script, Executable), ("BrileTec.Client.dll", Dll, Plain),
         ("BrileTec/GameData/Phase1/content-manifest.json", "{}", Plain)];

    /// <summary>
    /// Built once and shared by every release, so releases with different Version values serve the
    /// same bytes and the same Sha256.
    /// </summary>
    public static byte[] Zip { get; } = SandboxProfile.Zip(Entries);
    public static string Sha256 { get; } = Convert.ToHexStringLower(SHA256.HashData(Zip));

    /// <summary>The sha256 latest-version.json names; a wrong one makes the download fail its check.</summary>
    public string ServedSha256 { get; init; } = Sha256;

    public string LatestJson => JsonSerializer.Serialize(new
    {
        version = Version, artifactId = ArtifactId, contentHash = ContentHash, mandatory = Mandatory,
        sha256 = ServedSha256, sizeBytes = Zip.Length,
    });

    /// <summary>
    /// Per-file hashes and UTF-8 sizes come from the entry texts; the optional version and sha256
    /// let a test serve a manifest that disagrees with the release.
    /// </summary>
    public string RepairJson(string? version = null, string? sha256 = null) => JsonSerializer.Serialize(new
    {
        version = version ?? Version, sha256 = sha256 ?? Sha256,
        files = Entries.Select(e => new { path = e.Name, sha256 = SandboxProfile.Sha256(e.Text), size = Encoding.UTF8.GetByteCount(e.Text) }),
    });
}

/// <summary>
/// A host on 127.0.0.1: serves the files it holds by path, 404 otherwise; or, when <see cref="Handle"/> is set,
/// answers each request (and its body) with the status and JSON body Handle returns.
/// </summary>
internal sealed class ReleaseHost : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Concurrent, since tests may change files while the serve loop reads them.
    /// </summary>
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public Func<HttpListenerRequest, string, (int Status, string Body)>? Handle { get; set; }
    public string Url { get; }

    public ReleaseHost()
    {
        // Uses a port that ClosedUrl found free.
        Url = SandboxProfile.ClosedUrl();
        // HttpListener prefixes must end with "/".
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The loop runs in the background until the listener closes.
        _ = Task.Run(ServeAsync);
    }

    public void Publish(ClientRelease release)
    {
        Files["/latest-version.json"] = Encoding.UTF8.GetBytes(release.LatestJson);
        Files["/client"] = ClientRelease.Zip;
        Files["/repair-manifest.json"] = Encoding.UTF8.GetBytes(release.RepairJson());
        // Reports the same launcher version the start banner shows.
        Files["/launcher-manifest.json"] = """{"launcherVersion":"1.1.238"}"""u8.ToArray();
        Files["/servers.json"] = """{"schemaVersion":1,"defaultTargetId":"main","targets":[{"id":"main","label":"Main","host":"127.0.0.1","port":7777}]}"""u8.ToArray();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // Closing the listener makes the wait throw; those exceptions end the loop quietly.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try
            {
                // When set, Handle answers every request and Files is not consulted.
                if (Handle is { } handle)
                {
                    // The whole request body is read before the handler sees the request.
                    var (status, text) = handle(context.Request, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
                }
                else if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else context.Response.StatusCode = 404;
                // Closing sends the response; a 404 goes out with no body.
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException) { }
        }
    }

    /// <summary>
    /// Closing the listener is also what stops the serve loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}

/// <summary>
/// An ILauncherView that keeps every message, answers each confirmation with <see cref="Answer"/> and each
/// question with the next of <see cref="Answers"/> ("" once they run out).
/// </summary>
internal sealed class RecordingFlowView : ILauncherView
{
    /// <summary>
    /// Guarded by a lock, since the test may read Text while the flow is still adding lines.
    /// </summary>
    private readonly List<string> _lines = [];
    public bool Answer { get; init; }
    public Queue<string> Answers { get; } = new();
    public string Text { get { lock (_lines) return string.Join("\n", _lines); } }
    private void Add(string line) { lock (_lines) _lines.Add(line); }
    public void Initialize() { }
    /// <summary>
    /// Only the version is recorded; the source is dropped.
    /// </summary>
    public void Banner(string version, string source) => Add(version);
    public void Section(string title) => Add(title);
    public void Step(string msg) => Add(msg);
    public void Info(string msg) => Add(msg);
    public void Success(string msg) => Add(msg);
    public void Warn(string msg) => Add(msg);
    public void Error(string msg) => Add(msg);
    /// <summary>
    /// Layout and progress calls record nothing, so Text holds messages alone.
    /// </summary>
    public void Blank() { }
    public void Option(string key, string label, string? hint = null) { }
    public void ProgressBar(double fraction) { }
    public void ProgressBarDone() { }
    public string Ask(string prompt) => Answers.TryDequeue(out var answer) ? answer : "";
    public bool Confirm(string question) => Answer;
    public void Pause(string? msg = null) { }
    /// <summary>
    /// Only the exception's message is kept.
    /// </summary>
    public void Fatal(Exception ex) => Add(ex.Message);
}
