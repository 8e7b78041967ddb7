namespace BrileTec.Launcher;

/// <summary>
///     One character row from the cloud.
/// </summary>
internal sealed record OnlineCharacter(
    string ServerId,
    string CharacterName,
    string DisplayName,
    string ClassId,
    int Level,
    DateTime LastSavedUtc,
    bool Deleted,
    DateTime? DeletedUtc = null,
    Guid? DeletionRequestId = null,
    DateTime? DeletionRequestedUtc = null,
    DateTime? DeletionPolledUtc = null,
    string? DeletionLastOutcome = null,
    string? DeletionMessage = null);

/// <summary>
///     A row for the character-select screen, carrying a character in a
///     single shape whether it came from the cloud or from local files.
/// </summary>
internal sealed record CharacterRow(
    string? Id,
    string? Identity,
    string? IdentityName,
    string ServerId,
    string? Tag,
    string Name,
    string? ClassId,
    int Level,
    DateTime? LastSavedUtc,
    bool Exists,
    bool Playable,
    bool Deleted,
    bool DeletionPending,
    bool CanCancel,
    string? LocalPath = null,
    string? LocalPlayerId = null);

/// <summary>
///     Result of a character-list request. Distinguishes "the server says
///     there are none" (Success with an empty array) from "we couldn't reach
///     the server" (Success == false).
/// </summary>
internal sealed record CharacterFetch(bool Success, OnlineCharacter[]? Rows);
