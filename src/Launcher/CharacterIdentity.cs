namespace BrileTec.Launcher;

/// <summary>Kind, name and cache key of a character.</summary>
internal sealed record CharacterIdentity(string Kind, string Name, string CacheKey);
