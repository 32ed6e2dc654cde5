/*
 * Tests requests that open or reveal paths through the shell, and the rules for restricted file
 * types. The commands the companion launches are read back through StubLog, and the requests are
 * checked against tracked items or the Base path. Restricted types are opened in Notepad or
 * revealed in Explorer rather than run, and each launch is written to the shell diagnostics log.
 */
using System.Net;
using static Assist_Companion.Tests.CompanionWindow;

namespace Assist_Companion.Tests;

public sealed class ShellTests
{
    [Fact]
    public async Task TrackedItemIsShownInTheExplorer()
    {
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        var doc = window.WriteFile("docs/a.md");
        // run.sh is tracked as item 2 and written after connecting, so the later refusal to open
        // it rests on its type, not on its absence.
        await window.Connect(Item(1, "Doc", "docs/a.md"), Item(2, "Script", "docs/run.sh"));
        window.WriteFile("docs/run.sh");

        Assert.Equal(HttpStatusCode.OK, (await window.Send("POST", "api/explore-path", new { projectId = ProjectId, projectItemId = 1, itemPath = "docs/a.md" })).Status);
        // Exploring a tracked item runs Explorer with /select on the item's full path.
        Assert.Equal("explorer.exe /select," + doc, window.StubLog(1).Single());

        // A path other than the one tracked for item 1 is refused.
        var (untracked, _) = await window.Send("POST", "api/open-path", new { projectId = ProjectId, projectItemId = 1, itemPath = "docs/other.md" });
        Assert.Equal(HttpStatusCode.BadRequest, untracked);
        var (script, body) = await window.Send("POST", "api/open-path", new { projectId = ProjectId, projectItemId = 2, itemPath = "docs/run.sh" });
        Assert.Equal(HttpStatusCode.BadRequest, script);
        Assert.Equal("Executable and script paths are not allowed", body.GetProperty("message").GetString());
        // Neither refused request launched anything; the log still holds only the single Explorer
        // line.
        Assert.Single(window.StubLog(1));
    }

    [Fact]
    public async Task IndexedEntriesOpenByTheirType()
    {
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        var script = window.WriteFile("tools/run.sh");
        var program = window.WriteFile("tools/setup.exe");
        var doc = window.WriteFile("docs/a.md");
        await window.Connect();

        // A script is opened in Notepad and an exe is revealed in Explorer. A document is selected
        // in Explorer, and a folder is opened in Explorer directly.
        foreach (var (path, fullPath) in new[] { ("open-indexed-file", script), ("open-indexed-file", program), ("explore-indexed-file", doc), ("explore-indexed-folder", Path.GetDirectoryName(doc)!) })
        {
            Assert.Equal(HttpStatusCode.OK, (await window.Send("POST", "api/" + path, new { projectId = ProjectId, fullPath })).Status);
        }

        // A full path outside the Base path is a BadRequest and adds nothing to the launch log.
        Assert.Equal(HttpStatusCode.BadRequest, (await window.Send("POST", "api/explore-indexed-file", new { projectId = ProjectId, fullPath = "/etc/passwd" })).Status);
        // The expected lines are sorted ordinally before comparing them with the four logged
        // launches.
        Assert.Equal(
            new[] { "notepad.exe " + script, "explorer.exe /select," + program, "explorer.exe /select," + doc, "explorer.exe " + Path.GetDirectoryName(doc) }.OrderBy(line => line, StringComparer.Ordinal),
            window.StubLog(4));
        // The shell diagnostics log holds one succeeded line per launch, and none of the lines
        // contains the document's full path.
        var shellLog = File.ReadAllLines(ShellDiagnostics.LogPath);
        Assert.Equal(4, shellLog.Length);
        Assert.All(shellLog, line => Assert.Contains("\"status\":\"succeeded\"", line));
        Assert.DoesNotContain(doc, string.Concat(shellLog));
    }

    [Fact]
    public async Task FocusPathsAreChosenInADialogOrRemoved()
    {
        var outside = NewFolder();
        var focusFile = Path.Combine(outside, "focus.md");
        File.WriteAllText(focusFile, "focus");
        var focusFolder = Directory.CreateDirectory(Path.Combine(outside, "folder")).FullName;
        using var window = new CompanionWindow((settings, basePath) =>
        {
            settings.SetProjectBasePath(ProjectId, basePath);
            settings.AddProjectFocusExternalPath(ProjectId, focusFile);
            settings.AddProjectFocusExternalPath(ProjectId, focusFolder);
        });
        await window.Connect();
        Assert.Equal(2, (await window.Send("GET", "api/files")).Body.GetProperty("entries").GetArrayLength());

        // The select request stays unanswered while its file dialog is open, and closing the
        // dialog answers it with cancelled true.
        var selecting = window.Send("POST", "api/select-external-focus-file", new { projectId = ProjectId });
        var dialog = window.OpenDialog(() => { }, "Add External Focus File");
        window.OnUi(dialog.Close);
        var (status, cancelled) = await selecting;
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(cancelled.GetProperty("cancelled").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await window.Send("POST", "api/remove-external-focus-file", new { projectId = ProjectId, fullPath = focusFile })).Status);
        Assert.Equal(HttpStatusCode.OK, (await window.Send("POST", "api/remove-external-focus-folder", new { projectId = ProjectId, fullPath = focusFolder })).Status);
        Assert.Equal(0, (await window.Send("GET", "api/files")).Body.GetProperty("entries").GetArrayLength());
        // Removing both focus paths empties the index, and the outside folder no longer appears in
        // the settings file.
        Assert.DoesNotContain(outside, File.ReadAllText(window.SettingsPath));
    }

    /// <summary>
    /// Matching ignores case and trailing dots and spaces. run.BAT, run.bat with a trailing dot and
    /// space, and ps1 files open in Notepad, exe and lnk go to Explorer, and only names with an
    /// action count as restricted.
    /// </summary>
    [Theory]
    [InlineData("run.BAT", "notepad")]
    [InlineData("run.bat. ", "notepad")]
    [InlineData("deploy.ps1", "notepad")]
    [InlineData("setup.exe", "explorer")]
    [InlineData("link.lnk", "explorer")]
    [InlineData("notes.md", null)]
    [InlineData("archive", null)]
    public void RestrictedTypesOpenAsTextOrInTheExplorer(string name, string? action)
    {
        Assert.Equal(action, RestrictedFileTypes.GetOpenActionName(name));
        Assert.Equal(action is not null, RestrictedFileTypes.IsRestricted(name));
    }
}
