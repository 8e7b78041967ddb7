/*
 * Serialises settings updates across processes with a per-path named mutex, replaces files via a
 * temporary copy, and merges JSON so only keys changed from a baseline overwrite current values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrileTec.Shared.IO;

public static class SettingsFileTransaction
{
    public static IDisposable Acquire(string path)
    {
        // Upper-casing lets paths that differ only in case share one lock.
        var full = Path.GetFullPath(path).ToUpperInvariant();
        var name = "Local\\AldetoSettings-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(full)));
        var mutex = new Mutex(false, name);
        try
        {
            try { if (!mutex.WaitOne(TimeSpan.FromMilliseconds(250))) throw new IOException("Settings are being updated by another process."); }
            catch (AbandonedMutexException) { }
            return new Lease(mutex);
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }

    public static void WriteAtomic(string path, string json)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally removes the temporary file if writing or moving failed.
        try { File.WriteAllText(temporary, json); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static JsonObject Merge(JsonObject current, JsonObject requested, JsonObject baseline)
    {
        foreach (var (key, node) in requested)
        {
            var original = baseline?[key];
            // A requested value equal to the baseline leaves the current value alone; a null
            // baseline applies every key.
            if (baseline is not null && JsonNode.DeepEquals(original, node)) continue;
            // Recurse only when all three sides are objects; otherwise clone, as a JsonNode can
            // have just one parent.
            if (node is JsonObject requestedObject && original is JsonObject originalObject &&
                current[key] is JsonObject currentObject)
            {
                Merge(currentObject, requestedObject, originalObject);
            }
            else current[key] = node?.DeepClone();
        }
        return current;
    }

    private sealed class Lease(Mutex mutex) : IDisposable
    {
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
}
