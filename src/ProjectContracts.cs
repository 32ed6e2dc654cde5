/*
 * Declares plain data shapes for a project context exchange: a request with a project's items and
 * optional reconciliation counts, a result with per-item validation and sync state, plus worklog
 * creation requests and local file entries. They hold values only and have no behavior.
 */
namespace Assist_Companion;

internal sealed class ProjectContextRequest
{
    public int? ProjectId { get; init; }
    public string? ProjectName { get; init; }
    public string ComputerName { get; init; }
    public List<ProjectItemRequest> Items { get; init; }
    public string? ClientInstanceId { get; init; }
    public long ContextSequence { get; init; }
    public ProjectReconciliationSummary? Reconciliation { get; init; }
}

internal sealed class ProjectReconciliationSummary
{
    public int RemovedCount { get; init; }
    public int RepairedCount { get; init; }
    public long ScanCount { get; init; }
}

/// <summary>
/// Omitted trailing arguments take their defaults, so a result built from only the first three
/// values reports SyncStatus "unverified", ContextSequence 0, and a null token, message and project
/// id.
/// </summary>
internal sealed record ProjectContextResult(
    string ComputerName,
    bool IsCurrentComputerProject,
    IReadOnlyList<ProjectItemValidation> Items,
    IReadOnlyList<PendingFolderRename>? PendingFolderRenames = null,
    string? ClientInstanceId = null,
    long ContextSequence = 0,
    string? ContextToken = null,
    string SyncStatus = "unverified",
    string? Message = null,
    int? ProjectId = null);

/// <summary>
/// As a record, two instances with equal id, name and path compare equal by value.
/// </summary>
internal sealed record ProjectItemRequest
{
    public int ProjectItemId { get; init; }
    public string ItemName { get; init; }
    public string ItemPath { get; init; }
}

internal sealed class CreateWorklogRequest
{
    public int ProjectItemId { get; init; }
    public string ProjectName { get; init; }
    public string ItemPath { get; init; }
    public string IncidentId { get; init; }
}

internal sealed record ProjectItemValidation(
    int ProjectItemId,
    string Status,
    string Message,
    bool IsValid,
    bool IsWorklog);

/// <summary>
/// A caller that passes only the first eight values gets a non-stale entry with zero size and no
/// complexity or restriction data.
/// </summary>
internal sealed record LocalFileEntry(
    string FullPath,
    string RelativePath,
    string Name,
    bool IsDirectory,
    bool IsExternal,
    string RootPath,
    string RootName,
    DateTime LastWriteUtc,
    bool IsStaleWorklog = false,
    long SizeBytes = 0,
    int? ComplexityScore = null,
    ProjectComplexityMetrics? Complexity = null,
    string? RestrictedOpen = null);
