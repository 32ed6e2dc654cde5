/*
 * Covers making today's worklog from a template, both through the companion's HTTP api and
 * directly through TodayWorklogFile.Ensure, plus the path rules that decide which worklogs are
 * protected and which past one is marked stale. Worklogs sit under 100_Admin/WorkLogs and are
 * named yyyy_MM_dd_work_log.md. Ensure reports its outcome through Message, ItemPath and FullPath,
 * and leaves the folder untouched when a precondition fails.
 */
using System.Net;
using static Assist_Companion.Tests.CompanionWindow;

namespace Assist_Companion.Tests;

public sealed class WorklogTests
{
    /// <summary>
    /// Built once when the class is first used, from the local date, to match the name the
    /// companion writes for today.
    /// </summary>
    private static readonly string TodayName = DateTime.Today.ToString("yyyy_MM_dd") + "_work_log.md";

    [Fact]
    public async Task TodaysWorklogIsMadeFromTheTemplateAndNeverOverwritten()
    {
        var template = Path.Combine(NewFolder(), "template.md");
        // From the expected output below, "yyyy-mm-dd" becomes today's date with dashes and "Jira
        // Ticket Description" becomes the project name.
        File.WriteAllText(template, "# yyyy-mm-dd Jira Ticket Description");
        using var window = new CompanionWindow((settings, basePath) =>
        {
            settings.SetProjectBasePath(ProjectId, basePath);
            settings.TemplatePath = template;
        });
        var old = window.WriteFile("100_Admin/WorkLogs/2020_01_02_work_log.md");
        await window.Connect(Item(1, "Worklog", "100_Admin/WorkLogs/2020_01_02_work_log.md"));

        // The request names an old worklog item, and the companion creates today's file next to
        // it, reporting alreadyExists as false.
        var (status, created) = await window.Send("POST", "api/worklog/create", new { projectItemId = 1, projectName = "Demo", itemPath = "100_Admin/WorkLogs/2020_01_02_work_log.md" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(created.GetProperty("alreadyExists").GetBoolean());
        var todayPath = Path.Combine(window.BasePath, "100_Admin", "WorkLogs", TodayName);
        Assert.Equal("# " + DateTime.Today.ToString("yyyy-MM-dd") + " Demo", File.ReadAllText(todayPath));
        Assert.Equal("valid", (await window.Send("GET", "api/status")).Body.GetProperty("items")[0].GetProperty("status").GetString());

        // The file is overwritten so that a second create can be shown to keep existing content
        // rather than re-applying the template.
        File.WriteAllText(todayPath, "kept");
        var (_, again) = await window.Send("POST", "api/worklog/create-from-indexed-file", new { projectId = ProjectId, fullPath = old });
        Assert.True(again.GetProperty("alreadyExists").GetBoolean());
        Assert.Equal("kept", File.ReadAllText(todayPath));

        // A project name that differs from the connected project's name ("Demo") is rejected with
        // 400.
        var (mismatch, _) = await window.Send("POST", "api/worklog/create", new { projectItemId = 1, projectName = "Other", itemPath = "100_Admin/WorkLogs/" + TodayName });
        Assert.Equal(HttpStatusCode.BadRequest, mismatch);
    }

    [Fact]
    public void EnsureNeedsTheWorklogFolderAndTheTemplate()
    {
        var basePath = NewFolder();
        var template = Path.Combine(basePath, "template.md");
        // The missing-folder message is returned and the folder is not created. A missing base
        // folder gets its own message on the next call.
        Assert.Equal("The project's 100_Admin\\Worklogs folder does not exist.", TodayWorklogFile.Ensure(basePath, template, "P", 1, DateTime.Today).Message);
        Assert.False(Directory.Exists(Path.Combine(basePath, "100_Admin")));
        Assert.Equal("The verified project Base folder is unavailable.", TodayWorklogFile.Ensure(Path.Combine(basePath, "missing"), template, "P", 1, DateTime.Today).Message);

        Directory.CreateDirectory(Path.Combine(basePath, "100_Admin", "WorkLogs"));
        var missingTemplate = TodayWorklogFile.Ensure(basePath, template, "P", 1, new DateTime(2024, 3, 5));
        Assert.Equal("The configured Worklog template file was not found.", missingTemplate.Message);
        // Every "yyyy-mm-dd" in the template is replaced, so 5 March 2024 gives "2024-03-05
        // 2024-03-05".
        File.WriteAllText(template, "yyyy-mm-dd yyyy-mm-dd");
        var made = TodayWorklogFile.Ensure(basePath, template, "P", 1, new DateTime(2024, 3, 5));
        Assert.Equal(Path.Combine("100_Admin", "WorkLogs", "2024_03_05_work_log.md"), made.ItemPath);
        Assert.Equal("2024-03-05 2024-03-05", File.ReadAllText(made.FullPath!));
        // Exactly one file is left in the folder after creation.
        Assert.Single(Directory.GetFiles(Path.Combine(basePath, "100_Admin", "WorkLogs")));
    }

    /// <summary>
    /// A real 2024 leap day is protected in any letter case. The non-leap 2023-02-29, month 13, a
    /// subfolder, another folder and a path leaving the base are not.
    /// </summary>
    [Theory]
    [InlineData("100_Admin/WorkLogs/2024_02_29_work_log.md", true)]
    [InlineData("100_admin/worklogs/2024_02_29_WORK_LOG.md", true)]
    [InlineData("100_Admin/WorkLogs/2023_02_29_work_log.md", false)]
    [InlineData("100_Admin/WorkLogs/2024_13_01_work_log.md", false)]
    [InlineData("100_Admin/WorkLogs/old/2024_02_29_work_log.md", false)]
    [InlineData("docs/2024_02_29_work_log.md", false)]
    [InlineData("../2024_02_29_work_log.md", false)]
    public void OnlyRealDatedWorklogsInTheWorklogFolderAreProtected(string relativePath, bool isProtected)
    {
        var basePath = NewFolder();
        Assert.Equal(isProtected, WorklogPathPolicy.IsProtectedFile(Path.Combine(basePath, relativePath), basePath));
    }

    [Fact]
    public void OnlyTheNewestPastWorklogIsMarkedStale()
    {
        // Every entry is rooted at "/p". Only the external flag varies between cases.
        static LocalFileEntry Entry(string relativePath, bool isExternal = false)
            => new("/p/" + relativePath, relativePath, Path.GetFileName(relativePath), false, isExternal, "/p", "Base path", DateTime.UtcNow);

        var entries = new[]
        {
            Entry("100_Admin/WorkLogs/2024_03_01_work_log.md"),
            Entry("100_Admin/WorkLogs/2024_03_04_work_log.md"),
            Entry("100_Admin/WorkLogs/2024_02_30_work_log.md"),
            Entry("docs/2024_03_09_work_log.md"),
            Entry("100_Admin/WorkLogs/2024_03_08_work_log.md", isExternal: true),
        };
        // For 2024-03-05, only 03-01 and 03-04 are real past dates in the worklog folder that are
        // not external. 02-30 is not a date, the docs entry is elsewhere and 03-08 is external, so
        // only the newest of the two, 03-04, is marked.
        var marked = WorklogFileClassifier.MarkStaleNewest(entries, new DateTime(2024, 3, 5));
        Assert.Equal(new[] { false, true, false, false, false }, marked.Select(entry => entry.IsStaleWorklog));
        // With 2024-03-04, the date of an existing entry, the call returns the input array itself
        // rather than a marked copy.
        Assert.Same(entries, WorklogFileClassifier.MarkStaleNewest(entries, new DateTime(2024, 3, 4)));
    }
}
