namespace BrileTec.Launcher;

internal static class InstallLocationPrompt
{
    /// <summary>
    /// 600L * 1024 * 1024 = 629,145,600 bytes; below that the user is warned but may continue.
    /// </summary>
    private const long MinFreeBytes = 600L * 1024 * 1024; // ~600 MB

    /// Return the saved/valid root, else ask once and remember it.
    public static InstallLayout Resolve()
    {
        // An explicit isolated profile owns its install root. Never reuse, persist, or prompt for the
        // real profile's chosen drive while an operator provides --profile-root.
        if (LauncherDataPaths.IsIsolated)
            return new InstallLayout(LauncherDataPaths.InstallRoot);

        // A saved root is used as is, without checking it again for writability or free space.
        var settings = LauncherSettings.Load();
        if (!string.IsNullOrWhiteSpace(settings.InstallRoot))
            return new InstallLayout(settings.InstallRoot);

        // Upgrade path: the recommended root already has an installed build. Use it rather than
        // asking. A NEW installation still takes the first-run prompt.
        string legacyRoot = InstallLayout.RecommendedRoot;
        // Only the unchanneled marker file is checked, so a root that holds only channel installs
        // still gets the prompt.
        if (File.Exists(Path.Combine(legacyRoot, "current.txt")))
        {
            LauncherSettings.Save(settings with { InstallRoot = legacyRoot });
            return new InstallLayout(legacyRoot);
        }

        string chosen = Choose(legacyRoot);
        // The choice is saved at once, so the prompt appears only on first run.
        LauncherSettings.Save(settings with { InstallRoot = chosen });
        return new InstallLayout(chosen);
    }

    /// The folder the launcher installs a newly-approved client into when no per-channel install
    /// root is in effect. It never prompts: it returns the saved root if there is one, else it
    /// saves and returns the recommended root.
    public static InstallLayout ResolveDefault()
    {
        var settings = LauncherSettings.Load();
        if (!string.IsNullOrWhiteSpace(settings.InstallRoot))
            return new InstallLayout(settings.InstallRoot);

        var legacyRoot = InstallLayout.RecommendedRoot;
        LauncherSettings.Save(settings with { InstallRoot = legacyRoot });
        return new InstallLayout(legacyRoot);
    }

    private static string Choose(string recommended)
    {
        LauncherUi.Section(LauncherLocalization.Get("launcher.install.chooseWhere"));
        LauncherUi.Blank();
        LauncherUi.Info(LauncherLocalization.Get("launcher.install.firstRun1"));
        LauncherUi.Info(LauncherLocalization.Get("launcher.install.firstRun2"));
        LauncherUi.Blank();
        LauncherUi.Option("1", LauncherLocalization.Format("launcher.install.recommended", ("path", recommended)),
            LauncherLocalization.Get("launcher.install.recommendedHint"));
        LauncherUi.Option("2", LauncherLocalization.Get("launcher.install.anotherDrive"),
            LauncherLocalization.Get("launcher.install.anotherDriveHint"));
        LauncherUi.Option("3", LauncherLocalization.Get("launcher.install.customFolder"),
            LauncherLocalization.Get("launcher.install.customFolderHint"));
        LauncherUi.Blank();

        while (true)
        {
            var pick = LauncherUi.Ask(LauncherLocalization.Get("launcher.install.yourChoice"));
            // A blank answer picks the recommended folder.
            if (pick.Length == 0 || pick == "1")
            {
                var ok = EnsureUsable(recommended);
                if (ok != null) return ok;
                // An unusable folder returns to the choice prompt instead of failing, so the loop
                // only ends once a writable root is found.
                continue;
            }
            if (pick == "2")
            {
                var drive = ChooseDrive();
                if (drive == null) continue;
                // A chosen drive is never used bare; installs go into an "BrileTec" folder on it.
                var ok = EnsureUsable(Path.Combine(drive, "BrileTec"));
                if (ok != null) return ok;
                continue;
            }
            if (pick == "3")
            {
                var custom = LauncherUi.Ask("Enter a folder path (blank to go back): ");
                if (custom.Length == 0) continue;
                var ok = EnsureUsable(custom);
                if (ok != null) return ok;
                continue;
            }
            LauncherUi.Warn("Please type 1, 2, or 3.");
        }
    }

    /// List fixed drives; return the chosen drive root, or null if the user backed out.
    private static string? ChooseDrive()
    {
        var drives = new List<DriveInfo>();
        foreach (var d in DriveInfo.GetDrives())
        {
            // IsReady and DriveType can throw for some drives; such drives are left out of the
            // list.
            try { if (d.DriveType == DriveType.Fixed && d.IsReady) drives.Add(d); }
            catch { /* unreadable drive */ }
        }

        if (drives.Count == 0)
        {
            LauncherUi.Warn("No fixed drives found; pick a custom folder instead.");
            return null;
        }

        LauncherUi.Blank();
        LauncherUi.Info("Available drives:");
        for (int i = 0; i < drives.Count; i++)
        {
            var d = drives[i];
            // The size helpers return -1 when a drive cannot be read, and that value is passed to
            // FormatBytes as is.
            LauncherUi.Option((i + 1).ToString(), d.Name, LauncherUi.FormatBytes(SafeFreeSpace(d)) + " free of " + LauncherUi.FormatBytes(SafeTotalSize(d)));
        }
        LauncherUi.Blank();

        var pick = LauncherUi.Ask("Pick a drive number (blank to go back): ");
        if (pick.Length == 0) return null;
        if (int.TryParse(pick, out var idx) && idx >= 1 && idx <= drives.Count)
            return drives[idx - 1].Name;

        LauncherUi.Warn("That isn't one of the listed drive numbers.");
        return null;
    }

    /// Make sure the folder can be created and written to, warn on low space.
    private static string? EnsureUsable(string root)
    {
        try
        {
            // The path is made absolute first, so a relative answer resolves against the current
            // directory and the resolved path is what gets saved and shown.
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(root);

            // A real write and delete proves access, because the directory existing does not show
            // the user can write to it.
            var probe = Path.Combine(root, ".aldeto-write-test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);

            var driveRoot = Path.GetPathRoot(root);
            if (!string.IsNullOrEmpty(driveRoot))
            {
                try
                {
                    var d = new DriveInfo(driveRoot);
                    // The free space check only warns, and the user can still accept a folder
                    // below the minimum.
                    if (d.IsReady && d.AvailableFreeSpace < MinFreeBytes)
                    {
                        LauncherUi.Warn(LauncherLocalization.Format("launcher.install.lowSpace",
                            ("free", LauncherUi.FormatBytes(d.AvailableFreeSpace)),
                            ("needed", LauncherUi.FormatBytes(MinFreeBytes))));
                        if (!LauncherUi.Confirm(LauncherLocalization.Get("launcher.install.useAnyway"))) return null;
                    }
                }
                catch { /* can't read free space; trust the write test */ }
            }

            LauncherUi.Success(LauncherLocalization.Format("launcher.install.installingTo", ("path", root)));
            return root;
        }
        catch (Exception ex)
        {
            LauncherUi.Error(LauncherLocalization.Format("launcher.install.cantUse", ("message", ex.Message)));
            return null;
        }
    }

    private static long SafeFreeSpace(DriveInfo d) { try { return d.AvailableFreeSpace; } catch { return -1; } }
    private static long SafeTotalSize(DriveInfo d) { try { return d.TotalSize; } catch { return -1; } }
}
