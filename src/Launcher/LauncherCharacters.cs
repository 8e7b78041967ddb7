/*
 * Builds the GUI's character list and carries out its actions. LoadAsync takes the identity from
 * the account session, else the guest session. With a bearer it fetches the online rows and stores
 * them in a per-identity cache; if the fetch fails it falls back to the cached list and reports
 * offline. It then appends the local solo characters. The server actions go through ActAsync with
 * the current bearer, and every action returns a localized message.
 */
namespace BrileTec.Launcher;

/// <summary>
/// The character list and its actions, for the GUI: online rows of the current identity
/// (cached for offline use) and the local solo characters, in one list.
/// </summary>
internal static class LauncherCharacters
{
    /// <summary>The account session's token, else the live guest session's. Never logged.</summary>
    public static string? CurrentBearer(InstallLayout layout)
        => LauncherDeviceCode.ReadSession(layout)?.Token ?? LauncherGuestSession.TryReadBearer(layout);

    public static async Task<(IReadOnlyList<CharacterRow> Rows, bool Offline)> LoadAsync(InstallLayout layout, string? versionDir, ServerTarget target,
                                                                                         HttpClient? client = null, CancellationToken ct = default)
    {
        var account = LauncherDeviceCode.ReadSession(layout);
        // An account's cache key uses its user id, falling back to the display name when the id is
        // missing. A guest uses the guest session's own key.
        var identity = account is not null
            ? new CharacterIdentity("account", account.DisplayName, "account:" + (account.UserId ?? account.DisplayName))
            : new CharacterIdentity("guest", LauncherGuestSession.DefaultDisplayName(layout), LauncherGuestSession.IdentityCacheKey(layout));
        var rows = new List<CharacterRow>();
        var offline = false;
        // Without any bearer there are no online rows, and offline stays false.
        if (CurrentBearer(layout) is { } bearer)
        {
            var fetch = await CharacterCatalog.FetchOnlineAsync(bearer, client, ct).ConfigureAwait(false);
            // A missing row list counts as empty.
            var online = fetch.Rows ?? [];
            if (fetch.Success)
            {
                // The whole cache is read and written back, so the lists of other identities stay.
                var cache = CharactersCache.Read(layout);
                cache[identity.CacheKey] = online;
                CharactersCache.Write(layout, cache);
            }
            else
            {
                // The last list fetched for this identity stands in while the service is out of reach.
                online = CharactersCache.Read(layout).GetValueOrDefault(identity.CacheKey) ?? [];
                offline = true;
            }
            // Only the target with the id main is tagged prod; every other target, local included,
            // is tagged dev.
            var tag = target.Id == "main" ? "prod" : "dev";
            // The display name falls back to the character name when blank. Example: a pending
            // deletion (request id set, not deleted) is unplayable, pending and cancelable, while
            // a deleted row is unplayable and not pending.
            rows.AddRange(online.Select(c => new CharacterRow(c.ServerId, identity.Kind, identity.Name, c.ServerId, tag,
                string.IsNullOrWhiteSpace(c.DisplayName) ? c.CharacterName : c.DisplayName, c.ClassId, c.Level, c.LastSavedUtc, Exists: true,
                Playable: !c.Deleted && c.DeletionRequestId is null, c.Deleted,
                DeletionPending: c.DeletionRequestId is not null && !c.Deleted,
                CanCancel: c.DeletionRequestId is not null && !c.Deleted)));
        }
        // Solo characters are offered only where the client can run its embedded server.
        if (versionDir is not null && LocalCharacterStore.HasEmbeddedServerArtifact(versionDir))
            rows.AddRange(LocalCharacterStore.List(LocalCharacterStore.ResolveRoot()).Select(c => new CharacterRow(c.Id, "local",
                null, string.Empty, "local", c.Name, c.ClassId, c.Level, c.LastSavedUtc, Exists: true, Playable: true,
                Deleted: false, DeletionPending: false, CanCancel: false, c.LocalPath, c.PlayerId)));
        return (rows, offline);
    }

    public static Task<string> RequestDeletionAsync(InstallLayout layout, string serverId, CancellationToken ct = default)
        => ActAsync(layout, bearer => CharacterCatalog.RequestDeletionAsync(bearer, serverId, ct), "launcher.characters.deleteRequested");

    public static Task<string> CancelDeletionAsync(InstallLayout layout, string serverId, CancellationToken ct = default)
        => ActAsync(layout, bearer => CharacterCatalog.CancelDeletionAsync(bearer, serverId, ct), "launcher.characters.deleteCancelled");

    public static string DeleteLocal(string id)
    {
        try
        {
            // The store's true or false becomes the deleted or failure message. The listed
            // exceptions also give the failure text.
            return LauncherLocalization.Get(LocalCharacterStore.Delete(LocalCharacterStore.ResolveRoot(), id)
                ? "launcher.characters.localDeleted" : "launcher.characters.actionFailed");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return LauncherLocalization.Get("launcher.characters.actionFailed");
        }
    }

    /// <summary>Remembers the chosen character; null clears the choice.</summary>
    public static void Select(string? id) => LauncherSettings.Save(LauncherSettings.Load() with { SelectedCharacterId = id });

    private static async Task<string> ActAsync(InstallLayout layout, Func<string, Task<bool>> action, string successKey)
        => LauncherLocalization.Get(CurrentBearer(layout) is { } bearer && await action(bearer).ConfigureAwait(false)
            ? successKey : "launcher.characters.actionFailed");
}
