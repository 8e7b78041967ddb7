/*
 * Talks to the accounts service's character endpoint with a bearer token. It fetches the player's
 * online characters, and it posts or deletes a deletion request for one character. It turns
 * character rows into anonymous objects for a payload, and it checks a version directory's
 * guest-online marker file. Network, status and parse failures all come back as a false flag or an
 * empty array instead of an exception.
 */
using System.Net.Http.Headers; using System.Text.Json;
namespace BrileTec.Launcher;
internal static class CharacterCatalog
{
    private static string Api=>AccountsService.BaseUrl+"/api/aldeto/characters";
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    public static async Task<CharacterFetch> FetchOnlineAsync(string bearer,HttpClient? client=null,CancellationToken ct=default)
    {
        // A blank token fails at once, with no request sent.
        if(string.IsNullOrWhiteSpace(bearer))return new(false,[]);
        // A client is created only when the caller passes none, with redirects off and an 8 second
        // timeout; the using disposes only this one, never the caller's client.
        using var owned=client is null?new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(8)}:null;
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,Api);
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",bearer);
            // The null-forgiving operator holds because owned is created exactly when client is
            // null.
            using var response=await(client??owned!).SendAsync(request,ct).ConfigureAwait(false);
            if(!response.IsSuccessStatusCode)return new(false,[]);
            var json=await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The flag tells a successful empty list from a failure; a body of JSON null also
            // gives success with an empty array.
            return new(true,JsonSerializer.Deserialize<OnlineCharacter[]>(json,Json)??[]);
        }
        catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException or JsonException){return new(false,[]);}
    }
    /// <summary>
    /// Both wrappers hit the same delete-request path, and only the verb differs: POST asks for
    /// deletion, DELETE withdraws the request.
    /// </summary>
    public static Task<bool> RequestDeletionAsync(string bearer,string serverId,CancellationToken ct=default)=>DeleteRequestAsync(HttpMethod.Post,bearer,serverId,ct);
    public static Task<bool> CancelDeletionAsync(string bearer,string serverId,CancellationToken ct=default)=>DeleteRequestAsync(HttpMethod.Delete,bearer,serverId,ct);
    private static async Task<bool> DeleteRequestAsync(HttpMethod method,string bearer,string serverId,CancellationToken ct)
    {
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(8)};
        try
        {
            // Escaping keeps the server id in one path segment, so "eu/1" is sent as "eu%2F1".
            using var request=new HttpRequestMessage(method,Api+"/"+Uri.EscapeDataString(serverId)+"/delete-request");
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",bearer);
            using var response=await http.SendAsync(request,ct).ConfigureAwait(false);
            // Only a 2xx status counts as success; redirects are not followed, so a 3xx also
            // returns false.
            return response.IsSuccessStatusCode;
        }
        catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException){return false;}
    }
    /// <summary>
    /// Each row becomes an anonymous object with camel-case keys; the cast to object lets them
    /// share one array.
    /// </summary>
    public static object[] ToPayload(IEnumerable<CharacterRow> rows)=>rows.Select(row=>(object)new{id=row.Id,identity=row.Identity,identityName=row.IdentityName,serverId=row.ServerId,tag=row.Tag,name=row.Name,classId=row.ClassId,level=row.Level,lastSavedUtc=row.LastSavedUtc,exists=row.Exists,playable=row.Playable,deleted=row.Deleted,deletionPending=row.DeletionPending,canCancel=row.CanCancel}).ToArray();
    public static bool SupportsGuestOnline(string? versionDir)
    {
        if(versionDir is null)return false;
        try
        {
            using var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(versionDir,"guest-online-v1.json")));
            // Both conditions are needed: schemaVersion exactly 1 and guestOnline true. A missing
            // file, bad JSON, a missing key or a wrong value type gives false.
            return document.RootElement.GetProperty("schemaVersion").GetInt32()==1&&document.RootElement.GetProperty("guestOnline").GetBoolean();
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException){return false;}
    }
}
