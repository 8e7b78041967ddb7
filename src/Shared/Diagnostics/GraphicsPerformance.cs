/*
 * Watches per-frame GPU timings in 10-second windows and suggests a lower render scale once the
 * GPU looks persistently resolution-bound. Observe feeds a window and evaluates it when full.
 * IsCurrent checks a stored summary against the present build, adapter, driver and settings.
 * GraphicsAdapterIdentity reads the display class registry key to find an adapter's driver version
 * and whether it is the sole hardware adapter.
 */
using System.Runtime.InteropServices;

using Microsoft.Win32;

namespace BrileTec.Shared.Diagnostics;

public sealed record GraphicsPerformanceSummary(string Build, string Adapter, string Driver, string Settings, DateTime ObservedUtc, float GpuP95Ms, float ResolutionSensitiveShare, float RecommendedRenderScale, string? SettingsFileHash = null);

public sealed class GraphicsRecommendationMonitor
{
    /// <summary>
    /// Bins are 0.25 ms wide, indexed by ceil(gpuMs * 4), so 20.1 ms lands in bin 81; anything
    /// above 511.75 ms is clamped into the last bin.
    /// </summary>
    readonly int[] _gpuHistogram = new int[2048];
    public string Identity { get; private set; } = string.Empty;
    public GraphicsPerformanceSummary? Recommendation { get; private set; }
    int _frames;
    float _seconds, _gpuTotal, _sensitiveTotal, _frameTotalMs;
    int _consecutive;
    /// <summary>
    /// A new identity discards the recommendation and all window state; the same identity changes
    /// nothing.
    /// </summary>
    public void Configure(string identity) { if (Identity == identity) return; Identity = identity; Recommendation = null; Reset(); }
    public bool Observe(float gpuMs, float sensitiveMs, float seconds, bool eligible, string build, string adapter, string driver, string settings, float scale, DateTime now)
    {
        // Any unusable sample, including a frame longer than 0.25 s, clears both the window and
        // the run of constrained windows.
        if (!eligible || string.IsNullOrEmpty(driver) || !float.IsFinite(gpuMs) || !float.IsFinite(sensitiveMs) ||
            gpuMs <= 0 || sensitiveMs < 0 || sensitiveMs > gpuMs || !float.IsFinite(seconds) || seconds <= 0 || seconds > .25f)
        { Reset(); return false; }
        _seconds += seconds; _gpuTotal += gpuMs; _frameTotalMs += seconds * 1000f; _sensitiveTotal += sensitiveMs; _gpuHistogram[Math.Clamp((int)MathF.Ceiling(gpuMs * 4f), 0, _gpuHistogram.Length - 1)]++; _frames++;
        if (_seconds < 10) return false;
        // The 95th percentile is the first bin whose running count reaches ceil(frames * 0.95):
        // with 200 frames the target is 190.
        int target = (int)Math.Ceiling(_frames * .95); int cumulative = 0, bin = 0;
        while (bin < _gpuHistogram.Length - 1 && (cumulative += _gpuHistogram[bin]) < target) bin++;
        float p95 = bin / 4f; float share = _gpuTotal <= 0 ? 0 : _sensitiveTotal / _gpuTotal;
        // A window counts only with at least 120 frames, p95 above 20 ms, more than half the GPU
        // time resolution-sensitive, and GPU time covering at least 85% of wall time.
        bool constrained = _frames >= 120 && p95 > 20 && share > .5f && _gpuTotal >= _frameTotalMs * .85f;
        _consecutive = constrained ? _consecutive + 1 : 0; ClearWindow();
        // Three constrained windows in a row, about 30 seconds, are needed.
        if (_consecutive < 3 || scale <= .55f) return false;
        // The new scale is 85% of the current one rounded to 0.05, floored at 0.5: 1.0 gives 0.85,
        // 0.7 gives 0.6.
        var value = new GraphicsPerformanceSummary(build, adapter, driver, settings, now, p95, share, Math.Max(.5f, MathF.Round(scale * .85f * 20f) / 20f));
        // Returns true only for the first recommendation; later ones replace it silently.
        bool changed = Recommendation == null; Recommendation = value; return changed;
    }
    public void Reset() { _consecutive = 0; ClearWindow(); }
    void ClearWindow() { _seconds = _gpuTotal = _sensitiveTotal = _frameTotalMs = 0; _frames = 0; Array.Clear(_gpuHistogram); }
    /// <summary>
    /// Accepts summaries no older than seven days and not in the future, whose values still meet
    /// the constrained thresholds and whose scale lies in [0.5, 1).
    /// </summary>
    public static bool IsCurrent(GraphicsPerformanceSummary? summary, string build, string adapter, string driver, string settings, DateTime now) =>
        summary != null && !string.IsNullOrEmpty(driver) && summary.Build == build && summary.Adapter == adapter && summary.Driver == driver &&
        summary.Settings == settings && summary.ObservedUtc <= now && now - summary.ObservedUtc <= TimeSpan.FromDays(7) &&
        float.IsFinite(summary.GpuP95Ms) && summary.GpuP95Ms > 20f && float.IsFinite(summary.ResolutionSensitiveShare) &&
        summary.ResolutionSensitiveShare > .5f && summary.ResolutionSensitiveShare <= 1f && float.IsFinite(summary.RecommendedRenderScale) &&
        summary.RecommendedRenderScale >= .5f && summary.RecommendedRenderScale < 1f;
}

public static class GraphicsAdapterIdentity
{
    public static string? ResolveDriver(string? adapter)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(adapter)) return null;
        try
        {
            using var displayClass = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            string? match = null;
            // Only four-digit numeric subkeys are read. Adapter names match case-insensitively.
            foreach (string name in displayClass?.GetSubKeyNames() ?? Array.Empty<string>()) if (name.Length == 4 && int.TryParse(name, out _))
                {
                    using var key = displayClass?.OpenSubKey(name);
                    if (!string.Equals(key?.GetValue("DriverDesc") as string, adapter, StringComparison.OrdinalIgnoreCase)) continue;
                    string? value = key?.GetValue("DriverVersion") as string;
                    // Several matching entries must agree on a non-blank version, otherwise the
                    // result is null; any exception also gives null.
                    if (string.IsNullOrWhiteSpace(value) || match != null && match != value) return null;
                    match = value;
                }
            return match;
        }
        catch { return null; }
    }

    public static bool IsSoftwareAdapter(string? adapter) => string.Equals(adapter, "Microsoft Basic Render Driver", StringComparison.OrdinalIgnoreCase);

    public static bool IsOnlyHardwareAdapter(string? adapter)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(adapter)) return false;
        try
        {
            using var displayClass = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in displayClass?.GetSubKeyNames() ?? Array.Empty<string>()) if (name.Length == 4 && int.TryParse(name, out _))
                {
                    using var key = displayClass?.OpenSubKey(name);
                    // Names go into a case-insensitive set, so two adapters with the same
                    // description count once and the software adapter never counts.
                    if (key?.GetValue("DriverDesc") is string desc && !string.IsNullOrWhiteSpace(desc) && !IsSoftwareAdapter(desc)) active.Add(desc);
                }
            return active.Count == 1 && active.Contains(adapter);
        }
        catch { return false; }
    }
}
