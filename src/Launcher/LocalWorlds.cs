using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using L = BrileTec.Launcher.LauncherLocalization;

namespace BrileTec.Launcher;

/// <summary>
/// Local worlds: the profile registry under the launcher's local data, validated and played
/// by the installed game client. Every result carries a message the page can show as it is.
/// </summary>
internal sealed class LocalWorlds
{
    private readonly InstallLayout _layout;
    private readonly LocalContentProfiles _profiles;

    public LocalWorlds(InstallLayout layout)
    {
        _layout = layout;
        _profiles = new LocalContentProfiles(Path.Combine(LauncherDataPaths.LocalRoot, "local-content"), Validate);
    }

    public LocalProfileResult Import(string bundlePath) => Guard(() => _profiles.Import(bundlePath));

    public LocalProfileResult Create(string candidateId, string name, Guid requestId)
        => Guard(() => _profiles.CreateWorld(candidateId, name, requestId));

    public LocalProfileResult Upgrade(Guid profileId, string candidateId, Guid expectedRevision, Guid requestId)
        => Guard(() => _profiles.Upgrade(profileId, candidateId, expectedRevision, requestId));

    public LocalProfileResult Restore(Guid profileId, Guid checkpointId, Guid expectedRevision, Guid requestId)
        => Guard(() => _profiles.RestoreCheckpoint(profileId, checkpointId, expectedRevision, requestId));

    /// <summary>
    /// Starts the game on the world's content folder, persistence folder and character key, and waits for it; the run's
    /// phases go to <paramref name="phase"/>. A failure is a refusal that names why.
    /// </summary>
    public async Task<LocalProfileResult> PlayAsync(ILauncherView view, Guid profileId, Guid expectedRevision, Action<string>? phase = null)
    {
        if (ClientExecutable() is not (string version, string executable)) return new("failed", L.Get("launcher.world.needsClient"));
        LocalLaunchDescriptor world;
        try
        {
            world = _profiles.ResolveLaunch(profileId, expectedRevision);
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            return new("failed", ex.Message);
        }
        var start = new ProcessStartInfo(executable) { WorkingDirectory = _layout.VersionDir(version), UseShellExecute = false };
        foreach (var argument in new[] { "--content-dir", world.ContentDirectory, "--persistence-dir", world.PersistenceDirectory, "--character-key", world.CharacterKey })
            start.ArgumentList.Add(argument);
        var flow = new LauncherFlow(view, LauncherConfig.Load(), ContentRefreshResume.Parse([]), gui: false) { Phase = phase };
        return await flow.RunGameAsync(_layout, version, start) is { } code
            ? new("ok", L.Format("launcher.world.exited", ("code", code)))
            : new("failed", L.Format("launcher.startFailed", ("message", executable)));
    }

    /// <summary>The page's rows: worlds with their checkpoints, and the imported candidates.</summary>
    public (object[] Worlds, object[] Candidates) Rows()
    {
        try
        {
            var worlds = _profiles.List().Select(p => (object)new
            {
                id = p.Id, name = p.Name, candidateId = p.CandidateId, contentHash = p.ContentHash, revision = p.Revision,
                checkpoints = p.Checkpoints.Select(c => new { id = c.Id, createdUtc = c.CreatedUtc }).ToArray(),
            }).ToArray();
            var candidates = _profiles.ListCandidates().Select(c => (object)new
            {
                id = c.Id, revision = c.Manifest.Revision, lineageId = c.Manifest.LineageId, contentHash = c.Manifest.ContentHash,
            }).ToArray();
            return (worlds, candidates);
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            // A damaged registry shows no rows rather than stopping the page; the log names why.
            LauncherLog.Write("local worlds: " + ex.Message);
            return ([], []);
        }
    }

    /// <summary>The installed client's version and executable, or null when none is installed.</summary>
    private (string Version, string Executable)? ClientExecutable()
    {
        if (_layout.ReadCurrentVersion() is not { } version) return null;
        var executable = LauncherFlow.ClientExecutable(_layout.VersionDir(version));
        return File.Exists(executable) ? (version, executable) : null;
    }

    /// <summary>Asks the installed game whether it accepts the content folder: exit 0 accepts; no client refuses.</summary>
    private bool Validate(string directory, string contentHash)
    {
        if (ClientExecutable() is not (string version, string executable)) return false;
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = _layout.VersionDir(version), UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
        };
        foreach (var argument in new[] { "--validate-content", directory, "--content-hash", contentHash })
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start);
            if (process is null) return false;
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(TimeSpan.FromMinutes(2)))
            {
                process.Kill(entireProcessTree: true);
                LauncherLog.Write("content validation timed out: " + directory);
                return false;
            }
            LauncherLog.Write($"content validation exited with {process.ExitCode}: {output.Result.Trim().Split('\n')[^1]}");
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            LauncherLog.Write("content validation failed to start: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Refusals of the registry (malformed ids, unreadable bundles, damaged stores) become results;
    /// a refused validation with no client installed says to install the game.
    /// </summary>
    private LocalProfileResult Guard(Func<LocalProfileResult> operation)
    {
        LocalProfileResult result;
        try
        {
            result = operation();
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
            result = new("failed", ex.Message);
        }
        return result.Code == "candidate_invalid" && ClientExecutable() is null
            ? result with { Message = L.Get("launcher.world.needsClient") }
            : result;
    }

    private static bool IsStorageFailure(Exception ex)
        => ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException;
}
