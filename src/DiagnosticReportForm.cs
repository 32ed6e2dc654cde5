/*
 * Shows a read-only grid that merges three line-per-entry JSON diagnostic logs, newest first, and
 * lets the user hide categories, copy or export the shown rows, or open the log folder.
 * LoadEntries rebuilds the shared _entries list from disk on first Shown and on Refresh, then
 * RenderEntries redraws the grid. The filter checkboxes only re-render from that list and never
 * reread files. GetVisibleEntries is the one filter behind the grid, the clipboard text and the
 * export file, so all three show the same rows.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Assist_Companion;

internal sealed class DiagnosticReportForm : Form
{
    /// <summary>
    /// GetVisibleEntries matches the category strings passed to ReadLog, not these captions, so
    /// renaming a category means changing both places.
    /// </summary>
    private readonly CheckBox _synchronizationFilter = CreateFilter("Synchronization");
    private readonly CheckBox _shellFilter = CreateFilter("Shell/Open/Explore");
    private readonly CheckBox _worklogFilter = CreateFilter("Worklog");
    private readonly DataGridView _reportGrid = new();
    /// <summary>
    /// Holds every entry from the last load, sorted newest first; filtering never removes items
    /// from it.
    /// </summary>
    private readonly List<DiagnosticReportEntry> _entries = [];

    public DiagnosticReportForm()
    {
        Text = "Assist Companion diagnostic report";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 420);
        Size = new Size(1120, 650);
        FlowLayoutPanel filters = new()
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(8, 6, 8, 4),
            WrapContents = false
        };
        Button refresh = new() { AutoSize = true, Text = "Refresh" };
        Button copy = new() { AutoSize = true, Text = "Copy visible" };
        Button export = new() { AutoSize = true, Text = "Export visible" };
        Button diagnostics = new() { AutoSize = true, Text = "Open diagnostics folder" };
        filters.Controls.AddRange([_synchronizationFilter, _shellFilter, _worklogFilter, refresh, copy, export, diagnostics]);
        _reportGrid.AllowUserToAddRows = false;
        _reportGrid.AllowUserToDeleteRows = false;
        _reportGrid.AllowUserToOrderColumns = true;
        _reportGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        _reportGrid.BackgroundColor = SystemColors.Window;
        _reportGrid.BorderStyle = BorderStyle.Fixed3D;
        _reportGrid.Dock = DockStyle.Fill;
        _reportGrid.MultiSelect = true;
        _reportGrid.ReadOnly = true;
        _reportGrid.RowHeadersVisible = false;
        _reportGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _reportGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "UTC", Name = "LoggedUtc", Width = 165 });
        _reportGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Category", Name = "Category", Width = 145 });
        _reportGrid.Columns.Add(new DataGridViewTextBoxColumn { AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, HeaderText = "Details", Name = "Details", DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True } });
        // Adding the Fill grid before the Top panel lets the panel claim its strip first and the
        // grid fill the rest; in the reverse order the grid would sit under the panel.
        Controls.Add(_reportGrid);
        Controls.Add(filters);
        _synchronizationFilter.CheckedChanged += (_, _) => RenderEntries();
        _shellFilter.CheckedChanged += (_, _) => RenderEntries();
        _worklogFilter.CheckedChanged += (_, _) => RenderEntries();
        refresh.Click += (_, _) => LoadEntries();
        copy.Click += (_, _) => CopyVisibleEntries();
        export.Click += (_, _) => ExportVisibleEntries();
        diagnostics.Click += (_, _) => OpenDiagnosticsFolder();
        // Loading on Shown rather than in the constructor reads the files only once the window is
        // on screen.
        Shown += (_, _) => LoadEntries();
    }

    /// <summary>
    /// Filters start checked, so every category is visible until the user unticks one.
    /// </summary>
    private static CheckBox CreateFilter(string text) => new()
    {
        AutoSize = true,
        Checked = true,
        Margin = new Padding(3, 7, 8, 3),
        Text = text
    };

    private void LoadEntries()
    {
        // Clearing first makes Refresh replace rather than append, so repeated clicks do not
        // duplicate rows.
        _entries.Clear();
        ReadLog("Synchronization", CompanionSyncLog.LogPath);
        ReadLog("Shell/Open/Explore", ShellDiagnostics.LogPath);
        ReadLog("Worklog", WorklogDiagnostics.LogPath);
        // Descending by LoggedUtc, so entries stamped DateTime.MinValue (unknown or unreadable)
        // fall to the bottom, while a read-failure entry stamped with the current time sorts near
        // the top.
        _entries.Sort((left, right) => right.LoggedUtc.CompareTo(left.LoggedUtc));
        RenderEntries();
    }

    /// <summary>
    /// Each non-blank line is parsed as its own JSON document, and a missing file adds nothing. A
    /// line that fails to parse becomes an "Unreadable" entry without stopping the rest. An I/O or
    /// access error stops reading that file and adds one entry after any lines already read.
    /// </summary>
    private void ReadLog(string category, string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            foreach (string line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    // A missing loggedUtc, or a string TryGetDateTime rejects, leaves MinValue,
                    // which the grid and text show as "Unknown"; a parsed value goes through
                    // ToUniversalTime so sorting and display use one time base.
                    var logged = root.TryGetProperty("loggedUtc", out var value) && value.TryGetDateTime(out var parsed)
                        ? parsed.ToUniversalTime()
                        : DateTime.MinValue;
                    _entries.Add(new DiagnosticReportEntry(logged, category, BuildDetails(root)));
                }
                catch (JsonException)
                {
                    _entries.Add(new DiagnosticReportEntry(DateTime.MinValue, category, "Unreadable diagnostic entry"));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The entry is stamped with the current time because the failure has no logged time of
            // its own.
            _entries.Add(new DiagnosticReportEntry(DateTime.UtcNow, category, $"Log could not be read ({exception.GetType().Name})"));
        }
    }

    /// <summary>
    /// Flattens the top-level object into name=value pairs joined by "; ", skipping loggedUtc,
    /// which has its own column, and null values. For example
    /// {"loggedUtc":"…","action":"open","ok":true,"code":null} gives "action=open; ok=true".
    /// </summary>
    private static string BuildDetails(JsonElement root)
    {
        List<string> pairs = [];
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (property.NameEquals("loggedUtc") || property.Value.ValueKind == JsonValueKind.Null) continue;
            pairs.Add($"{property.Name}={FormatValue(property.Value)}");
        }
        return string.Join("; ", pairs);
    }

    /// <summary>
    /// Strings lose their quotes and booleans become lowercase words; numbers, arrays and objects
    /// keep their raw JSON text, so 3 stays "3" and {"a":1} appears verbatim.
    /// </summary>
    private static string FormatValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => value.GetRawText()
    };

    private void RenderEntries()
    {
        // Rows are rebuilt from scratch on every filter change, so the grid never holds rows from
        // a category now hidden.
        _reportGrid.Rows.Clear();
        foreach (DiagnosticReportEntry entry in GetVisibleEntries())
        {
            // The timestamp format and "Unknown" text match BuildVisibleText; change both together
            // so copied text matches the grid.
            _reportGrid.Rows.Add(
                entry.LoggedUtc == DateTime.MinValue ? "Unknown" : entry.LoggedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                entry.Category,
                entry.Details);
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each line is one category-and-checkbox test; an entry
    /// whose category is none of the three never shows.
    /// </summary>
    private IEnumerable<DiagnosticReportEntry> GetVisibleEntries() => _entries.Where(entry =>
        entry.Category == "Synchronization" && _synchronizationFilter.Checked
        || entry.Category == "Shell/Open/Explore" && _shellFilter.Checked
        || entry.Category == "Worklog" && _worklogFilter.Checked);

    /// <summary>
    /// Produces tab-separated text with a header line; tabs inside details become spaces so every
    /// row keeps exactly three columns when pasted into a spreadsheet.
    /// </summary>
    private string BuildVisibleText()
    {
        StringBuilder text = new();
        text.AppendLine("UTC\tCategory\tDetails");
        foreach (DiagnosticReportEntry entry in GetVisibleEntries())
        {
            text.Append(entry.LoggedUtc == DateTime.MinValue ? "Unknown" : entry.LoggedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                .Append('\t')
                .Append(entry.Category)
                .Append('\t')
                .AppendLine(entry.Details.Replace('\t', ' '));
        }
        return text.ToString();
    }

    private void CopyVisibleEntries()
    {
        try
        {
            // The header line keeps the text non-empty. ExternalException covers a clipboard held
            // by another process, and ThreadStateException a thread that is not single-threaded
            // apartment.
            Clipboard.SetText(BuildVisibleText());
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException or ThreadStateException)
        {
            MessageBox.Show(this, "Windows could not copy the diagnostic report.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ExportVisibleEntries()
    {
        using SaveFileDialog dialog = new()
        {
            AddExtension = true,
            DefaultExt = "txt",
            FileName = "assist-companion-diagnostics.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            OverwritePrompt = true,
            Title = "Export Assist Companion diagnostics"
        };
        // Cancelling the dialog leaves nothing written.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Overwrites an existing file; the dialog's OverwritePrompt has already asked the
            // user.
            File.WriteAllText(dialog.FileName, BuildVisibleText());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Windows could not export the diagnostic report.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenDiagnosticsFolder()
    {
        // The folder comes from the shell log's path alone.
        string folder = Path.GetDirectoryName(ShellDiagnostics.LogPath)!;
        try
        {
            // Creating the folder first gives Explorer a place to open even before any log has
            // been written; the call does nothing if the folder exists.
            Directory.CreateDirectory(folder);
            // Quoting keeps a path with spaces as one argument. The returned Process is disposed
            // at once because the form does not track the Explorer window.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folder}\"",
                UseShellExecute = false
            })?.Dispose();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Windows could not open the diagnostics folder.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private sealed record DiagnosticReportEntry(DateTime LoggedUtc, string Category, string Details);
}
