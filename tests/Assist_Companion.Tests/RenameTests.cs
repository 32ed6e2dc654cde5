/*
 * Checks renames and moves of files and folders under a project's Base path, first through the
 * HTTP API and then by calling the planning and execution services directly on temporary folders.
 * Renames that touch tracked project items come back as pendingSync updates and stay in the
 * settings file until the web app reports sync complete. Renames of untracked entries return no
 * pending items. The direct tests cover refusal messages, case-only renames, and resuming a
 * recorded folder rename from each state the disk can be left in.
 */
using System.Net;
using static Assist_Companion.Tests.CompanionWindow;

namespace Assist_Companion.Tests;

public sealed class RenameTests
{
    [Fact]
    public async Task IndexedEntriesAreRenamedAndTrackedOnesWaitForSync()
    {
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        var worklog = window.WriteFile("100_Admin/WorkLogs/2020_01_02_work_log.md");
        var doc = window.WriteFile("docs/a.md");
        window.WriteFile("drafts/b.md");
        // Only docs/a.md is tracked, so renaming the drafts folder yields no pending items while
        // renaming a.md yields one.
        await window.Connect(Item(1, "Doc", "docs/a.md"));

        // Renaming a worklog file is refused, and the file stays where it was.
        var (refused, _) = await window.Send("POST", "api/rename-indexed-file", new { projectId = ProjectId, fullPath = worklog, newName = "x.md" });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        Assert.True(File.Exists(worklog));

        var (folderStatus, folder) = await window.Send("POST", "api/rename-indexed-folder", new { projectId = ProjectId, fullPath = Path.Combine(window.BasePath, "drafts"), newName = "old" });
        Assert.Equal(HttpStatusCode.OK, folderStatus);
        Assert.Equal(0, folder.GetProperty("pendingSync").GetProperty("items").GetArrayLength());
        Assert.True(File.Exists(Path.Combine(window.BasePath, "old", "b.md")));

        var (fileStatus, file) = await window.Send("POST", "api/rename-indexed-file", new { projectId = ProjectId, fullPath = doc, newName = "c.md" });
        Assert.Equal(HttpStatusCode.OK, fileStatus);
        Assert.True(File.Exists(Path.Combine(window.BasePath, "docs", "c.md")));
        var update = file.GetProperty("pendingSync").GetProperty("items")[0];
        Assert.Equal("docs/c.md", update.GetProperty("itemPath").GetString());
        // The pending update is also written to the settings file, which then contains
        // pending_sync.
        Assert.Contains("pending_sync", File.ReadAllText(window.SettingsPath));
    }

    [Fact]
    public async Task TrackedFileIsMovedInsideTheBasePath()
    {
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        window.WriteFile("docs/a.md");
        Directory.CreateDirectory(Path.Combine(window.BasePath, "archive"));
        await window.Connect(Item(1, "Doc", "docs/a.md"));

        // A destination that climbs out of the Base path is a BadRequest. A move into an existing
        // folder that also changes the name's case succeeds, and afterwards the old file is gone.
        var (outside, _) = await window.Send("POST", "api/project-item/move", new { projectId = ProjectId, projectItemId = 1, oldItemPath = "docs/a.md", newItemPath = "../a.md" });
        Assert.Equal(HttpStatusCode.BadRequest, outside);
        var (status, moved) = await window.Send("POST", "api/project-item/move", new { projectId = ProjectId, projectItemId = 1, oldItemPath = "docs/a.md", newItemPath = "archive/A.md" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("archive/A.md", moved.GetProperty("itemPath").GetString());
        Assert.True(File.Exists(Path.Combine(window.BasePath, "archive", "A.md")));
        Assert.False(File.Exists(Path.Combine(window.BasePath, "docs", "a.md")));
    }

    [Fact]
    public async Task ProjectFolderRenameIsRecordedUntilSyncCompletes()
    {
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        window.WriteFile("docs/sub/a.md");
        window.WriteFile("docs/sub/b.md");
        window.WriteFile("100_Admin/notes.md");
        window.WriteFile("100_Admin/WorkLogs/2020_01_02_work_log.md");
        await window.Connect(Item(1, "Doc", "docs/sub/a.md"), Item(2, "Other", "docs/sub/b.md"), Item(3, "Notes", "100_Admin/notes.md"));

        // Renaming 100_Admin, which holds the WorkLogs folder, is refused, and WorkLogs is left in
        // place.
        var (worklogs, _) = await window.Send("POST", "api/project-folder/rename", new { projectId = ProjectId, projectItemId = 3, oldItemPath = "100_Admin/notes.md", newItemPath = "100_Archive/notes.md" });
        Assert.Equal(HttpStatusCode.BadRequest, worklogs);
        Assert.True(Directory.Exists(Path.Combine(window.BasePath, "100_Admin", "WorkLogs")));

        // Changing two folder levels in one rename is refused, while changing only sub to part is
        // accepted.
        var (twoFolders, _) = await window.Send("POST", "api/project-folder/rename", new { projectId = ProjectId, projectItemId = 1, oldItemPath = "docs/sub/a.md", newItemPath = "papers/part/a.md" });
        Assert.Equal(HttpStatusCode.BadRequest, twoFolders);
        var (status, renamed) = await window.Send("POST", "api/project-folder/rename", new { projectId = ProjectId, projectItemId = 1, oldItemPath = "docs/sub/a.md", newItemPath = "docs/part/a.md" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(Directory.Exists(Path.Combine(window.BasePath, "docs", "part")));
        var pending = renamed.GetProperty("pendingSync");
        // Both tracked items under docs/sub are listed under one operationId, and that id is
        // recorded in the settings file.
        Assert.Equal(2, pending.GetProperty("items").GetArrayLength());
        var operationId = pending.GetProperty("operationId").GetString();
        Assert.Contains(operationId!, File.ReadAllText(window.SettingsPath));
        // Item 2 still reports valid from status after the folder rename, before any sync is
        // reported.
        Assert.Equal("valid", (await window.Send("GET", "api/status")).Body.GetProperty("items")[1].GetProperty("status").GetString());

        // Reporting sync complete for the operation removes its id from the settings file.
        Assert.Equal(HttpStatusCode.OK, (await window.Send("POST", "api/project-folder/sync-complete", new { projectId = ProjectId, operationId })).Status);
        Assert.DoesNotContain(operationId!, File.ReadAllText(window.SettingsPath));
    }

    [Fact]
    public void FileRenamePlansRefuseCollisionsAndAllowCaseOnlyChanges()
    {
        var basePath = NewFolder();
        var source = Path.Combine(basePath, "a.md");
        File.WriteAllText(source, "a");
        File.WriteAllText(Path.Combine(basePath, "b.md"), "b");
        var items = new[] { new ProjectItemRequest { ProjectItemId = 1, ItemName = "A", ItemPath = "a.md" } };
        // The Plan helper treats every path as tracked through an always-true predicate and uses
        // the real restricted-type check.
        RenameProjectFolderResult Plan(string newName) => IndexedEntryRenameService.CreateFilePlan(
            ProjectId, new RenameIndexedEntryRequest { ProjectId = ProjectId, FullPath = source, NewName = newName }, basePath, items, _ => true, RestrictedFileTypes.IsRestricted);

        Assert.Equal("A file or folder already exists with the new file name.", Plan("b.md").Message);
        Assert.Equal("The file name did not change.", Plan("a.md").Message);
        Assert.Equal("The new file name is not valid.", Plan("../c.md").Message);
        Assert.Equal("That file type cannot be created through Assist.", Plan("a.sh").Message);

        // A case-only rename is a valid plan. It produces one update from a.md to A.md, executes
        // on disk, and leaves the operation in pending_sync.
        var caseOnly = Plan("A.md").PendingSync!;
        Assert.Equal(new FolderPathUpdate(1, "a.md", "A.md"), caseOnly.Items.Single());
        Assert.True(ProjectFolderRenameService.ReconcileAndExecute(caseOnly, basePath));
        // Sorting the single-letter .md names and taking the first must give A.md, which shows the
        // file now carries the new casing.
        Assert.Equal("A.md", new DirectoryInfo(basePath).GetFiles("?.md").Select(file => file.Name).OrderBy(name => name).First());
        Assert.Equal("pending_sync", caseOnly.Status);
    }

    [Fact]
    public void PendingRenameRecoversFromEveryDiskState()
    {
        var basePath = NewFolder();
        Directory.CreateDirectory(Path.Combine(basePath, "old"));
        // Operation builds a fresh record on each call, so the status set in one case does not
        // carry into the next.
        PendingFolderRename Operation() => new() { ProjectId = ProjectId, OldFolderPath = "old", NewFolderPath = "new" };

        // Only old exists, as if work stopped before the move, so reconcile performs the move and
        // new appears.
        var crashedBeforeMove = Operation();
        Assert.True(ProjectFolderRenameService.ReconcileAndExecute(crashedBeforeMove, basePath));
        Assert.True(Directory.Exists(Path.Combine(basePath, "new")));

        // Now only new exists, as if work stopped after the move, so reconcile succeeds and leaves
        // the operation pending_sync.
        var crashedAfterMove = Operation();
        Assert.True(ProjectFolderRenameService.ReconcileAndExecute(crashedAfterMove, basePath));
        Assert.Equal("pending_sync", crashedAfterMove.Status);

        // Recreating old makes both folders exist, a state reconcile cannot resolve, so it fails
        // and marks the operation error.
        Directory.CreateDirectory(Path.Combine(basePath, "old"));
        var ambiguous = Operation();
        Assert.False(ProjectFolderRenameService.ReconcileAndExecute(ambiguous, basePath));
        Assert.Equal("error", ambiguous.Status);

        // A new folder path that climbs out of the base is refused.
        var escaping = new PendingFolderRename { OldFolderPath = "old", NewFolderPath = "../new" };
        Assert.False(ProjectFolderRenameService.ReconcileAndExecute(escaping, basePath));
    }

    [Fact]
    public void MoveRefusesUntrackedSourcesMissingFoldersAndTakenNames()
    {
        var basePath = NewFolder();
        File.WriteAllText(Path.Combine(basePath, "a.md"), "a");
        File.WriteAllText(Path.Combine(basePath, "b.md"), "b");
        // The helper fixes the source as a.md, passes the tracked flag as the tracked predicate,
        // and uses the real Directory.Exists for the folder check.
        MoveProjectItemResult Move(string newPath, bool tracked = true)
            => ProjectItemMoveService.Move(basePath, "a.md", newPath, RestrictedFileTypes.IsRestricted, _ => tracked, Directory.Exists);

        Assert.Equal("The source file is not an indexed Project Item in the current project.", Move("c.md", tracked: false).Message);
        Assert.Equal("A file or folder already exists at the destination path.", Move("b.md").Message);
        Assert.Equal("The destination folder does not exist inside the current Base path.", Move("missing/a.md").Message);
        Assert.Equal("Executable and script paths are not allowed.", Move("a.cmd").Message);
        Assert.Equal("The new path is the same as the current path.", Move("a.md").Message);
        // Only the case-only move succeeds, after which an ordinal listing shows A.md and b.md, so
        // no a.md remains.
        Assert.True(Move("A.md").Succeeded);
        Assert.Equal(new[] { "A.md", "b.md" }, Directory.GetFiles(basePath).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
    }
}
