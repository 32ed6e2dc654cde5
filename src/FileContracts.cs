/*
 * Defines the request, result and state shapes for file indexing and project item operations.
 * Requests carry a nullable project id with paths or names, results pair success flags with a
 * message, FileIndexMetrics holds scan statistics, and PendingFolderRename bundles per-item path
 * updates for a folder rename. The only logic is the default initialization in
 * PendingFolderRename.
 */
namespace Assist_Companion;

/// <summary>
/// Counts are longs, durations are doubles in milliseconds, and LastCompletedUtc is nullable so the
/// snapshot can hold no completion time.
/// </summary>
internal sealed record FileIndexMetrics(
    long ScanCount,
    long FailedScanCount,
    long SkippedScanCount,
    double TotalDurationMilliseconds,
    double LastDurationMilliseconds,
    double MaximumDurationMilliseconds,
    DateTime? LastCompletedUtc,
    int FileCount,
    int FolderCount,
    int ScanIntervalMilliseconds);

internal sealed class OpenPathRequest
{
    public int? ProjectId { get; init; }
    /// <summary>
    /// ProjectItemId is not nullable, so an initializer that skips it leaves 0; ItemPath has no
    /// default and stays null unless set.
    /// </summary>
    public int ProjectItemId { get; init; }
    public string ItemPath { get; init; }
}

internal sealed class IndexedFileRequest
{
    public int? ProjectId { get; init; }
    public string FullPath { get; init; }
    public string IncidentId { get; init; }
}

internal sealed class IndexedFolderRequest
{
    public int? ProjectId { get; init; }
    public string FullPath { get; init; }
}

/// <summary>
/// The entry parameter defaults to null, so a failed or cancelled result can be built from the
/// flags and message alone.
/// </summary>
internal sealed record ExternalFocusFileResult(bool Succeeded, bool Cancelled, string Message, LocalFileEntry? File = null);
internal sealed record ExternalFocusFolderResult(bool Succeeded, bool Cancelled, string Message, LocalFileEntry? Folder = null);

internal sealed class RenameIndexedEntryRequest
{
    public int? ProjectId { get; init; }
    public string FullPath { get; init; }
    public string NewName { get; init; }
}

internal sealed record OpenPathResult(bool Succeeded, string Message);

internal sealed class MoveProjectItemRequest
{
    public int? ProjectId { get; init; }
    public int ProjectItemId { get; init; }
    public string OldItemPath { get; init; }
    public string NewItemPath { get; init; }
}

internal sealed record MoveProjectItemResult(bool Succeeded, string Message, string? ItemPath = null);

internal sealed class RenameProjectFolderRequest
{
    public int? ProjectId { get; init; }
    public int ProjectItemId { get; init; }
    public string OldItemPath { get; init; }
    public string NewItemPath { get; init; }
}

internal sealed record FolderPathUpdate(int ProjectItemId, string ExpectedItemPath, string ItemPath);

internal sealed class PendingFolderRename
{
    /// <summary>
    /// Each instance gets its own id unless an initializer supplies one; the "N" format gives 32
    /// hex digits with no hyphens.
    /// </summary>
    public string OperationId { get; init; } = Guid.NewGuid().ToString("N");
    public string OperationType { get; init; } = "folder";
    public int ProjectId { get; init; }
    public string OldFolderPath { get; init; } = "";
    public string NewFolderPath { get; init; } = "";
    public List<FolderPathUpdate> Items { get; init; } = [];
    /// <summary>
    /// Status and Message are the only settable properties, so they change after creation while
    /// CreatedUtc keeps the UTC time of construction.
    /// </summary>
    public string Status { get; set; } = "prepared";
    public string? Message { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
}
