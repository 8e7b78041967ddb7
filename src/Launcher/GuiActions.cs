using System.Text.Json;
using L = BrileTec.Launcher.LauncherLocalization;

namespace BrileTec.Launcher;

/// <summary>The outcome of a setSetting intent: whether it was saved, and the toast to show (null for none).</summary>
internal sealed record SettingResult(bool Saved, string? Toast);

/// <summary>
/// A server intent's outcome: the (possibly re-ported) targets, the chosen one and its channel plan, or the message key of a
/// refusal; on a change of channel, the wanted channel's manifest (null when unreachable).
/// </summary>
internal sealed record ServerChoice(IReadOnlyList<ServerTarget> Targets, ServerTarget Target, ChannelSwitchPlan Plan, string? ErrorKey = null,
                                    LauncherManifest? Manifest = null);

/// <summary>
/// What the GUI's intents decide, kept cross-platform so tests reach it: the Windows-only shell
/// reads an intent, calls here, and posts the result.
/// </summary>
internal static class GuiActions
{
    private static readonly string[] GameKeys = ["visualQuality", "fullscreen", "vsync", "renderScale", "sfxVolume", "gameLanguage"];

    /// <summary>
    /// Launcher settings go to launcher-settings.json, game settings to the installed client's
    /// client.settings.json; an unknown key or a value of the wrong JSON kind is refused.
    /// </summary>
    public static SettingResult ApplySetting(InstallLayout layout, string? key, JsonElement value)
    {
        if (key is not null && GameKeys.Contains(key))
            return ClientGameSettings.Write(layout, key, value) ? new(true, null) : Refused();
        var settings = LauncherSettings.Load();
        var flag = value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : (bool?)null;
        string? language = null;
        LauncherSettings? changed = key switch
        {
            "preferGui" when flag is { } on => settings with { PreferGui = on },
            "showDevServers" when flag is { } on => settings with { ShowDevServers = on },
            "useConsoleMenu" when flag is { } on => settings with { UseConsoleMenu = on },
            "language" when value.ValueKind == JsonValueKind.String && (language = L.Normalize(value.GetString())) is not null
                => settings with { Language = language },
            _ => null,
        };
        if (changed is null) return Refused();
        try
        {
            LauncherSettings.Save(changed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Refused();
        }
        if (language is null) return new(true, null);
        L.SetLanguage(language);
        return new(true, L.Format("launcher.language.saved", ("language", L.ResolveNativeName(language))));
    }

    private static SettingResult Refused() => new(false, L.Get("gui.settings.saveFailed"));

    /// <summary>The servers message's rows; channel is the target's install channel key (null for the launcher's own).</summary>
    public static object[] ServerRows(IEnumerable<ServerTarget> targets, string repo)
        => targets.Select(t => (object)new
        {
            id = t.Id, name = t.DisplayName, host = t.Host, port = t.Port, staffOnly = t.StaffOnly,
            channel = ServersCatalog.ResolveChannelKey(t.DownloadsBaseUrl, repo),
        }).ToArray();

    /// <summary>
    /// The server intent: an optional local development port (remembered, 1024-65535), then the
    /// target by id (remembered; an unknown id keeps the current one) and the plan for its channel,
    /// with the wanted channel's manifest fetched only when the channel changes.
    /// </summary>
    public static async Task<ServerChoice> ChooseServerAsync(ResolvedLauncherConfig config, InstallLayout baseLayout,
        IReadOnlyList<ServerTarget> targets, ServerTarget current, JsonElement intent)
    {
        if (intent.ValueKind == JsonValueKind.Object && intent.TryGetProperty("port", out var portValue) && portValue.ValueKind != JsonValueKind.Null)
        {
            var port = Int(intent, "port") ?? 0;
            if (port is < 1024 or > 65535)
                return new(targets, current, ChannelSwitchPlan.Unchanged, "gui.server.invalidPort");
            LauncherSettings.Save(LauncherSettings.Load() with { LocalServerPort = port });
            if (targets.Any(t => t.Id == ServersCatalog.LocalTargetId))
                targets = ServersCatalog.WithLocalTarget(targets, port);
            current = targets.FirstOrDefault(t => t.Id == current.Id) ?? current;
        }
        var target = targets.FirstOrDefault(t => t.Id == Str(intent, "id")) ?? current;
        LauncherSettings.Save(LauncherSettings.Load() with { ServerTargetId = target.Id });
        var currentKey = ServersCatalog.ResolveChannelKey(current.DownloadsBaseUrl, config.Repo);
        var wantedKey = ServersCatalog.ResolveChannelKey(target.DownloadsBaseUrl, config.Repo);
        var manifest = currentKey == wantedKey ? null
            : await ManifestFetch.FetchClientManifestAsync(config.ForChannel(target.DownloadsBaseUrl).ManifestUrl).ConfigureAwait(false);
        return new(targets, target, PlanSwitch(currentKey, wantedKey, baseLayout.ForChannel(wantedKey), manifest), Manifest: manifest);
    }

    /// <summary>The channel switch plan from the wanted channel's install state and manifest (null when unreachable).</summary>
    public static ChannelSwitchPlan PlanSwitch(string? currentKey, string? wantedKey, InstallLayout wanted, LauncherManifest? manifest)
    {
        var installed = wanted.ReadCurrentVersion();
        var decision = manifest is null ? null
            : LauncherUpdateDecision.Resolve(installed, ClientInstallIdentity.Read(wanted, installed), manifest, channelChanged: true);
        return ChannelSwitchPlan.Resolve(currentKey ?? "", wantedKey ?? "", manifest is not null, installed is not null,
            decision?.Plan, decision is { Reason: not LauncherUpdateReason.None }, announce: true);
    }

    /// <summary>The phase the page starts in: ready only when a manifest proves the install current, or offline with an install.</summary>
    public static string PhaseFor(InstallLayout layout, LauncherManifest? manifest)
    {
        var installed = layout.ReadCurrentVersion();
        if (manifest is null) return installed is null ? LauncherPhase.Update : LauncherPhase.Ready;
        return LauncherUpdateDecision.Resolve(installed, ClientInstallIdentity.Read(layout, installed), manifest).Plan == LaunchPlan.UpToDate
            ? LauncherPhase.Ready : LauncherPhase.Update;
    }

    /// <summary>
    /// The verify intent: notInstalled or offline without a repair pass, else the flow's repair
    /// step. The report's state "skipped" shows as failed with its reason.
    /// </summary>
    public static async Task<RepairReport> VerifyAsync(LauncherFlow flow, InstallLayout baseLayout, ServerTarget target)
    {
        var (channel, layout) = flow.ForTarget(baseLayout, target);
        if (layout.ReadCurrentVersion() is not { } installed) return new("notInstalled", 0, 0, 0);
        if (await flow.FetchClientManifestAsync(channel).ConfigureAwait(false) is not { } manifest) return new("offline", 0, 0, 0);
        var report = await flow.RepairAsync(layout, channel, manifest, installed).ConfigureAwait(false);
        return report.State == "skipped" ? report with { State = "failed" } : report;
    }

    /// <summary>Only absolute http and https addresses are opened.</summary>
    public static bool IsOpenableUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>A string field of the intent; null when missing or of another kind.</summary>
    public static string? Str(JsonElement intent, string name)
        => intent.ValueKind == JsonValueKind.Object && intent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>A GUID field of the intent, as a string; null when missing or malformed.</summary>
    public static Guid? Id(JsonElement intent, string name) => Guid.TryParse(Str(intent, name), out var id) ? id : null;

    /// <summary>An integer field, as a JSON number or a numeric string (a form input's value); null otherwise.</summary>
    public static int? Int(JsonElement intent, string name)
    {
        if (intent.ValueKind != JsonValueKind.Object || !intent.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt32(out var number) ? number : null;
        return int.TryParse(Str(intent, name), out var parsed) ? parsed : null;
    }

    /// <summary>The value field of a setSetting intent; an undefined element (refused) when missing.</summary>
    public static JsonElement Value(JsonElement intent)
        => intent.ValueKind == JsonValueKind.Object && intent.TryGetProperty("value", out var v) ? v : default;
}
