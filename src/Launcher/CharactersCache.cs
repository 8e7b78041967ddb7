/*
 * Keeps a string-keyed map of character arrays in characters.json under the cache directory. Read
 * gives an empty map when the file is missing, unreadable or malformed, and Write quietly drops IO
 * and access errors.
 */
using System.Text.Json;
namespace BrileTec.Launcher;
internal static class CharactersCache
{
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    public static Dictionary<string,OnlineCharacter[]> Read(InstallLayout layout)
    {
        try{return JsonSerializer.Deserialize<Dictionary<string,OnlineCharacter[]>>(File.ReadAllText(Path.Combine(layout.CacheDir,"characters.json")),Json)??new();}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){return new();}
    }
    public static void Write(InstallLayout layout,Dictionary<string,OnlineCharacter[]> rows)
    {
        try
        {
            // The cache directory is created first so the first write on a new install does not
            // fail.
            Directory.CreateDirectory(layout.CacheDir);
            File.WriteAllText(Path.Combine(layout.CacheDir,"characters.json"),JsonSerializer.Serialize(rows,Json));
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
    }
}
