/*
 * Tests the launcher's account features against a local HTTP host on loopback: pairing-code
 * exchange, guest session minting, the identity decision made before launch, and character listing
 * and actions. Each test replaces the host's Handle delegate to return the status and body that
 * test needs. Each instance gets its own temporary profile root, and the accounts URL environment
 * variable points at the host. Dispose restores the previous variable value, resets the data paths
 * and deletes the folder. Tests share the process environment and the configured data paths, so
 * parallel test runs are disabled for the whole assembly.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrileTec.Launcher;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WellaTec.Tests;

/// <summary>Guest sessions, pairing-code sign-in and characters, against an accounts stand-in on 127.0.0.1.</summary>
public sealed class AccountsTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own folder tree, so files written by one test
    /// never show up in another.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "wellatec-acct-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overwrites the variable, so Dispose can put it back; a null
    /// value unsets it again.
    /// </summary>
    private readonly string? _savedUrl = Environment.GetEnvironmentVariable(AccountsService.UrlVariable);
    /// <summary>
    /// The default reply is 404 with an empty body, which the exchange maps to
    /// signIn.endpointMissing. Tests that need another answer replace Handle.
    /// </summary>
    private readonly ReleaseHost _accounts = new() { Handle = (_, _) => (404, "") };
    private readonly InstallLayout _layout;
    private readonly string _versionDir;

    public AccountsTests()
    {
        Directory.CreateDirectory(_dir);
        // Sends launcher data under the temporary folder; the local character row's path later
        // resolves under _dir/solo-world.
        LauncherDataPaths.Configure(["--profile-root", _dir]);
        // Points the accounts base URL at the host, with a trailing slash added.
        Environment.SetEnvironmentVariable(AccountsService.UrlVariable, _accounts.Url + "/");
        _layout = new InstallLayout(Path.Combine(_dir, "install"));
        // The 1.0.0 version folder must exist so that sign-in and guest minting can leave their
        // per-version copies there.
        _versionDir = _layout.VersionDir("1.0.0");
        Directory.CreateDirectory(_versionDir);
    }

    public void Dispose()
    {
        // The host is stopped before the folder is deleted, so a request still being handled
        // finishes against a closed listener.
        _accounts.Dispose();
        Environment.SetEnvironmentVariable(AccountsService.UrlVariable, _savedUrl);
        LauncherDataPaths.Configure([]);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The id "main" is not the solo id, so Decide has to look at saved sessions for this target.
    /// </summary>
    private static readonly ServerTarget Target = new("main", "Main", "127.0.0.1", 7777);

    /// <summary>
    /// The valid row shows that the check trims and ignores case. "ABC1EF" fails because 1 is
    /// outside 2–9, "ABCDEFG" fails on length, and null fails.
    /// </summary>
    [Theory]
    [InlineData(" ab3def ", true)]
    [InlineData("ABC1EF", false)]
    [InlineData("ABCDEFG", false)]
    [InlineData(null, false)]
    public void CodeShapeIsSixCharactersFromAToZAndTwoToNine(string? code, bool expected)
        => Assert.Equal(expected, LauncherDeviceCode.IsWellFormed(code));

    /// <summary>
    /// Each row gives an HTTP status, a body and the key of the message expected. A 404 with a
    /// code_not_found error and a 404 with an empty body lead to different keys. A 200 whose token
    /// is only whitespace still counts as a failure.
    /// </summary>
    [Theory]
    [InlineData(404, """{"error":"code_not_found"}""", "signIn.codeNotFound")]
    [InlineData(404, "", "signIn.endpointMissing")]
    [InlineData(409, """{"error":"code_used"}""", "signIn.codeUsed")]
    [InlineData(410, "", "signIn.codeExpired")]
    [InlineData(503, "", "signIn.unavailable")]
    [InlineData(400, """{"error":"bad"}""", "signIn.rejected")]
    [InlineData(500, "oops", "signIn.httpError")]
    [InlineData(200, """{"token":" ","displayName":"Ann"}""", "signIn.emptyToken")]
    public async Task ExchangeMapsEachStatusToItsMessage(int status, string body, string key)
    {
        _accounts.Handle = (_, _) => (status, body);
        var outcome = await LauncherDeviceCode.ExchangeAsync(_layout, "1.0.0", "AB3DEF");
        Assert.False(outcome.Success);
        // The same arguments are passed to Format for every row: the "bad" error text from the 400
        // row and the row's status.
        Assert.Equal(LauncherLocalization.Format(key, ("error", "bad"), ("status", status)), outcome.Message);
        // A failed exchange must not leave any session behind.
        Assert.Null(LauncherDeviceCode.ReadSession(_layout));
    }

    [Fact]
    public async Task ExchangeReportsMissingMalformedTimeoutUnreachableAndCanceled()
    {
        // The stand-in answers only once the client has given up, so the timeout always comes first.
        using var gaveUp = new ManualResetEventSlim();
        // The handler blocks for up to 30 seconds until gaveUp is set, so the request stays
        // pending long enough for the 200 ms client to time out.
        _accounts.Handle = (_, _) => { gaveUp.Wait(TimeSpan.FromSeconds(30)); return (200, "{}"); };
        // A blank code is rejected as missing before any request goes out; the version argument
        // may be null.
        Assert.Equal(Text("signIn.codeMissing"), (await LauncherDeviceCode.ExchangeAsync(_layout, null, "  ")).Message);
        // A hyphen breaks the six-character shape, so the result is invalidCode rather than a
        // server reply.
        Assert.Equal(Text("signIn.invalidCode"), (await LauncherDeviceCode.ExchangeAsync(_layout, null, "AB-DEF")).Message);
        using (var impatient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) })
            Assert.Equal(Text("signIn.timeout"), (await LauncherDeviceCode.ExchangeAsync(_layout, null, "AB3DEF", impatient)).Message);
        // Releases the blocked handler so the later requests and the host shutdown do not wait on
        // it.
        gaveUp.Set();
        using var canceled = new CancellationTokenSource();
        canceled.Cancel();
        // A token that is already canceled gives the canceled message, not timeout or unreachable.
        Assert.Equal(Text("signIn.canceled"), (await LauncherDeviceCode.ExchangeAsync(_layout, null, "AB3DEF", ct: canceled.Token)).Message);
        // Once the host is stopped nothing listens on its port, so the next exchange reports
        // unreachable.
        _accounts.Dispose();
        Assert.Equal(Text("signIn.unreachable"), (await LauncherDeviceCode.ExchangeAsync(_layout, null, "AB3DEF")).Message);
    }

    [Fact]
    public async Task ExchangeSavesTheSessionInStateAndVersionFoldersAndSignOutRemovesIt()
    {
        // Success depends on the exact path and the exact body, so a passing test shows the code "
        // ab3def " was trimmed and uppercased before it was sent.
        _accounts.Handle = (request, body) => request.Url!.AbsolutePath == "/api/aldeto/device/exchange" && body == """{"code":"AB3DEF"}"""
            ? (200, """{"token":"tok","displayName":"Ann","userId":"u1"}""") : (400, """{"error":"wrong_request"}""");

        var outcome = await LauncherDeviceCode.ExchangeAsync(_layout, "1.0.0", " ab3def ");

        Assert.Equal(LauncherDeviceCode.ExchangeOutcome.Ok("Ann"), outcome);
        Assert.Equal(new AccountSession("Ann", "tok", "u1"), LauncherDeviceCode.ReadSession(_layout));
        // The token is also written into the version folder, alongside the copy in the state
        // folder checked below.
        using (var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(_versionDir, "talnodor.json"))))
            Assert.Equal("tok", saved.RootElement.GetProperty("token").GetString());
        Assert.True(File.Exists(Path.Combine(_layout.StateDir, "talnodor.json")));
        // Signing out with a version removes both copies, and ReadSession then finds nothing.
        LauncherDeviceCode.SignOut(_layout, "1.0.0");
        Assert.False(File.Exists(Path.Combine(_layout.StateDir, "talnodor.json")));
        Assert.False(File.Exists(Path.Combine(_versionDir, "talnodor.json")));
        Assert.Null(LauncherDeviceCode.ReadSession(_layout));
    }

    [Fact]
    public async Task GuestMintChecksTheSubjectAndBindsTheSessionToTheProfileKey()
    {
        // The forced subject does not match the one derived from the key that was sent, so minting
        // must fail.
        _accounts.Handle = (_, body) => (200, MintReply(body, "guest:0000"));
        Assert.Equal(Text("launcher.guest.mintFailed"), (await LauncherGuestSession.MintAsync(_layout, "1.0.0")).Message);

        // The subject now matches the key, and only the guest token path is answered.
        _accounts.Handle = (request, body) => request.Url!.AbsolutePath == "/api/aldeto/guest/token" ? (200, MintReply(body, null)) : (404, "");
        Assert.Equal(LauncherDeviceCode.ExchangeOutcome.Ok("Guest42"), await LauncherGuestSession.MintAsync(_layout, "1.0.0"));
        // The reply expires 30 days ahead, so the session counts as live with a seven-day
        // argument.
        Assert.True(LauncherGuestSession.HasLiveSession(_layout, TimeSpan.FromDays(7)));
        // The bearer returned is the token field of the mint reply.
        Assert.Equal("a.b.c", LauncherGuestSession.TryReadBearer(_layout));
        Assert.True(File.Exists(Path.Combine(_versionDir, "guest-session.json")));

        var session = Path.Combine(_layout.StateDir, LauncherGuestSession.SessionFileName);
        // Keeps the session text so it can be put back after the identity changes.
        var oldSession = File.ReadAllText(session);
        LauncherGuestSession.ResetIdentity(_layout, "1.0.0");
        Assert.True(LauncherGuestSession.EnsureProfile(_layout, "1.0.0"));
        // Restores the old session after ResetIdentity and EnsureProfile. That session was minted
        // for the previous key, so it is no longer live and yields no bearer.
        File.WriteAllText(session, oldSession);
        Assert.False(LauncherGuestSession.HasLiveSession(_layout, TimeSpan.Zero));
        Assert.Null(LauncherGuestSession.TryReadBearer(_layout));
    }

    [Fact]
    public async Task DecideChoosesLocalSignInGuestMintGuestOrAccount()
    {
        // With the solo id, Decide launches at once as "local" with an empty name, before any
        // session file exists.
        Assert.Equal((IdentityLaunchDecision.Launch, new LauncherIdentity("local", "")),
            LauncherIdentityFlow.Decide(Target with { Id = ServersCatalog.SoloTargetId }, _layout, _versionDir));
        // With no account session, no guest session and no guest opt-in, the target needs a
        // sign-in.
        Assert.Equal((IdentityLaunchDecision.SignInRequired, LauncherIdentity.None), LauncherIdentityFlow.Decide(Target, _layout, _versionDir));

        // Opting into guest play in the version folder turns the decision into a guest mint.
        File.WriteAllText(Path.Combine(_versionDir, "guest-online-v1.json"), """{"schemaVersion":1,"guestOnline":true}""");
        Assert.Equal(IdentityLaunchDecision.GuestMintRequired, LauncherIdentityFlow.Decide(Target, _layout, _versionDir).Decision);
        _accounts.Handle = (_, body) => (200, MintReply(body, null));
        Assert.True((await LauncherGuestSession.MintAsync(_layout, "1.0.0")).Success);
        // Once the mint succeeds, the guest's display name from the reply is used.
        Assert.Equal((IdentityLaunchDecision.Launch, new LauncherIdentity("guest", "Guest42")), LauncherIdentityFlow.Decide(Target, _layout, _versionDir));

        // An account session is preferred over the guest session that already exists.
        WriteAccount();
        Assert.Equal((IdentityLaunchDecision.Launch, new LauncherIdentity("account", "Ann")), LauncherIdentityFlow.Decide(Target, _layout, _versionDir));
    }

    [Fact]
    public async Task PrepareAsksForTheCodeUntilOneIsAccepted()
    {
        // Only a body containing ZZ9922 is refused as not found; any other code signs in as Ann.
        _accounts.Handle = (_, body) => body.Contains("ZZ9922") ? (404, """{"error":"code_not_found"}""") : (200, """{"token":"tok","displayName":"Ann"}""");
        var view = new RecordingFlowView();
        // The answers, in order: blank gives codeMissing, "AB1" gives invalidCode, and "zz9922" is
        // uppercased and then refused by the server. "ab3def" succeeds.
        foreach (var answer in new[] { "", "AB1", "zz9922", "ab3def" }) view.Answers.Enqueue(answer);

        var identity = await LauncherIdentityFlow.PrepareAsync(view, _layout, "1.0.0", _versionDir, Target);

        Assert.Equal(new LauncherIdentity("account", "Ann"), identity);
        // The view's text is the opening prompt, followed by one message per answer, joined by
        // newlines.
        Assert.Equal(string.Join("\n", Text("signIn.requiredForServer"), Text("signIn.codeMissing"), Text("signIn.invalidCode"),
            Text("signIn.codeNotFound"), LauncherLocalization.Format("signIn.welcome", ("name", "Ann"))), view.Text);
        // All four answers were used, so the loop stopped at the first accepted code.
        Assert.Empty(view.Answers);
    }

    [Fact]
    public async Task LoadPutsOnlineRowsWithDeletionFlagsBeforeLocalRows()
    {
        WriteAccount();
        // The characters request succeeds only with the bearer token from the account file written
        // above.
        _accounts.Handle = (request, _) => request.Headers["Authorization"] == "Bearer tok" ? (200, Characters) : (401, "");
        WriteLocalCharacter();

        var (rows, offline) = await LauncherCharacters.LoadAsync(_layout, _versionDir, Target);

        Assert.False(offline);
        // Online rows come in server order, followed by the local row; the local id is built from
        // the player file's name.
        Assert.Equal(["s1", "s2", "s3", "local:hero"], rows.Select(r => r.Id));
        // The target id "main" gives the tag "prod" in this test; the staging test below expects
        // "dev".
        Assert.All(rows.Take(3), r => Assert.Equal(("account", "Ann", "prod"), (r.Identity, r.IdentityName, r.Tag)));
        // In the fixture, s1 is playable. s2 has a deletion request but is not deleted, so it is
        // pending and can be canceled. s3 is deleted.
        Assert.Equal([(true, false, false, false), (false, false, true, true), (false, true, false, false)],
            rows.Take(3).Select(r => (r.Playable, r.Deleted, r.DeletionPending, r.CanCancel)));
        var local = rows[3];
        // Name and player id come from hero.json in the solo world's players folder.
        Assert.Equal(("local", "local", "Solo", "p9", true), (local.Identity, local.Tag, local.Name, local.LocalPlayerId, local.Playable));
        Assert.Equal(Path.Combine(_dir, "solo-world", "players", "hero.json"), local.LocalPath);
    }

    [Fact]
    public async Task LoadFallsBackToTheCachedRowsWhenTheServiceIsDown()
    {
        WriteAccount();
        _accounts.Handle = (_, _) => (200, Characters);
        // The first load succeeds online and caches the rows before the host is stopped.
        Assert.False((await LauncherCharacters.LoadAsync(_layout, _versionDir, Target with { Id = "staging" })).Offline);
        _accounts.Dispose();

        var (rows, offline) = await LauncherCharacters.LoadAsync(_layout, _versionDir, Target with { Id = "staging" });

        // The second load cannot reach the service, so it returns the cached rows and reports
        // offline.
        Assert.True(offline);
        Assert.Equal(["s1", "s2", "s3"], rows.Select(r => r.Id));
        Assert.All(rows, r => Assert.Equal("dev", r.Tag));
        // The cache key combines the identity kind with the user id from the account file.
        Assert.Contains("account:u1", CharactersCache.Read(_layout).Keys);
    }

    [Fact]
    public async Task CharacterActionsReportTheirMessages()
    {
        // Without an account session, the action fails before any request is made.
        Assert.Equal(Text("launcher.characters.actionFailed"), await LauncherCharacters.RequestDeletionAsync(_layout, "s1"));
        WriteAccount();
        var calls = new List<string>();
        // Records each request's method and path and answers 204 with an empty body.
        _accounts.Handle = (request, _) => { calls.Add(request.HttpMethod + " " + request.Url!.AbsolutePath); return (204, ""); };
        Assert.Equal(Text("launcher.characters.deleteRequested"), await LauncherCharacters.RequestDeletionAsync(_layout, "s 1"));
        Assert.Equal(Text("launcher.characters.deleteCancelled"), await LauncherCharacters.CancelDeletionAsync(_layout, "s1"));
        // The space in "s 1" is percent-encoded in the path. Requesting deletion uses POST and
        // canceling it uses DELETE on the same path.
        Assert.Equal(["POST /api/aldeto/characters/s%201/delete-request", "DELETE /api/aldeto/characters/s1/delete-request"], calls);

        WriteLocalCharacter();
        Assert.Equal(Text("launcher.characters.localDeleted"), LauncherCharacters.DeleteLocal("local:hero"));
        // The second delete fails because the first one removed the file.
        Assert.Equal(Text("launcher.characters.actionFailed"), LauncherCharacters.DeleteLocal("local:hero"));
        // Selecting a character stores its id in the launcher settings.
        LauncherCharacters.Select("s1");
        Assert.Equal("s1", LauncherSettings.Load().SelectedCharacterId);
    }

    /// <summary>
    /// Three rows cover the playable, pending-deletion and deleted cases.
    /// </summary>
    private const string Characters = """
        [{"serverId":"s1","characterName":"a","displayName":"Ada","classId":"mage","level":3,"lastSavedUtc":"2026-01-01T00:00:00Z","deleted":false},
         {"serverId":"s2","characterName":"b","displayName":"Bo","classId":"mage","level":1,"lastSavedUtc":"2026-01-01T00:00:00Z","deleted":false,"deletionRequestId":"7d6c7a4e-0000-4000-8000-000000000001"},
         {"serverId":"s3","characterName":"c","displayName":"Cy","classId":"mage","level":1,"lastSavedUtc":"2026-01-01T00:00:00Z","deleted":true,"deletionRequestId":"7d6c7a4e-0000-4000-8000-000000000002"}]
        """;

    private static string Text(string key) => LauncherLocalization.Get(key);

    /// <summary>The stand-in's mint reply: the subject it derives from the key it was sent, unless one is forced.</summary>
    private static string MintReply(string body, string? subject)
    {
        // Reads the key the client sent from the request's token field, trimmed.
        var key = JsonDocument.Parse(body).RootElement.GetProperty("token").GetString()!.Trim();
        // Derived subject: "guest:" followed by the first 40 lowercase hex characters of the
        // SHA-256 of the key's UTF-8 bytes. The full hash is 64 hex characters.
        subject ??= "guest:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..40];
        // The expiry is given in Unix seconds, 30 days from now, and the bearer token is "a.b.c".
        return JsonSerializer.Serialize(new { subject, displayName = "Guest42", token = "a.b.c", expiresAtUnix = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds() });
    }

    private void WriteAccount()
    {
        Directory.CreateDirectory(_layout.StateDir);
        // The account session file in the state folder holds token "tok", name Ann and user id u1.
        File.WriteAllText(Path.Combine(_layout.StateDir, "talnodor.json"), """{"token":"tok","displayName":"Ann","userId":"u1"}""");
    }

    private void WriteLocalCharacter()
    {
        // Places an empty server dll in the version folder before the solo player file is written.
        File.WriteAllText(Path.Combine(_versionDir, "BrileTec.Server.dll"), "");
        var players = Directory.CreateDirectory(Path.Combine(_dir, "solo-world", "players")).FullName;
        File.WriteAllText(Path.Combine(players, "hero.json"), """{"name":"Solo","playerId":"p9","classId":"rogue","level":2}""");
    }
}
