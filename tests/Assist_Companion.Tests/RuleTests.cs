using static Assist_Companion.Tests.CompanionWindow;

namespace Assist_Companion.Tests;

public sealed class RuleTests
{
    [Fact]
    public void CoordinatorAcceptsOnlyNewerContextsFromTheOwner()
    {
        var coordinator = new CompanionContextCoordinator();
        // A blank window id never gets control, and a window that has not called Observe cannot
        // have a context accepted.
        Assert.False(coordinator.Observe(" ").OwnsControl);
        Assert.False(coordinator.TryAcceptContext("one", 7, 1, out _, out _));
        Assert.True(coordinator.Observe("one").OwnsControl);

        // The third argument acts as a sequence number. Only a strictly higher one is accepted. An
        // equal value is refused but still returns a message, and a lower value is refused.
        Assert.True(coordinator.TryAcceptContext("one", 7, 5, out var token, out _));
        Assert.False(coordinator.TryAcceptContext("one", 7, 5, out _, out var repeated));
        Assert.NotNull(repeated);
        Assert.False(coordinator.TryAcceptContext("one", 7, 4, out _, out _));
        // The token is valid for its own project or when no project is given. It fails for another
        // project or when the token is altered.
        Assert.True(coordinator.Validate("one", token, 7, out _));
        Assert.True(coordinator.Validate("one", token, null, out _));
        Assert.False(coordinator.Validate("one", token, 8, out _));
        Assert.False(coordinator.Validate("one", token + "0", 7, out _));

        // Accepting a context for project 8 makes the token issued earlier stop working, even for
        // project 8.
        Assert.True(coordinator.TryAcceptContext("one", 8, 6, out var newer, out _));
        Assert.False(coordinator.Validate("one", token, 8, out _));
        // InvalidateContext drops the token and the project, but the owner keeps control.
        coordinator.InvalidateContext("one");
        Assert.False(coordinator.Validate("one", newer, 8, out _));
        Assert.True(coordinator.Observe("one").OwnsControl);
        Assert.Null(coordinator.Observe("one").ProjectId);
    }

    [Fact]
    public void TakingControlEndsThePreviousOwnersContext()
    {
        var coordinator = new CompanionContextCoordinator();
        coordinator.Observe("one");
        coordinator.TryAcceptContext("one", 7, 1, out var token, out _);
        // A second window only sees the owner's project. It cannot release control it does not
        // hold.
        Assert.False(coordinator.Observe("two").OwnsControl);
        Assert.Equal(7, coordinator.Observe("two").ProjectId);
        Assert.False(coordinator.Release("two"));

        // Taking control makes the old owner's token fail with a message, and the new owner can
        // start again at sequence 1.
        Assert.True(coordinator.Observe("two", take: true).OwnsControl);
        Assert.False(coordinator.Observe("one").OwnsControl);
        Assert.False(coordinator.Validate("one", token, 7, out var message));
        Assert.NotNull(message);
        Assert.True(coordinator.TryAcceptContext("two", 7, 1, out _, out _));

        // Releasing control hands it back to the window that is still observing.
        Assert.True(coordinator.Release("two"));
        Assert.True(coordinator.Observe("one").OwnsControl);
    }

    [Fact]
    public void ItemPathsResolveInsideTheBaseOnly()
    {
        var basePath = NewFolder();
        // The item path is trimmed, and ".." is allowed while the result stays under the base. A
        // sibling folder whose name starts with the base name counts as outside.
        Assert.Equal(Path.Combine(basePath, "docs", "a.md"), ProjectItemPathResolver.Resolve(" docs/a.md ", basePath));
        Assert.Equal(Path.Combine(basePath, "a.md"), ProjectItemPathResolver.Resolve("docs/../a.md", basePath));
        Assert.Null(ProjectItemPathResolver.Resolve("../a.md", basePath));
        Assert.Null(ProjectItemPathResolver.Resolve("../" + Path.GetFileName(basePath) + "2/a.md", basePath));
        Assert.Null(ProjectItemPathResolver.Resolve("docs/a.md", ""));
        Assert.Null(ProjectItemPathResolver.Resolve(" ", basePath));
        // A rooted item path is returned as given, and ToPortablePath leaves paths outside the
        // base unchanged.
        Assert.Equal("/elsewhere/a.md", ProjectItemPathResolver.Resolve("/elsewhere/a.md", basePath));
        Assert.Equal("/elsewhere/a.md", ProjectItemPathResolver.ToPortablePath("/elsewhere/a.md", basePath));
        Assert.Equal(Path.Combine("docs", "a.md"), ProjectItemPathResolver.ToPortablePath(Path.Combine(basePath, "docs", "a.md"), basePath));
    }

    [Fact]
    public void ComplexityWeighsCountAndSizeAgainstTheTargets()
    {
        static LocalFileEntry Entry(string relativePath, long size, bool isDirectory = false, bool isExternal = false)
            => new("/p/" + relativePath, relativePath, Path.GetFileName(relativePath), isDirectory, isExternal, "/p", "Base path", DateTime.UtcNow, SizeBytes: size);

        var entries = new[]
        {
            Entry("docs", 0, isDirectory: true),
            Entry("docs/a.md", 30 * 1024),
            Entry("docs/b.txt", 10 * 1024),
            Entry("docs/c.pdf", 500 * 1024),
            Entry("empty", 0, isDirectory: true),
            Entry("readme.md", 0),
            Entry("outside.md", 900 * 1024, isExternal: true),
        };
        // Settings are (count target 10, size target 80 KB, count share 40%). Only a.md, b.txt and
        // the empty readme.md count: 3 documents and 40 KB. The pdf and the external entry are
        // excluded. Count: 3/10 × 40 = 12. Size: 40/80 × 60 = 30. Total: 42.
        var result = ProjectComplexityCalculator.Calculate(entries, new FileWeightSettings(10, 80, 40));

        Assert.Equal(3, result.Overall.DocumentCount);
        Assert.Equal(40 * 1024, result.Overall.DocumentBytes);
        Assert.Equal(12, result.Overall.CountPoints, 6);
        Assert.Equal(30, result.Overall.SizePoints, 6);
        Assert.Equal(42, result.Overall.Score);
        // There are two directory entries but the folder count is 1. Folder scores are measured
        // against the project totals. For docs: 2/3 × 40 + 40/40 × 60 = 86.7, rounded to 87.
        Assert.Equal(1, result.Overall.FolderCount);
        Assert.Equal(87, result.Folders["docs"].Score);
        Assert.Equal(0, result.Folders["empty"].Score);

        // Both parts go far over their targets, and the score is capped at 100. No entries scores
        // 0.
        var capped = ProjectComplexityCalculator.Calculate(entries, new FileWeightSettings(1, 1, 50)).Overall;
        Assert.Equal(100, capped.Score);
        Assert.Equal(0, ProjectComplexityCalculator.Calculate([], new FileWeightSettings(1, 1, 50)).Overall.Score);
        // The file score is size / total × 100, so 250 of 1000 gives 25. A zero total or zero size
        // gives 0.
        Assert.Equal(25, ProjectComplexityCalculator.CalculateFileScore(250, 1000));
        Assert.Equal(0, ProjectComplexityCalculator.CalculateFileScore(250, 0));
        Assert.Equal(0, ProjectComplexityCalculator.CalculateFileScore(0, 1000));
    }

    [Fact]
    public void SettingsRefuseDuplicatesCapFocusPathsAndSurviveCorruption()
    {
        var basePath = NewFolder();
        var settings = new CompanionSettings();
        settings.SetProjectBasePath(1, basePath);
        // A trailing slash still matches project 1. The asking project is excluded, and a path
        // that only shares a prefix does not match.
        Assert.Equal(1, settings.FindOtherProjectUsingBasePath(2, basePath + "/"));
        Assert.Null(settings.FindOtherProjectUsingBasePath(1, basePath));
        Assert.Null(settings.FindOtherProjectUsingBasePath(2, basePath + "-other"));

        // 120 focus paths are accepted and the 121st is refused.
        for (var i = 0; i < 120; i++)
        {
            Assert.True(settings.AddProjectFocusExternalPath(1, Path.Combine(basePath, "f" + i)));
        }

        Assert.False(settings.AddProjectFocusExternalPath(1, Path.Combine(basePath, "one-more")));

        // Out-of-range weights are clamped to count target ≥ 1, size target ≤ 10,000,000 and count
        // share ≤ 100.
        settings.SetFileWeightSettings(new FileWeightSettings(0, 20_000_000, 150));
        Assert.Equal(new FileWeightSettings(1, 10_000_000, 100), settings.GetFileWeightSettings());

        // XDG_CONFIG_HOME moves the settings file into a fresh folder under "Assist Companion".
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        settings.Save();
        Assert.Equal(120, CompanionSettings.Load().GetProjectFocusExternalPaths(1).Count);
        var settingsPath = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "Assist Companion", "settings.json");
        // Unreadable JSON loads as defaults. The next save keeps the broken file under a
        // ".unreadable" suffix.
        File.WriteAllText(settingsPath, "{ not json");
        var defaults = CompanionSettings.Load();
        Assert.Empty(defaults.ProjectBasePaths);
        Assert.Equal(CompanionSettings.DefaultFileWeightCountPercent, defaults.FileWeightCountPercent);
        defaults.Save();
        Assert.Equal("{ not json", File.ReadAllText(settingsPath + ".unreadable"));
    }

    [Fact]
    public void ConnectionExpiresAfterTheTimeout()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The clock is injected so the timeout edge can be stepped exactly.
        var tracker = new WebConnectionTracker(TimeSpan.FromSeconds(45), () => now);
        var changes = new List<bool>();
        tracker.ConnectionStateChanged += changes.Add;

        tracker.RecordActivity();
        tracker.RecordActivity();
        // At exactly 45 s the connection still holds, and at 46 s it drops. Repeated activity
        // raises only one "true" event.
        now += TimeSpan.FromSeconds(45);
        tracker.Refresh();
        Assert.True(tracker.IsConnected);
        now += TimeSpan.FromSeconds(1);
        tracker.Refresh();
        Assert.False(tracker.IsConnected);
        Assert.Equal(new[] { true, false }, changes);
    }

    [Fact]
    public void DocumentReportAlignsItsColumnsAndListsTheLargestFive()
    {
        // The size formats worked here are 1536 B as 1.50 KB and 2,097,152 B as 2.00 MB.
        var metrics = new ProjectComplexityMetrics(10, 7, 1, 1, 1536 + 2_097_152, 1) { MarkdownCount = 6, MarkdownBytes = 2_097_152, TextCount = 1, TextBytes = 1536 };
        var entries = Enumerable.Range(1, 6).Select(i => new LocalFileEntry("/p/d" + i + ".md", "d" + i + ".md", "d" + i + ".md", false, false, "/p", "Base path", DateTime.UtcNow, SizeBytes: i * 100))
            .Append(new LocalFileEntry("/p/long/name.txt", "long/name.txt", "name.txt", false, false, "/p", "Base path", DateTime.UtcNow, SizeBytes: 1536))
            .ToArray();
        var lines = ProjectDocumentReport.Build("Demo (ID 7)", "/p", metrics, entries).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        Assert.Equal("Markdown (.md)  : 6 files | 2.00 MB", lines[4]);
        Assert.Equal("Text (.txt)     : 1 files | 1.50 KB", lines[5]);
        Assert.Equal("Total documents : 7       | 2.00 MB", lines[6]);
        // The seven entries are ranked by size. The top five run from 1536 B down to 300 B, so
        // d1.md and d2.md are left out.
        Assert.Equal(new[] { "long/name.txt | 1.50 KB", "d6.md         |   600 B", "d5.md         |   500 B" }, lines.Skip(10).Take(3));
        Assert.DoesNotContain(lines, line => line.StartsWith("d1.md"));
    }

    [Fact]
    public void BrowseStartsAtTheNearestExistingFolder()
    {
        var folder = NewFolder();
        // In file mode a missing folder climbs up to the nearest existing parent. A blank path
        // gives null.
        Assert.Equal(folder, BrowsePathResolver.GetNearestExistingDirectory(Path.Combine(folder, "missing", "template.md"), fileMode: true));
        Assert.Equal(folder, BrowsePathResolver.GetNearestExistingDirectory(Path.Combine(folder, "template.md"), fileMode: true));
        Assert.Equal(folder, BrowsePathResolver.GetNearestExistingDirectory(folder, fileMode: false));
        Assert.Null(BrowsePathResolver.GetNearestExistingDirectory(" ", fileMode: false));
    }
}
