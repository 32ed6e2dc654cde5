/*
 * Drives a CompanionWindow test host through its controls and dialogs, then checks the result in
 * the settings JSON on disk, the activity text, open report forms or HTTP replies from the
 * companion's api. Each test builds its own window, some seeding settings through a callback that
 * receives the settings object and the window's base path. UI state is read and changed through
 * OnUi, modal dialogs are opened with OpenDialog and closed with Press on a button caption, and
 * WaitUntil polls for changes that land after a click returns.
 */
using System.Text.Json;
using static Assist_Companion.Tests.CompanionWindow;

namespace Assist_Companion.Tests;

public sealed class WindowTests
{
    /// <summary>
    /// Background colours the template path box is expected to show for an existing file (Green)
    /// and a missing one (Red).
    /// </summary>
    private static readonly Color Green = ColorTranslator.FromHtml("#D9F2DF");
    private static readonly Color Red = ColorTranslator.FromHtml("#FADADA");

    /// <summary>
    /// Reads the settings file from disk on each call, so assertions see only what was persisted,
    /// not values still held in memory.
    /// </summary>
    private static JsonElement Settings(CompanionWindow window) => JsonDocument.Parse(File.ReadAllText(window.SettingsPath)).RootElement;

    [Fact]
    public void TemplatePathIsSavedAndValidated()
    {
        var template = Path.Combine(NewFolder(), "template.md");
        File.WriteAllText(template, "# template");
        using var window = new CompanionWindow();

        // Only the Text is set, with no save click, so the colour check below shows validation
        // running as the text changes.
        window.OnUi(() => window.Control<TextBox>("_templatePathTextBox").Text = template + ".missing");
        Assert.Equal(Red, window.OnUi(() => window.Control<TextBox>("_templatePathTextBox").BackColor));
        window.OnUi(() => window.Control<TextBox>("_templatePathTextBox").Text = template);
        Assert.Equal(Green, window.OnUi(() => window.Control<TextBox>("_templatePathTextBox").BackColor));
        // The path reaches the settings file only after this button, even though the box already
        // showed it as valid.
        window.Click("_saveTemplateButton");
        Assert.Equal(template, Settings(window).GetProperty("TemplatePath").GetString());
    }

    [Fact]
    public async Task BasePathIsSavedRefusedWhenTakenAndReplacedOnlyWhenConfirmed()
    {
        var taken = NewFolder();
        var other = NewFolder();
        // Project 8 is seeded with the folder `taken`, so saving that same folder for this
        // window's project, whose key is "7", must be refused.
        using var window = new CompanionWindow((settings, _) => settings.SetProjectBasePath(8, taken));
        window.WriteFile("docs/a.md");
        await window.Connect();
        // Called both inside OpenDialog's action and inside OnUi, because it sets control text and
        // clicks a button directly.
        void Save(string path)
        {
            window.Control<TextBox>("_basePathTextBox").Text = path;
            window.Control<Button>("_saveBasePathButton").PerformClick();
        }

        // A refused path raises a message box titled Assist Companion with only OK. Afterwards the
        // box is cleared and no "7" entry is written.
        window.Press(window.OpenDialog(() => Save(taken), "Assist Companion"), "OK");
        WaitUntil(() => window.Text("_basePathTextBox") == string.Empty, "The refused path was kept.");
        Assert.False(Settings(window).GetProperty("ProjectBasePaths").TryGetProperty("7", out _));

        // The window's own base path is not registered to any other project, and nothing is saved
        // yet, so this save needs no dialog and OnUi is enough.
        window.OnUi(() => Save(window.BasePath));
        Assert.Equal(window.BasePath, Settings(window).GetProperty("ProjectBasePaths").GetProperty("7").GetString());
        // The file listing is served from the newly saved base path, which holds the one file
        // written above.
        Assert.Equal(2, (await window.Send("GET", "api/files")).Body.GetProperty("entries").GetArrayLength());

        // Once a path is saved, saving a different one asks first. No puts the saved path back in
        // the box, and Yes replaces the setting.
        window.Press(window.OpenDialog(() => Save(other), "Assist Companion"), "No");
        WaitUntil(() => window.Text("_basePathTextBox") == window.BasePath, "No did not keep the saved path.");
        window.Press(window.OpenDialog(() => Save(other), "Assist Companion"), "Yes");
        WaitUntil(() => Settings(window).GetProperty("ProjectBasePaths").GetProperty("7").GetString() == other, "Yes did not save the new path.");
    }

    [Fact]
    public void FileWeightsAreEditedAsTwoSharesOfOneHundred()
    {
        using var window = new CompanionWindow();
        var dialog = window.OpenDialog(() => window.Control<Button>("_fileWeightSettingsButton").PerformClick(), "File weight settings");
        // Dialog fields are found by AccessibleName, so renaming one breaks this lookup.
        NumericUpDown Box(string name) => All(dialog).OfType<NumericUpDown>().Single(box => box.AccessibleName == name);
        window.OnUi(() =>
        {
            // The two weights share 100: setting the count share to 30 leaves 100 - 30 = 70 for
            // size, which is checked before saving.
            Box("Count weight percent").Value = 30;
            Box("Total document count that scores 100").Value = 40;
        });
        Assert.Equal(70, window.OnUi(() => Box("Size weight percent").Value));
        window.Press(dialog, "Save");

        // The report lists the count threshold (40) with its share (30%), then the size threshold
        // with its share (70%). The test never touches the 100 KB value.
        WaitUntil(() => window.Text("_activityTextBox").Contains("File weight settings saved: 40 documents (30%), 100 KB (70%)."), "The saved weights were not reported.");
        Assert.Equal(30, Settings(window).GetProperty("FileWeightCountPercent").GetInt32());
    }

    [Fact]
    public async Task DocumentReportRefreshesWhileOpen()
    {
        // Registers the window's own base path for ProjectId, so the report lists files from that
        // folder.
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        window.WriteFile("docs/a.md", "small");
        await window.Connect();
        var report = window.OpenDialog(() => window.ButtonWithText("Project Document Report").PerformClick(), "Project Document Report");
        string ReportText() => window.OnUi(() => All(report).OfType<TextBox>().Single().Text);
        Assert.Contains("Project: Demo (ID 7)", ReportText());
        Assert.Contains("docs/a.md", ReportText());

        // 4096 bytes is expected to show as 4096 / 1024 = 4.00 KB, with two decimals.
        window.WriteFile("docs/big.md", new string('b', 4096));
        // The file write alone is not waited on; this context message is what should make the open
        // report rebuild.
        await window.SendContext([]);
        WaitUntil(() => ReportText().Contains("docs/big.md | 4.00 KB"), "The open report was not refreshed.");
        window.Press(report, "Close");
    }

    [Fact]
    public async Task DiagnosticReportMergesTheThreeLogsNewestFirst()
    {
        using var window = new CompanionWindow((settings, basePath) => settings.SetProjectBasePath(ProjectId, basePath));
        window.WriteFile("docs/a.md");
        // The connected Worklog item and the explore call below are expected to leave entries in
        // all three logs named at the assertion further down.
        await window.Connect(Item(1, "Worklog", "docs/a.md"));
        await window.Send("POST", "api/explore-indexed-folder", new { projectId = ProjectId, fullPath = window.BasePath });

        window.Click("_openDiagnosticLogButton");
        Form? report = null;
        // The diagnostic report is not opened through OpenDialog, so it is found among
        // Application.OpenForms by its title, polling until it appears.
        WaitUntil(() => (report = window.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Assist Companion diagnostic report"))) is not null, "The diagnostic report did not open.");
        // Flattens the grid to strings per row. Column 0 holds the time and column 1 the log name.
        string[][] Rows() => window.OnUi(() => All(report!).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
            .Select(row => row.Cells.Cast<DataGridViewCell>().Select(cell => (string)cell.Value).ToArray()).ToArray());
        WaitUntil(() => Rows().Length > 0, "The report stayed empty.");

        var rows = Rows();
        Assert.Equal(new[] { "Shell/Open/Explore", "Synchronization", "Worklog" }, rows.Select(row => row[1]).Distinct().OrderBy(name => name));
        // No row may show "Unknown" in the time column.
        Assert.DoesNotContain(rows, row => row[0] == "Unknown");
        // Newest-first is checked by descending ordinal string order on the time column, which
        // only holds if the times use a fixed, sortable text format.
        Assert.Equal(rows.Select(row => row[0]).OrderByDescending(time => time, StringComparer.Ordinal), rows.Select(row => row[0]));

        // The filter is applied immediately when the box is unchecked, so the next read is made
        // without waiting.
        window.OnUi(() => All(report!).OfType<CheckBox>().Single(box => box.Text == "Shell/Open/Explore").Checked = false);
        Assert.DoesNotContain(Rows(), row => row[1] == "Shell/Open/Explore");
        window.OnUi(report!.Close);
    }

    [Fact]
    public void WindowBoundsAreKeptAcrossARestart()
    {
        var bounds = new Rectangle(40, 50, 820, 560);
        string configFolder;
        // The first window is disposed at the end of this block. The restarted window reads the
        // same config folder and must show the same size and location.
        using (var window = new CompanionWindow())
        {
            configFolder = window.ConfigFolder;
            window.OnUi(() => window.Form.Bounds = bounds);
        }

        using var restarted = new CompanionWindow(configFolder: configFolder);
        Assert.Equal(bounds.Size, restarted.OnUi(() => restarted.Form.Size));
        Assert.Equal(bounds.Location, restarted.OnUi(() => restarted.Form.Location));
    }
}
