/*
 * Sorts a path by its extension, matched case-insensitively, into a Notepad, Explorer or None open
 * action. IsRestricted and GetOpenActionName both derive their answers from GetOpenAction.
 */
namespace Assist_Companion;

/// <summary>
/// File types that are not opened directly.
/// Text-like scripts stay readable in Notepad; executable and shell-launching types use Explorer.
/// </summary>
internal static class RestrictedFileTypes
{
    public static string NotepadPath => Path.Combine(Environment.SystemDirectory, "notepad.exe");

    private static readonly HashSet<string> NotepadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bat", ".cmd", ".hta", ".inf", ".ps1", ".ps1xml", ".ps2", ".psd1", ".psm1", ".reg", ".sct", ".sh", ".vb", ".vbs", ".wsc", ".wsf"
    };

    private static readonly HashSet<string> ExplorerExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".appref-ms", ".com", ".cpl", ".exe", ".jar", ".jse", ".lnk", ".msc", ".msi", ".msp", ".pif", ".scr", ".url", ".vbe", ".wsh"
    };

    public static bool IsRestricted(string path)
        => GetOpenAction(path) != RestrictedOpenAction.None;

    public static RestrictedOpenAction GetOpenAction(string path)
    {
        // Trailing spaces and dots are stripped first, so "run.exe. " becomes "run.exe" and is
        // still classed by ".exe".
        var extension = Path.GetExtension(path.TrimEnd(' ', '.'));
        if (NotepadExtensions.Contains(extension)) return RestrictedOpenAction.Notepad;
        if (ExplorerExtensions.Contains(extension)) return RestrictedOpenAction.Explorer;
        return RestrictedOpenAction.None;
    }

    /// <summary>
    /// Gives a lowercase name for each restricted action, and null when the path is unrestricted.
    /// </summary>
    public static string? GetOpenActionName(string path) => GetOpenAction(path) switch
    {
        RestrictedOpenAction.Notepad => "notepad",
        RestrictedOpenAction.Explorer => "explorer",
        _ => null,
    };
}
