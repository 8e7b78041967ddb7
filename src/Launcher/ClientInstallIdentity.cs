/*
 * Stamps a version directory with the release it holds, as JSON in .aldeto-release.json, with
 * fields copied from the launcher manifest. Read returns null for a blank version, a missing file,
 * malformed JSON or an IO error. Writing is not guarded, so its IO exceptions reach the caller.
 */
using System.Text.Json; using System.Text.Json.Serialization;
namespace BrileTec.Launcher;
internal sealed class ClientInstallIdentity
{
    internal const string FileName=".aldeto-release.json";
    /// <summary>
    /// New stamps get schema version 1, unless the JSON being read says otherwise.
    /// </summary>
    [JsonPropertyName("schemaVersion")]public int SchemaVersion{get;set;}=1;
    [JsonPropertyName("releaseId")]public string? ReleaseId{get;set;}
    [JsonPropertyName("artifactId")]public string? ArtifactId{get;set;}
    [JsonPropertyName("channel")]public string? Channel{get;set;}
    [JsonPropertyName("contentHash")]public string? ContentHash{get;set;}
    [JsonPropertyName("hashContractVersion")]public int? HashContractVersion{get;set;}
    public static ClientInstallIdentity? Read(InstallLayout layout,string? version)
    {
        if(string.IsNullOrWhiteSpace(version))return null;
        var path=Path.Combine(layout.VersionDir(version),FileName);
        if(!File.Exists(path))return null;
        // A file that holds JSON null also deserializes to null.
        try{return JsonSerializer.Deserialize<ClientInstallIdentity>(File.ReadAllText(path));}
        catch(JsonException){return null;}
        catch(IOException){return null;}
    }
    /// <summary>
    /// Write targets the manifest's own version directory; WriteDirectory lets a caller stamp any
    /// directory.
    /// </summary>
    public static void Write(InstallLayout layout,LauncherManifest manifest)=>WriteDirectory(layout.VersionDir(manifest.Version),manifest);
    internal static void WriteDirectory(string directory,LauncherManifest manifest)
    {
        var path=Path.Combine(directory,FileName);
        var identity=new ClientInstallIdentity{ReleaseId=manifest.ReleaseId,ArtifactId=manifest.ArtifactId,Channel=manifest.Channel,ContentHash=manifest.ContentHash,HashContractVersion=manifest.HashContractVersion};
        // Any existing stamp is overwritten in full.
        File.WriteAllText(path,JsonSerializer.Serialize(identity));
    }
}
