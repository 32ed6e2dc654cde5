/*
 * Checks that a path request targets a tracked item of the connected project, returning either
 * that item or an error message. The checks run in order: project id, then item id together with a
 * path match, then the caller's validator. The first check that fails supplies the message, so the
 * validator sees only items that passed the earlier checks.
 */
namespace Assist_Companion;

internal static class ProjectCommandGuard
{
    public static (ProjectItemRequest? Item, string? Error) Resolve(
        int? currentProjectId,
        IReadOnlyList<ProjectItemRequest> currentItems,
        OpenPathRequest request,
        Func<ProjectItemRequest, ProjectItemValidation> validate)
    {
        if (currentProjectId is null || request.ProjectId != currentProjectId)
        {
            return (null, "The requested project is not connected to the companion.");
        }

        // SingleOrDefault throws if two tracked items share the requested id.
        var projectItem = currentItems.SingleOrDefault(candidate => candidate.ProjectItemId == request.ProjectItemId);
        if (projectItem is null
            || !string.Equals(NormalizePath(projectItem.ItemPath), NormalizePath(request.ItemPath), StringComparison.OrdinalIgnoreCase))
        {
            return (null, "The requested path is not a tracked item in the current project.");
        }

        var validation = validate(projectItem);
        if (!validation.IsValid)
        {
            return (null, validation.Message);
        }

        return (projectItem, null);
    }

    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // Resolving both paths to full form makes relative and absolute spellings of one
            // location compare equal.
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception)
        {
            // A path that cannot be resolved becomes empty, so it matches only another blank or
            // unresolvable path.
            return string.Empty;
        }
    }
}
