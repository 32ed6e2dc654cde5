/*
 * Declares the request and result shapes for the folder-rename, pairing, worklog and complexity
 * operations. Request classes expose nullable init-only properties, so a value the sender omits
 * stays null. Results are immutable records, and their trailing optional parameters default to
 * null.
 */
namespace Assist_Companion;

internal sealed record RenameProjectFolderResult(bool Succeeded, string Message, PendingFolderRename? PendingSync = null);

internal sealed class CompleteFolderRenameRequest
{
    public int? ProjectId { get; init; }

    public string? OperationId { get; init; }
}

internal sealed record CompleteFolderRenameResult(bool Succeeded, string Message);

internal sealed class PairingStartRequest
{
    public string? RequestId { get; init; }
}

internal sealed record PairingStartResult(bool Succeeded, string Status, string Message);

internal sealed record PairingStatusResult(string Status, string Message, string? Token);

internal sealed record PairingDisplayState(string Status, DateTime? ExpiresAt);

/// <summary>
/// Path and id fields default to null, so a result that reports only a failure or a duplicate can
/// give just its flags and message.
/// </summary>
internal sealed record WorklogOperationResult(
    bool Succeeded,
    bool AlreadyExists,
    string Message,
    string? ItemPath = null,
    int? ProjectItemId = null,
    string? FullPath = null);

internal sealed record ProjectComplexityResult(
    ProjectComplexityMetrics Overall,
    IReadOnlyDictionary<string, ProjectComplexityMetrics> Folders);
