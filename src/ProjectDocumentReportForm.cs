/*
 * A window that shows a report in a read-only, monospaced text box that does not wrap, with Close
 * and Copy buttons. The getReport delegate fills the box once when the form is built and is then
 * called every second by a timer. When the returned text differs, the box is replaced and the
 * earlier selection and view position are put back, and the timer is disposed with the form.
 */
using System.Runtime.InteropServices;

namespace Assist_Companion;

internal sealed class ProjectDocumentReportForm : Form
{
    /// <summary>
    /// These native calls are used only by the timer handler, to read the box's position values
    /// before and after replacing the text.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetScrollPos(IntPtr window, int bar);

    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so the handler can read and change the
    /// text box directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 1000 };

    internal ProjectDocumentReportForm(Func<string> getReport)
    {
        Text = "Project Document Report";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new System.Drawing.Size(640, 440);
        Size = new System.Drawing.Size(880, 700);

        var report = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new System.Drawing.Font("Consolas", 10f),
            BackColor = System.Drawing.SystemColors.Window,
            AccessibleName = "Project document report",
            Text = getReport()
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.RightToLeft
        };
        // Setting DialogResult, together with CancelButton below, lets a click or the Escape key
        // close a form shown with ShowDialog.
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var copy = new Button { Text = "Copy report", AutoSize = true };
        copy.Click += (_, _) =>
        {
            try
            {
                // ExternalException is what Clipboard.SetText throws when the clipboard cannot be
                // opened, so the user gets a retry message instead of an unhandled error.
                Clipboard.SetText(report.Text);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                MessageBox.Show(this, "The clipboard is busy. Please try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        // With right-to-left flow, the first control added, Close, sits at the right edge and Copy
        // sits to its left.
        buttons.Controls.AddRange(new Control[] { close, copy });
        // The fill-docked box is added before the bottom panel, so the panel takes its strip first
        // and the box fills only what is left.
        Controls.Add(report);
        Controls.Add(buttons);
        CancelButton = close;
        // Clears any selection when the form first appears and puts the caret at the start.
        Shown += (_, _) => report.Select(0, 0);
        _refreshTimer.Tick += (_, _) =>
        {
            var updated = getReport();
            // The text is replaced only when it changed, so identical reports leave the selection
            // and view untouched.
            if (report.Text != updated)
            {
                var selectionStart = report.SelectionStart;
                var selectionLength = report.SelectionLength;
                var firstVisibleLine = (int)SendMessage(report.Handle, 0x00CE, 0, 0);
                var horizontal = GetScrollPos(report.Handle, 0);
                report.Text = updated;
                // The old selection is clamped to the new length. A selection from 500 with length
                // 20 in text that is now 510 characters long becomes start 500, length 10.
                report.Select(Math.Min(selectionStart, report.TextLength), Math.Min(selectionLength, Math.Max(0, report.TextLength - selectionStart)));
                var newFirstVisibleLine = (int)SendMessage(report.Handle, 0x00CE, 0, 0);
                // Sends the differences between the values read before and after the replacement
                // back to the box, horizontal as wParam and vertical as lParam.
                SendMessage(report.Handle, 0x00B6, horizontal - GetScrollPos(report.Handle, 0), firstVisibleLine - newFirstVisibleLine);
            }
        };
        _refreshTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the timer stops it, so getReport is not called after the form is gone.
            _refreshTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
