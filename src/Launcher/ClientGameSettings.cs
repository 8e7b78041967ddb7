/*
 * Reads and edits client.settings.json in the current version's directory. It converts between the
 * file's units (0–1 fractions, frame pacing names) and the launcher's percent-based GameOptions.
 * Read never throws and falls back to defaults field by field. Write changes one validated key
 * inside a SettingsFileTransaction and rewrites the whole file atomically. A recommended render
 * scale is reported only when graphics-readiness.json still matches the settings file hash, the
 * client DLL's module id, the sole hardware adapter and the monitor's check.
 */
using System.IO; using System.Reflection.Metadata; using BrileTec.Shared.IO; using System.Security.Cryptography;
using System.Text.Json; using System.Text.Json.Nodes; using BrileTec.Shared.Diagnostics;
namespace BrileTec.Launcher;

/// <summary>
/// RecommendationRenderScalePercent stays 0 when no valid recommendation exists.
/// </summary>
internal sealed record GameOptions(bool Installed,string VisualQuality,bool Fullscreen,bool VSync,int RenderScalePercent,int SfxVolumePercent,string Language,int RecommendationRenderScalePercent=0);

internal static class ClientGameSettings
{
    private static readonly JsonSerializerOptions WriteOptions=new(){WriteIndented=true};
    /// <summary>
    /// These are the canonical spellings that Normalize returns, whatever the input's case.
    /// </summary>
    private static readonly string[] QualityPresets=["Performance","Balanced","Quality"];
    private static readonly string[] Languages=["en","tr","fr"];

    private static string? ResolvePath(InstallLayout layout)
    {
        var version=layout.ReadCurrentVersion();
        if(string.IsNullOrWhiteSpace(version))return null;
        try{return Path.Combine(layout.VersionDir(version),"client.settings.json");}
        catch{return null;}
    }

    public static GameOptions Read(InstallLayout layout)
    {
        // Installed is false only when no current version resolves; every later fallback still
        // reports installed.
        var path=ResolvePath(layout); if(path is null)return Defaults(false);
        try
        {
            if(!File.Exists(path))return Defaults(true);
            if(JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root)return Defaults(true);
            return new(true,ReadEnum(root,"VisualQualityPreset",QualityPresets,"Balanced"),
                ReadBool(root,"Fullscreen",true),ReadVSync(root),
                (int)Math.Round(Math.Clamp(ReadDouble(root,"RenderScale",1.0),0.5,1.0)*100.0),
                (int)Math.Round(Math.Clamp(ReadDouble(root,"SfxVolume01",0.8),0.0,1.0)*100.0),
                ReadEnum(root,"Language",Languages,string.Empty),ReadRecommendation(path));
        }
        catch{return Defaults(true);}
    }

    public static bool Write(InstallLayout layout,string key,JsonElement value)
    {
        var path=ResolvePath(layout); if(path is null)return false;
        try
        {
            // The transaction is held across the read, modify and write so the edit covers a
            // single read.
            using var transaction=SettingsFileTransaction.Acquire(path);
            // Valid JSON whose root is not an object is replaced by an empty object; invalid JSON
            // throws, and the write returns false.
            var root=File.Exists(path)?JsonNode.Parse(File.ReadAllText(path)) as JsonObject??new JsonObject():new JsonObject();
            switch(key)
            {
                case "visualQuality":
                    var quality=Normalize(value.ValueKind==JsonValueKind.String?value.GetString():null,QualityPresets);
                    if(quality is null)return false; root["VisualQualityPreset"]=quality; break;
                case "fullscreen":
                    if(value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))return false;
                    root["Fullscreen"]=value.GetBoolean(); break;
                case "vsync":
                    if(value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))return false;
                    // VSync is stored as a frame pacing name, and ReadVSync reads AdaptiveUncapped
                    // back as off.
                    root["FramePacingMode"]=value.GetBoolean()?"VSync":"AdaptiveUncapped"; break;
                case "renderScale":
                    // Only whole numbers are accepted. 75 is stored as 0.75, 120 is clamped to 1.0
                    // and 30 to 0.5.
                    if(!value.TryGetInt32(out var scale))return false;
                    root["RenderScale"]=Math.Clamp(scale,50,100)/100.0; break;
                case "sfxVolume":
                    if(!value.TryGetInt32(out var volume))return false;
                    root["SfxVolume01"]=Math.Clamp(volume,0,100)/100.0; break;
                case "gameLanguage":
                    var language=Normalize(value.ValueKind==JsonValueKind.String?value.GetString():null,Languages);
                    if(language is null)return false; root["Language"]=language; break;
                // An unknown key returns false without touching the file.
                default:return false;
            }
            // The whole object is serialized again, so keys the launcher doesn't manage are kept.
            WriteAtomic(path,root.ToJsonString(WriteOptions));return true;
        }
        catch{return false;}
    }

    public static object ToPayload(GameOptions o)=>new{installed=o.Installed,visualQuality=o.VisualQuality,
        fullscreen=o.Fullscreen,vsync=o.VSync,renderScale=o.RenderScalePercent,sfxVolume=o.SfxVolumePercent,
        gameLanguage=o.Language,recommendationRenderScale=o.RecommendationRenderScalePercent};

    /// <summary>
    /// Returns 0 whenever the recommendation can't be shown to match the current settings, build
    /// and hardware; any exception also gives 0.
    /// </summary>
    private static int ReadRecommendation(string settingsPath)
    {
        try
        {
            var directory=Path.GetDirectoryName(settingsPath)!;
            var summary=JsonSerializer.Deserialize<GraphicsPerformanceSummary>(File.ReadAllText(Path.Combine(directory,"graphics-readiness.json")));
            // The summary's hash must equal the uppercase hex SHA-256 of the current settings
            // bytes, so any edit after the summary was written voids it.
            if(summary is null||
                string.IsNullOrEmpty(summary.SettingsFileHash)||
                summary.SettingsFileHash!=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(settingsPath)))||
                !GraphicsAdapterIdentity.IsOnlyHardwareAdapter(summary.Adapter))return 0;
            var driver=GraphicsAdapterIdentity.ResolveDriver(summary.Adapter);
            using var clientHandle=File.OpenRead(Path.Combine(directory,"BrileTec.Client.dll"));
            using var pe=new System.Reflection.PortableExecutable.PEReader(clientHandle);var metadata=pe.GetMetadataReader();
            // The client DLL's module version id, with a leading "|", must end the summary's build
            // string, so a rebuilt DLL voids the summary.
            var buildFragment="|"+metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToString();
            if(!summary.Build.EndsWith(buildFragment,StringComparison.Ordinal))return 0;
            if(!GraphicsRecommendationMonitor.IsCurrent(
                    summary,summary.Build,summary.Adapter,driver??"",summary.Settings,DateTime.UtcNow))return 0;
            // For example, a recommended 0.85 comes out as 85.
            return (int)MathF.Round(summary.RecommendedRenderScale*100f);
        }
        catch{return 0;}
    }

    /// <summary>
    /// These are the same values Read falls back to: Balanced, fullscreen on, VSync on, 100% scale,
    /// 80% volume and no language.
    /// </summary>
    private static GameOptions Defaults(bool installed)=>
        new(installed,"Balanced",true,true,100,80,string.Empty);

    private static string? Normalize(string? candidate,string[] allowed)
    {
        if(string.IsNullOrWhiteSpace(candidate))return null;
        // The candidate is trimmed and compared without case, and the allowed array's spelling is
        // returned.
        foreach(var value in allowed)if(string.Equals(value,candidate.Trim(),StringComparison.OrdinalIgnoreCase))return value;
        return null;
    }
    private static string? ReadString(JsonObject root,string key)
    {
        // GetValue throws when the node is not a string; ReadEnum catches this and uses its
        // fallback.
        if(!root.TryGetPropertyValue(key,out var node))return null;if(node is null)return null;return node.GetValue<string>();
    }
    private static bool ReadVSync(JsonObject root)
    {
        // A missing key means VSync on. Integer modes 1, 2 and 3, or the names AdaptiveUncapped,
        // Capped50 or Capped60 in any case, mean off; any other value means on.
        if(root["FramePacingMode"] is not JsonValue valueNode)return true;
        if(valueNode.TryGetValue<int>(out var mode))return mode is not (1 or 2 or 3);
        return !valueNode.TryGetValue<string>(out var name)||!(string.Equals(name,"AdaptiveUncapped",StringComparison.OrdinalIgnoreCase)||string.Equals(name,"Capped50",StringComparison.OrdinalIgnoreCase)||string.Equals(name,"Capped60",StringComparison.OrdinalIgnoreCase));
    }
    private static string ReadEnum(JsonObject root,string key,string[] allowed,string fallback)
    {
        try{return Normalize(ReadString(root,key),allowed)??fallback;}catch{return fallback;}
    }
    private static bool ReadBool(JsonObject root,string key,bool fallback)
    {
        // A value of the wrong type falls back instead of failing the whole Read.
        try{return root.TryGetPropertyValue(key,out var n)&&n is not null?n.GetValue<bool>():fallback;}
        catch{return fallback;}
    }
    private static double ReadDouble(JsonObject root,string key,double fallback)
    {
        try{return root.TryGetPropertyValue(key,out var n)&&n is not null?n.GetValue<double>():fallback;}
        catch{return fallback;}
    }
    private static void WriteAtomic(string path,string contents)
    {
        SettingsFileTransaction.WriteAtomic(path, contents);
    }
}
