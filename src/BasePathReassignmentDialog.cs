namespace Assist_Companion;

/// <summary>
/// Asks before a project's saved Base path is replaced by another folder.
/// </summary>
internal static class BasePathReassignmentDialog
{
    /// <summary>
    /// True only when the user chooses Yes; No is the default button.
    /// </summary>
    public static bool Confirm(IWin32Window owner, string projectName, int projectId, string newPath)
        => MessageBox.Show(
            owner,
            $"{MainForm.FormatProjectDisplayName(projectName, projectId)} already has a saved Base path. Replace it with{Environment.NewLine}{newPath}?",
            "Assist Companion",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
}
