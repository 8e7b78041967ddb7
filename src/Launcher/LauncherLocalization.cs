/*
 * Resolves a launcher language tag and turns message keys into display text from one of three
 * in-memory string tables. A tag comes from a saved setting or, failing that, from the Windows
 * user locale. It passes through Normalize and is stored by SetLanguage, which also points the
 * shared active-table reference at the matching dictionary. Get, Format, GetOrDefault and GuiTable
 * all read that active table first and then the English table. So the current language, and which
 * table is active, only change through SetLanguage (Initialize routes through it). Callers are
 * expected to call Initialize or SetLanguage before lookups if they want anything other than
 * English. Until then the static constructor leaves English active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BrileTec.Launcher;

/// <summary>
/// Launcher-side language: one lightweight table per supported language. Lookups are
/// null-safe; a missing key falls back to English and then to the key itself, so a table
/// typo can never blank or crash the UI.
/// </summary>
internal static class LauncherLocalization
{
    /// <summary>
    /// Language tags are lowercase two-letter codes. Normalize compares the lowercased primary
    /// subtag against these, and MapLocaleToLanguage tests them as case-insensitive prefixes of a
    /// Windows locale name. A new value here must stay lowercase, or Normalize can never match it.
    /// </summary>
    public const string English = "en";
    /// <summary>
    /// Only the switch in SetLanguage ties this tag to TurkishTable. Without that arm a Turkish
    /// choice would still be accepted by Normalize but would read from EnglishTable.
    /// </summary>
    public const string Turkish = "tr";
    /// <summary>
    /// Only the switch in SetLanguage ties this tag to FrenchTable. Without that arm a French
    /// choice would still be accepted by Normalize but would read from EnglishTable.
    /// </summary>
    public const string French = "fr";

    /// <summary>
    /// This array is the single list of supported tags. Normalize accepts a tag only if it appears
    /// here, and ResolveNativeName reads the display name from it. Adding a language means adding
    /// an entry here, a table, an arm in the SetLanguage switch and an entry in TablesForTesting.
    /// With only the entry here, the tag is accepted but shows English text. Each native name is
    /// written in its own language, so the settings list reads the same whatever language is
    /// active.
    /// </summary>
    public static readonly (string Tag, string Native)[] Languages =
    {
        (English, "English"), (Turkish, "Türkçe"), (French, "Français"),
    };

    /// <summary>
    /// Starts as English to match the table the static constructor activates. After a SetLanguage
    /// call it always holds one of the three tag constants, never a raw or regional tag such as
    /// "tr-TR", because SetLanguage stores Normalize's output or English.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = English;

    /// <summary>
    /// This is the table every lookup tries first. It is only ever replaced as a whole reference,
    /// by the static constructor and by SetLanguage. The shown code never writes into the
    /// dictionaries themselves.
    /// </summary>
    private static Dictionary<string, string> s_active;

    /// <summary>
    /// Static field initializers run in textual order before this body. EnglishTable is declared
    /// far below, so it is already built when this body runs. If s_active were instead given "=
    /// EnglishTable" inline on its own declaration, it would be initialized before EnglishTable and
    /// would stay null.
    /// </summary>
    static LauncherLocalization()
    {
        // Lookups made before Initialize or SetLanguage therefore use English rather than hitting
        // a null table.
        s_active = EnglishTable;
    }

    /// <summary>Keys with this prefix belong to the graphical shell.</summary>
    public const string GuiKeyPrefix = "gui.";

    /// <summary>Windows fixed constant: LOCALE_NAME_MAX_LENGTH (85).</summary>
    private const int LocaleNameMaxLength = 85;

    /// <summary>
    /// GetUserDefaultLocaleName is the Windows API that writes the user's locale name, such as
    /// "fr-FR", as a null-terminated UTF-16 string. It returns the number of characters written
    /// including the terminator, or 0 on failure. CharSet.Unicode marshals the char array as
    /// UTF-16. ExactSpelling binds this exact export name with no A/W suffix probing. With
    /// SetLastError false, a failure is seen only through the return value. On a system without
    /// kernel32.dll the call throws, which DetectSystemLanguage catches.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    private static extern int GetUserDefaultLocaleName(
        [Out] char[] lpLocaleName, int cchLocaleName);

    /// <summary>Normalize a persisted tag to a supported language code; null when unsupported.</summary>
    public static string? Normalize(string? tag)
    {
        // Null, empty or whitespace-only input is reported as unsupported. Callers then pick their
        // own fallback: Initialize detects the OS language, and SetLanguage uses English.
        if (string.IsNullOrWhiteSpace(tag)) return null;
        // Only the primary subtag is kept, after trimming and culture-independent lowercasing. So
        // " FR_ca " becomes "fr", and "Tr-TR" becomes "tr". Input such as "-x" splits into an
        // empty first part, which then fails the lookup below.
        string primary = tag.Trim().ToLowerInvariant().Split('-', '_')[0];
        // Uses ordinal equality against the lowercase tags in Languages. The result is therefore
        // either one of the three constants or null. For example, "de-DE" reduces to "de", matches
        // nothing and returns null.
        return Languages.Any(l => l.Tag == primary) ? primary : null;
    }

    /// <summary>
    /// True exactly when Normalize would map the tag to a supported language, so "tr-TR" and "FR"
    /// both count, while "" and "pt" do not.
    /// </summary>
    public static bool IsSupported(string? tag) =>
        Normalize(tag) is not null;

    /// <summary>Initialize from the persisted choice, falling back to the OS locale then English.</summary>
    public static void Initialize(string? persistedTag)
    {
        // A saved tag wins when it normalizes, so saved "fr-CA" selects French. If it is null or
        // unsupported, for example a saved "de", the OS locale decides instead.
        // DetectSystemLanguage always returns a supported tag, so SetLanguage receives a valid
        // value either way.
        SetLanguage(Normalize(persistedTag) ?? DetectSystemLanguage());
    }

    /// <summary>
    /// Public entry point for switching at runtime, for example from a settings picker. Later Get,
    /// Format, GetOrDefault and GuiTable calls use the new table. A dictionary already returned by
    /// GuiTable does not change, because GuiTable builds a separate copy.
    /// </summary>
    public static void SetLanguage(string tag)
    {
        // Any tag that does not normalize becomes English. So SetLanguage("pt-BR") reduces to
        // "pt", finds no match and stores "en", and SetLanguage(null!) also ends on English.
        CurrentLanguage = Normalize(tag) ?? English;
        // CurrentLanguage is set before the table is swapped. The switch covers every value the
        // line above can produce, and the default arm keeps English as the table for any tag
        // without its own case.
        s_active = CurrentLanguage switch
        {
            Turkish => TurkishTable,
            French => FrenchTable,
            // en — and the last-resort default for anything that slipped through validation.
            _ => EnglishTable,
        };
    }

    /// <summary>Localized string or key fallback; never null/empty.</summary>
    public static string Get(string? key)
    {
        // A null or empty key yields an empty string rather than being echoed. There is no key
        // text to show, and the tables are never searched with a null key.
        if (string.IsNullOrEmpty(key)) return string.Empty;
        // The active table is tried first. An entry that exists but holds an empty string is
        // treated as missing, so the search falls through instead of displaying nothing.
        if (s_active.TryGetValue(key, out string? text) && !string.IsNullOrEmpty(text))
            return text;
        // Covers keys that a Turkish or French table lacks or leaves empty. It also means that,
        // when English is active, the same table is searched twice with the same result.
        if (EnglishTable.TryGetValue(key, out string? english) && !string.IsNullOrEmpty(english))
            return english;
        // The raw key is the last resort. Get("gui.nav.plya") returns "gui.nav.plya", which makes
        // a misspelled key visible on screen instead of blank.
        return key;
    }

    /// <summary>{name} style interpolation; additive — unmatched keys stay literal.</summary>
    public static string Format(string? key, params (string Name, object? Value)[] args)
    {
        // The template goes through Get, so it already carries the full fallback chain. An unknown
        // key becomes the key text itself, and placeholders are then sought in that text.
        string template = Get(key);
        // With no arguments the template is returned untouched, including any "{name}"
        // placeholders, which stay literal.
        if (args is null || args.Length == 0) return template;
        // The catch below keeps formatting from ever throwing to the caller. The only work inside
        // that depends on outside code is each value's ToString.
        try
        {
            // StringBuilder.Replace replaces every occurrence of a placeholder with ordinal
            // matching. A template that uses "{name}" twice gets both filled, and "{Name}" is not
            // matched by an argument called "name".
            var sb = new StringBuilder(template);
            // Arguments are applied in the order given, each over the result of the previous one.
            // Placeholders are matched by name, not position, so translations can reorder them.
            // For example, Format("launcher.repairPartial", ("repaired", 3), ("total", 5)) gives
            // "Repair restored 3 of 5 file(s)." in English, and the Turkish text puts 5 before 3.
            // A null value becomes an empty string. Numbers go through ToString(), so they follow
            // the current culture.
            foreach ((string name, object? value) in args)
                sb.Replace("{" + name + "}", value?.ToString() ?? string.Empty);
            // Placeholders with no matching argument stay in the output as written.
            // Format("launcher.starting") with no version therefore shows "Starting BrileTec
            // v{version}" in English.
            return sb.ToString();
        }
        catch
        {
            // On any exception, the template is returned with no substitutions at all, even if
            // earlier arguments were already applied in the builder. The user sees placeholders
            // instead of the launcher failing.
            return template;
        }
    }

    /// <summary>Windows locale name (e.g. "tr-TR") → launcher tag. Pure; testable.</summary>
    public static string MapLocaleToLanguage(string? localeName)
    {
        // A missing or blank locale name maps to English, which is also what DetectSystemLanguage
        // passes in when the API writes nothing useful.
        if (string.IsNullOrWhiteSpace(localeName)) return English;
        // Trimming lets a padded name such as " tr-TR " still match the prefix tests below.
        string trimmed = localeName.Trim();
        // A case-insensitive prefix test, so "tr-TR", "TR" and "tr" all map to Turkish. Any locale
        // name whose first two letters are "tr" matches, whatever follows.
        if (trimmed.StartsWith(Turkish, StringComparison.OrdinalIgnoreCase)) return Turkish;
        // Same prefix rule for French, so "fr-FR", "fr-CA" and "FR-ch" all map to French. The two
        // prefixes cannot both match, so the order of these two checks does not change the result.
        if (trimmed.StartsWith(French, StringComparison.OrdinalIgnoreCase)) return French;
        // Every other locale, such as "de-DE" or "en-GB", ends on English. The result is therefore
        // always one of the three constants and never null.
        return English;
    }

    /// <summary>Detect from the OS; any failure or unsupported locale → English.</summary>
    public static string DetectSystemLanguage()
    {
        // Any failure, including a missing DLL or entry point when not on Windows, leads to
        // English instead of stopping launcher start-up.
        try
        {
            // Sized to the platform maximum locale name length, so the API never needs a larger
            // buffer for a valid name.
            var buffer = new char[LocaleNameMaxLength];
            // The count returned includes the terminating null. 0 signals failure, and the buffer
            // contents are not used in that case.
            int written = GetUserDefaultLocaleName(buffer, buffer.Length);
            // Requiring more than 1 rules out both failure (0) and an empty name (only the
            // terminator). Subtracting 1 drops the terminator: "tr-TR" comes back as 6, and the
            // string built is the 5 characters "tr-TR".
            string? name = written > 1 ? new string(buffer, 0, written - 1) : null;
            // A null name here (failure or empty) goes through the same mapping and yields
            // English.
            return MapLocaleToLanguage(name);
        }
        catch
        {
            // Reached only when the native call throws. Failure reported through a 0 return value
            // is already handled above without an exception.
            return English;
        }
    }

    /// <summary>The language's own name for the settings list, falling back to the tag.</summary>
    public static string ResolveNativeName(string tag)
    {
        // Matching ignores case, so "TR" and "tr" both give "Türkçe". Only exact tags match, so a
        // regional tag such as "fr-FR" does not.
        foreach ((string code, string native) in Languages)
            if (string.Equals(code, tag, StringComparison.OrdinalIgnoreCase)) return native;
        // An unknown tag is shown as given, for example "de", so the settings list never shows an
        // empty name.
        return tag;
    }

    /// <summary>
    /// Current language, then the English table, then the supplied fallback. Unlike <see cref="Get"/>
    /// this never echoes an unknown key, so the graphical shell can fall back to its own English
    /// string instead of showing a raw key.
    /// </summary>
    public static string GetOrDefault(string? key, string fallback)
    {
        // Unlike Get, a whitespace-only key also counts as absent, and the caller's fallback is
        // returned instead of an empty string.
        if (string.IsNullOrWhiteSpace(key)) return fallback;
        // One variable is reused for both lookups. The second TryGetValue overwrites it either
        // way, so no value from the first table leaks into the second check.
        string? value;
        // Stricter than Get: a translation holding only spaces is treated as missing here and
        // passed over.
        if (s_active.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value)) return value;
        // English fills keys that the active table lacks or leaves blank, matching Get's second
        // step.
        if (EnglishTable.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value)) return value;
        // A key in neither table returns the caller's own text rather than the key.
        // GetOrDefault("gui.new.key", "New") shows "New" until the key is added to a table.
        return fallback;
    }

    /// <summary>
    /// Every gui.* string for the graphical shell, current language over English.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GuiTable()
    {
        // The result uses ordinal key matching like the source tables, so the shell must request
        // keys with their exact case.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // English is copied first so that every gui key has a value, even where the active table
        // has no entry.
        foreach ((string key, string value) in EnglishTable)
            if (key.StartsWith(GuiKeyPrefix, StringComparison.Ordinal)) merged[key] = value;
        // The active language then overwrites matching keys. A gui key missing from the Turkish or
        // French table keeps its English text. Values are copied as they are, without the
        // empty-value check that Get applies. When English is active, this pass rewrites the same
        // values again.
        foreach ((string key, string value) in s_active)
            if (key.StartsWith(GuiKeyPrefix, StringComparison.Ordinal)) merged[key] = value;
        // Each call builds a fresh dictionary, so it is a snapshot of the language at call time.
        // After SetLanguage the caller must call GuiTable again to see the new strings.
        return merged;
    }

    /// <summary>
    /// Each access builds a new outer dictionary keyed by tag. The inner values are the static
    /// tables themselves, exposed through the read-only interface rather than copied. This lets key
    /// sets and placeholders be compared across languages. The outer dictionary uses the default
    /// string comparer, so lookups need the exact lowercase tags.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> TablesForTesting =>
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            [English] = EnglishTable,
            [Turkish] = TurkishTable,
            [French] = FrenchTable,
        };

    /// <summary>
    /// The reference table: Get, GetOrDefault and GuiTable all fall back to it, so any key the code
    /// uses should exist here. Keys match ordinally and case-sensitively. Only keys starting with
    /// the gui prefix reach GuiTable, while keys such as launcher.* and signIn.* are read through
    /// Get or Format. Entries use the indexer form, so a repeated key silently keeps its last value
    /// instead of throwing at type initialization. Brace placeholders such as {version} must keep
    /// the same names in every translation for Format to fill them.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishTable = new(StringComparer.Ordinal)
    {
        ["gui.nav.characters"] = "Characters",
        ["gui.studio.title"] = "Your worlds",
        ["gui.studio.sub"] = "Create and play customized worlds with their own content and saves.",
        ["gui.studio.open"] = "Open Studio",
        ["gui.studio.import"] = "Import Package",
        ["gui.studio.official"] = "Return to Official Content",
        ["gui.studio.revision"] = "Imported content revision",
        ["gui.studio.choose"] = "Choose a revision",
        ["gui.studio.name"] = "World name",
        ["gui.studio.create"] = "Create World",
        ["gui.studio.checkpoints"] = "Upgrades keep a checkpoint. Restoring a checkpoint preserves the current world for recovery.",
        ["gui.studio.empty"] = "Import a Studio bundle, then create your first world.",
        ["gui.studio.upgrade"] = "Upgrade to selected revision",
        ["gui.studio.restore"] = "Restore Checkpoint",
        ["gui.studio.required"] = "Choose an imported revision and enter a world name.",
        ["gui.characters.title"] = "Characters",
        ["gui.characters.sub"] = "Pick who you play as, and where.",
        ["gui.characters.loading"] = "Loading characters…",
        ["gui.characters.offline"] = "Offline. Showing the last known characters.",
        ["gui.characters.empty"] = "No characters yet.",
        ["gui.characters.signInHint"] = "Sign in to view your account characters.",
        ["gui.characters.new"] = "New character",
        ["gui.characters.level"] = "Lv",
        ["gui.characters.lastPlayed"] = "Last played",
        ["gui.characters.neverPlayed"] = "Not played yet",
        ["gui.characters.tag.prod"] = "Live · Online",
        ["gui.characters.tag.dev"] = "Test · Online",
        ["gui.characters.tag.local"] = "Local",
        ["gui.characters.select"] = "Select",
        ["gui.characters.selected"] = "Selected",
        ["gui.characters.requestDelete"] = "Request deletion",
        ["gui.characters.cancelDelete"] = "Cancel deletion",
        ["gui.characters.deleteLocal"] = "Delete local character",
        ["gui.characters.deletionPending"] = "Deletion pending. Log out for the server to process it.",
        ["gui.characters.deleted"] = "Deleted. Select to create a new character.",
        ["gui.characters.refresh"] = "Refresh",
        ["gui.characters.updateNeeded"] = "Update the game to play online as a guest.",
        ["gui.characters.guestWarning"] = "Guest characters live on this PC only and can never move to a Talnodor account. Resetting the guest or reinstalling Windows loses them for good.",
        ["gui.play.as"] = "Playing as",
        ["gui.class.warrior"] = "Warrior",
        ["gui.class.mage"] = "Mage",
        ["gui.class.assassin"] = "Assassin",
        ["gui.confirm.cancel"] = "Cancel",
        ["gui.confirm.proceed"] = "Confirm",
        ["gui.confirm.typeLabel"] = "Type the name below to confirm:",
        ["gui.confirm.delete.title"] = "Request character deletion",
        ["gui.confirm.delete.body"] = "Request deletion of {name}? The server processes it while you are offline. You can cancel until the server starts processing.",
        ["gui.confirm.deleteLocal.title"] = "Delete local character",
        ["gui.confirm.deleteLocal.body"] = "Permanently delete {name} from this PC? The shared local world is kept.",
        ["gui.confirm.resetGuest.title"] = "Reset guest identity",
        ["gui.confirm.resetGuest.body"] = "Reset {name}? Access to its online characters is permanently lost. They cannot be transferred to an account.",
        ["launcher.guest.minting"] = "Preparing your guest session…",
        ["launcher.guest.mintFailed"] = "Could not prepare a guest session. Check your connection and try again later.",
        ["launcher.guest.rejected"] = "The renewed guest session was rejected. Please try again later.",
        ["launcher.characters.deleteRequested"] = "Deletion requested.",
        ["launcher.characters.deleteCancelled"] = "Deletion cancelled.",
        ["launcher.characters.localDeleted"] = "Local character deleted.",
        ["launcher.characters.actionFailed"] = "The character action could not be completed. Refresh and try again.",
        ["launcher.checkingUpdates"] = "Checking for updates",
        ["launcher.installedNone"] = "Installed: none yet",
        ["launcher.installedVersion"] = "Installed: v{version}",
        ["launcher.offlineWarn"] = "Couldn't reach the update server (are you offline?).",
        ["launcher.offlineStart"] = "Starting the installed version offline.",
        ["launcher.offlineNothing"] = "Nothing is installed yet and the update server is unreachable.",
        ["launcher.offlineRetry"] = "Please connect to the internet and run the launcher again.",
        ["launcher.selfUpdating"] = "Updating the launcher to v{version} ...",
        ["launcher.selfUpdated"] = "Launcher updated; restarting...",
        ["launcher.selfUpdateFailed"] = "Couldn't self-update; continuing with the current launcher.",
        ["launcher.selfUpdateAvailable"] = "A newer launcher (v{version}) is available. Update it now?",
        ["launcher.selfUpdateSwapFailed"] = "The last launcher update could not replace the launcher ({detail}). Continuing with the current one; re-extract the launcher into a folder you can write to.",
        ["launcher.updateRequiredRelaunch"] = "The game needs a newer build. Restarting the launcher to install it...",
        ["launcher.updateRequiredExhausted"] = "The game still rejects the build the launcher just installed. Download the current build from https://talnodor.com/download/aldeto",
        ["launcher.latest"] = "Latest: v{version}",
        ["launcher.updateNow"] = "Update to v{version} now?",
        ["launcher.skippingOptional"] = "Skipping the optional update.",
        ["launcher.usingCachedZip"] = "Using verified cached client zip.",
        ["launcher.cachedZipBad"] = "Cached client zip failed verification; downloading a fresh copy.",
        ["launcher.downloading"] = "Downloading BrileTec v{version}",
        ["launcher.downloadFailed"] = "Download failed: {message}",
        ["launcher.verifying"] = "Verifying download ...",
        ["launcher.integrityFailed"] = "The download failed its integrity check. Nothing was installed.",
        ["launcher.downloadVerified"] = "Download verified.",
        ["launcher.installingTo"] = "Installing to {directory} ...",
        ["launcher.installComplete"] = "Install complete.",
        ["launcher.repairing"] = "Repairing installation",
        ["launcher.repairNeeded"] = "{count} file(s) need repair; restoring from verified v{version} zip ...",
        ["launcher.repairComplete"] = "Repair complete.",
        ["launcher.repairPartial"] = "Repair restored {repaired} of {total} file(s).",
        ["launcher.repairFailed"] = "Repair failed ({message}); continuing.",
        ["launcher.clientNotFound"] = "Client not found at {path}.",
        ["launcher.reinstallHint"] = "Try reinstalling: delete current.txt in the install folder and relaunch.",
        ["launcher.starting"] = "Starting BrileTec v{version}",
        ["launcher.startFailed"] = "Failed to start the game: {message}",
        ["launcher.signingOut"] = "Signing out — returning to the login menu...",
        ["signIn.requiredForServer"] = "Sign in with your Talnodor account to play on this server.",
        ["signIn.welcome"] = "Signed in as {name}.",
        ["signIn.codeMissing"] = "Enter the pairing code shown on talnodor.com.",
        ["signIn.invalidCode"] = "That code is malformed. Codes are 6 characters from A-Z and 2-9.",
        ["signIn.codeNotFound"] = "That code wasn't found. Make sure it matches what talnodor.com showed you.",
        ["signIn.codeUsed"] = "That code was already used. Generate a new one on talnodor.com.",
        ["signIn.codeExpired"] = "That code expired. Generate a new one on talnodor.com.",
        ["signIn.unavailable"] = "Talnodor sign-in is temporarily unavailable. Please try again later.",
        ["signIn.endpointMissing"] = "Pairing endpoint not found. The Talnodor server may need to be updated.",
        ["signIn.rejected"] = "The server rejected the pairing request: {error} (HTTP {status}).",
        ["signIn.httpError"] = "The server replied with HTTP {status}.",
        ["signIn.emptyToken"] = "The server returned an empty token. Try generating a new code.",
        ["signIn.writeFailed"] = "Couldn't save the sign-in. Check that the install folder is writable.",
        ["signIn.timeout"] = "The request timed out. Check your internet connection and try again.",
        ["signIn.unreachable"] = "Couldn't reach talnodor.com. Check your internet connection.",
        ["signIn.canceled"] = "Sign-in canceled.",
        ["signIn.failed"] = "Sign-in failed. Please try again.",
        ["launcher.fatal"] = "Something went wrong and the launcher has to stop.",
        ["launcher.pressEnter"] = "Press Enter to exit...",
        ["launcher.language.saved"] = "Language: {language}",
        ["launcher.install.chooseWhere"] = "Choose where to install",
        ["launcher.install.firstRun1"] = "First-time setup. Just press Enter to use the recommended folder —",
        ["launcher.install.firstRun2"] = "no admin rights are needed and the game keeps itself up to date there.",
        ["launcher.install.recommended"] = "Recommended  {path}",
        ["launcher.install.recommendedHint"] = "best for most players",
        ["launcher.install.anotherDrive"] = "Another drive",
        ["launcher.install.anotherDriveHint"] = "install on a different disk",
        ["launcher.install.customFolder"] = "Custom folder",
        ["launcher.install.customFolderHint"] = "type your own path",
        ["launcher.install.yourChoice"] = "Your choice [Enter = 1]: ",
        ["launcher.install.lowSpace"] = "Only {free} free here; about {needed} is recommended.",
        ["launcher.install.useAnyway"] = "Use it anyway?",
        ["launcher.install.installingTo"] = "Installing to {path}",
        ["launcher.install.cantUse"] = "Can't use that location: {message}",

        ["gui.tagline"] = "Explore a shared medieval world",
        ["gui.nav.play"] = "Play",
        ["gui.nav.news"] = "News",
        ["gui.nav.board"] = "Leaderboard",
        ["gui.nav.settings"] = "Settings",
        ["gui.install"] = "Game",
        ["gui.server"] = "Server",
        ["gui.server.none"] = "Built-in server",
        ["gui.server.main"] = "Live",
        ["gui.server.dev"] = "Test",
        ["gui.server.solo"] = "Solo",
        ["gui.server.soloHost"] = "Offline",
        ["gui.server.local"] = "Local development",
        ["gui.server.localPort"] = "Port",
        ["gui.server.localHint"] = "Local development profile on this computer. Start the server first; website sign-in is not used.",
        ["gui.server.invalidPort"] = "Enter a port between 1024 and 65535.",
        ["gui.state.ready"] = "Ready",
        ["gui.state.update"] = "Update",
        ["gui.state.working"] = "Working",
        ["gui.unknown"] = "Not installed",
        ["gui.account.none"] = "Not signed in",
        ["gui.account.account"] = "Account",
        ["gui.account.guest"] = "Guest",
        ["gui.signIn"] = "Sign in",
        ["gui.signIn.title"] = "Sign in with Talnodor",
        ["gui.signIn.step1"] = "Open talnodor.com and log in. The page shows a 6-character pairing code.",
        ["gui.signIn.step2"] = "Type or paste that code here.",
        ["gui.signIn.open"] = "Open talnodor.com",
        ["gui.signIn.codeLabel"] = "Pairing code",
        ["gui.signIn.submit"] = "Sign in",
        ["gui.signIn.working"] = "Exchanging code…",
        ["gui.signIn.cancel"] = "Cancel",
        ["gui.signIn.register"] = "Create an account",
        ["gui.play.play"] = "Prepare Game",
        ["gui.play.update"] = "Update & prepare",
        ["gui.play.updateAvailable"] = "Update available",
        ["gui.play.downloading"] = "Downloading…",
        ["gui.play.installing"] = "Installing…",
        ["gui.play.launching"] = "Launching…",
        ["gui.play.selfUpdating"] = "Updating launcher…",
        ["gui.play.busy"] = "Please wait…",
        ["gui.play.connecting"] = "Connecting to",
        ["gui.play.verifying"] = "Checking installed files",
        ["gui.news.title"] = "Patch notes",
        ["gui.whatsnew"] = "What's new",
        ["gui.whatsnew.all"] = "All patch notes",
        ["gui.whatsnew.more"] = "+{n} more",
        ["gui.news.sub"] = "Every update, newest first.",
        ["gui.news.emptyHead"] = "No patch notes yet",
        ["gui.news.emptyBody"] = "Patch notes arrive with each update.",
        ["gui.board.head"] = "Rankings live on talnodor.com",
        ["gui.board.body"] = "Wave, kill and survival rankings, kept fair for everyone.",
        ["gui.board.open"] = "Open leaderboard",
        ["gui.verify.start"] = "Verify files",
        ["gui.verify.again"] = "Verify again",
        ["gui.verify.running"] = "Verifying...",
        ["gui.verify.idle"] = "Checks the game files and repairs anything damaged.",
        ["gui.verify.working"] = "Checking...",
        ["gui.verify.clean"] = "Verified",
        ["gui.verify.noRepair"] = "no repair needed",
        ["gui.verify.repaired"] = "Repaired",
        ["gui.verify.repairFailed"] = "Could not repair",
        ["gui.verify.notInstalled"] = "Install the game first.",
        ["gui.verify.offline"] = "Needs an internet connection.",
        ["gui.settings.title"] = "Settings",
        ["gui.settings.installation"] = "Installation",
        ["gui.settings.location"] = "Install location",
        ["gui.settings.openFolder"] = "Open folder",
        ["gui.settings.verify"] = "Verify files",
        ["gui.settings.launcher"] = "Launcher",
        ["gui.settings.gui"] = "Graphical launcher",
        ["gui.settings.guiDesc"] = "Use this window instead of the text launcher.",
        ["gui.settings.language"] = "Language",
        ["gui.settings.languageDesc"] = "Launcher only. The game has its own.",
        ["gui.settings.account"] = "Account",
        ["gui.settings.resetGuest"] = "Reset guest identity",
        ["gui.settings.resetGuestDesc"] = "Guest characters live on this PC only. Resetting loses them for good.",
        ["gui.settings.reset"] = "Reset",
        ["gui.settings.devServers"] = "Show developer servers",
        ["gui.settings.devServersDesc"] = "Shows test servers. Leave off unless you are testing.",
        ["gui.settings.consoleMenu"] = "Use the text login menu",
        ["gui.settings.consoleMenuDesc"] = "Opens the text login menu when you press Play. Leave off.",
        ["gui.settings.game"] = "Game",
        ["gui.settings.recommendation"] = "Recent gameplay showed sustained GPU pressure in screen effects. Lower render scale may help.",
        ["gui.settings.applyRecommendation"] = "Apply",
        ["gui.settings.undoRecommendation"] = "Undo recommendation",
        ["gui.settings.saveFailed"] = "The setting could not be saved. Please try again.",
        ["gui.settings.quality"] = "Visual quality",
        ["gui.settings.qualityDesc"] = "Applied the next time the game starts.",
        ["gui.settings.quality.performance"] = "Performance",
        ["gui.settings.quality.balanced"] = "Balanced",
        ["gui.settings.quality.quality"] = "Quality",
        ["gui.settings.fullscreen"] = "Borderless fullscreen",
        ["gui.settings.fullscreenDesc"] = "Fills the screen without a window frame.",
        ["gui.settings.vsync"] = "Cap frame rate (VSync)",
        ["gui.settings.vsyncDesc"] = "Fixed FPS caps are available in the game. Turning this on selects VSync; turning it off selects Uncapped.",
        ["gui.settings.renderScale"] = "Render scale",
        ["gui.settings.renderScaleDesc"] = "Below 100% renders smaller and upscales; helps on weaker machines.",
        ["gui.settings.sfx"] = "Sound effects",
        ["gui.settings.gameLanguage"] = "Game language",
        ["gui.settings.gameLanguageDesc"] = "The language used inside the game.",
        ["gui.settings.notInstalled"] = "Install the game to change these.",
        ["gui.a11y.minimize"] = "Minimize",
        ["gui.a11y.close"] = "Close",
        ["gui.a11y.signOut"] = "Sign out",
        ["gui.a11y.play"] = "Play",
        ["gui.unit.mb"] = "MB",
        ["gui.unit.gb"] = "GB",
        ["gui.unit.ms"] = "ms",
        ["gui.settings.launcherVersion"] = "Launcher version",
        ["gui.settings.launcherVersionDesc"] = "The launcher updates separately from the game.",
        ["gui.studio.content"] = "Content",
        ["gui.studio.checkpointFor"] = "Checkpoint for {name}",
        ["gui.studio.namePlaceholder"] = "My world",
        ["gui.news.tag.latest"] = "Latest",
        ["gui.news.tag.new"] = "New",
        ["gui.news.tag.fix"] = "Fix",
        ["gui.news.tag.changed"] = "Changed",
        ["launcher.repairSkippedVersion"] = "The update server has v{latest} but v{installed} is installed, so repair was skipped.",
        ["launcher.repairSkippedHash"] = "The repair list does not match the latest build, so repair was skipped.",
        ["launcher.contentRefreshRelaunch"] = "The server asked for fresh content. Restarting the launcher to refresh it...",
        ["launcher.contentRefreshExhausted"] = "The test server content refresh was already retried once. Start the launcher again later.",
        ["launcher.updateSummary"] = "{reason}: {download}.",
        ["launcher.updateReason.firstInstall"] = "First install",
        ["launcher.updateReason.gameUpgrade"] = "New game version",
        ["launcher.updateReason.required"] = "Required update",
        ["launcher.updateReason.channelSwitch"] = "Different server channel",
        ["launcher.updateReason.rebuild"] = "Updated build",
        ["launcher.updateReason.contentRepair"] = "Content refresh",
        ["launcher.updateReason.launcher"] = "Launcher update",
        ["launcher.updateReason.integrity"] = "File repair",
        ["launcher.updateReason.none"] = "No update",
        ["launcher.updateDownload.full"] = "full download, {size}",
        ["launcher.updateDownload.content"] = "content repair",
        ["launcher.updateDownload.launcher"] = "launcher download, {size}",
        ["launcher.updateDownload.none"] = "no download",
        ["launcher.world.needsClient"] = "Install the game before playing a local world.",
        ["launcher.world.exited"] = "The world closed with code {code}. Its content and saves are safe.",
        ["launcher.studio.importTitle"] = "Import Studio package",
        ["launcher.studio.importFilter"] = "Studio bundle",
        ["launcher.studio.unavailable"] = "This channel offers no Studio release yet.",
        ["launcher.studio.downloading"] = "Downloading Studio",
        ["launcher.studio.opened"] = "Studio {build} is starting.",
        ["launcher.studio.failed"] = "Studio could not be installed or started: {message}",
    };

    /// <summary>
    /// A key missing here or left empty shows the English text through the fallback chain.
    /// Placeholder names must match the English ones exactly, but their order may differ. For
    /// example, repairPartial lists {total} before {repaired}, which Format handles because it
    /// substitutes by name. Apostrophes and quotes inside values are plain text, since Format only
    /// looks for brace-wrapped names.
    /// </summary>
    private static readonly Dictionary<string, string> TurkishTable = new(StringComparer.Ordinal)
    {
        ["gui.nav.characters"] = "Karakterler",
        ["gui.studio.title"] = "Dünyaların",
        ["gui.studio.sub"] = "Kendi içeriğine ve kayıtlarına sahip özelleştirilmiş dünyalar oluştur ve oyna.",
        ["gui.studio.open"] = "Studio’yu Aç",
        ["gui.studio.import"] = "Paket İçe Aktar",
        ["gui.studio.official"] = "Resmî İçeriğe Dön",
        ["gui.studio.revision"] = "İçe aktarılan içerik sürümü",
        ["gui.studio.choose"] = "Bir sürüm seç",
        ["gui.studio.name"] = "Dünya adı",
        ["gui.studio.create"] = "Dünya Oluştur",
        ["gui.studio.checkpoints"] = "Yükseltmeler kontrol noktası oluşturur. Geri yükleme, mevcut dünyayı kurtarma için korur.",
        ["gui.studio.empty"] = "Bir Studio paketi içe aktar, ardından ilk dünyanı oluştur.",
        ["gui.studio.upgrade"] = "Seçili sürüme yükselt",
        ["gui.studio.restore"] = "Kontrol Noktasını Geri Yükle",
        ["gui.studio.required"] = "İçe aktarılan bir sürüm seç ve dünya adını gir.",
        ["gui.characters.title"] = "Karakterler",
        ["gui.characters.sub"] = "Kim olarak ve nerede oynayacağını seç.",
        ["gui.characters.loading"] = "Karakterler yükleniyor…",
        ["gui.characters.offline"] = "Çevrimdışı. Son bilinen karakterler gösteriliyor.",
        ["gui.characters.empty"] = "Henüz karakter yok.",
        ["gui.characters.signInHint"] = "Hesabındaki karakterleri görmek için giriş yap.",
        ["gui.characters.new"] = "Yeni karakter",
        ["gui.characters.level"] = "Sv.",
        ["gui.characters.lastPlayed"] = "Son oynama",
        ["gui.characters.neverPlayed"] = "Henüz oynanmadı",
        ["gui.characters.tag.prod"] = "Canlı · Çevrimiçi",
        ["gui.characters.tag.dev"] = "Test · Çevrimiçi",
        ["gui.characters.tag.local"] = "Yerel",
        ["gui.characters.select"] = "Seç",
        ["gui.characters.selected"] = "Seçili",
        ["gui.characters.requestDelete"] = "Silme isteği gönder",
        ["gui.characters.cancelDelete"] = "Silme isteğini iptal et",
        ["gui.characters.deleteLocal"] = "Yerel karakteri sil",
        ["gui.characters.deletionPending"] = "Silme bekliyor. Sunucunun işlemesi için hesabından çıkış yap.",
        ["gui.characters.deleted"] = "Silindi. Yeni karakter oluşturmak için seç.",
        ["gui.characters.refresh"] = "Yenile",
        ["gui.characters.updateNeeded"] = "Misafir olarak çevrimiçi oynamak için oyunu güncelle.",
        ["gui.characters.guestWarning"] = "Misafir karakterler yalnızca bu bilgisayarda durur ve hiçbir zaman Talnodor hesabına taşınamaz. Misafiri sıfırlamak veya Windows’u yeniden kurmak onları kalıcı olarak kaybettirir.",
        ["gui.play.as"] = "Oynayan",
        ["gui.class.warrior"] = "Savaşçı",
        ["gui.class.mage"] = "Büyücü",
        ["gui.class.assassin"] = "Suikastçı",
        ["gui.confirm.cancel"] = "İptal",
        ["gui.confirm.proceed"] = "Onayla",
        ["gui.confirm.typeLabel"] = "Onaylamak için aşağıdaki adı yaz:",
        ["gui.confirm.delete.title"] = "Karakter silme isteği",
        ["gui.confirm.delete.body"] = "{name} silinsin mi? Sunucu sen oyunda değilken işleyecek. Sunucu işleme başlayana kadar iptal edebilirsin.",
        ["gui.confirm.deleteLocal.title"] = "Yerel karakteri sil",
        ["gui.confirm.deleteLocal.body"] = "{name} bu bilgisayardan kalıcı olarak silinsin mi? Ortak yerel dünya korunur.",
        ["gui.confirm.resetGuest.title"] = "Misafir kimliğini sıfırla",
        ["gui.confirm.resetGuest.body"] = "{name} sıfırlansın mı? Çevrimiçi karakterlerine erişim kalıcı olarak kaybolur. Bir hesaba aktarılamazlar.",
        ["launcher.guest.minting"] = "Misafir oturumu hazırlanıyor…",
        ["launcher.guest.mintFailed"] = "Misafir oturumu hazırlanamadı. Bağlantını kontrol edip daha sonra tekrar dene.",
        ["launcher.guest.rejected"] = "Yenilenen misafir oturumu reddedildi. Daha sonra tekrar dene.",
        ["launcher.characters.deleteRequested"] = "Silme isteği gönderildi.",
        ["launcher.characters.deleteCancelled"] = "Silme isteği iptal edildi.",
        ["launcher.characters.localDeleted"] = "Yerel karakter silindi.",
        ["launcher.characters.actionFailed"] = "Karakter işlemi tamamlanamadı. Yenileyip tekrar dene.",

        ["launcher.checkingUpdates"] = "Güncellemeler denetleniyor",
        ["launcher.installedNone"] = "Yüklü sürüm: henüz yok",
        ["launcher.installedVersion"] = "Yüklü sürüm: v{version}",
        ["launcher.offlineWarn"] = "Güncelleme sunucusuna ulaşılamadı (çevrimdışı olabilirsiniz).",
        ["launcher.offlineStart"] = "Yüklü sürüm çevrimdışı başlatılıyor.",
        ["launcher.offlineNothing"] = "Henüz hiçbir şey yüklü değil ve güncelleme sunucusuna ulaşılamıyor.",
        ["launcher.offlineRetry"] = "Lütfen internete bağlanıp başlatıcıyı yeniden çalıştırın.",
        ["launcher.selfUpdating"] = "Başlatıcı v{version} sürümüne güncelleniyor ...",
        ["launcher.selfUpdated"] = "Başlatıcı güncellendi; yeniden başlatılıyor...",
        ["launcher.selfUpdateFailed"] = "Başlatıcı güncellenemedi; mevcut sürümle devam ediliyor.",
        ["launcher.selfUpdateAvailable"] = "Daha yeni bir başlatıcı (v{version}) var. Şimdi güncellensin mi?",
        ["launcher.selfUpdateSwapFailed"] = "Son başlatıcı güncellemesi başlatıcıyı değiştiremedi ({detail}). Mevcut sürümle devam ediliyor; başlatıcıyı yazma izniniz olan bir klasöre yeniden çıkarın.",
        ["launcher.updateRequiredRelaunch"] = "Oyun daha yeni bir sürüm istiyor. Yüklemek için başlatıcı yeniden başlatılıyor...",
        ["launcher.updateRequiredExhausted"] = "Oyun, başlatıcının az önce yüklediği sürümü hâlâ reddediyor. Güncel sürümü https://talnodor.com/download/aldeto adresinden indirin.",
        ["launcher.latest"] = "En son sürüm: v{version}",
        ["launcher.updateNow"] = "Şimdi v{version} sürümüne güncellensin mi?",
        ["launcher.skippingOptional"] = "İsteğe bağlı güncelleme atlanıyor.",
        ["launcher.usingCachedZip"] = "Doğrulanmış önbellek paketi kullanılıyor.",
        ["launcher.cachedZipBad"] = "Önbellekteki paket doğrulamayı geçemedi; yenisi indiriliyor.",
        ["launcher.downloading"] = "BrileTec v{version} indiriliyor",
        ["launcher.downloadFailed"] = "İndirme başarısız: {message}",
        ["launcher.verifying"] = "İndirme doğrulanıyor ...",
        ["launcher.integrityFailed"] = "İndirilen paket bütünlük denetiminden geçemedi. Hiçbir şey yüklenmedi.",
        ["launcher.downloadVerified"] = "İndirme doğrulandı.",
        ["launcher.installingTo"] = "{directory} konumuna yükleniyor ...",
        ["launcher.installComplete"] = "Yükleme tamamlandı.",
        ["launcher.repairing"] = "Yükleme onarılıyor",
        ["launcher.repairNeeded"] = "{count} dosya onarım gerektiriyor; doğrulanmış v{version} paketinden geri yükleniyor ...",
        ["launcher.repairComplete"] = "Onarım tamamlandı.",
        ["launcher.repairPartial"] = "Onarım {total} dosyadan {repaired} tanesini geri yükledi.",
        ["launcher.repairFailed"] = "Onarım başarısız ({message}); devam ediliyor.",
        ["launcher.clientNotFound"] = "Oyun istemcisi bulunamadı: {path}",
        ["launcher.reinstallHint"] = "Yeniden yüklemeyi deneyin: kurulum klasöründeki current.txt dosyasını silip başlatıcıyı yeniden açın.",
        ["launcher.starting"] = "BrileTec v{version} başlatılıyor",
        ["launcher.startFailed"] = "Oyun başlatılamadı: {message}",
        ["launcher.signingOut"] = "Oturum kapatılıyor — giriş menüsüne dönülüyor...",

        ["signIn.requiredForServer"] = "Bu sunucuda oynamak için Talnodor hesabınızla giriş yapın.",
        ["signIn.welcome"] = "{name} olarak giriş yapıldı.",
        ["signIn.codeMissing"] = "talnodor.com üzerinde görünen eşleştirme kodunu girin.",
        ["signIn.invalidCode"] = "Kod hatalı biçimde. Kodlar A-Z ve 2-9 arasından 6 karakterdir.",
        ["signIn.codeNotFound"] = "Kod bulunamadı. talnodor.com'da gösterilenle aynı olduğundan emin olun.",
        ["signIn.codeUsed"] = "Bu kod zaten kullanılmış. talnodor.com'da yeni bir kod oluşturun.",
        ["signIn.codeExpired"] = "Bu kodun süresi doldu. talnodor.com'da yeni bir kod oluşturun.",
        ["signIn.unavailable"] = "Talnodor girişi geçici olarak kullanılamıyor. Lütfen daha sonra tekrar deneyin.",
        ["signIn.endpointMissing"] = "Eşleştirme adresi bulunamadı. Talnodor sunucusunun güncellenmesi gerekebilir.",
        ["signIn.rejected"] = "Sunucu eşleştirme isteğini reddetti: {error} (HTTP {status}).",
        ["signIn.httpError"] = "Sunucu HTTP {status} yanıtı verdi.",
        ["signIn.emptyToken"] = "Sunucu boş bir belirteç döndürdü. Yeni bir kod oluşturmayı deneyin.",
        ["signIn.writeFailed"] = "Giriş kaydedilemedi. Kurulum klasörünün yazılabilir olduğunu kontrol edin.",
        ["signIn.timeout"] = "İstek zaman aşımına uğradı. İnternet bağlantınızı kontrol edip tekrar deneyin.",
        ["signIn.unreachable"] = "talnodor.com'a ulaşılamadı. İnternet bağlantınızı kontrol edin.",
        ["signIn.canceled"] = "Giriş iptal edildi.",
        ["signIn.failed"] = "Giriş başarısız. Lütfen tekrar deneyin.",
        ["launcher.fatal"] = "Bir şeyler ters gitti ve başlatıcı durmak zorunda.",
        ["launcher.pressEnter"] = "Çıkmak için Enter'a basın...",
        ["launcher.language.saved"] = "Dil: {language}",
        ["launcher.install.chooseWhere"] = "Yükleme konumunu seçin",
        ["launcher.install.firstRun1"] = "İlk kurulum. Önerilen klasörü kullanmak için Enter'a basmanız yeterli —",
        ["launcher.install.firstRun2"] = "yönetici izni gerekmez ve oyun kendini orada güncel tutar.",
        ["launcher.install.recommended"] = "Önerilen  {path}",
        ["launcher.install.recommendedHint"] = "çoğu oyuncu için en iyisi",
        ["launcher.install.anotherDrive"] = "Başka bir sürücü",
        ["launcher.install.anotherDriveHint"] = "farklı bir diske yükle",
        ["launcher.install.customFolder"] = "Özel klasör",
        ["launcher.install.customFolderHint"] = "kendi yolunuzu yazın",
        ["launcher.install.yourChoice"] = "Seçiminiz [Enter = 1]: ",
        ["launcher.install.lowSpace"] = "Burada yalnızca {free} boş alan var; yaklaşık {needed} önerilir.",
        ["launcher.install.useAnyway"] = "Yine de kullanılsın mı?",
        ["launcher.install.installingTo"] = "{path} konumuna yükleniyor",
        ["launcher.install.cantUse"] = "Bu konum kullanılamıyor: {message}",

        ["gui.tagline"] = "Ortaçağ dünyasını birlikte keşfet",
        ["gui.nav.play"] = "Oyna",
        ["gui.nav.news"] = "Haberler",
        ["gui.nav.board"] = "Sıralama",
        ["gui.nav.settings"] = "Ayarlar",
        ["gui.install"] = "Oyun",
        ["gui.server"] = "Sunucu",
        ["gui.server.none"] = "Yerleşik sunucu",
        ["gui.server.main"] = "Canlı",
        ["gui.server.dev"] = "Test",
        ["gui.server.solo"] = "Tek kişilik",
        ["gui.server.soloHost"] = "Çevrimdışı",
        ["gui.server.local"] = "Yerel geliştirme",
        ["gui.server.localPort"] = "Port",
        ["gui.server.localHint"] = "Bu bilgisayardaki yerel geliştirme profili. Önce sunucuyu başlatın; web sitesi oturumu kullanılmaz.",
        ["gui.server.invalidPort"] = "1024 ile 65535 arasında bir port girin.",
        ["gui.state.ready"] = "Hazır",
        ["gui.state.update"] = "Güncelleme var",
        ["gui.state.working"] = "İşleniyor",
        ["gui.unknown"] = "Kurulu değil",
        ["gui.account.none"] = "Giriş yapılmadı",
        ["gui.account.account"] = "Hesap",
        ["gui.account.guest"] = "Misafir",
        ["gui.signIn"] = "Giriş yap",
        ["gui.signIn.title"] = "Talnodor ile giriş yap",
        ["gui.signIn.step1"] = "talnodor.com'u açıp giriş yapın. Sayfada 6 karakterlik bir eşleştirme kodu görünür.",
        ["gui.signIn.step2"] = "O kodu buraya yazın veya yapıştırın.",
        ["gui.signIn.open"] = "talnodor.com’u aç",
        ["gui.signIn.codeLabel"] = "Eşleştirme kodu",
        ["gui.signIn.submit"] = "Giriş yap",
        ["gui.signIn.working"] = "Kod doğrulanıyor…",
        ["gui.signIn.cancel"] = "Vazgeç",
        ["gui.signIn.register"] = "Hesap oluştur",
        ["gui.play.play"] = "Oyunu hazırla",
        ["gui.play.update"] = "Güncelle ve hazırla",
        ["gui.play.updateAvailable"] = "Güncelleme var",
        ["gui.play.downloading"] = "İndiriliyor…",
        ["gui.play.installing"] = "Kuruluyor…",
        ["gui.play.launching"] = "Başlatılıyor…",
        ["gui.play.selfUpdating"] = "Başlatıcı güncelleniyor…",
        ["gui.play.busy"] = "Lütfen bekleyin…",
        ["gui.play.connecting"] = "Bağlanılıyor:",
        ["gui.play.verifying"] = "Kurulu dosyalar denetleniyor",
        ["gui.news.title"] = "Yama notları",
        ["gui.whatsnew"] = "Yenilikler",
        ["gui.whatsnew.all"] = "Tüm yama notları",
        ["gui.whatsnew.more"] = "+{n} tane daha",
        ["gui.news.sub"] = "Tüm güncellemeler, en yenisi üstte.",
        ["gui.news.emptyHead"] = "Henüz yama notu yok",
        ["gui.news.emptyBody"] = "Yama notları her güncellemeyle gelir.",
        ["gui.board.head"] = "Sıralamalar talnodor.com’da",
        ["gui.board.body"] = "Dalga, öldürme ve hayatta kalma sıralamaları, herkes için adil.",
        ["gui.board.open"] = "Sıralamayı aç",
        ["gui.verify.start"] = "Dosyaları doğrula",
        ["gui.verify.again"] = "Yeniden doğrula",
        ["gui.verify.running"] = "Doğrulanıyor…",
        ["gui.verify.idle"] = "Oyun dosyalarını denetler, bozuk olanı onarır.",
        ["gui.verify.working"] = "Denetleniyor…",
        ["gui.verify.clean"] = "Doğrulandı",
        ["gui.verify.noRepair"] = "onarım gerekmedi",
        ["gui.verify.repaired"] = "Onarıldı",
        ["gui.verify.repairFailed"] = "Onarılamadı",
        ["gui.verify.notInstalled"] = "Önce oyunu kur.",
        ["gui.verify.offline"] = "İnternet bağlantısı gerekir.",
        ["gui.settings.title"] = "Ayarlar",
        ["gui.settings.installation"] = "Kurulum",
        ["gui.settings.location"] = "Kurulum konumu",
        ["gui.settings.openFolder"] = "Klasörü aç",
        ["gui.settings.verify"] = "Dosyaları doğrula",
        ["gui.settings.launcher"] = "Başlatıcı",
        ["gui.settings.gui"] = "Grafik başlatıcı",
        ["gui.settings.guiDesc"] = "Metin başlatıcı yerine bu pencereyi kullan.",
        ["gui.settings.language"] = "Dil",
        ["gui.settings.languageDesc"] = "Yalnızca başlatıcı. Oyunun kendi ayarı var.",
        ["gui.settings.account"] = "Hesap",
        ["gui.settings.resetGuest"] = "Misafir kimliğini sıfırla",
        ["gui.settings.resetGuestDesc"] = "Misafir karakterler yalnızca bu bilgisayarda durur. Sıfırlamak onları kalıcı olarak kaybettirir.",
        ["gui.settings.reset"] = "Sıfırla",
        ["gui.settings.devServers"] = "Geliştirici sunucularını göster",
        ["gui.settings.devServersDesc"] = "Test sunucularını gösterir. Test etmiyorsan kapalı bırak.",
        ["gui.settings.consoleMenu"] = "Metin giriş menüsünü kullan",
        ["gui.settings.consoleMenuDesc"] = "Oyna’ya basınca metin giriş menüsünü açar. Kapalı bırak.",
        ["gui.settings.game"] = "Oyun",
        ["gui.settings.recommendation"] = "Son oyun oturumunda ekran efektleri sürekli GPU yükü oluşturdu. Görüntü ölçeğini düşürmek yardımcı olabilir.",
        ["gui.settings.applyRecommendation"] = "Uygula",
        ["gui.settings.undoRecommendation"] = "Öneriyi geri al",
        ["gui.settings.saveFailed"] = "Ayar kaydedilemedi. Lütfen tekrar deneyin.",
        ["gui.settings.quality"] = "Görsel kalite",
        ["gui.settings.qualityDesc"] = "Oyun bir sonraki açılışta uygulanır.",
        ["gui.settings.quality.performance"] = "Performans",
        ["gui.settings.quality.balanced"] = "Dengeli",
        ["gui.settings.quality.quality"] = "Kalite",
        ["gui.settings.fullscreen"] = "Kenarlıksız tam ekran",
        ["gui.settings.fullscreenDesc"] = "Pencere çerçevesi olmadan ekranı doldurur.",
        ["gui.settings.vsync"] = "Kare hızını sınırla (VSync)",
        ["gui.settings.vsyncDesc"] = "Sabit FPS sınırları oyunda bulunur. Bu düğmeyi açmak VSync, kapatmak Sınırsız seçer.",
        ["gui.settings.renderScale"] = "Görüntü ölçeği",
        ["gui.settings.renderScaleDesc"] = "%100’ün altında daha küçük işleyip büyütür; zayıf makinelerde yardımcı olur.",
        ["gui.settings.sfx"] = "Ses efektleri",
        ["gui.settings.gameLanguage"] = "Oyun dili",
        ["gui.settings.gameLanguageDesc"] = "Oyunun içinde kullanılan dil.",
        ["gui.settings.notInstalled"] = "Bunları değiştirmek için oyunu kurun.",
        ["gui.a11y.minimize"] = "Simge durumuna küçült",
        ["gui.a11y.close"] = "Kapat",
        ["gui.a11y.signOut"] = "Çıkış yap",
        ["gui.a11y.play"] = "Oyna",
        ["gui.unit.mb"] = "MB",
        ["gui.unit.gb"] = "GB",
        ["gui.unit.ms"] = "ms",
        ["gui.settings.launcherVersion"] = "Başlatıcı sürümü",
        ["gui.settings.launcherVersionDesc"] = "Başlatıcı oyundan ayrı güncellenir.",
        ["gui.studio.content"] = "İçerik",
        ["gui.studio.checkpointFor"] = "{name} için kayıt noktası",
        ["gui.studio.namePlaceholder"] = "Dünyam",
        ["gui.news.tag.latest"] = "Son",
        ["gui.news.tag.new"] = "Yeni",
        ["gui.news.tag.fix"] = "Düzeltme",
        ["gui.news.tag.changed"] = "Değişiklik",
        ["launcher.repairSkippedVersion"] = "Güncelleme sunucusunda v{latest} var ama v{installed} kurulu; onarım atlandı.",
        ["launcher.repairSkippedHash"] = "Onarım listesi son yapıyla eşleşmiyor; onarım atlandı.",
        ["launcher.contentRefreshRelaunch"] = "Sunucu güncel içerik istedi. İçeriği yenilemek için başlatıcı yeniden açılıyor...",
        ["launcher.contentRefreshExhausted"] = "Test sunucusu içerik yenilemesi zaten bir kez denendi. Başlatıcıyı daha sonra yeniden açın.",
        ["launcher.updateSummary"] = "{reason}: {download}.",
        ["launcher.updateReason.firstInstall"] = "İlk kurulum",
        ["launcher.updateReason.gameUpgrade"] = "Yeni oyun sürümü",
        ["launcher.updateReason.required"] = "Zorunlu güncelleme",
        ["launcher.updateReason.channelSwitch"] = "Farklı sunucu kanalı",
        ["launcher.updateReason.rebuild"] = "Güncellenmiş yapı",
        ["launcher.updateReason.contentRepair"] = "İçerik yenileme",
        ["launcher.updateReason.launcher"] = "Başlatıcı güncellemesi",
        ["launcher.updateReason.integrity"] = "Dosya onarımı",
        ["launcher.updateReason.none"] = "Güncelleme yok",
        ["launcher.updateDownload.full"] = "tam indirme, {size}",
        ["launcher.updateDownload.content"] = "içerik onarımı",
        ["launcher.updateDownload.launcher"] = "başlatıcı indirmesi, {size}",
        ["launcher.updateDownload.none"] = "indirme yok",
        ["launcher.world.needsClient"] = "Yerel bir dünyada oynamadan önce oyunu kurun.",
        ["launcher.world.exited"] = "Dünya {code} koduyla kapandı. İçeriği ve kayıtları güvende.",
        ["launcher.studio.importTitle"] = "Studio paketini içe aktar",
        ["launcher.studio.importFilter"] = "Studio paketi",
        ["launcher.studio.unavailable"] = "Bu kanal henüz bir Studio sürümü sunmuyor.",
        ["launcher.studio.downloading"] = "Studio indiriliyor",
        ["launcher.studio.opened"] = "Studio {build} başlatılıyor.",
        ["launcher.studio.failed"] = "Studio kurulamadı veya başlatılamadı: {message}"
    };

    /// <summary>
    /// Follows the same rules as TurkishTable: same keys, same placeholder names, English fallback
    /// for anything missing. Wording and punctuation around placeholders may differ from English.
    /// Here updateSummary puts a space before the colon, and the size units use "Mo" and "Go".
    /// Format inserts values without touching the surrounding text.
    /// </summary>
    private static readonly Dictionary<string, string> FrenchTable = new(StringComparer.Ordinal)
    {
        ["gui.nav.characters"] = "Personnages",
        ["gui.studio.title"] = "Vos mondes",
        ["gui.studio.sub"] = "Créez des mondes personnalisés avec leur propre contenu et leurs sauvegardes.",
        ["gui.studio.open"] = "Ouvrir Studio",
        ["gui.studio.import"] = "Importer un paquet",
        ["gui.studio.official"] = "Revenir au contenu officiel",
        ["gui.studio.revision"] = "Révision du contenu importé",
        ["gui.studio.choose"] = "Choisir une révision",
        ["gui.studio.name"] = "Nom du monde",
        ["gui.studio.create"] = "Créer un monde",
        ["gui.studio.checkpoints"] = "Les mises à niveau conservent un point de contrôle. Une restauration préserve le monde actuel pour sa récupération.",
        ["gui.studio.empty"] = "Importez un paquet Studio, puis créez votre premier monde.",
        ["gui.studio.upgrade"] = "Appliquer la révision choisie",
        ["gui.studio.restore"] = "Restaurer le point de contrôle",
        ["gui.studio.required"] = "Choisissez une révision importée et saisissez le nom du monde.",
        ["gui.characters.title"] = "Personnages",
        ["gui.characters.sub"] = "Choisissez qui vous incarnez, et où.",
        ["gui.characters.loading"] = "Chargement des personnages…",
        ["gui.characters.offline"] = "Hors ligne. Derniers personnages connus affichés.",
        ["gui.characters.empty"] = "Aucun personnage pour le moment.",
        ["gui.characters.signInHint"] = "Connectez-vous pour voir les personnages de votre compte.",
        ["gui.characters.new"] = "Nouveau personnage",
        ["gui.characters.level"] = "Niv",
        ["gui.characters.lastPlayed"] = "Dernière partie",
        ["gui.characters.neverPlayed"] = "Jamais joué",
        ["gui.characters.tag.prod"] = "Officiel · En ligne",
        ["gui.characters.tag.dev"] = "Test · En ligne",
        ["gui.characters.tag.local"] = "Local",
        ["gui.characters.select"] = "Choisir",
        ["gui.characters.selected"] = "Sélectionné",
        ["gui.characters.requestDelete"] = "Demander la suppression",
        ["gui.characters.cancelDelete"] = "Annuler la suppression",
        ["gui.characters.deleteLocal"] = "Supprimer le personnage local",
        ["gui.characters.deletionPending"] = "Suppression en attente. Déconnectez-vous pour que le serveur la traite.",
        ["gui.characters.deleted"] = "Supprimé. Sélectionnez pour créer un nouveau personnage.",
        ["gui.characters.refresh"] = "Actualiser",
        ["gui.characters.updateNeeded"] = "Mettez le jeu à jour pour jouer en ligne en invité.",
        ["gui.characters.guestWarning"] = "Les personnages invités restent sur ce PC et ne peuvent jamais passer sur un compte Talnodor. Réinitialiser l’invité ou réinstaller Windows les perd définitivement.",
        ["gui.play.as"] = "En tant que",
        ["gui.class.warrior"] = "Guerrier",
        ["gui.class.mage"] = "Mage",
        ["gui.class.assassin"] = "Assassin",
        ["gui.confirm.cancel"] = "Annuler",
        ["gui.confirm.proceed"] = "Confirmer",
        ["gui.confirm.typeLabel"] = "Saisissez le nom ci-dessous pour confirmer :",
        ["gui.confirm.delete.title"] = "Demande de suppression",
        ["gui.confirm.delete.body"] = "Demander la suppression de {name} ? Le serveur la traite pendant que vous êtes hors ligne. Annulation possible avant le début du traitement.",
        ["gui.confirm.deleteLocal.title"] = "Supprimer le personnage local",
        ["gui.confirm.deleteLocal.body"] = "Supprimer définitivement {name} de ce PC ? Le monde local partagé est conservé.",
        ["gui.confirm.resetGuest.title"] = "Réinitialiser l’identité invitée",
        ["gui.confirm.resetGuest.body"] = "Réinitialiser {name} ? L’accès à ses personnages en ligne sera perdu définitivement. Aucun transfert vers un compte n’est possible.",
        ["launcher.guest.minting"] = "Préparation de la session invitée…",
        ["launcher.guest.mintFailed"] = "Impossible de préparer la session invitée. Vérifiez votre connexion et réessayez plus tard.",
        ["launcher.guest.rejected"] = "La session invitée renouvelée a été refusée. Réessayez plus tard.",
        ["launcher.characters.deleteRequested"] = "Suppression demandée.",
        ["launcher.characters.deleteCancelled"] = "Suppression annulée.",
        ["launcher.characters.localDeleted"] = "Personnage local supprimé.",
        ["launcher.characters.actionFailed"] = "L’action a échoué. Actualisez puis réessayez.",
        ["launcher.checkingUpdates"] = "Recherche de mises à jour",
        ["launcher.installedNone"] = "Installé : rien pour l'instant",
        ["launcher.installedVersion"] = "Installé : v{version}",
        ["launcher.offlineWarn"] = "Impossible de joindre le serveur de mise à jour (êtes-vous hors ligne ?).",
        ["launcher.offlineStart"] = "Démarrage hors ligne de la version installée.",
        ["launcher.offlineNothing"] = "Rien n'est installé et le serveur de mise à jour est injoignable.",
        ["launcher.offlineRetry"] = "Connectez-vous à Internet puis relancez le lanceur.",
        ["launcher.selfUpdating"] = "Mise à jour du lanceur vers v{version}...",
        ["launcher.selfUpdated"] = "Lanceur mis à jour ; redémarrage...",
        ["launcher.selfUpdateFailed"] = "Échec de la mise à jour du lanceur ; on continue avec la version actuelle.",
        ["launcher.selfUpdateAvailable"] = "Un lanceur plus récent (v{version}) est disponible. Le mettre à jour maintenant ?",
        ["launcher.selfUpdateSwapFailed"] = "La dernière mise à jour du lanceur n'a pas pu remplacer le lanceur ({detail}). On continue avec la version actuelle ; réextrayez le lanceur dans un dossier où vous pouvez écrire.",
        ["launcher.updateRequiredRelaunch"] = "Le jeu a besoin d'une version plus récente. Redémarrage du lanceur pour l'installer...",
        ["launcher.updateRequiredExhausted"] = "Le jeu refuse toujours la version que le lanceur vient d'installer. Téléchargez la version actuelle sur https://talnodor.com/download/aldeto",
        ["launcher.latest"] = "Dernière version : v{version}",
        ["launcher.updateNow"] = "Mettre à jour vers v{version} maintenant ?",
        ["launcher.skippingOptional"] = "Mise à jour facultative ignorée.",
        ["launcher.usingCachedZip"] = "Utilisation de l'archive vérifiée en cache.",
        ["launcher.cachedZipBad"] = "L'archive en cache a échoué à la vérification ; nouveau téléchargement.",
        ["launcher.downloading"] = "Téléchargement de BrileTec v{version}",
        ["launcher.downloadFailed"] = "Échec du téléchargement : {message}",
        ["launcher.verifying"] = "Vérification du téléchargement...",
        ["launcher.integrityFailed"] = "Le téléchargement a échoué au contrôle d'intégrité. Rien n'a été installé.",
        ["launcher.downloadVerified"] = "Téléchargement vérifié.",
        ["launcher.installingTo"] = "Installation dans {directory}...",
        ["launcher.installComplete"] = "Installation terminée.",
        ["launcher.repairing"] = "Réparation de l'installation",
        ["launcher.repairNeeded"] = "{count} fichier(s) à réparer ; restauration depuis l'archive v{version} vérifiée...",
        ["launcher.repairComplete"] = "Réparation terminée.",
        ["launcher.repairPartial"] = "Réparation : {repaired} fichier(s) restauré(s) sur {total}.",
        ["launcher.repairFailed"] = "Échec de la réparation ({message}) ; on continue.",
        ["launcher.clientNotFound"] = "Client introuvable : {path}",
        ["launcher.reinstallHint"] = "Essayez de réinstaller : supprimez current.txt dans le dossier d'installation puis relancez.",
        ["launcher.starting"] = "Lancement de BrileTec v{version}",
        ["launcher.startFailed"] = "Impossible de démarrer le jeu : {message}",
        ["launcher.signingOut"] = "Déconnexion — retour au menu de connexion...",
        ["signIn.requiredForServer"] = "Connectez-vous avec votre compte Talnodor pour jouer sur ce serveur.",
        ["signIn.welcome"] = "Connecté en tant que {name}.",
        ["signIn.codeMissing"] = "Saisissez le code d'appairage affiché sur talnodor.com.",
        ["signIn.invalidCode"] = "Ce code est mal formé. Les codes comptent 6 caractères parmi A-Z et 2-9.",
        ["signIn.codeNotFound"] = "Code introuvable. Vérifiez qu'il correspond à celui affiché sur talnodor.com.",
        ["signIn.codeUsed"] = "Ce code a déjà été utilisé. Générez-en un nouveau sur talnodor.com.",
        ["signIn.codeExpired"] = "Ce code a expiré. Générez-en un nouveau sur talnodor.com.",
        ["signIn.unavailable"] = "La connexion Talnodor est momentanément indisponible. Réessayez plus tard.",
        ["signIn.endpointMissing"] = "Point d'appairage introuvable. Le serveur Talnodor doit peut-être être mis à jour.",
        ["signIn.rejected"] = "Le serveur a rejeté la demande d'appairage : {error} (HTTP {status}).",
        ["signIn.httpError"] = "Le serveur a répondu HTTP {status}.",
        ["signIn.emptyToken"] = "Le serveur a renvoyé un jeton vide. Essayez de générer un nouveau code.",
        ["signIn.writeFailed"] = "Impossible d'enregistrer la connexion. Vérifiez que le dossier d'installation est accessible en écriture.",
        ["signIn.timeout"] = "La requête a expiré. Vérifiez votre connexion Internet et réessayez.",
        ["signIn.unreachable"] = "Impossible de joindre talnodor.com. Vérifiez votre connexion Internet.",
        ["signIn.canceled"] = "Connexion annulée.",
        ["signIn.failed"] = "Échec de la connexion. Veuillez réessayer.",
        ["launcher.fatal"] = "Un problème est survenu et le lanceur doit s'arrêter.",
        ["launcher.pressEnter"] = "Appuyez sur Entrée pour quitter...",
        ["launcher.language.saved"] = "Langue : {language}",
        ["launcher.install.chooseWhere"] = "Choisissez où installer",
        ["launcher.install.firstRun1"] = "Première installation. Appuyez sur Entrée pour utiliser le dossier recommandé —",
        ["launcher.install.firstRun2"] = "aucun droit administrateur n'est requis et le jeu s'y met à jour tout seul.",
        ["launcher.install.recommended"] = "Recommandé  {path}",
        ["launcher.install.recommendedHint"] = "le meilleur choix pour la plupart des joueurs",
        ["launcher.install.anotherDrive"] = "Un autre disque",
        ["launcher.install.anotherDriveHint"] = "installer sur un autre disque",
        ["launcher.install.customFolder"] = "Dossier personnalisé",
        ["launcher.install.customFolderHint"] = "saisissez votre propre chemin",
        ["launcher.install.yourChoice"] = "Votre choix [Entrée = 1] : ",
        ["launcher.install.lowSpace"] = "Seulement {free} d'espace libre ici ; environ {needed} est recommandé.",
        ["launcher.install.useAnyway"] = "L'utiliser quand même ?",
        ["launcher.install.installingTo"] = "Installation dans {path}",
        ["launcher.install.cantUse"] = "Impossible d'utiliser cet emplacement : {message}",

        ["gui.tagline"] = "Explorez un monde médiéval partagé",
        ["gui.nav.play"] = "Jouer",
        ["gui.nav.news"] = "Actualités",
        ["gui.nav.board"] = "Classement",
        ["gui.nav.settings"] = "Paramètres",
        ["gui.install"] = "Jeu",
        ["gui.server"] = "Serveur",
        ["gui.server.none"] = "Serveur intégré",
        ["gui.server.main"] = "Officiel",
        ["gui.server.dev"] = "Test",
        ["gui.server.solo"] = "Solo",
        ["gui.server.soloHost"] = "Hors ligne",
        ["gui.server.local"] = "Développement local",
        ["gui.server.localPort"] = "Port",
        ["gui.server.localHint"] = "Profil de développement sur cet ordinateur. Démarrez le serveur ; la connexion au site n'est pas utilisée.",
        ["gui.server.invalidPort"] = "Saisissez un port entre 1024 et 65535.",
        ["gui.state.ready"] = "Prêt",
        ["gui.state.update"] = "Mise à jour",
        ["gui.state.working"] = "En cours",
        ["gui.unknown"] = "Non installé",
        ["gui.account.none"] = "Non connecté",
        ["gui.account.account"] = "Compte",
        ["gui.account.guest"] = "Invité",
        ["gui.signIn"] = "Se connecter",
        ["gui.signIn.title"] = "Se connecter avec Talnodor",
        ["gui.signIn.step1"] = "Ouvrez talnodor.com et connectez-vous. La page affiche un code d'appairage de 6 caractères.",
        ["gui.signIn.step2"] = "Saisissez ou collez ce code ici.",
        ["gui.signIn.open"] = "Ouvrir talnodor.com",
        ["gui.signIn.codeLabel"] = "Code d’appairage",
        ["gui.signIn.submit"] = "Se connecter",
        ["gui.signIn.working"] = "Vérification du code…",
        ["gui.signIn.cancel"] = "Annuler",
        ["gui.signIn.register"] = "Créer un compte",
        ["gui.play.play"] = "Préparer le jeu",
        ["gui.play.update"] = "Mettre à jour et préparer",
        ["gui.play.updateAvailable"] = "Mise à jour disponible",
        ["gui.play.downloading"] = "Téléchargement…",
        ["gui.play.installing"] = "Installation…",
        ["gui.play.launching"] = "Lancement…",
        ["gui.play.selfUpdating"] = "Mise à jour du lanceur…",
        ["gui.play.busy"] = "Veuillez patienter…",
        ["gui.play.connecting"] = "Connexion à",
        ["gui.play.verifying"] = "Vérification des fichiers installés",
        ["gui.news.title"] = "Notes de version",
        ["gui.whatsnew"] = "Nouveautés",
        ["gui.whatsnew.all"] = "Toutes les notes",
        ["gui.whatsnew.more"] = "+{n} autres",
        ["gui.news.sub"] = "Toutes les mises à jour, la plus récente en premier.",
        ["gui.news.emptyHead"] = "Pas encore de notes de version",
        ["gui.news.emptyBody"] = "Les notes arrivent avec chaque mise à jour.",
        ["gui.board.head"] = "Classements sur talnodor.com",
        ["gui.board.body"] = "Classements par vague, éliminations et survie, équitables pour tous.",
        ["gui.board.open"] = "Ouvrir le classement",
        ["gui.verify.start"] = "Vérifier les fichiers",
        ["gui.verify.again"] = "Vérifier à nouveau",
        ["gui.verify.running"] = "Vérification…",
        ["gui.verify.idle"] = "Vérifie les fichiers du jeu et répare ce qui est abîmé.",
        ["gui.verify.working"] = "Vérification…",
        ["gui.verify.clean"] = "Vérifiés",
        ["gui.verify.noRepair"] = "aucune réparation nécessaire",
        ["gui.verify.repaired"] = "Réparés",
        ["gui.verify.repairFailed"] = "Non réparés :",
        ["gui.verify.notInstalled"] = "Installez d’abord le jeu.",
        ["gui.verify.offline"] = "Connexion internet requise.",
        ["gui.settings.title"] = "Paramètres",
        ["gui.settings.installation"] = "Installation",
        ["gui.settings.location"] = "Emplacement d’installation",
        ["gui.settings.openFolder"] = "Ouvrir le dossier",
        ["gui.settings.verify"] = "Vérifier les fichiers",
        ["gui.settings.launcher"] = "Lanceur",
        ["gui.settings.gui"] = "Lanceur graphique",
        ["gui.settings.guiDesc"] = "Utiliser cette fenêtre plutôt que le lanceur texte.",
        ["gui.settings.language"] = "Langue",
        ["gui.settings.languageDesc"] = "Lanceur seulement. Le jeu a le sien.",
        ["gui.settings.account"] = "Compte",
        ["gui.settings.resetGuest"] = "Réinitialiser l’identité invitée",
        ["gui.settings.resetGuestDesc"] = "Les personnages invités restent sur ce PC. Réinitialiser les perd définitivement.",
        ["gui.settings.reset"] = "Réinitialiser",
        ["gui.settings.devServers"] = "Afficher les serveurs de développement",
        ["gui.settings.devServersDesc"] = "Affiche les serveurs de test. Laissez désactivé sauf pour tester.",
        ["gui.settings.consoleMenu"] = "Utiliser le menu de connexion texte",
        ["gui.settings.consoleMenuDesc"] = "Ouvre le menu texte au lancement. Laissez désactivé.",
        ["gui.settings.game"] = "Jeu",
        ["gui.settings.recommendation"] = "Les effets à l'écran ont sollicité le GPU durablement pendant le jeu. Réduire l'échelle de rendu peut aider.",
        ["gui.settings.applyRecommendation"] = "Appliquer",
        ["gui.settings.undoRecommendation"] = "Annuler la recommandation",
        ["gui.settings.saveFailed"] = "Le réglage n’a pas pu être enregistré. Réessayez.",
        ["gui.settings.quality"] = "Qualité visuelle",
        ["gui.settings.qualityDesc"] = "Appliquée au prochain démarrage du jeu.",
        ["gui.settings.quality.performance"] = "Performance",
        ["gui.settings.quality.balanced"] = "Équilibré",
        ["gui.settings.quality.quality"] = "Qualité",
        ["gui.settings.fullscreen"] = "Plein écran sans bordure",
        ["gui.settings.fullscreenDesc"] = "Occupe tout l’écran sans cadre de fenêtre.",
        ["gui.settings.vsync"] = "Limiter la fréquence d’images (VSync)",
        ["gui.settings.vsyncDesc"] = "Les limites FPS fixes sont disponibles dans le jeu. Activer choisit VSync ; désactiver choisit Illimité.",
        ["gui.settings.renderScale"] = "Échelle de rendu",
        ["gui.settings.renderScaleDesc"] = "Sous 100 %, le rendu est plus petit puis agrandi ; utile sur les machines modestes.",
        ["gui.settings.sfx"] = "Effets sonores",
        ["gui.settings.gameLanguage"] = "Langue du jeu",
        ["gui.settings.gameLanguageDesc"] = "La langue utilisée dans le jeu.",
        ["gui.settings.notInstalled"] = "Installez le jeu pour modifier ces options.",
        ["gui.a11y.minimize"] = "Réduire",
        ["gui.a11y.close"] = "Fermer",
        ["gui.a11y.signOut"] = "Se déconnecter",
        ["gui.a11y.play"] = "Jouer",
        ["gui.unit.mb"] = "Mo",
        ["gui.unit.gb"] = "Go",
        ["gui.unit.ms"] = "ms",
        ["gui.settings.launcherVersion"] = "Version du lanceur",
        ["gui.settings.launcherVersionDesc"] = "Le lanceur se met à jour séparément du jeu.",
        ["gui.studio.content"] = "Contenu",
        ["gui.studio.checkpointFor"] = "Point de contrôle pour {name}",
        ["gui.studio.namePlaceholder"] = "Mon monde",
        ["gui.news.tag.latest"] = "Dernière",
        ["gui.news.tag.new"] = "Nouveau",
        ["gui.news.tag.fix"] = "Correctif",
        ["gui.news.tag.changed"] = "Modifié",
        ["launcher.repairSkippedVersion"] = "Le serveur de mise à jour propose la v{latest} mais la v{installed} est installée ; réparation ignorée.",
        ["launcher.repairSkippedHash"] = "La liste de réparation ne correspond pas à la dernière version ; réparation ignorée.",
        ["launcher.contentRefreshRelaunch"] = "Le serveur demande un contenu à jour. Redémarrage du lanceur pour l'actualiser...",
        ["launcher.contentRefreshExhausted"] = "L'actualisation du contenu du serveur de test a déjà été retentée une fois. Relancez le lanceur plus tard.",
        ["launcher.updateSummary"] = "{reason} : {download}.",
        ["launcher.updateReason.firstInstall"] = "Première installation",
        ["launcher.updateReason.gameUpgrade"] = "Nouvelle version du jeu",
        ["launcher.updateReason.required"] = "Mise à jour obligatoire",
        ["launcher.updateReason.channelSwitch"] = "Autre canal de serveur",
        ["launcher.updateReason.rebuild"] = "Version reconstruite",
        ["launcher.updateReason.contentRepair"] = "Actualisation du contenu",
        ["launcher.updateReason.launcher"] = "Mise à jour du lanceur",
        ["launcher.updateReason.integrity"] = "Réparation de fichiers",
        ["launcher.updateReason.none"] = "Aucune mise à jour",
        ["launcher.updateDownload.full"] = "téléchargement complet, {size}",
        ["launcher.updateDownload.content"] = "réparation du contenu",
        ["launcher.updateDownload.launcher"] = "téléchargement du lanceur, {size}",
        ["launcher.updateDownload.none"] = "aucun téléchargement",
        ["launcher.world.needsClient"] = "Installez le jeu avant de jouer dans un monde local.",
        ["launcher.world.exited"] = "Le monde s'est fermé avec le code {code}. Son contenu et ses sauvegardes sont intacts.",
        ["launcher.studio.importTitle"] = "Importer un paquet Studio",
        ["launcher.studio.importFilter"] = "Paquet Studio",
        ["launcher.studio.unavailable"] = "Ce canal ne propose pas encore de version de Studio.",
        ["launcher.studio.downloading"] = "Téléchargement de Studio",
        ["launcher.studio.opened"] = "Studio {build} démarre.",
        ["launcher.studio.failed"] = "Studio n'a pas pu être installé ou démarré : {message}"
    };
}
