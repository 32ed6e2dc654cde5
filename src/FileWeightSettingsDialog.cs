/*
 * Modal dialog for editing file-weight settings: a document-count target, a kilobyte target and a
 * count-versus-size split in percent. Balance keeps the two percent boxes summing to 100, and
 * _balancing stops each update from re-triggering the other. Only the count percent is returned;
 * the size percent is derived from it. Edit is the entry point: it builds the dialog from the
 * current settings, shows it modally and returns new settings on Save or null otherwise.
 */
namespace Assist_Companion;

internal sealed class FileWeightSettingsDialog : Form
{
    private readonly NumericUpDown _countTarget;
    private readonly NumericUpDown _sizeTarget;
    private readonly NumericUpDown _countPercent;
    private readonly NumericUpDown _sizePercent;
    /// <summary>
    /// Setting the other box's Value raises its ValueChanged, which calls Balance back; this flag
    /// makes that nested call return at once.
    /// </summary>
    private bool _balancing;

    private FileWeightSettingsDialog(FileWeightSettings settings)
    {
        Text = "File weight settings";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        Label help = new()
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(3, 3, 3, 12),
            Text = "These totals count Markdown (.md) and text (.txt) documents under the project Base. A project that reaches both totals scores 100. Folders and files show their share of the project totals."
        };

        // CreateNumeric clamps the stored values into the CompanionSettings ranges, so an
        // out-of-range saved setting opens at the nearest bound instead of throwing.
        _countTarget = CreateNumeric(CompanionSettings.MinimumFileWeightTargetDocumentCount, CompanionSettings.MaximumFileWeightTargetDocumentCount, settings.TargetDocumentCount, "Total document count that scores 100");
        _sizeTarget = CreateNumeric(CompanionSettings.MinimumFileWeightTargetKilobytes, CompanionSettings.MaximumFileWeightTargetKilobytes, settings.TargetKilobytes, "Total document size in kilobytes that scores 100");
        _countPercent = CreateNumeric(0, 100, settings.CountPercent, "Count weight percent");
        // The size percent is derived: a CountPercent of 30 opens as 30/70. If CountPercent is
        // 130, the count box clamps to 100 and size (-30) clamps to 0, so the pair still sums to
        // 100.
        _sizePercent = CreateNumeric(0, 100, 100 - settings.CountPercent, "Size weight percent");
        // Handlers are attached after the initial values, so construction itself triggers no
        // balancing.
        _countPercent.ValueChanged += (_, _) => Balance(_countPercent, _sizePercent);
        _sizePercent.ValueChanged += (_, _) => Balance(_sizePercent, _countPercent);

        TableLayoutPanel grid = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 4,
            Dock = DockStyle.Fill
        };
        // Each row fills the four grid columns in order: caption, target, unit, percent; the empty
        // unit keeps the count row aligned with the size row.
        AddRow(grid, "Total file count", _countTarget, string.Empty, _countPercent);
        AddRow(grid, "Total size", _sizeTarget, "KB", _sizePercent);

        Button save = new() { AutoSize = true, DialogResult = DialogResult.OK, Text = "Save" };
        Button cancel = new() { AutoSize = true, DialogResult = DialogResult.Cancel, Text = "Cancel" };
        Button defaults = new() { AutoSize = true, Text = "Defaults" };
        // Only the count percent is reset here; the size percent follows through Balance.
        defaults.Click += (_, _) =>
        {
            _countTarget.Value = CompanionSettings.DefaultFileWeightTargetDocumentCount;
            _sizeTarget.Value = CompanionSettings.DefaultFileWeightTargetKilobytes;
            _countPercent.Value = CompanionSettings.DefaultFileWeightCountPercent;
        };

        FlowLayoutPanel buttons = new()
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(0, 12, 0, 0),
            WrapContents = false
        };
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(defaults);

        TableLayoutPanel root = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Padding = new Padding(18)
        };
        root.Controls.Add(help);
        root.Controls.Add(grid);
        root.Controls.Add(buttons);

        Controls.Add(root);
        // The buttons' DialogResult closes the form with that result, and these properties let
        // Enter save and Esc cancel.
        AcceptButton = save;
        CancelButton = cancel;
    }

    /// <summary>
    /// Clamping before assignment avoids the ArgumentOutOfRangeException the Value setter throws
    /// outside Minimum..Maximum.
    /// </summary>
    private static NumericUpDown CreateNumeric(int minimum, int maximum, int value, string accessibleName) => new()
    {
        AccessibleName = accessibleName,
        Maximum = maximum,
        Minimum = minimum,
        Value = Math.Clamp(value, minimum, maximum),
        Width = 90
    };

    /// <summary>
    /// Adds the four cells of one grid row; the percent box and its "%" label share a panel so they
    /// occupy a single column.
    /// </summary>
    private static void AddRow(
        TableLayoutPanel grid,
        string label,
        NumericUpDown value,
        string unit,
        NumericUpDown percent)
    {
        Label unitLabel = new() { Anchor = AnchorStyles.Left, AutoSize = true, Text = unit };
        FlowLayoutPanel percentPanel = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(18, 3, 3, 3),
            WrapContents = false
        };
        percentPanel.Controls.Add(percent);
        percentPanel.Controls.Add(new Label { Anchor = AnchorStyles.Left, AutoSize = true, Text = "%" });

        grid.Controls.Add(new Label { Anchor = AnchorStyles.Left, AutoSize = true, Text = label });
        grid.Controls.Add(value);
        grid.Controls.Add(unitLabel);
        grid.Controls.Add(percentPanel);
    }

    /// <summary>
    /// When the user sets count to 40, size is set to 60, whose ValueChanged calls Balance(size,
    /// count), which returns on the flag. The finally clears the flag even if the setter throws.
    /// </summary>
    private void Balance(NumericUpDown changed, NumericUpDown other)
    {
        if (_balancing) return;
        _balancing = true;
        try
        {
            other.Value = 100 - changed.Value;
        }
        finally
        {
            _balancing = false;
        }
    }

    /// <summary>
    /// Controls are read after ShowDialog returns but before the using disposes the dialog. Cancel,
    /// Esc or the close box all give null. The casts lose nothing because the boxes show no decimal
    /// places.
    /// </summary>
    public static FileWeightSettings? Edit(IWin32Window owner, FileWeightSettings current)
    {
        using FileWeightSettingsDialog dialog = new(current);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        return new FileWeightSettings(
            (int)dialog._countTarget.Value,
            (int)dialog._sizeTarget.Value,
            (int)dialog._countPercent.Value);
    }
}
