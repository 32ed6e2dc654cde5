/*
 * Exercises the companion's local HTTP API for project work. Most tests start a window, map
 * ProjectId to the window's Base path through the settings callback, and connect. The tests cover
 * control ownership between browser tabs named by client id, how the project context grades items,
 * the transition that clears the context, the file index with its version-based change check, and
 * removal of project settings. They also cover the server refusing foreign origins, bad tokens,
 * unknown paths, empty client ids and floods of requests.
 */
using System.Net;
using System.Text.Json;
using static Assist_Companion.Tests.CompanionWindow;

namespace Assist_Companion.Tests;

public sealed class ProjectApiTests
{
    [Fact]
    public async Task OneTabOwnsControlUntilAnotherTakesIt()
    {
        // The callback maps ProjectId to the window's Base path in the settings, so Connect can
        // send a context for that project.
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        await window.Connect();
        // The heartbeat is sent without project context under the default client id, and that
        // client is reported as owner.
        var (_, heartbeat) = await window.Send("POST", "api/heartbeat", context: false);
        Assert.True(heartbeat.GetProperty("owner").GetBoolean());
        Assert.Equal(ProjectId, heartbeat.GetProperty("projectId").GetInt32());
        var processInstanceId = heartbeat.GetProperty("processInstanceId").GetString();
        Assert.False(string.IsNullOrEmpty(processInstanceId));
        WaitUntil(() => window.Text("_connectionValueLabel") == "Connected to Assist web app", "The window did not show the connection.");

        // A second client id is told it is not the owner, yet it receives the same
        // processInstanceId, so that id does not vary by tab.
        var (_, other) = await window.Send("POST", "api/heartbeat", context: false, clientId: "tab-two");
        Assert.False(other.GetProperty("owner").GetBoolean());
        Assert.Equal(processInstanceId, other.GetProperty("processInstanceId").GetString());

        // After tab-two takes control, the file index refuses the default client with Conflict,
        // and only the current owner's release reports released true.
        Assert.Equal(HttpStatusCode.OK, (await window.Send("POST", "api/control/take", context: false, clientId: "tab-two")).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await window.Send("GET", "api/files")).Status);
        Assert.False((await window.Send("POST", "api/control/release", context: false)).Body.GetProperty("released").GetBoolean());
        Assert.True((await window.Send("POST", "api/control/release", context: false, clientId: "tab-two")).Body.GetProperty("released").GetBoolean());
    }

    [Fact]
    public async Task ProjectContextIsShownValidatedAndVerified()
    {
        using var window = new CompanionWindow((settings, basePath) =>
        {
            settings.SetProjectBasePath(ProjectId, basePath);
            // Projects 8 and 9 are given the same Shared folder, which later makes a context
            // switch to project 8 fail with base_path_conflict.
            settings.SetProjectBasePath(8, Path.Combine(basePath, "..", "Shared"));
            settings.SetProjectBasePath(9, Path.Combine(basePath, "..", "Shared"));
        });
        window.WriteFile("docs/a.md");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(window.BasePath, "..", "Shared")).FullName, "b.md"), "shared");
        // The three items are an existing file, a missing file and a path that climbs out of the
        // Base path, and they come back in that order as valid, missing and invalid_path.
        var context = await window.Connect(Item(1, "Doc", "docs/a.md"), Item(2, "Gone", "docs/gone.md"), Item(3, "Escape", "../outside.md"));

        Assert.Equal("verified", context.GetProperty("syncStatus").GetString());
        Assert.Equal(ProjectId, context.GetProperty("projectId").GetInt32());
        var items = context.GetProperty("items").EnumerateArray().ToArray();
        Assert.Equal(new[] { "valid", "missing", "invalid_path" }, items.Select(item => item.GetProperty("status").GetString()));
        Assert.Equal("Demo (ID 7)", window.Text("_projectValueLabel"));
        // Only the escaping path is listed in the problems box; the missing item is graded but not
        // reported there.
        Assert.StartsWith("Escape: Path is invalid or outside the Base path", window.Text("_problemsTextBox"));
        Assert.DoesNotContain("Gone", window.Text("_problemsTextBox"));
        Assert.Contains("Detected 1 obsolete internal database reference(s).", window.Text("_activityTextBox"));

        var (_, status) = await window.Send("GET", "api/status");
        Assert.Equal(3, status.GetProperty("items").GetArrayLength());
        Assert.Equal(HttpStatusCode.OK, (await window.Send("GET", "api/files")).Status);

        // An empty context for project 8 is refused with Conflict, and the error code names the
        // shared Base path.
        var (conflict, body) = await window.SendContext([], projectId: 8);
        Assert.Equal(HttpStatusCode.Conflict, conflict);
        Assert.Equal("base_path_conflict", body.GetProperty("code").GetString());
        await Task.Delay(6000);
        // The report dialog is found by its title, and its single text box must say that file
        // weight is unavailable.
        var report = window.OpenDialog(() => window.ButtonWithText("Project Document Report").PerformClick(), "Project Document Report");
        Assert.Contains("File weight unavailable", window.OnUi(() => All(report).OfType<TextBox>().Single().Text));
        window.Press(report, "Close");
    }

    [Fact]
    public async Task ProjectTransitionDisablesTheBasePathAndTheOldContext()
    {
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        await window.Connect();
        Assert.True(window.OnUi(() => window.Control<TextBox>("_basePathTextBox").Enabled));

        // A project transition clears the context: the project label gains a changing-project
        // suffix, both Base path controls are disabled, and the file index answers Conflict.
        var (status, body) = await window.Send("POST", "api/project-transition");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("cleared").GetBoolean());
        WaitUntil(() => window.Text("_projectValueLabel") == "Demo (ID 7) - changing project...", "The transition was not shown.");
        Assert.False(window.OnUi(() => window.Control<TextBox>("_basePathTextBox").Enabled || window.Control<Button>("_saveBasePathButton").Enabled));
        Assert.Equal(HttpStatusCode.Conflict, (await window.Send("GET", "api/files")).Status);
    }

    [Fact]
    public async Task FileIndexListsBaseAndFocusEntriesWithScoresAndStaleWorklog()
    {
        // The focus file lives in a fresh folder outside the Base path, so the index marks its
        // entry as external.
        var focusFile = Path.Combine(NewFolder(), "focus.txt");
        File.WriteAllText(focusFile, "focus");
        using var window = new CompanionWindow((settings, basePath) =>
        {
            settings.SetProjectBasePath(ProjectId, basePath);
            settings.AddProjectFocusExternalPath(ProjectId, focusFile);
        });
        // Writing 3000 characters gives a.md a complexity score of exactly 100, which is asserted
        // below.
        window.WriteFile("docs/notes/a.md", new string('a', 3000));
        // Of the two worklogs, only the one whose name carries the later date is flagged
        // isStaleWorklog.
        window.WriteFile("100_Admin/WorkLogs/2020_01_02_work_log.md");
        window.WriteFile("100_Admin/WorkLogs/2019_12_31_work_log.md");
        await window.Connect();

        var (_, index) = await window.Send("GET", "api/files");
        var entries = index.GetProperty("entries").EnumerateArray().ToDictionary(entry => entry.GetProperty("name").GetString()!);
        Assert.True(index.GetProperty("changed").GetBoolean());
        Assert.True(index.GetProperty("isBasePathComplete").GetBoolean());
        Assert.True(entries["2020_01_02_work_log.md"].GetProperty("isStaleWorklog").GetBoolean());
        Assert.False(entries["2019_12_31_work_log.md"].GetProperty("isStaleWorklog").GetBoolean());
        Assert.True(entries["focus.txt"].GetProperty("isExternal").GetBoolean());
        // The notes folder is listed as an entry of its own and also gets a numeric complexity
        // score.
        Assert.Equal(JsonValueKind.Number, entries["notes"].GetProperty("complexityScore").ValueKind);
        Assert.Equal(100, entries["a.md"].GetProperty("complexityScore").GetInt32());
        Assert.Equal(3, index.GetProperty("complexity").GetProperty("documentCount").GetInt32());
        Assert.Equal(4, index.GetProperty("metrics").GetProperty("fileCount").GetInt32());

        // Sending the returned version back asks only for changes, and with nothing changed the
        // reply has changed false and an empty entries array.
        var version = index.GetProperty("version").GetInt64();
        var (_, unchanged) = await window.Send("GET", "api/files?version=" + version);
        Assert.False(unchanged.GetProperty("changed").GetBoolean());
        Assert.Equal(0, unchanged.GetProperty("entries").GetArrayLength());
    }

    [Fact]
    public async Task RemovingProjectSettingsNeedsControlAndDropsThem()
    {
        using var window = new CompanionWindow((settings, basePath) =>
        {
            settings.SetProjectBasePath(ProjectId, basePath);
            settings.SetProjectBasePath(8, Path.Combine(basePath, "..", "Deleted"));
        });
        await window.Connect();
        // Removing another project's settings needs control, so a client that does not own control
        // gets Conflict, and a non-numeric project id is a BadRequest.
        Assert.Equal(HttpStatusCode.Conflict, (await window.Send("DELETE", "api/project-settings/8", context: false, clientId: "tab-two")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await window.Send("DELETE", "api/project-settings/x", context: false)).Status);

        var (status, body) = await window.Send("DELETE", "api/project-settings/8", context: false);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("removed").GetBoolean());
        // Reading the settings file confirms that project 8's Deleted folder no longer appears in
        // it.
        Assert.DoesNotContain("Deleted", File.ReadAllText(window.SettingsPath));
    }

    [Fact]
    public async Task ServerRefusesOtherOriginsBadTokensUnknownPathsAndFloods()
    {
        using var window = new CompanionWindow();
        // Health is refused for a foreign origin, and API calls are refused with no Origin header
        // at all, while a CORS preflight OPTIONS request gets NoContent.
        Assert.Equal(HttpStatusCode.Forbidden, (await window.Send("GET", "health", origin: "https://evil.example")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await window.Send("GET", "api/status", origin: null)).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await window.Send("OPTIONS", "api/status")).Status);
        window.Token = "not-the-token";
        Assert.Equal(HttpStatusCode.Unauthorized, (await window.Send("GET", "api/status")).Status);
        // An empty request id for pairing is a BadRequest even while a wrong token is set.
        Assert.Equal(HttpStatusCode.BadRequest, (await window.Send("POST", "api/pair/request", new { requestId = "" })).Status);

        window.Token = null;
        await window.Pair();
        Assert.Equal(HttpStatusCode.NotFound, (await window.Send("GET", "nothing-here", context: false)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await window.Send("POST", "api/control/take", context: false, clientId: " ")).Status);
        // When the window is paired but no project has been connected, the file index answers
        // Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await window.Send("GET", "api/files")).Status);

        // Sending 120 status calls in a row trips the rate limit, so the last one gets 429, while
        // health still answers OK right afterwards.
        var statuses = new List<HttpStatusCode>();
        for (var i = 0; i < 120; i++)
        {
            statuses.Add((await window.Send("GET", "api/status")).Status);
        }

        Assert.Equal((HttpStatusCode)429, statuses.Last());
        Assert.Equal(HttpStatusCode.OK, (await window.Send("GET", "health")).Status);
    }
}
