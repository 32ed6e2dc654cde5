/*
 * Runs the companion's main window, which serves a local server on behalf of a paired web app from
 * one shared state: the current project, its item list and a scanned index of the files under the
 * project's Base path plus external paths. The constructor loads settings and builds the pairing
 * service and the server, handing it delegates into this form. It then starts timers that
 * revalidate items every 30 s, rescan files every 5 or 30 s and poll the connection tracker. Most
 * server callbacks pass through InvokeOnUiThread, so they read and change fields on the UI thread
 * alongside timer ticks and button handlers. SetProjectContext has to be accepted before
 * project-scoped commands succeed; later file operations each rescan the index and revalidate
 * items after changing disk or settings.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Assist_Companion;

/// <summary>
/// Sealed form whose controls are built in code by InitializeComponent; the components container
/// owns the tooltip and the three designer-created timers so they are disposed with the form.
/// </summary>
internal sealed class MainForm : Form
{
	/// <summary>
	/// Matches only a bare file name of the form YYYY_MM_DD_work_log.md in any letter case; the
	/// regex checks digit counts only, and calendar validity is checked afterwards with
	/// TryParseExact.
	/// </summary>
	private static readonly Regex WorklogDatePattern = new(@"^(?<date>\d{4}_\d{2}_\d{2})_work_log\.md$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	/// <summary>
	/// Period of _checkTimer, 30 s, whose tick revalidates project items and refreshes the pairing
	/// and path-validation displays.
	/// </summary>
	private const int MaintenanceIntervalMilliseconds = 30000;
	/// <summary>
	/// Background for a valid path, a live connection and a connected project label.
	/// </summary>
	private static readonly Color ValidPathColor = ColorTranslator.FromHtml("#D9F2DF");
	/// <summary>
	/// Background for an invalid path, and for a server that failed to start or is paired while the
	/// web app is not connected.
	/// </summary>
	private static readonly Color InvalidPathColor = ColorTranslator.FromHtml("#FADADA");
	/// <summary>
	/// Project label text color while a project is connected and no transition is running.
	/// </summary>
	private static readonly Color ConnectedProjectForeColor = ColorTranslator.FromHtml("#145A2A");
	/// <summary>
	/// Project label background while a project change is in progress.
	/// </summary>
	private static readonly Color ChangingProjectBackColor = ColorTranslator.FromHtml("#FFF1C9");
	private static readonly Color ChangingProjectForeColor = ColorTranslator.FromHtml("#7A4B00");
	/// <summary>
	/// Fast rescan period, 5 s, used only while the web app is connected, a project is set and
	/// external entries stay at or below the threshold; also the connection-tracker poll period.
	/// </summary>
	private const int ConnectedFileIndexIntervalMilliseconds = 5000;
	/// <summary>
	/// Slow rescan period, 30 s, used in every other case and as the starting interval.
	/// </summary>
	private const int IdleFileIndexIntervalMilliseconds = 30000;
	/// <summary>
	/// Above this many external index entries the rescan stays at the slow period even while
	/// connected; e.g. 2001 external entries keep the timer at 30000 ms.
	/// </summary>
	private const int LargeExternalIndexEntryThreshold = 2000;
    /// <summary>
    /// Tracks whether the web app is connected; the server records activity on it, _connectionTimer
    /// calls Refresh, and it raises ConnectionStateChanged handled by
    /// HandleWebConnectionStateChanged.
    /// </summary>
    private readonly WebConnectionTracker _webConnectionTracker = new();
	private readonly CompanionSettings _settings;
	/// <summary>
	/// Items from the last accepted SetProjectContext, keeping only those with a name and a path;
	/// later operations swap entries in place by ProjectItemId through ReplaceCurrentItem.
	/// </summary>
	private readonly List<ProjectItemRequest> _currentItems = [];
	private readonly CompanionUpdateService _updateService = new();
	/// <summary>
	/// Bounds a project change started by BeginProjectTransition: if no SetProjectContext arrives
	/// within 60 s, EndExpiredProjectTransition unlocks the Base-path controls.
	/// </summary>
	private readonly System.Windows.Forms.Timer _projectTransitionTimer = new();
	/// <summary>
	/// Last logged Worklog validation per ProjectItemId, stored as project, status, message and
	/// path joined with '|'; a diagnostic entry is written only when this string changes.
	/// </summary>
	private readonly Dictionary<int, string> _worklogValidationStates = [];
	/// <summary>
	/// Overall complexity from the last complete Base-path scan; null after an incomplete or failed
	/// scan, which makes the document report unavailable.
	/// </summary>
	private ProjectComplexityMetrics? _projectComplexity;
	/// <summary>
	/// UTC time of the last scan that produced complexity; GetProjectDocumentReport requires it to
	/// be set.
	/// </summary>
	private DateTime? _documentReportScanUtc;
	/// <summary>
	/// Created on first use and reused, so repeated label refreshes do not allocate new fonts.
	/// </summary>
	private Font? _projectValueBoldFont;
	private Font? _pairingRequestBoldFont;
	/// <summary>
	/// Last published index, with Base-path entries before external ones; replaced only when a
	/// scan's fingerprint differs.
	/// </summary>
	private IReadOnlyList<LocalFileEntry> _fileEntries = [];
	/// <summary>
	/// Result of the last CheckCurrentItems; GetCurrentValidations hands this array to the server.
	/// </summary>
	private IReadOnlyList<ProjectItemValidation> _currentValidations = [];
	private int? _currentProjectId;
	private string _currentProjectName = "No project connected";
	/// <summary>
	/// Text digest of the last published index; a fresh digest is compared against it to decide
	/// whether _fileIndexVersion advances.
	/// </summary>
	private string _fileIndexFingerprint = string.Empty;
	/// <summary>
	/// Combined problem text of the last scan; GetFiles reports success only while it is null.
	/// </summary>
	private string? _fileIndexProblem;
	/// <summary>
	/// Full path of the Base folder as scanned, or null when it was not configured, not found or
	/// the scan failed.
	/// </summary>
	private string? _fileIndexBasePath;
	/// <summary>
	/// True only when the Base tree walk recorded no problems; complexity, reconciliation and the
	/// document report all depend on it.
	/// </summary>
	private bool _fileIndexBasePathComplete;
	/// <summary>
	/// Increments whenever published index contents change, and when context is cleared or a
	/// Base-path conflict wipes the index; callers pass it back to GetFiles to skip unchanged data.
	/// </summary>
	private long _fileIndexVersion;
	/// <summary>
	/// Scan statistics reported through GetFiles: completed scans, failures and calls skipped
	/// because a scan was already running.
	/// </summary>
	private long _fileIndexScanCount;
	private long _fileIndexFailedScanCount;
	private long _fileIndexSkippedScanCount;
	/// <summary>
	/// Durations in milliseconds, accumulated in RefreshFileIndex's finally block, so failed scans
	/// are included.
	/// </summary>
	private double _fileIndexTotalDurationMilliseconds;
	private double _fileIndexLastDurationMilliseconds;
	private double _fileIndexMaximumDurationMilliseconds;
	private DateTime? _fileIndexLastCompletedUtc;
	private int _fileIndexFileCount;
	private int _fileIndexFolderCount;
	/// <summary>
	/// External entry count of the last successful scan; UpdateFileIndexTimerInterval compares it
	/// with LargeExternalIndexEntryThreshold.
	/// </summary>
	private int _fileIndexExternalEntryCount;
	/// <summary>
	/// Guards RefreshFileIndex against starting a second scan while one is running.
	/// </summary>
	private bool _fileIndexScanInProgress;
	private readonly CompanionServer _server;
	private readonly CompanionPairingService _pairing;
	/// <summary>
	/// Whether _server.Start succeeded; drives the connection label text and color.
	/// </summary>
	private bool _serverIsListening;
	/// <summary>
	/// True from BeginProjectTransition until the next SetProjectContext, ClearLocalProjectContext
	/// or the 60 s timeout; while set, Base-path edits are refused.
	/// </summary>
	private bool _projectTransitionInProgress;

	/// <summary>
	/// Container created by InitializeComponent that owns the tooltip and timers and is disposed in
	/// Dispose.
	/// </summary>
	private IContainer? components;
	private GroupBox _templateGroupBox;
	private TextBox _templatePathTextBox;
	private Button _browseTemplateButton;
	private Button _saveTemplateButton;
	private GroupBox _connectionGroupBox;
	private Label _connectionLabel;
	private Label _connectionValueLabel;
	private Label _projectLabel;
	private Label _projectValueLabel;
	private Button _projectDocumentReportButton;
	private Label _lastCheckedLabel;
	private Label _lastCheckedValueLabel;
	private Label _pairingLabel;
	private Label _pairingValueLabel;
	private Label _pairingRequestLabel;
	private Label _pairingRequestValueLabel;
	private Button _approvePairingButton;
	private Button _denyPairingButton;
	private Button _resetPairingButton;
	private Label _rootLabel;
	private TextBox _basePathTextBox;
	private Button _browseBasePathButton;
	private Button _saveBasePathButton;
	private Label _updateValueLabel;
	private Button _fileWeightSettingsButton;
	private Button _openDiagnosticLogButton;
	private Button _checkForUpdatesButton;
	private GroupBox _problemsGroupBox;
	private TextBox _problemsTextBox;
	private GroupBox _activityGroupBox;
	private TextBox _activityTextBox;
	private ToolTip _pathValidationToolTip;
	private System.Windows.Forms.Timer _checkTimer;
	private System.Windows.Forms.Timer _fileIndexTimer;
	private System.Windows.Forms.Timer _connectionTimer;

	/// <summary>
	/// Order matters here: settings load before RestoreWindowBounds and the pairing service, the
	/// server needs the pairing service and all delegates, and the interface is filled before the
	/// timers and the server start, so the first ticks and callbacks see initialized fields.
	/// </summary>
	public MainForm()
	{
		InitializeComponent();
		// In the designer only the controls are built; settings, pairing, server and timers are
		// skipped and those fields stay unassigned.
		if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
		{
			return;
		}

		_settings = CompanionSettings.Load();
		RestoreWindowBounds();
		_pairing = new CompanionPairingService(_settings);
		_pairing.PairingStateChanged += HandlePairingStateChanged;
		_webConnectionTracker.ConnectionStateChanged += HandleWebConnectionStateChanged;
		// The server receives each command as a delegate into this form; most of these wrap their
		// body in InvokeOnUiThread, so they run on the UI thread whichever thread the server calls
		// from.
		_server = new CompanionServer(
			SetProjectContext,
			GetCurrentValidations,
			GetFiles,
			CreateTodayWorklog,
			CreateTodayWorklogFromIndexedFile,
			OpenProjectItemPath,
			ExploreProjectItemPath,
			OpenIndexedFilePath,
			ExploreIndexedFilePath,
			ExploreIndexedFolderPath,
			SelectExternalFocusFile,
			SelectExternalFocusFolder,
			RemoveExternalFocusFile,
			RenameIndexedFile,
			RenameIndexedFolder,
			MoveProjectItemPath,
			RenameProjectFolder,
			CompleteFolderRename,
			RemoveProjectSettings,
			_webConnectionTracker.RecordActivity,
			_pairing,
			ReportActivity,
			CompanionServer.Endpoint,
			BeginProjectTransition);
		// Uses the icon embedded in the running executable for the window.
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		WireInterfaceEvents();
		_updateValueLabel.Text = "Version " + _updateService.CurrentVersion;
		RefreshProjectValueLabel();
		_lastCheckedValueLabel.Text = "Not checked yet";
		// Base-path controls start disabled because no project has been accepted yet.
		SetBasePathControlsEnabled(false);
		ApplySettingsToInterface();

		_checkTimer.Interval = MaintenanceIntervalMilliseconds;
		// Every 30 s: revalidate items, then refresh pairing (which also refreshes the connection
		// label) and path colors.
		_checkTimer.Tick += (_, _) =>
		{
			CheckCurrentItems();
			RefreshPairingInterface();
			RefreshPathValidationInterface();
		};
		_checkTimer.Start();
		// 60 s timeout; this timer is only started by BeginProjectTransition and stopped by every
		// path that ends the transition.
		_projectTransitionTimer.Interval = 60000;
		_projectTransitionTimer.Tick += (_, _) => EndExpiredProjectTransition();
		// Starts at the slow period; UpdateFileIndexTimerInterval switches between 5 s and 30 s
		// after each scan and on connection changes.
		_fileIndexTimer.Interval = IdleFileIndexIntervalMilliseconds;
		_fileIndexTimer.Tick += (_, _) => RefreshFileIndex();
		_fileIndexTimer.Start();
		_connectionTimer.Interval = ConnectedFileIndexIntervalMilliseconds;
		// Refresh lets the tracker notice a connection that has gone quiet and raise its change
		// event.
		_connectionTimer.Tick += (_, _) => _webConnectionTracker.Refresh();
		_connectionTimer.Start();

		// A failed start does not close the form; the flag stays false so the connection label
		// shows that the local connection could not start.
		try
		{
			_server.Start();
			_serverIsListening = true;
			RefreshConnectionInterface();
			ReportActivity("Companion started. Waiting for the Assist web app to send a project.");
		}
		catch (Exception ex)
		{
			_serverIsListening = false;
			RefreshConnectionInterface();
			ReportActivity($"Local connection could not start: {ex.Message}");
		}

		// One update check runs when the window is first shown, silent when no update exists.
		Shown += async (_, _) => await CheckForUpdatesAsync(showNoUpdateMessage: false);
	}

	/// <summary>
	/// Bounds are saved only when no handler cancelled the close, so a cancelled close leaves the
	/// stored bounds untouched.
	/// </summary>
	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		base.OnFormClosing(e);
		if (!e.Cancel)
		{
			SaveWindowBounds();
		}
	}

	/// <summary>
	/// Stops every timer and disposes the transition timer and the server; the null-conditional
	/// covers the designer path where _server is never assigned.
	/// </summary>
	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		_checkTimer.Stop();
		_fileIndexTimer.Stop();
		_connectionTimer.Stop();
		_projectTransitionTimer.Stop();
		_projectTransitionTimer.Dispose();
		_server?.Dispose();
		base.OnFormClosed(e);
	}

	/// <summary>
	/// Saved bounds are used only when all four values exist and at least a 50 by 50 pixel area
	/// overlaps some screen's working area; otherwise the default centred start is kept. Size is
	/// raised to MinimumSize, e.g. a saved width of 600 becomes 760.
	/// </summary>
	private void RestoreWindowBounds()
	{
		if (_settings.WindowTop is null ||
			_settings.WindowLeft is null ||
			_settings.WindowWidth is null ||
			_settings.WindowHeight is null)
		{
			return;
		}

		var width = Math.Max(_settings.WindowWidth.Value, MinimumSize.Width);
		var height = Math.Max(_settings.WindowHeight.Value, MinimumSize.Height);
		var savedBounds = new Rectangle(_settings.WindowLeft.Value, _settings.WindowTop.Value, width, height);
		var visibleOnAnyScreen = Screen.AllScreens.Any(screen =>
		{
			var intersection = Rectangle.Intersect(screen.WorkingArea, savedBounds);
			return intersection.Width >= 50 && intersection.Height >= 50;
		});

		if (!visibleOnAnyScreen)
		{
			return;
		}

		// Without a manual start position the form would apply CenterScreen when shown and ignore
		// the restored location.
		StartPosition = FormStartPosition.Manual;
		Bounds = savedBounds;
	}

	/// <summary>
	/// Stores RestoreBounds when minimized or maximized, so the normal-state rectangle is kept; a
	/// rectangle smaller than MinimumSize is not saved and the previous values remain.
	/// </summary>
	private void SaveWindowBounds()
	{
		var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
		if (bounds.Width < MinimumSize.Width || bounds.Height < MinimumSize.Height)
		{
			return;
		}

		_settings.WindowTop = bounds.Top;
		_settings.WindowLeft = bounds.Left;
		_settings.WindowWidth = bounds.Width;
		_settings.WindowHeight = bounds.Height;
		_settings.Save();
	}

	/// <summary>
	/// Wires control events once from the constructor; every handler only forwards to a method of
	/// this form.
	/// </summary>
	private void WireInterfaceEvents()
	{
		_templatePathTextBox.TextChanged += (_, _) => RefreshPathValidationInterface();
		_approvePairingButton.Click += (_, _) => ApprovePairing();
		_denyPairingButton.Click += (_, _) => DenyPairing();
		_resetPairingButton.Click += (_, _) => ResetPairing();
		_checkForUpdatesButton.Click += async (_, _) => await CheckForUpdatesAsync(showNoUpdateMessage: true);
		_openDiagnosticLogButton.Click += (_, _) => OpenDiagnosticReport();
		_projectDocumentReportButton.Click += (_, _) =>
		{
			// The report form receives GetProjectDocumentReport as a delegate rather than a
			// finished report string, and is disposed when its modal dialog closes.
			using var report = new ProjectDocumentReportForm(GetProjectDocumentReport);
			report.ShowDialog(this);
		};
		_fileWeightSettingsButton.Click += (_, _) => EditFileWeightSettings();
		_basePathTextBox.TextChanged += (_, _) => RefreshPathValidationInterface();
		_browseBasePathButton.Click += (_, _) => BrowseForBasePath();
		_saveBasePathButton.Click += (_, _) => SaveBasePath();
		_browseTemplateButton.Click += (_, _) => BrowseForTemplate();
		_saveTemplateButton.Click += (_, _) => SaveTemplatePath();
	}

	/// <summary>
	/// Template path is global rather than per project, so it is shown at startup; the Base path is
	/// filled only when a project arrives.
	/// </summary>
	private void ApplySettingsToInterface()
	{
		_templatePathTextBox.Text = _settings.TemplatePath;
		RefreshPairingInterface();
		RefreshPathValidationInterface();
	}

	/// <summary>
	/// Does nothing when the pairing service reports no pending request, so the display and log
	/// change only after a real state change.
	/// </summary>
	private void ApprovePairing()
	{
		if (!_pairing.ApprovePendingRequest())
		{
			return;
		}

		RefreshPairingInterface();
		ReportActivity("Approved the Assist web app connection request.");
	}

	/// <summary>
	/// Same pattern as ApprovePairing: a false return means nothing was pending and nothing is
	/// refreshed or logged.
	/// </summary>
	private void DenyPairing()
	{
		if (!_pairing.DenyPendingRequest())
		{
			return;
		}

		RefreshPairingInterface();
		ReportActivity("Denied the Assist web app connection request.");
	}

	/// <summary>
	/// Asks for confirmation first; only Yes resets, since the web app then needs a new pairing
	/// code.
	/// </summary>
	private void ResetPairing()
	{
		var result = MessageBox.Show(
			this,
			"Reset pairing? The Assist web app will need a new pairing code before it can use this companion.",
			Text,
			MessageBoxButtons.YesNo,
			MessageBoxIcon.Warning);
		if (result != DialogResult.Yes)
		{
			return;
		}

		// Clearing the tracker together with pairing makes the connection label fall back to a
		// waiting state at once.
		_pairing.Reset();
		_webConnectionTracker.Reset();
		RefreshPairingInterface();
		ReportActivity("Companion pairing was reset.");
	}

	/// <summary>
	/// Maps the pairing status text onto the label. Any unknown status shows "No pending request".
	/// The bold font for a pending request is created once and cached in _pairingRequestBoldFont.
	/// </summary>
	private void RefreshPairingInterface()
	{
		// Only the "pending" status enables Allow and Deny; Reset is enabled whenever a pairing
		// exists.
		var state = _pairing.GetDisplayState();
		var hasPendingRequest = state.Status == "pending";
		_pairingValueLabel.Text = _pairing.IsPaired ? "Paired" : "Not paired";
		_pairingRequestValueLabel.Text = state.Status switch
		{
			"pending" =>
				"Assist wants to connect" +
				(state.ExpiresAt is null ? string.Empty : $"  (expires {state.ExpiresAt.Value.ToString("t", CultureInfo.CurrentCulture)})"),
			"approved" => "Allowed — finishing connection",
			"denied" => "Denied",
			_ => "No pending request",
		};
		_pairingRequestValueLabel.Font = hasPendingRequest
			? _pairingRequestBoldFont ??= new Font(Font.FontFamily, 10F, System.Drawing.FontStyle.Bold)
			: Font;
		_approvePairingButton.Enabled = hasPendingRequest;
		_denyPairingButton.Enabled = hasPendingRequest;
		_resetPairingButton.Enabled = _pairing.IsPaired;
		// Ends with the connection label because its text depends on IsPaired, which the pairing
		// state may just have changed.
		RefreshConnectionInterface();
	}

	/// <summary>
	/// Priority of the text: a server that failed to start first, then a live connection, then
	/// paired without connection, then waiting.
	/// </summary>
	private void RefreshConnectionInterface()
	{
		_connectionValueLabel.Text = !_serverIsListening
			? "Could not start local connection"
			: _webConnectionTracker.IsConnected
				? "Connected to Assist web app"
				: _pairing.IsPaired
					? "Paired — web app not connected"
					: "Waiting for Assist web app";
		ApplyConnectionStatusAppearance();
	}

	/// <summary>
	/// High-contrast mode always uses the system control color. Otherwise a live connection gets
	/// ValidPathColor, a failed server or a paired but disconnected web app gets InvalidPathColor,
	/// and an unpaired waiting state stays neutral.
	/// </summary>
	private void ApplyConnectionStatusAppearance()
	{
		var isConnected = _serverIsListening && _webConnectionTracker.IsConnected;
		var isProblemOrWaiting = !_serverIsListening || (_serverIsListening && _pairing.IsPaired && !isConnected);

		_connectionValueLabel.ForeColor = SystemColors.ControlText;
		_connectionValueLabel.BackColor = SystemInformation.HighContrast
			? SystemColors.Control
			: isConnected
				? ValidPathColor
				: isProblemOrWaiting
					? InvalidPathColor
					: SystemColors.Control;
	}

	/// <summary>
	/// The template box is always checked; the Base-path box is checked only while enabled, i.e.
	/// with a project connected and no transition running, and otherwise shows a gray hint instead.
	/// </summary>
	private void RefreshPathValidationInterface()

	{
		ApplyPathValidationAppearance(_templatePathTextBox, IsValidWorklogTemplatePath(_templatePathTextBox.Text));
		if (!_basePathTextBox.Enabled)
		{
			_basePathTextBox.BackColor = SystemColors.Control;
			_basePathTextBox.ForeColor = SystemColors.GrayText;
			_basePathTextBox.AccessibleDescription = "Base path validation is unavailable until a project is connected.";
			_pathValidationToolTip.SetToolTip(
				_basePathTextBox,
				"Open a project to validate its Base path.");
		}
		else
		{
			ApplyPathValidationAppearance(_basePathTextBox, IsAccessibleDirectory(_basePathTextBox.Text));
		}
	}

	/// <summary>
	/// Sets color, accessible description and tooltip together so sighted, screen-reader and
	/// high-contrast users get the same valid or invalid state.
	/// </summary>
	private void ApplyPathValidationAppearance(TextBox textBox, bool isValid)
	{
		textBox.ForeColor = SystemColors.WindowText;
		textBox.BackColor = SystemInformation.HighContrast
			? SystemColors.Window
			: isValid
				? ValidPathColor
				: InvalidPathColor;
		var state = isValid ? "Valid path" : "Invalid path";
		textBox.AccessibleDescription = state;
		_pathValidationToolTip.SetToolTip(textBox, state);
	}

	/// <summary>
	/// Valid only when the trimmed path ends in .md in any case, exists as a file and can be opened
	/// for reading; the share flags let the check succeed while another program holds the file open
	/// for writing or deletion. Any open failure returns false.
	/// </summary>
	private static bool IsValidWorklogTemplatePath(string? path)
	{
		var normalizedPath = path?.Trim() ?? string.Empty;
		if (!string.Equals(Path.GetExtension(normalizedPath), ".md", StringComparison.OrdinalIgnoreCase) ||
			!File.Exists(normalizedPath))
		{
			return false;
		}

		try
		{
			using var stream = File.Open(normalizedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return stream.CanRead;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Existence alone is not enough: starting the enumeration and calling MoveNext forces a real
	/// listing, so a folder that exists but denies access returns false. An empty folder still
	/// returns true because MoveNext simply returns false.
	/// </summary>
	private static bool IsAccessibleDirectory(string? path)
	{
		var normalizedPath = path?.Trim() ?? string.Empty;
		if (!Directory.Exists(normalizedPath))
		{
			return false;
		}

		try
		{
			using var entries = Directory.EnumerateFileSystemEntries(normalizedPath).GetEnumerator();
			entries.MoveNext();
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Events after disposal or before the window handle exists are dropped; otherwise the work is
	/// posted with BeginInvoke so it runs on the UI thread.
	/// </summary>
	private void HandleWebConnectionStateChanged(bool isConnected)
	{
		if (IsDisposed || !IsHandleCreated)
		{
			return;
		}

		BeginInvoke(() =>
		{
			// A connection change can switch the rescan period between 5 s and 30 s.
			UpdateFileIndexTimerInterval();
			RefreshConnectionInterface();
			ReportActivity(isConnected
				? "Assist web app connected."
				: "Assist web app disconnected.");
		});
	}

	/// <summary>
	/// Posts to the UI thread like the connection handler. A lost pairing also resets connection
	/// tracking, and a pending request restores a minimized window and brings it to the front so
	/// the user can Allow or Deny.
	/// </summary>
	private void HandlePairingStateChanged()
	{
		if (!IsDisposed && IsHandleCreated)
		{
			BeginInvoke(() =>
			{
				if (!_pairing.IsPaired)
				{
					_webConnectionTracker.Reset();
				}

				RefreshPairingInterface();
				var pairingDisplayState = _pairing.GetDisplayState();
				if (pairingDisplayState.Status == "pending")
				{
					if (WindowState == FormWindowState.Minimized)
					{
						WindowState = FormWindowState.Normal;
					}

					Show();
					Activate();
					BringToFront();
					ReportActivity("Assist is requesting permission to connect. Choose Allow or Deny.");
				}
			});
		}
	}

	/// <summary>
	/// The dialog starts in the nearest existing folder of the current text and preselects its file
	/// name; accepting a file saves it at once through SaveTemplatePath.
	/// </summary>
	private void BrowseForTemplate()
	{
		var selectedPath = _templatePathTextBox.Text.Trim();
		using var dialog = new OpenFileDialog
		{
			Title = "Select the Worklog template file",
			Filter = "Markdown files (*.md)|*.md|All files (*.*)|*.*",
			InitialDirectory = BrowsePathResolver.GetNearestExistingDirectory(selectedPath, fileMode: true) ?? string.Empty,
			FileName = Path.GetFileName(selectedPath),
		};
		if (dialog.ShowDialog(this) is not DialogResult.OK)
		{
			return;
		}

		_templatePathTextBox.Text = dialog.FileName;
		SaveTemplatePath();
	}

	/// <summary>
	/// An empty path is refused with a warning; a path that does not exist is still saved, with
	/// only an activity note.
	/// </summary>
	private void SaveTemplatePath()
	{
		var templatePath = _templatePathTextBox.Text.Trim();
		if (string.IsNullOrWhiteSpace(templatePath))
		{
			MessageBox.Show(this, "Choose a Worklog template file first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		_settings.TemplatePath = templatePath;
		_settings.Save();

		if (!File.Exists(templatePath))
		{
			ReportActivity("The saved Worklog template path is not currently available.");
		}
	}

	/// <summary>
	/// Edit returns null on cancel. The log line reads the settings back after saving, so it shows
	/// the stored values; e.g. CountPercent 60 reports 60% for documents and 40% for kilobytes.
	/// </summary>
	private void EditFileWeightSettings()
	{
		var edited = FileWeightSettingsDialog.Edit(this, _settings.GetFileWeightSettings());
		if (edited is null)
		{
			return;
		}

		_settings.SetFileWeightSettings(edited);
		_settings.Save();
		var saved = _settings.GetFileWeightSettings();
		ReportActivity($"File weight settings saved: {saved.TargetDocumentCount} documents ({saved.CountPercent}%), {saved.TargetKilobytes} KB ({100 - saved.CountPercent}%).");
	}

	/// <summary>
	/// Captures id and name before the modal dialog, because server callbacks still run through
	/// Invoke while it is open and may replace the project; a changed id afterwards aborts without
	/// saving.
	/// </summary>
	private void BrowseForBasePath()
	{
		if (_currentProjectId is null || _projectTransitionInProgress)
		{
			return;
		}

		var expectedProjectId = _currentProjectId.Value;
		var expectedProjectName = _currentProjectName;

		using var dialog = new FolderBrowserDialog
		{
			Description = $"Select the base folder for {_currentProjectName}",
			UseDescriptionForTitle = true,
		};
		var selectedPath = BrowsePathResolver.GetNearestExistingDirectory(_basePathTextBox.Text, fileMode: false);
		if (selectedPath is not null)
		{
			dialog.SelectedPath = selectedPath;
		}

		if (dialog.ShowDialog(this) is DialogResult.OK)
		{
			if (_currentProjectId != expectedProjectId)
			{
				const string message = "The active project changed while the folder browser was open. No Base path was saved.";
				CompanionSyncLog.Write("BasePathSave", "project_changed", expectedProjectId, path: dialog.SelectedPath);
				ReportActivity(message);
				MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			_basePathTextBox.Text = dialog.SelectedPath;
			SaveBasePath(expectedProjectId, expectedProjectName);
		}
	}

	/// <summary>
	/// Used by the Save button with no arguments and by BrowseForBasePath with the project captured
	/// before its dialog. Checks in order: no transition, a project connected, still the expected
	/// project, folder not assigned to another project, and confirmation when replacing a different
	/// existing path. On success it stores the path and the external item paths, saves and rescans.
	/// </summary>
	private void SaveBasePath(int? expectedProjectId = null, string? expectedProjectName = null)
	{
		if (_projectTransitionInProgress)
		{
			MessageBox.Show(
				this,
				"A project change is in progress. Wait for the new project to appear before assigning its root folder.",
				Text,
				MessageBoxButtons.OK,
				MessageBoxIcon.Information);
			return;
		}

		if (_currentProjectId is null)
		{
			MessageBox.Show(
				this,
				"Open a project in Assist before setting its Base path.",
				Text,
				MessageBoxButtons.OK,
				MessageBoxIcon.Information);
			return;
		}

		if (expectedProjectId is not null && _currentProjectId.Value != expectedProjectId.Value)
		{
			var message = "The active project changed before the Base path could be saved. No change was made.";
			CompanionSyncLog.Write("BasePathSave", "project_changed", expectedProjectId, path: _basePathTextBox.Text);
			ReportActivity(message);
			MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		var basePath = _basePathTextBox.Text.Trim();
		// Kept so a rejected or cancelled change can put the stored value back into the box.
		var previousBasePath = _settings.GetProjectBasePath(_currentProjectId).Trim();
		var duplicateProjectId = _settings.FindOtherProjectUsingBasePath(_currentProjectId.Value, basePath);
		if (duplicateProjectId is not null)
		{
			var message = $"That folder is already assigned to project ID {duplicateProjectId.Value}. " +
				$"It was not assigned to {expectedProjectName ?? _currentProjectName}.";
			CompanionSyncLog.Write("BasePathSave", "duplicate_rejected", _currentProjectId, path: basePath);
			ReportActivity(message);
			MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			_basePathTextBox.Text = previousBasePath;
			return;
		}

		// Confirmation is asked only when a non-empty stored path is replaced by a different
		// directory; a first assignment or re-saving the same directory skips it.
		if (!string.IsNullOrWhiteSpace(previousBasePath) &&
			!CompanionSettings.AreSameDirectoryPath(previousBasePath, basePath) &&
			!BasePathReassignmentDialog.Confirm(this, _currentProjectName, _currentProjectId.Value, basePath))
		{
			_basePathTextBox.Text = previousBasePath;
			CompanionSyncLog.Write("BasePathSave", "cancelled", _currentProjectId, path: basePath);
			return;
		}

		_settings.SetProjectBasePath(_currentProjectId.Value, basePath);
		// Must follow SetProjectBasePath, because GetExternalItemPaths reads the Base path from
		// settings to decide which item paths lie outside it.
		_settings.SetProjectExternalPaths(_currentProjectId.Value, GetExternalItemPaths(_currentItems));
		_settings.Save();
		CompanionSyncLog.Write("BasePathSave", "saved", _currentProjectId, path: basePath);
		// Only a non-empty path that does not exist gets an activity note; the rescan below then
		// reports it as a problem.
		if (!string.IsNullOrWhiteSpace(basePath) && !Directory.Exists(basePath))
		{
			ReportActivity($"The saved Base path for {_currentProjectName} is not currently available.");
		}

		RefreshFileIndex();
	}

	/// <summary>
	/// Server entry for the web app's current project; any call ends a pending transition. A
	/// missing project id, or a computer name that differs from this machine's after trimming
	/// (ignoring case), clears local context and returns an unverified result with no validations.
	/// A Base path shared with another project returns a conflict; otherwise items are stored, the
	/// index rebuilt, pending renames replayed and items validated.
	/// </summary>
	private ProjectContextResult SetProjectContext(ProjectContextRequest request)
		=> InvokeOnUiThread(() =>
		{
			var machineName = Environment.MachineName;
			_projectTransitionTimer.Stop();
			_projectTransitionInProgress = false;
			if (request.ProjectId is null || string.IsNullOrWhiteSpace(request.ComputerName) ||
				!string.Equals(request.ComputerName.Trim(), machineName, StringComparison.OrdinalIgnoreCase))
			{
				ClearLocalProjectContext();
				return new ProjectContextResult(machineName, false, [], null, null, 0, null, "unverified");
			}

			var projectId = request.ProjectId.GetValueOrDefault();
			_currentProjectId = projectId;
			_currentProjectName = request.ProjectName.Trim();
			// The activity log belongs to one project, so it is emptied whenever a project is
			// accepted.
			_activityTextBox.Clear();
			_currentItems.Clear();
			// Items missing a name or a path are dropped here, so ValidateItem never sees them.
			_currentItems.AddRange((request.Items ?? []).Where(item =>
				!string.IsNullOrWhiteSpace(item.ItemName) &&
			!string.IsNullOrWhiteSpace(item.ItemPath)));
			RefreshProjectValueLabel();
			_basePathTextBox.Text = _settings.GetProjectBasePath(_currentProjectId);
			SetBasePathControlsEnabled(_currentProjectId is not null);
			// Matches the guard in RefreshFileIndex: the index is wiped and its version bumped so
			// callers drop their copy, and scans stay blocked until the Base path is unique.
			var duplicateProjectId = _settings.FindOtherProjectUsingBasePath(projectId, _basePathTextBox.Text);
			if (duplicateProjectId is not null)
			{
				var conflictMessage = $"This project's Base path is also assigned to project ID {duplicateProjectId.Value}. Local files are disabled until the conflict is corrected.";
				_currentValidations = [];
				_fileEntries = [];
				_projectComplexity = null;
				_fileIndexFingerprint = string.Empty;
				_fileIndexProblem = conflictMessage;
				_fileIndexBasePath = null;
				_fileIndexBasePathComplete = false;
				_fileIndexVersion++;
				_problemsTextBox.Text = conflictMessage;
				CompanionSyncLog.Write("ProjectContext", "duplicate_base_path", projectId, path: _basePathTextBox.Text);
				return new ProjectContextResult(machineName, true, [], null, null, 0, null, "conflict", conflictMessage, projectId);
			}

			// Settings are saved only when SetProjectExternalPaths reports that the stored list
			// changed.
			if (_currentProjectId is not null &&
				_settings.SetProjectExternalPaths(_currentProjectId.Value, GetExternalItemPaths(request.Items ?? [])))
			{
				_settings.Save();
			}

			// The rescan must come before CheckCurrentItems because
			// IsReconcilableMissingInternalItem reads the Base path and completeness flag that the
			// scan sets.
			RefreshFileIndex();
			var pendingFolderRenames = ReconcilePendingFolderRenames(projectId);
			var validations = CheckCurrentItems();
			// Logged only when both counts are non-negative and their sum is positive; e.g.
			// removed 2 and repaired 0 is logged, 0 and 0 is not.
			if (request.Reconciliation is { RemovedCount: >= 0, RepairedCount: >= 0 } &&
				request.Reconciliation.RemovedCount + request.Reconciliation.RepairedCount > 0)
			{
				ReportActivity($"Reconciled the completed Base-path scan: removed {request.Reconciliation.RemovedCount} obsolete database reference(s) and repaired {request.Reconciliation.RepairedCount} Worklog reference(s).");
			}

			return new ProjectContextResult(machineName, true, validations, pendingFolderRenames, null, 0, null, "unverified");
		});

	/// <summary>
	/// Returns to the no-project state; bumping _fileIndexVersion makes any caller's older version
	/// differ, so the next GetFiles reports a change with an empty list.
	/// </summary>
	private void ClearLocalProjectContext()
	{
		_projectTransitionTimer.Stop();
		_projectTransitionInProgress = false;
		_currentProjectId = null;
		_currentProjectName = "No project connected";
		_currentItems.Clear();
		_worklogValidationStates.Clear();
		_activityTextBox.Clear();
		_currentValidations = [];
		_fileEntries = [];
		_projectComplexity = null;
		_fileIndexFingerprint = string.Empty;
		_fileIndexProblem = null;
		_fileIndexBasePath = null;
		_fileIndexBasePathComplete = false;
		_fileIndexVersion++;
		RefreshProjectValueLabel();
		_basePathTextBox.Text = string.Empty;
		_problemsTextBox.Clear();
		SetBasePathControlsEnabled(false);
		_lastCheckedValueLabel.Text = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// Even with a project connected the controls stay disabled while a transition is running; ends
	/// by recoloring the path boxes for the new enabled state.
	/// </summary>
	private void SetBasePathControlsEnabled(bool enabled)
	{
		var enableControls = enabled && !_projectTransitionInProgress;
		_basePathTextBox.Enabled = enableControls;
		_browseBasePathButton.Enabled = enableControls;
		_saveBasePathButton.Enabled = enableControls;
		RefreshPathValidationInterface();
	}

	/// <summary>
	/// Called by the server before the web app switches projects: locks the Base-path controls and
	/// restarts the 60 s timeout, which the next SetProjectContext stops. The returned value only
	/// satisfies InvokeOnUiThread's generic signature.
	/// </summary>
	private void BeginProjectTransition()
	{
		_ = InvokeOnUiThread(() =>
		{
			_projectTransitionInProgress = true;
			_projectTransitionTimer.Stop();
			_projectTransitionTimer.Start();
			SetBasePathControlsEnabled(false);
			RefreshProjectValueLabel();
			ReportActivity("Project change in progress. Root-folder controls are temporarily unavailable.");
			return true;
		});
	}

	/// <summary>
	/// When SetProjectContext or ClearLocalProjectContext already ended the transition, the flag is
	/// false and nothing else changes.
	/// </summary>
	private void EndExpiredProjectTransition()
	{
		_projectTransitionTimer.Stop();
		if (!_projectTransitionInProgress)
		{
			return;
		}

		_projectTransitionInProgress = false;
		RefreshProjectValueLabel();
		SetBasePathControlsEnabled(_currentProjectId is not null);
		ReportActivity("The project change timed out. The current project's root-folder controls are available again.");
	}

	/// <summary>
	/// Shows "name (ID n)" when connected and appends " - changing project..." during a transition;
	/// bold and colored while connected or changing, gray otherwise, with system colors in
	/// high-contrast mode.
	/// </summary>
	private void RefreshProjectValueLabel()
	{
		var hasProject = _currentProjectId is not null;
		var projectDisplay = hasProject
			? FormatProjectDisplayName(_currentProjectName, _currentProjectId!.Value)
			: _currentProjectName;
		_projectValueLabel.Text = _projectTransitionInProgress
			? hasProject
				? $"{projectDisplay} - changing project..."
				: "Changing project..."
			: projectDisplay;
		_projectValueLabel.Font = hasProject || _projectTransitionInProgress
			? _projectValueBoldFont ??= new Font(_projectLabel.Font, System.Drawing.FontStyle.Bold)
			: _projectLabel.Font;
		_projectValueLabel.AccessibleDescription = _projectTransitionInProgress
			? "Changing project"
			: hasProject ? "Project connected" : "No project connected";

		if (SystemInformation.HighContrast)
		{
			_projectValueLabel.BackColor = SystemColors.Control;
			_projectValueLabel.ForeColor = hasProject || _projectTransitionInProgress ? SystemColors.ControlText : SystemColors.GrayText;
		}
		else
		{
			_projectValueLabel.BackColor = _projectTransitionInProgress
				? ChangingProjectBackColor
				: hasProject ? ValidPathColor : SystemColors.Control;
			_projectValueLabel.ForeColor = _projectTransitionInProgress
				? ChangingProjectForeColor
				: hasProject ? ConnectedProjectForeColor : SystemColors.GrayText;
		}
	}

	/// <summary>
	/// e.g. name "Alpha" and id 7 give "Alpha (ID 7)".
	/// </summary>
	internal static string FormatProjectDisplayName(string projectName, int projectId)
		=> projectName + " (ID " + projectId.ToString() + ")";

	/// <summary>
	/// Reads the cached validations on the UI thread instead of revalidating.
	/// </summary>
	private IReadOnlyList<ProjectItemValidation> GetCurrentValidations() => InvokeOnUiThread(() => _currentValidations);

	/// <summary>
	/// Delta protocol: a caller passing the current version gets changed false and no entries,
	/// while a null or different version gets the full list; e.g. known 4 with current 4 returns
	/// nothing, known 3 returns all. The current timer interval is reported in the metrics.
	/// </summary>
	private LocalFileIndexResponse GetFiles(long? knownVersion) => InvokeOnUiThread(() =>
		new LocalFileIndexResponse(
			_currentProjectId,
			_fileIndexVersion,
			knownVersion is null || knownVersion.Value != _fileIndexVersion,
			knownVersion is not null && knownVersion.Value == _fileIndexVersion
				? []
				: _fileEntries.ToArray(),
			_fileIndexProblem is null,
			new FileIndexMetrics(
				_fileIndexScanCount,
				_fileIndexFailedScanCount,
				_fileIndexSkippedScanCount,
				_fileIndexTotalDurationMilliseconds,
				_fileIndexLastDurationMilliseconds,
				_fileIndexMaximumDurationMilliseconds,
				_fileIndexLastCompletedUtc,
				_fileIndexFileCount,
				_fileIndexFolderCount,
				_fileIndexTimer.Interval),
			_fileIndexBasePath,
			_fileIndexBasePathComplete,
			_projectComplexity));

	/// <summary>
	/// Builds the index synchronously on the UI thread: Base-path tree, stored external item paths,
	/// then Focus external paths. The result is de-duplicated, sorted, stale Worklogs are marked,
	/// complexity scores are added after a complete Base scan, and it is published only when the
	/// fingerprint changes. Statistics and the timer interval are updated in finally whether or not
	/// the scan threw.
	/// </summary>
	private void RefreshFileIndex()
	{
		// A Base path that another project also uses stays locked out, as SetProjectContext left
		// it, until the conflict is corrected.
		if (_currentProjectId is null ||
			_settings.FindOtherProjectUsingBasePath(_currentProjectId.Value, _settings.GetProjectBasePath(_currentProjectId)) is not null)
		{
			return;
		}

		// A call arriving while a scan is running is counted as skipped rather than queued.
		if (_fileIndexScanInProgress)
		{
			_fileIndexSkippedScanCount++;
			return;
		}

		_fileIndexScanInProgress = true;
		var stopwatch = Stopwatch.StartNew();
		var basePath = _settings.GetProjectBasePath(_currentProjectId).Trim();
		try
		{
			var entries = new List<LocalFileEntry>();
			var problems = new List<string>();
			// Reset before scanning so a scan that fails or finds no Base folder leaves no stale
			// path or completeness flag.
			_fileIndexBasePath = null;
			_fileIndexBasePathComplete = false;

			if (!string.IsNullOrWhiteSpace(basePath))
			{
				if (Directory.Exists(basePath))
				{
					// The full Base path serves both as the root of the walk and as the base of
					// every RelativePath.
					_fileIndexBasePath = Path.GetFullPath(basePath);
					AddDirectoryTree(entries, _fileIndexBasePath, isExternal: false, _fileIndexBasePath, "Base path", problems);
					// Complete means the Base walk recorded no access or I/O problem; problems
					// from external paths, added afterwards, do not affect it.
					_fileIndexBasePathComplete = problems.Count == 0;
				}
				else
				{
					problems.Add($"The Base path for {_currentProjectName} is not available.");
				}
			}
			else
			{
				problems.Add($"The Base path for {_currentProjectName} is not configured.");
			}

			// Both external lists are scanned the same way; an overlap between them is removed by
			// the de-duplication below.
			foreach (var externalPath in _settings.GetProjectExternalPaths(_currentProjectId))
			{
				AddExternalPath(entries, externalPath, problems);
			}

			foreach (var externalPath in _settings.GetProjectFocusExternalPaths(_currentProjectId))
			{
				AddExternalPath(entries, externalPath, problems);
			}

			// DistinctBy keeps the first occurrence in scan order, so a path reached through both
			// the Base tree and an external path keeps its Base entry; entries are then sorted
			// Base first, by root name and relative path ignoring case, and MarkStaleNewest is
			// given today's date.
			var indexedEntries = WorklogFileClassifier.MarkStaleNewest(entries
				.DistinctBy(entry => (entry.FullPath.ToLowerInvariant(), entry.IsDirectory))
				.OrderBy(entry => entry.IsExternal)
				.ThenBy(entry => entry.RootName, StringComparer.OrdinalIgnoreCase)
				.ThenBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase)
				.ToArray(), DateTime.Today);
			// Complexity is computed only from a complete Base scan, so a partial scan carries no
			// weights.
			var complexity = _fileIndexBasePathComplete
				? ProjectComplexityCalculator.Calculate(indexedEntries, _settings.GetFileWeightSettings())
				: null;
			if (complexity is not null)
			{
				var documentBytes = complexity.Overall.DocumentBytes;
				// External entries keep no score. Folders take theirs from complexity.Folders,
				// looked up by relative path with backslashes; documents get a score from their
				// size against the overall document byte total; other files stay unscored.
				indexedEntries = indexedEntries.Select(entry =>
				{
					if (entry.IsExternal)
					{
						return entry;
					}
					if (entry.IsDirectory)
					{
						return complexity.Folders.TryGetValue(entry.RelativePath.Replace('/', '\\'), out var folder)
							? entry with { ComplexityScore = folder.Score, Complexity = folder }
							: entry;
					}
					return ProjectComplexityCalculator.IsDocument(entry.Name)
						? entry with { ComplexityScore = ProjectComplexityCalculator.CalculateFileScore(entry.SizeBytes, documentBytes) }
						: entry;
				}).ToArray();
			}
			// One line per entry with path, kind, stale flag, write-time ticks and size, plus the
			// Base path, completeness and the three file-weight settings, so a change in any of
			// these publishes a new version. Complexity scores themselves are not part of the
			// digest.
			var fingerprint = string.Join(
				"\n",
				indexedEntries.Select(entry => entry.FullPath + "|" + entry.IsDirectory + "|" +
					entry.IsStaleWorklog + "|" +
					entry.LastWriteUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
					entry.SizeBytes.ToString(CultureInfo.InvariantCulture))) + "\nbase|" + _fileIndexBasePath + "|" +
				_fileIndexBasePathComplete +
				"\nfileweight|" + _settings.FileWeightTargetDocumentCount + "|" + _settings.FileWeightTargetKilobytes + "|" + _settings.FileWeightCountPercent;
			// The first scan always publishes; later scans publish only when the digest differs.
			if (_fileIndexVersion == 0 || !string.Equals(_fileIndexFingerprint, fingerprint, StringComparison.Ordinal))
			{
				_fileEntries = indexedEntries;
				_fileIndexFingerprint = fingerprint;
				_fileIndexVersion++;
			}
			// Complexity, counts and problem text update on every successful scan, even when the
			// entries were not republished.
			_projectComplexity = complexity?.Overall;
			_documentReportScanUtc = complexity is null ? null : DateTime.UtcNow;
			_fileIndexFileCount = indexedEntries.Count(entry => !entry.IsDirectory);
			_fileIndexFolderCount = indexedEntries.Count(entry => entry.IsDirectory);
			_fileIndexExternalEntryCount = indexedEntries.Count(entry => entry.IsExternal);
			// Problems are joined with spaces into one message, or cleared to null when there were
			// none.
			SetFileIndexProblem(problems.Count == 0 ? null : string.Join(" ", problems));
		}
		catch (Exception ex)
		{
			// On an exception the previously published entries and version stay in place, but
			// completeness and complexity are cleared, so the document report becomes unavailable.
			_fileIndexFailedScanCount++;
			_fileIndexBasePathComplete = false;
			_projectComplexity = null;
			SetFileIndexProblem($"File scan failed: {ex.Message}");
		}
		finally
		{
			// Failed scans count toward scan totals and durations; the interval is re-evaluated
			// because the external count may have crossed the threshold.
			stopwatch.Stop();
			_fileIndexScanCount++;
			_fileIndexLastDurationMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
			_fileIndexTotalDurationMilliseconds += _fileIndexLastDurationMilliseconds;
			_fileIndexMaximumDurationMilliseconds = Math.Max(_fileIndexMaximumDurationMilliseconds, _fileIndexLastDurationMilliseconds);
			_fileIndexLastCompletedUtc = DateTime.UtcNow;
			_fileIndexScanInProgress = false;
			UpdateFileIndexTimerInterval();
		}
	}

	/// <summary>
	/// The fast period requires all three conditions: connected, a project set, and external
	/// entries at most 2000. E.g. connected with 500 external entries gives 5000 ms; disconnected
	/// gives 30000 ms. The interval is assigned only when it differs.
	/// </summary>
	private void UpdateFileIndexTimerInterval()
	{
		var interval = _webConnectionTracker.IsConnected &&
			_currentProjectId is not null &&
			_fileIndexExternalEntryCount <= LargeExternalIndexEntryThreshold
			? ConnectedFileIndexIntervalMilliseconds
			: IdleFileIndexIntervalMilliseconds;
		if (_fileIndexTimer.Interval != interval)
		{
			_fileIndexTimer.Interval = interval;
		}
	}

	/// <summary>
	/// An external folder gets its own root entry with an empty RelativePath, followed by its whole
	/// tree; an external file is added only when it is not a restricted type. A missing path or any
	/// exception becomes a problem message rather than stopping the scan.
	/// </summary>
	private void AddExternalPath(List<LocalFileEntry> entries, string externalPath, List<string> problems)
	{
		try
		{
			var fullPath = Path.GetFullPath(externalPath);
			if (Directory.Exists(fullPath))
			{
				entries.Add(new LocalFileEntry(
					fullPath,
					string.Empty,
					Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
					IsDirectory: true,
					IsExternal: true,
					fullPath,
					"External: " + fullPath,
					Directory.GetLastWriteTimeUtc(fullPath),
					false,
					0,
					null,
					null,
					null));
				AddDirectoryTree(entries, fullPath, isExternal: true, fullPath, "External: " + fullPath, problems);
			}
			else if (File.Exists(fullPath))
			{
				if (!IsDisallowedProjectPath(fullPath))
				{
					entries.Add(new LocalFileEntry(
						fullPath,
						Path.GetFileName(fullPath),
						Path.GetFileName(fullPath),
						IsDirectory: false,
						IsExternal: true,
						fullPath,
						"External file",
						File.GetLastWriteTimeUtc(fullPath),
						false,
						new FileInfo(fullPath).Length,
						null,
						null,
						null));
				}
			}
			else
			{
				problems.Add("An externally referenced path is not available: " + externalPath);
			}
		}
		catch (Exception ex)
		{
			problems.Add("Could not scan external path " + externalPath + ": " + ex.Message);
		}
	}

	/// <summary>
	/// Depth-first: each subfolder is added and then descended before the files of the current
	/// folder are added. Folders have size 0; files carry the restricted-open action name from
	/// RestrictedFileTypes.
	/// </summary>
	private static void AddDirectoryTree(List<LocalFileEntry> entries, string directoryPath, bool isExternal, string rootPath, string rootName, List<string> problems)
	{
		foreach (var childDirectory in EnumerateDirectoryEntries(directoryPath, directories: true, problems))
		{
			var fullPath = Path.GetFullPath(childDirectory);
			entries.Add(new LocalFileEntry(
				fullPath,
				Path.GetRelativePath(rootPath, fullPath),
				Path.GetFileName(fullPath),
				IsDirectory: true,
				isExternal,
				rootPath,
				rootName,
				Directory.GetLastWriteTimeUtc(fullPath),
				false,
				0,
				null,
				null,
				null));
			AddDirectoryTree(entries, fullPath, isExternal, rootPath, rootName, problems);
		}

		foreach (var childFile in EnumerateDirectoryEntries(directoryPath, directories: false, problems))
		{
			var fullPath = Path.GetFullPath(childFile);
			entries.Add(new LocalFileEntry(
				fullPath,
				Path.GetRelativePath(rootPath, fullPath),
				Path.GetFileName(fullPath),
				IsDirectory: false,
				isExternal,
				rootPath,
				rootName,
				File.GetLastWriteTimeUtc(fullPath),
				false,
				new FileInfo(fullPath).Length,
				null,
				null,
				RestrictedFileTypes.GetOpenActionName(fullPath)));
		}
	}

	/// <summary>
	/// Lists one level, sorted by name ignoring case, turning access and I/O errors into capped
	/// problem messages. An error caught when starting the enumeration ends the listing for that
	/// folder; an error reading one entry's attributes skips only that entry.
	/// </summary>
	private static IEnumerable<string> EnumerateDirectoryEntries(string directoryPath, bool directories, List<string> problems)
	{
		IEnumerable<string> entries;
		try
		{
			entries = directories
				? Directory.EnumerateDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly)
				: Directory.EnumerateFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
		}
		catch (UnauthorizedAccessException)
		{
			AddFileIndexProblem(problems, "Companion could not completely scan " + directoryPath + " because access was denied.");
			yield break;
		}
		catch (IOException ex)
		{
			AddFileIndexProblem(problems, "Companion could not completely scan " + directoryPath + ": " + ex.Message);
			yield break;
		}

		foreach (var entryPath in entries.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
		{
			FileAttributes attributes;
			try
			{
				// Attributes are read per entry so reparse-point folders can be left out of the
				// walk.
				attributes = File.GetAttributes(entryPath);
			}
			catch (UnauthorizedAccessException)
			{
				AddFileIndexProblem(problems, "Companion could not inspect an entry under " + directoryPath + " because access was denied.");
				continue;
			}
			catch (IOException ex)
			{
				AddFileIndexProblem(problems, "Companion could not inspect an entry under " + directoryPath + ": " + ex.Message);
				continue;
			}
			// NTFS junctions, Windows symbolic links, and other reparse points
			// may target paths outside the Base path. Folders of that kind are
			// not followed.
			if (directories && attributes.HasFlag(FileAttributes.ReparsePoint))
			{
				continue;
			}

			yield return entryPath;
		}
	}

	/// <summary>
	/// Caps the list at 10 messages plus one notice: the 11th problem adds the notice, and the 12th
	/// and later are dropped.
	/// </summary>
	private static void AddFileIndexProblem(List<string> problems, string message)
	{
		if (problems.Count < 10)
		{
			problems.Add(message);
		}
		else if (problems.Count == 10)
		{
			problems.Add("Additional file-scan problems were omitted.");
		}
	}

	/// <summary>
	/// The activity log is written only when the message changes, so a problem repeated by every
	/// rescan is logged once; clearing to null logs nothing.
	/// </summary>
	private void SetFileIndexProblem(string? message)
	{
		if (string.Equals(_fileIndexProblem, message, StringComparison.Ordinal))
		{
			return;
		}

		_fileIndexProblem = message;
		if (!string.IsNullOrEmpty(message))
		{
			ReportActivity(message);
		}
	}

	/// <summary>
	/// Validates every current item, logs Worklog validation changes, redraws Problems and reports
	/// missing internal items a complete scan could reconcile; that report repeats on each check
	/// while such items remain.
	/// </summary>
	private IReadOnlyList<ProjectItemValidation> CheckCurrentItems()
	{
		_currentValidations = _currentItems.Select(ValidateItem).ToArray();
		LogWorklogValidationChanges();
		RenderProblems();
		var reconcilableCount = _currentValidations.Count(validation =>
		{
			var item = _currentItems.FirstOrDefault(candidate => candidate.ProjectItemId == validation.ProjectItemId);
			return item is not null && IsReconcilableMissingInternalItem(validation, item);
		});
		if (reconcilableCount > 0)
		{
			ReportActivity($"Detected {reconcilableCount} obsolete internal database reference(s). Companion will confirm them with the next complete Base-path scan before cleanup.");
		}
		_lastCheckedValueLabel.Text = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
		return _currentValidations;
	}

	/// <summary>
	/// Checks in a fixed order and returns the first failure: the path resolves, it exists, a
	/// Worklog is not a folder, and the type is not restricted. Other items pass at that point; a
	/// Worklog must also be named with a valid date equal to today, e.g. yesterday's file returns
	/// stale_date.
	/// </summary>
	private ProjectItemValidation ValidateItem(ProjectItemRequest item)
	{
		var itemName = item.ItemName?.Trim() ?? string.Empty;
		var configuredPath = item.ItemPath?.Trim() ?? string.Empty;
		var isWorklog = string.Equals(itemName, "worklog", StringComparison.OrdinalIgnoreCase);
		var basePath = _settings.GetProjectBasePath(_currentProjectId).Trim();
		var resolvedPath = ProjectItemPathResolver.Resolve(configuredPath, basePath);
		if (resolvedPath is null)
		{
			// Tells a relative item path with no Base path configured apart from a path the
			// resolver rejected, with Worklog-specific wording for each.
			var reason = !Path.IsPathFullyQualified(configuredPath) && string.IsNullOrWhiteSpace(basePath)
				? isWorklog
					? "The Worklog path cannot be checked because this project's Base path is not configured"
					: "Base path is not configured"
				: isWorklog
					? "The stored Worklog path is invalid or outside this project's Base path"
					: "Path is invalid or outside the Base path";
			return new ProjectItemValidation(item.ProjectItemId, "invalid_path", reason, false, isWorklog);
		}

		if (!File.Exists(resolvedPath) && !Directory.Exists(resolvedPath))
		{
			var reason = isWorklog
				? "The stored Worklog path does not exist on this computer"
				: "Path does not exist";
			return new ProjectItemValidation(item.ProjectItemId, "missing", reason, false, isWorklog);
		}

		if (isWorklog && Directory.Exists(resolvedPath))
		{
			return new ProjectItemValidation(item.ProjectItemId, "not_file", "The stored Worklog path points to a folder; a Markdown file is required", false, true);
		}

		if (IsDisallowedProjectPath(resolvedPath))
		{
			return new ProjectItemValidation(item.ProjectItemId, "unsafe_type", "Executable and script paths are not allowed", false, isWorklog);
		}

		if (!isWorklog)
		{
			return new ProjectItemValidation(item.ProjectItemId, "valid", "Path is available", true, false);
		}

		var match = WorklogDatePattern.Match(Path.GetFileName(resolvedPath));
		// TryParseExact rejects impossible dates the regex lets through, e.g. a month of 13 or day
		// 31 in a 30-day month.
		if (!match.Success || !DateTime.TryParseExact(match.Groups["date"].Value, "yyyy_MM_dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var worklogDate))
		{
			return new ProjectItemValidation(item.ProjectItemId, "invalid_name", "The stored Worklog filename must use YYYY_MM_DD_work_log.md with a valid calendar date", false, true);
		}

		// Compared with the local date, so the Worklog becomes stale when this computer's clock
		// passes midnight.
		if (worklogDate.Date != DateTime.Today)
		{
			return new ProjectItemValidation(item.ProjectItemId, "stale_date", FormatStaleWorklogMessage(worklogDate, DateTime.Today), false, true);
		}

		return new ProjectItemValidation(item.ProjectItemId, "valid", "Today's Worklog is available", true, true);
	}

	/// <summary>
	/// Both dates use invariant yyyy-MM-dd, so the message reads the same under any culture.
	/// </summary>
	internal static string FormatStaleWorklogMessage(DateTime worklogDate, DateTime today)
	{
		return "The stored Worklog filename date is " + worklogDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
			"; this computer's current date is " + today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Writes a diagnostic entry per Worklog item only when project, status, message or path
	/// changed since the last check; the first check after start logs every Worklog item.
	/// </summary>
	private void LogWorklogValidationChanges()
	{
		var itemsById = _currentItems.ToDictionary(item => item.ProjectItemId);
		var currentIds = new HashSet<int>();
		foreach (var validation in _currentValidations.Where(validation => validation.IsWorklog))
		{
			currentIds.Add(validation.ProjectItemId);
			if (!itemsById.TryGetValue(validation.ProjectItemId, out var item))
			{
				continue;
			}

			var newState = string.Concat(_currentProjectId, "|", validation.Status, "|", validation.Message, "|", item.ItemPath);
			if (_worklogValidationStates.TryGetValue(validation.ProjectItemId, out var previousState) &&
				string.Equals(previousState, newState, StringComparison.Ordinal))
			{
				continue;
			}

			_worklogValidationStates[validation.ProjectItemId] = newState;
			WorklogDiagnostics.Write(
				"WorklogValidation",
				"validation",
				validation.IsValid ? "valid" : "invalid",
				_currentProjectId,
				validation.ProjectItemId,
				reason: validation.Status,
				filenameDate: TryGetWorklogFilenameDate(item.ItemPath),
				today: DateTime.Today,
				path: item.ItemPath);
		}

		// Remove deleted Worklog Project Items from the in-memory comparison
		// table so a later item with the same ID is validated as new.
		foreach (var obsoleteId in _worklogValidationStates.Keys.Where(id => !currentIds.Contains(id)).ToArray())
		{
			_worklogValidationStates.Remove(obsoleteId);
		}
	}

	/// <summary>
	/// Returns null for a null path, a name not matching the pattern, or an impossible date.
	/// </summary>
	private static DateTime? TryGetWorklogFilenameDate(string? path)
	{
		var match = WorklogDatePattern.Match(Path.GetFileName(path?.Trim() ?? string.Empty));
		return match.Success &&
			DateTime.TryParseExact(match.Groups["date"].Value, "yyyy_MM_dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var worklogDate)
			? worklogDate
			: null;
	}

	/// <summary>
	/// Lists invalid items except reconcilable missing ones, each as name and message with its path
	/// on the next line, blocks separated by a blank line; a validation with no matching item shows
	/// only its message.
	/// </summary>
	private void RenderProblems()
	{
		var itemsById = _currentItems.ToDictionary(item => item.ProjectItemId);
		var problems = _currentValidations
			.Where(validation => !validation.IsValid && (!itemsById.TryGetValue(validation.ProjectItemId, out var missingItem) || !IsReconcilableMissingInternalItem(validation, missingItem)))
			.Select(validation =>
			{
				if (!itemsById.TryGetValue(validation.ProjectItemId, out var item))
				{
					return validation.Message;
				}

				return $"{item.ItemName ?? "Project item"}: {validation.Message}{Environment.NewLine}{item.ItemPath ?? string.Empty}";
			})
			.ToArray();
		_problemsTextBox.Text = string.Join(Environment.NewLine + Environment.NewLine, problems);
	}

	/// <summary>
	/// True only for a "missing" item after a complete Base scan when its path resolves inside the
	/// scanned Base path. A relative path equal to "..", starting with ".." and a separator, or
	/// fully qualified (e.g. another drive) means outside. For base C:\P and item C:\P\a\b.txt the
	/// relative path is a\b.txt, so inside.
	/// </summary>
	private bool IsReconcilableMissingInternalItem(ProjectItemValidation validation, ProjectItemRequest item)
	{
		if (!string.Equals(validation.Status, "missing", StringComparison.Ordinal) ||
			!_fileIndexBasePathComplete ||
			string.IsNullOrWhiteSpace(_fileIndexBasePath))
		{
			return false;
		}

		var resolvedPath = ProjectItemPathResolver.Resolve(item.ItemPath?.Trim() ?? "", _fileIndexBasePath);
		if (resolvedPath is null)
		{
			return false;
		}

		try
		{
			var relative = Path.GetRelativePath(_fileIndexBasePath, resolvedPath);
			return !Path.IsPathFullyQualified(relative) &&
				!string.Equals(relative, "..", StringComparison.Ordinal) &&
				!relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
		}
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
		{
			return false;
		}
	}

	/// <summary>
	/// Server request to create today's Worklog for a tracked item: the item must be the current
	/// project's Worklog item with the same id and a path equal ignoring case, and the trimmed
	/// project name must match exactly. Each accept or reject is written to Worklog diagnostics.
	/// </summary>
	private WorklogOperationResult CreateTodayWorklog(CreateWorklogRequest request) => InvokeOnUiThread(() =>
	{
		WorklogDiagnostics.Write("WorklogCreation", "request_received", "started", _currentProjectId, request.ProjectItemId, request.IncidentId, today: DateTime.Today, path: request.ItemPath);
		var item = _currentItems.SingleOrDefault(item =>
			item.ProjectItemId == request.ProjectItemId &&
			string.Equals(item.ItemName?.Trim(), "worklog", StringComparison.OrdinalIgnoreCase));
		if (item is null || !string.Equals(item.ItemPath, request.ItemPath, StringComparison.OrdinalIgnoreCase))
		{
			WorklogDiagnostics.Write("WorklogCreation", "request_validation", "rejected", _currentProjectId, request.ProjectItemId, request.IncidentId, "worklog_item_mismatch", today: DateTime.Today, path: request.ItemPath);
			ReportActivity("A Worklog update was rejected because it does not match the current project.");
			return new WorklogOperationResult(false, false, "The requested Worklog is not part of the current project.");
		}

		if (!string.Equals(_currentProjectName, request.ProjectName?.Trim(), StringComparison.Ordinal))
		{
			WorklogDiagnostics.Write("WorklogCreation", "request_validation", "rejected", _currentProjectId, request.ProjectItemId, request.IncidentId, "project_name_mismatch", today: DateTime.Today, path: request.ItemPath);
			ReportActivity("A Worklog update was rejected because the project does not match the current project.");
			return new WorklogOperationResult(false, false, "The requested project does not match the project currently connected to the companion.");
		}

		return CreateTodayWorklogForItem(item, request.IncidentId);
	});

	/// <summary>
	/// Entry point starting from an indexed file: the project id must match, the path must be an
	/// index entry that TodayWorklogFile.IsEligible accepts, and the project must have exactly one
	/// Worklog item; Take(2) is enough to tell one from several.
	/// </summary>
	private WorklogOperationResult CreateTodayWorklogFromIndexedFile(IndexedFileRequest request) => InvokeOnUiThread(() =>
	{
		WorklogDiagnostics.Write("WorklogCreation", "request_received", "started", request.ProjectId, incidentId: request.IncidentId, today: DateTime.Today, path: request.FullPath);
		if (_currentProjectId is null || request.ProjectId != _currentProjectId)
		{
			WorklogDiagnostics.Write("WorklogCreation", "request_validation", "rejected", request.ProjectId, incidentId: request.IncidentId, reason: "project_context_mismatch", today: DateTime.Today, path: request.FullPath);
			return new WorklogOperationResult(false, false, "The requested project does not match the current project.");
		}

		var basePath = _settings.GetProjectBasePath(_currentProjectId);
		var fileEntry = _fileEntries.SingleOrDefault(entry =>
			TodayWorklogFile.IsEligible(entry, basePath) &&
			string.Equals(entry.FullPath, request.FullPath, StringComparison.OrdinalIgnoreCase));
		if (fileEntry is null)
		{
			WorklogDiagnostics.Write("WorklogCreation", "request_validation", "rejected", request.ProjectId, incidentId: request.IncidentId, reason: "invalid_indexed_worklog", today: DateTime.Today, path: request.FullPath);
			return new WorklogOperationResult(false, false, "Select an indexed dated Worklog directly inside this project's 100_Admin\\Worklogs folder.");
		}

		var projectWorklogs = _currentItems.Where(item => string.Equals(item.ItemName?.Trim(), "worklog", StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
		var worklog = projectWorklogs.Length == 1 ? projectWorklogs[0] : null;
		if (worklog is null)
		{
			WorklogDiagnostics.Write("WorklogCreation", "request_validation", "rejected", request.ProjectId, worklog?.ProjectItemId, request.IncidentId, "worklog_item_mismatch", TryGetWorklogFilenameDate(fileEntry.Name), DateTime.Today, request.FullPath);
			return new WorklogOperationResult(false, false, "Exactly one current Worklog Project Item is required.");
		}

		return CreateTodayWorklogForItem(worklog, request.IncidentId);
	});

	/// <summary>
	/// Ensure either creates today's file or reports that it already exists; I/O and access errors
	/// are logged and rethrown to the caller. On success the item's path becomes the returned one,
	/// then items are revalidated and the index rescanned so the new file appears.
	/// </summary>
	private WorklogOperationResult CreateTodayWorklogForItem(ProjectItemRequest worklog, string incidentId)
	{
		var today = DateTime.Today;
		WorklogOperationResult result;
		try
		{
			result = TodayWorklogFile.Ensure(_settings.GetProjectBasePath(_currentProjectId), _settings.TemplatePath, _currentProjectName, worklog.ProjectItemId, today);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			WorklogDiagnostics.Write("WorklogCreation", "local_file_creation", "failed", _currentProjectId, worklog.ProjectItemId, incidentId, "file_io_failed", today: today, exception: ex);
			throw;
		}
		WorklogDiagnostics.Write("WorklogCreation", "local_file_creation", result.Succeeded ? "succeeded" : "rejected", _currentProjectId, worklog.ProjectItemId, incidentId, result.Succeeded ? result.AlreadyExists ? "today_worklog_already_exists" : "today_worklog_created" : "today_worklog_unavailable", today: today, path: result.FullPath, alreadyExisted: result.AlreadyExists);
		if (result.Succeeded)
		{
			ReplaceCurrentItem(worklog with { ItemPath = result.ItemPath });
			CheckCurrentItems();
			RefreshFileIndex();
		}

		return result;
	}

	/// <summary>
	/// Replaces by ProjectItemId; an unknown id is ignored.
	/// </summary>
	private void ReplaceCurrentItem(ProjectItemRequest replacement)
	{
		var index = _currentItems.FindIndex(item => item.ProjectItemId == replacement.ProjectItemId);
		if (index >= 0)
		{
			_currentItems[index] = replacement;
		}
	}

	/// <summary>
	/// Iterator, so the Base path is read only when enumeration starts. Relative item paths are
	/// skipped; a fully qualified path is yielded only when it normalizes and does not lie within
	/// the Base path.
	/// </summary>
	private IEnumerable<string> GetExternalItemPaths(IEnumerable<ProjectItemRequest> items)
	{
		var basePath = _settings.GetProjectBasePath(_currentProjectId).Trim();
		var fullBasePath = ProjectItemPathResolver.TryGetFullPath(basePath);
		foreach (var item in items)
		{
			var path = item.ItemPath?.Trim() ?? string.Empty;
			if (!Path.IsPathFullyQualified(path))
			{
				continue;
			}

			var fullItemPath = ProjectItemPathResolver.TryGetFullPath(path);
			if (fullItemPath is not null && !ProjectItemPathResolver.IsWithinDirectory(fullItemPath, fullBasePath))
			{
				yield return fullItemPath;
			}
		}
	}

	/// <summary>
	/// Removes stored settings for a project the web app reports as deleted, saving and clearing
	/// the Base-path box if it is the current project; returns whether anything was removed.
	/// </summary>
	private bool RemoveProjectSettings(int projectId) => InvokeOnUiThread(() =>
	{
		var removed = _settings.RemoveProjectSettings(projectId);
		if (removed)
		{
			_settings.Save();
			if (_currentProjectId == projectId)
			{
				_basePathTextBox.Text = string.Empty;
			}

			ReportActivity("Removed local settings for deleted Project ID " + projectId.ToString(CultureInfo.InvariantCulture) + ".");
		}

		return removed;
	});

	/// <summary>
	/// The item comes from ProjectCommandGuard with ValidateItem as its check, and the non-null
	/// assertion on the resolved path depends on that guard having accepted it.
	/// </summary>
	private OpenPathResult OpenProjectItemPath(OpenPathRequest request) => InvokeOnUiThread(() =>
	{
		var (item, error) = ResolveValidTrackedItem(request);
		if (item is null)
		{
			return new OpenPathResult(false, error);
		}

		var resolvedPath = ProjectItemPathResolver.Resolve(item.ItemPath, _settings.GetProjectBasePath(_currentProjectId))!;
		try
		{
			// UseShellExecute opens the path with its default associated program.
			ShellDiagnostics.Launch(
				"open_project_item",
				resolvedPath,
				() => Process.Start(new ProcessStartInfo(resolvedPath) { UseShellExecute = true }));
			ReportActivity($"Opened {resolvedPath}");
			return new OpenPathResult(true, $"Opened {item.ItemName}.");
		}
		catch (Exception ex)
		{
			ReportActivity($"Could not open {resolvedPath}: {ex.Message}");
			return new OpenPathResult(false, "Windows could not open this path.");
		}
	});

	/// <summary>
	/// A file is selected in its Explorer folder via /select; a folder path is opened in Explorer.
	/// </summary>
	private OpenPathResult ExploreProjectItemPath(OpenPathRequest request) => InvokeOnUiThread(() =>
	{
		var (item, error) = ResolveValidTrackedItem(request);
		if (item is null)
		{
			return new OpenPathResult(false, error);
		}

		var resolvedPath = ProjectItemPathResolver.Resolve(item.ItemPath, _settings.GetProjectBasePath(_currentProjectId))!;
		try
		{
			if (File.Exists(resolvedPath))
			{
				ShellDiagnostics.Launch(
					"explore_project_item_file",
					resolvedPath,
					() => Process.Start("explorer.exe", $"/select,\"{resolvedPath}\""));
			}
			else
			{
				// Passing the folder path as an argv element avoids embedded-quote
				// command-line handling.
				var startInfo = new ProcessStartInfo
				{
					FileName = "explorer.exe",
					UseShellExecute = true,
					Verb = "open",
					WindowStyle = ProcessWindowStyle.Normal,
				};
				startInfo.ArgumentList.Add(resolvedPath);
				ShellDiagnostics.Launch(
					"explore_project_item_folder",
					resolvedPath,
					() => Process.Start(startInfo));
			}
			ReportActivity($"Explored {resolvedPath}");
			return new OpenPathResult(true, "Shown in Windows Explorer.");
		}
		catch (Exception ex)
		{
			ReportActivity($"Could not explore {resolvedPath}: {ex.Message}");
			return new OpenPathResult(false, "Windows Explorer could not show this path.");
		}
	});

	/// <summary>
	/// IndexedFileCommandGuard checks the request against the current project, the published index
	/// and the Focus external paths before Explorer is started.
	/// </summary>
	private OpenPathResult ExploreIndexedFilePath(IndexedFileRequest request) => InvokeOnUiThread(() =>
	{
		var (entry, error) = IndexedFileCommandGuard.Resolve(
			_currentProjectId,
			_fileEntries,
			request,
			_settings.GetProjectFocusExternalPaths(_currentProjectId));
		if (entry is null)
		{
			return new OpenPathResult(false, error);
		}

		try
		{
			ShellDiagnostics.Launch(
				"explore_indexed_file",
				entry.FullPath,
				() => Process.Start("explorer.exe", $"/select,\"{entry.FullPath}\""));
			ReportActivity($"Explored indexed file {entry.FullPath}");
			return new OpenPathResult(true, "Shown in Windows Explorer.");
		}
		catch (Exception ex)
		{
			ReportActivity($"Could not explore {entry.FullPath}: {ex.Message}");
			return new OpenPathResult(false, "Windows Explorer could not show this file.");
		}
	});

	/// <summary>
	/// The folder guard also receives the scanned Base path, not the stored one.
	/// </summary>
	private OpenPathResult ExploreIndexedFolderPath(IndexedFolderRequest request) => InvokeOnUiThread(() =>
	{
		var (entry, error) = IndexedFolderCommandGuard.Resolve(_currentProjectId, _fileEntries, request, _fileIndexBasePath);
		if (entry is null)
		{
			return new OpenPathResult(false, error);
		}

		try
		{
			// Passing the folder path as an argv element avoids embedded-quote
			// command-line handling.
			var startInfo = new ProcessStartInfo
			{
				FileName = "explorer.exe",
				UseShellExecute = true,
				Verb = "open",
				WindowStyle = ProcessWindowStyle.Normal,
			};
			startInfo.ArgumentList.Add(entry.FullPath);
			ShellDiagnostics.Launch("explore_indexed_folder", entry.FullPath, () => Process.Start(startInfo));
			ReportActivity($"Explored indexed folder {entry.FullPath}");
			return new OpenPathResult(true, "Opened in Windows Explorer.");
		}
		catch (Exception ex)
		{
			ReportActivity($"Could not explore {entry.FullPath}: {ex.Message}");
			return new OpenPathResult(false, "Windows Explorer could not open this folder.");
		}
	});

	/// <summary>
	/// Restricted types never reach the shell's default handler; they are routed to
	/// OpenRestrictedIndexedFile instead.
	/// </summary>
	private OpenPathResult OpenIndexedFilePath(IndexedFileRequest request) => InvokeOnUiThread(() =>
	{
		var (entry, error) = IndexedFileCommandGuard.Resolve(
			_currentProjectId,
			_fileEntries,
			request,
			_settings.GetProjectFocusExternalPaths(_currentProjectId));
		if (entry is null)
		{
			return new OpenPathResult(false, error);
		}

		var restrictedAction = RestrictedFileTypes.GetOpenAction(entry.FullPath);
		if (restrictedAction is not RestrictedOpenAction.None)
		{
			return OpenRestrictedIndexedFile(entry, restrictedAction);
		}

		try
		{
			ShellDiagnostics.Launch("open_indexed_file", entry.FullPath, () => Process.Start(new ProcessStartInfo(entry.FullPath) { UseShellExecute = true }));
			ReportActivity($"Opened indexed file {entry.FullPath}");
			return new OpenPathResult(true, $"Opened {entry.Name}.");
		}
		catch (Exception ex)
		{
			ReportActivity($"Could not open {entry.FullPath}: {ex.Message}");
			return new OpenPathResult(false, "Windows could not open this file.");
		}
	});

	/// <summary>
	/// The Notepad action opens the file as text with the path passed as its own argument; every
	/// other restricted action only selects the file in Explorer and never runs it.
	/// </summary>
	private OpenPathResult OpenRestrictedIndexedFile(LocalFileEntry entry, RestrictedOpenAction action)
	{
		try
		{
			if (action == RestrictedOpenAction.Notepad)
			{
				var startInfo = new ProcessStartInfo
				{
					FileName = RestrictedFileTypes.NotepadPath,
					UseShellExecute = false,
				};
				startInfo.ArgumentList.Add(entry.FullPath);
				ShellDiagnostics.Launch("open_restricted_notepad", entry.FullPath, () => Process.Start(startInfo));
				ReportActivity($"Opened script file as text {entry.FullPath}");
				return new OpenPathResult(true, $"Opened {entry.Name} as text in Notepad. It was not run.");
			}

			ShellDiagnostics.Launch(
				"explore_restricted_file",
				entry.FullPath,
				() => Process.Start("explorer.exe", $"/select,\"{entry.FullPath}\""));
			ReportActivity($"Showed program or shortcut file in Explorer {entry.FullPath}");
			return new OpenPathResult(
				true,
				$"{entry.Name} is a program or shortcut, so it was shown in Windows Explorer instead of run.");
		}
		catch (Exception ex)
		{
			ReportActivity($"Could not open {entry.FullPath}: {ex.Message}");
			return new OpenPathResult(false, "Windows could not show this file.");
		}
	}

	/// <summary>
	/// A report needs an active project, no transition, and complexity plus a timestamp from a
	/// complete scan; otherwise a placeholder naming the project is returned.
	/// </summary>
	private string GetProjectDocumentReport()
	{
		var projectLabel = _currentProjectId is { } projectId
			? FormatProjectDisplayName(_currentProjectName, projectId)
			: "No project connected";
		if (_projectTransitionInProgress || _currentProjectId is null || !_fileIndexBasePathComplete ||
			_projectComplexity is null || _documentReportScanUtc is null || string.IsNullOrWhiteSpace(_fileIndexBasePath))
		{
			return $"Project: {projectLabel}\r\n\r\nFile weight unavailable. Waiting for a complete Base scan of the active project.";
		}

		return ProjectDocumentReport.Build(
			projectLabel,
			_fileIndexBasePath,
			_projectComplexity,
			_fileEntries);
	}

	/// <summary>
	/// Opened modeless with this form as owner; a failure is logged and shown instead of thrown.
	/// </summary>
	private void OpenDiagnosticReport()
	{
		try
		{
			new DiagnosticReportForm().Show(this);
			ReportActivity("Opened the diagnostic report.");
		}
		catch (Exception ex)
		{
			ReportActivity($"Could not open the diagnostic report: {ex.Message}");
			MessageBox.Show(this, "Windows could not open the diagnostic report.", "Assist Companion", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	/// <summary>
	/// Picks one file for Focus in a modal dialog and rejects a missing or restricted file or one
	/// inside the Base path. After saving it rescans and returns the indexed entry, so a file the
	/// scan could not add reports failure although it stays stored; a cancelled dialog sets the
	/// second result flag.
	/// </summary>
	private ExternalFocusFileResult SelectExternalFocusFile(IndexedFileRequest request) => InvokeOnUiThread(() =>
	{
		if (_currentProjectId is null || request.ProjectId != _currentProjectId)
		{
			return new ExternalFocusFileResult(false, false, "The requested project is not connected to Companion.");
		}

		using var dialog = new OpenFileDialog
		{
			Title = "Add External Focus File",
			Filter = "All files (*.*)|*.*",
			CheckFileExists = true,
			Multiselect = false
		};
		if (dialog.ShowDialog(this) is not DialogResult.OK)
		{
			return new ExternalFocusFileResult(false, true, "No file was selected.");
		}

		var selected = Path.GetFullPath(dialog.FileName);
		if (!File.Exists(selected) || IsDisallowedProjectPath(selected))
		{
			return new ExternalFocusFileResult(false, false, "That file cannot be added to Focus.");
		}

		var basePath = ProjectItemPathResolver.TryGetFullPath(_settings.GetProjectBasePath(_currentProjectId));
		if (!string.IsNullOrWhiteSpace(basePath) && ProjectItemPathResolver.IsWithinDirectory(selected, basePath))
		{
			return new ExternalFocusFileResult(false, false, "That file is already inside the project Base path.");
		}

		if (_settings.AddProjectFocusExternalPath(_currentProjectId.Value, selected))
		{
			_settings.Save();
		}

		RefreshFileIndex();
		var entry = _fileEntries.FirstOrDefault(candidate =>
			candidate.IsExternal &&
			!candidate.IsDirectory &&
			string.Equals(candidate.FullPath, selected, StringComparison.OrdinalIgnoreCase));
		return entry is null
			? new ExternalFocusFileResult(false, false, "The selected file could not be indexed.")
			: new ExternalFocusFileResult(true, false, "External file added to Focus.", entry);
	});

	/// <summary>
	/// Removes the path if stored and saves only on change; the rescan runs and success is returned
	/// either way.
	/// </summary>
	private ExternalFocusFileResult RemoveExternalFocusFile(IndexedFileRequest request) => InvokeOnUiThread(() =>
	{
		if (_currentProjectId is null || request.ProjectId != _currentProjectId || string.IsNullOrWhiteSpace(request.FullPath))
		{
			return new ExternalFocusFileResult(false, false, "The requested project is not connected to Companion.");
		}

		if (_settings.RemoveProjectFocusExternalPath(_currentProjectId.Value, request.FullPath))
		{
			_settings.Save();
		}

		RefreshFileIndex();
		return new ExternalFocusFileResult(true, false, "External file removed from Focus.");
	});

	/// <summary>
	/// Same flow as the file variant, but a folder is rejected when it lies inside the Base path or
	/// contains it.
	/// </summary>
	private ExternalFocusFolderResult SelectExternalFocusFolder(IndexedFolderRequest request) => InvokeOnUiThread(() =>
	{
		if (_currentProjectId is null || request.ProjectId != _currentProjectId)
		{
			return new ExternalFocusFolderResult(false, false, "The requested project is not connected to Companion.");
		}

		using var dialog = new FolderBrowserDialog
		{
			Description = "Add External Focus Folder",
			UseDescriptionForTitle = true,
			ShowNewFolderButton = false
		};
		if (dialog.ShowDialog(this) is not DialogResult.OK)
		{
			return new ExternalFocusFolderResult(false, true, "No folder was selected.");
		}

		var selected = Path.GetFullPath(dialog.SelectedPath);
		if (!Directory.Exists(selected) || IsDisallowedProjectPath(selected))
		{
			return new ExternalFocusFolderResult(false, false, "That folder cannot be added to Focus.");
		}

		var basePath = ProjectItemPathResolver.TryGetFullPath(_settings.GetProjectBasePath(_currentProjectId));
		if (!string.IsNullOrWhiteSpace(basePath) &&
			(ProjectItemPathResolver.IsWithinDirectory(selected, basePath) ||
				ProjectItemPathResolver.IsWithinDirectory(basePath, selected)))
		{
			return new ExternalFocusFolderResult(false, false, "That folder overlaps the project Base path.");
		}

		if (_settings.AddProjectFocusExternalPath(_currentProjectId.Value, selected))
		{
			_settings.Save();
		}

		RefreshFileIndex();
		var entry = _fileEntries.FirstOrDefault(candidate =>
			candidate.IsExternal &&
			candidate.IsDirectory &&
			string.Equals(candidate.FullPath, selected, StringComparison.OrdinalIgnoreCase));
		return entry is null
			? new ExternalFocusFolderResult(false, false, "The selected folder could not be indexed.")
			: new ExternalFocusFolderResult(true, false, "External folder added to Focus.", entry);
	});
	/// <summary>
	/// File and folder renames share one flow; only the flag differs.
	/// </summary>
	private RenameProjectFolderResult RenameIndexedFile(RenameIndexedEntryRequest request)
		=> ExecuteIndexedRename(request, renameFolder: false);

	private RenameProjectFolderResult RenameIndexedFolder(RenameIndexedEntryRequest request)
		=> ExecuteIndexedRename(request, renameFolder: true);

	/// <summary>
	/// Refuses while any rename for this project is pending, and refuses a protected Worklog file
	/// or a folder holding one. The rename service then builds a plan; a plan touching tracked
	/// items is saved as pending before the disk rename, so ReconcilePendingFolderRenames can
	/// replay it later, and is removed again when the rename fails.
	/// </summary>
	private RenameProjectFolderResult ExecuteIndexedRename(RenameIndexedEntryRequest request, bool renameFolder) => InvokeOnUiThread(() =>
	{
		if (_currentProjectId is null || request.ProjectId != _currentProjectId)
		{
			return new RenameProjectFolderResult(false, "The requested project is not connected to the Companion.");
		}

		if (_settings.PendingFolderRenames.Any(operation => operation.ProjectId == _currentProjectId.Value))
		{
			return new RenameProjectFolderResult(false, "Resolve the pending path synchronization before renaming another file or folder.");
		}

		var basePath = _settings.GetProjectBasePath(_currentProjectId).Trim();
		var requestedPath = ProjectItemPathResolver.TryGetFullPath(request.FullPath);
		if (!renameFolder && WorklogPathPolicy.IsProtectedFile(requestedPath, basePath))
		{
			return new RenameProjectFolderResult(false, "Worklog filenames are managed automatically and cannot be renamed.");
		}
		if (renameFolder && requestedPath is not null && _fileEntries.Any(entry =>
			!entry.IsExternal && !entry.IsDirectory &&
			WorklogPathPolicy.IsProtectedFile(entry.FullPath, basePath) &&
			ProjectItemPathResolver.IsWithinDirectory(entry.FullPath, requestedPath)))
		{
			return new RenameProjectFolderResult(false, "Folders containing dated Worklog files cannot be renamed.");
		}
		var plan = renameFolder
			? IndexedEntryRenameService.CreateFolderPlan(
				_currentProjectId.Value,
				request,
				basePath,
				_currentItems,
				path => _fileEntries.Any(entry => !entry.IsExternal && entry.IsDirectory &&
					string.Equals(entry.FullPath, path, StringComparison.OrdinalIgnoreCase)))
			: IndexedEntryRenameService.CreateFilePlan(
				_currentProjectId.Value,
				request,
				basePath,
				_currentItems,
				path => _fileEntries.Any(entry => !entry.IsExternal && !entry.IsDirectory &&
					string.Equals(entry.FullPath, path, StringComparison.OrdinalIgnoreCase)),
				IsDisallowedProjectPath);
		if (!plan.Succeeded || plan.PendingSync is null)
		{
			return plan;
		}

		var pendingSync = plan.PendingSync;
		// With no tracked items nothing needs database synchronization, so the operation is never
		// stored.
		var hasTrackedItems = pendingSync.Items.Count > 0;
		if (hasTrackedItems)
		{
			_settings.PendingFolderRenames.Add(pendingSync);
			_settings.Save();
		}
		if (!ProjectFolderRenameService.ReconcileAndExecute(pendingSync, basePath))
		{
			if (hasTrackedItems)
			{
				_settings.PendingFolderRenames.Remove(pendingSync);
				_settings.Save();
			}
			return new RenameProjectFolderResult(false, pendingSync.Message ?? "The local path could not be renamed.");
		}

		if (hasTrackedItems)
		{
			// Saved again because ReconcileAndExecute may update the operation's status and
			// message, which the stored copy must reflect.
			_settings.Save();
			ApplyPendingFolderRename(pendingSync);
		}
		RefreshFileIndex();
		CheckCurrentItems();
		var entryKind = renameFolder ? "folder" : "file";
		ReportActivity($"Renamed the indexed {entryKind} to {pendingSync.NewFolderPath}.");
		return new RenameProjectFolderResult(
			true,
			hasTrackedItems
				? $"The local {entryKind} was renamed. Project Item path synchronization is pending."
				: $"The local {entryKind} was renamed.",
			pendingSync);
	});

	/// <summary>
	/// Renames or moves a tracked item's file: the old path must resolve to the tracked one, the
	/// item must not be in a pending folder rename, and dated Worklogs are refused. The move
	/// service gets predicates for indexed files and indexed folders, with the Base path itself
	/// counted as an existing folder.
	/// </summary>
	private MoveProjectItemResult MoveProjectItemPath(MoveProjectItemRequest request) => InvokeOnUiThread(() =>
	{
		if (_currentProjectId is null || request.ProjectId != _currentProjectId)
		{
			return new MoveProjectItemResult(false, "The requested project is not connected to the Companion.");
		}

		// Looked up before the pending check; a null item is rejected together with the path
		// checks below.
		var item = _currentItems.SingleOrDefault(candidate => candidate.ProjectItemId == request.ProjectItemId);
		if (_settings.PendingFolderRenames.Any(operation => operation.ProjectId == _currentProjectId.Value &&
			operation.Items.Any(update => update.ProjectItemId == request.ProjectItemId)))
		{
			return new MoveProjectItemResult(false, "Resolve the pending folder path synchronization before editing this Project Item path.");
		}

		var basePath = _settings.GetProjectBasePath(_currentProjectId).Trim();
		var trackedPath = ProjectItemPathResolver.Resolve(item?.ItemPath, basePath);
		var requestedOldPath = ProjectItemPathResolver.Resolve(request.OldItemPath, basePath);
		if (item is null || trackedPath is null || requestedOldPath is null || !string.Equals(trackedPath, requestedOldPath, StringComparison.OrdinalIgnoreCase))
		{
			return new MoveProjectItemResult(false, "The old path is not the tracked path for this Project Item.");
		}

		// Dated Worklog files stay outside the generic rename/move operation.
		if (WorklogPathPolicy.IsProtectedFile(trackedPath, basePath))
		{
			return new MoveProjectItemResult(false, "Dated Worklog files cannot be renamed or moved.");
		}

		var result = ProjectItemMoveService.Move(
			basePath,
			request.OldItemPath,
			request.NewItemPath,
			IsDisallowedProjectPath,
			path => _fileEntries.Any(entry => !entry.IsExternal && !entry.IsDirectory &&
				string.Equals(entry.FullPath, path, StringComparison.OrdinalIgnoreCase)),
			path => string.Equals(ProjectItemPathResolver.TryGetFullPath(basePath), ProjectItemPathResolver.TryGetFullPath(path), StringComparison.OrdinalIgnoreCase) ||
				_fileEntries.Any(entry => !entry.IsExternal && entry.IsDirectory &&
					string.Equals(entry.FullPath, path, StringComparison.OrdinalIgnoreCase)));
		if (!result.Succeeded || string.IsNullOrWhiteSpace(result.ItemPath))
		{
			ReportActivity("A Project Item file rename or move was rejected: " + result.Message);
			return result;
		}

		// Only the local item path is updated here; the result returned to the server carries the
		// new path.
		ReplaceCurrentItem(item with { ItemPath = result.ItemPath });
		RefreshFileIndex();
		CheckCurrentItems();
		ReportActivity("Renamed or moved the local Project Item file to " + result.ItemPath + ".");
		return result;
	});

	/// <summary>
	/// Folder rename requested for a tracked path; unlike ExecuteIndexedRename, the operation is
	/// always stored as pending before the disk rename and removed if that rename fails.
	/// </summary>
	private RenameProjectFolderResult RenameProjectFolder(RenameProjectFolderRequest request) => InvokeOnUiThread(() =>
	{
		if (_currentProjectId is null || request.ProjectId != _currentProjectId)
		{
			return new RenameProjectFolderResult(false, "The requested project is not connected to the Companion.");
		}

		if (_settings.PendingFolderRenames.Any(operation => operation.ProjectId == _currentProjectId.Value))
		{
			return new RenameProjectFolderResult(false, "Resolve the pending folder path synchronization before renaming another folder.");
		}

		var basePath = _settings.GetProjectBasePath(_currentProjectId).Trim();
		var plan = ProjectFolderRenameService.CreatePlan(
			_currentProjectId.Value,
			request,
			basePath,
			_currentItems,
			path => _fileEntries.Any(entry => !entry.IsExternal && !entry.IsDirectory &&
				string.Equals(entry.FullPath, path, StringComparison.OrdinalIgnoreCase)),
			path => _fileEntries.Any(entry => !entry.IsExternal && entry.IsDirectory &&
				string.Equals(entry.FullPath, path, StringComparison.OrdinalIgnoreCase)));
		if (!plan.Succeeded || plan.PendingSync is null)
		{
			return plan;
		}

		// The folder to rename is known only from the plan; it is refused when it holds an
		// indexed dated Worklog, as ExecuteIndexedRename refuses such a folder.
		var oldFolder = ProjectItemPathResolver.Resolve(plan.PendingSync.OldFolderPath, basePath)!;
		if (_fileEntries.Any(entry =>
			!entry.IsExternal && !entry.IsDirectory &&
			WorklogPathPolicy.IsProtectedFile(entry.FullPath, basePath) &&
			ProjectItemPathResolver.IsWithinDirectory(entry.FullPath, oldFolder)))
		{
			return new RenameProjectFolderResult(false, "Folders containing dated Worklog files cannot be renamed.");
		}

		var pendingSync = plan.PendingSync;
		_settings.PendingFolderRenames.Add(pendingSync);
		_settings.Save();
		if (!ProjectFolderRenameService.ReconcileAndExecute(pendingSync, basePath))
		{
			_settings.PendingFolderRenames.Remove(pendingSync);
			_settings.Save();
			return new RenameProjectFolderResult(false, pendingSync.Message ?? "The local folder could not be renamed.");
		}

		_settings.Save();
		ApplyPendingFolderRename(pendingSync);
		RefreshFileIndex();
		CheckCurrentItems();
		ReportActivity($"Renamed the local folder to {pendingSync.NewFolderPath}. Database path synchronization is pending.");
		return new RenameProjectFolderResult(
			true,
			"The local folder was renamed. Project Item path synchronization is pending.",
			pendingSync);
	});

	/// <summary>
	/// Idempotent: an unknown operation id is treated as already completed. Removing the operation
	/// unblocks further renames and moves for the project.
	/// </summary>
	private CompleteFolderRenameResult CompleteFolderRename(CompleteFolderRenameRequest request) => InvokeOnUiThread(() =>
	{
		if (_currentProjectId is null || request.ProjectId != _currentProjectId)
		{
			return new CompleteFolderRenameResult(false, "The requested project is not connected to the Companion.");
		}

		var operation = _settings.PendingFolderRenames.SingleOrDefault(operation =>
			operation.ProjectId == _currentProjectId.Value &&
			string.Equals(operation.OperationId, request.OperationId?.Trim(), StringComparison.Ordinal));
		if (operation is null)
		{
			return new CompleteFolderRenameResult(true, "The folder rename synchronization was already completed.");
		}

		_settings.PendingFolderRenames.Remove(operation);
		_settings.Save();
		ReportActivity($"Completed database synchronization for folder rename {operation.OperationId}.");
		return new CompleteFolderRenameResult(true, "Folder rename synchronization completed.");
	});

	/// <summary>
	/// Replays this project's pending renames oldest first, applying new paths to items whose
	/// rename completes, and saves and rescans only when some status or message changed. Every
	/// pending operation for the project is returned, completed or not, for the web app to
	/// synchronize.
	/// </summary>
	private IReadOnlyList<PendingFolderRename> ReconcilePendingFolderRenames(int projectId)
	{
		var operations = _settings.PendingFolderRenames
			.Where(operation => operation.ProjectId == projectId)
			.OrderBy(operation => operation.CreatedUtc)
			.ToList();
		var changed = false;
		foreach (var operation in operations)
		{
			var previousStatus = operation.Status;
			var previousMessage = operation.Message;
			if (ProjectFolderRenameService.ReconcileAndExecute(operation, _settings.GetProjectBasePath(projectId)))
			{
				ApplyPendingFolderRename(operation);
			}
			changed |= !string.Equals(previousStatus, operation.Status, StringComparison.Ordinal) ||
				!string.Equals(previousMessage, operation.Message, StringComparison.Ordinal);
		}

		if (changed)
		{
			_settings.Save();
			RefreshFileIndex();
		}

		return operations;
	}

	/// <summary>
	/// An item is updated only when its trimmed path equals the expected old path or already equals
	/// the new one, so an item whose path changed elsewhere keeps it.
	/// </summary>
	private void ApplyPendingFolderRename(PendingFolderRename operation)
	{
		foreach (var update in operation.Items)
		{
			var item = _currentItems.SingleOrDefault(candidate => candidate.ProjectItemId == update.ProjectItemId);
			if (item is not null && (string.Equals(item.ItemPath?.Trim(), update.ExpectedItemPath, StringComparison.Ordinal) || string.Equals(item.ItemPath?.Trim(), update.ItemPath, StringComparison.Ordinal)))
			{
				ReplaceCurrentItem(item with { ItemPath = update.ItemPath });
			}
		}
	}

	/// <summary>
	/// Wraps ProjectCommandGuard with the current project, items and ValidateItem; returns either
	/// an item or an error message.
	/// </summary>
	private (ProjectItemRequest? Item, string? Error) ResolveValidTrackedItem(OpenPathRequest request)
	{
		return ProjectCommandGuard.Resolve(_currentProjectId, _currentItems, request, ValidateItem);
	}

	/// <summary>
	/// One definition of restricted paths shared by validation, scanning, Focus selection and the
	/// rename and move services.
	/// </summary>
	private static bool IsDisallowedProjectPath(string path) => RestrictedFileTypes.IsRestricted(path);

	/// <summary>
	/// Disables the button for the whole run so checks cannot overlap. After approval the verified
	/// installer is started and Application.Exit is posted, letting this handler finish first.
	/// Errors update the label and log, and show a message box only for a manual check.
	/// </summary>
	private async Task CheckForUpdatesAsync(bool showNoUpdateMessage)
	{
		_checkForUpdatesButton.Enabled = false;
		_updateValueLabel.Text = "Checking for updates…";
		try
		{
			var update = await _updateService.CheckForUpdateAsync();
			if (update is null)
			{
				_updateValueLabel.Text = "Version " + _updateService.CurrentVersion + " is up to date";
				if (showNoUpdateMessage)
				{
					MessageBox.Show(this, "Assist Companion is up to date.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}

				return;
			}

			_updateValueLabel.Text = "Version " + update.Version + " is available";
			var releaseNotes = string.IsNullOrWhiteSpace(update.ReleaseNotes) ? string.Empty : "\n\n" + update.ReleaseNotes.Trim();
			var approved = MessageBox.Show(
				this,
				"Download and install Assist Companion " + update.Version + " now? The app will restart." + releaseNotes,
				Text,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Information) == DialogResult.Yes;
			if (!approved)
			{
				return;
			}

			_updateValueLabel.Text = "Downloading update…";
			var installerPath = await _updateService.DownloadAndVerifyAsync(update);
			_updateValueLabel.Text = "Installing update…";
			_updateService.StartInstaller(installerPath);
			ReportActivity("A verified Companion update was downloaded. Restarting to install it.");
			BeginInvoke(new Action(Application.Exit));
		}
		catch (Exception ex)
		{
			_updateValueLabel.Text = "Could not check for updates";
			ReportActivity("Update check failed: " + ex.Message);
			if (showNoUpdateMessage)
			{
				MessageBox.Show(this, "Assist Companion could not check for updates.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
		finally
		{
			if (!IsDisposed)
			{
				_checkForUpdatesButton.Enabled = true;
			}
		}
	}

	/// <summary>
	/// Callable from any thread: off the UI thread it reposts itself with BeginInvoke and returns
	/// at once, so log lines may appear after the caller continues.
	/// </summary>
	private void ReportActivity(string message)
	{
		if (InvokeRequired)
		{
			BeginInvoke(ReportActivity, message);
			return;
		}

		_activityTextBox.AppendText($"[{DateTime.Now:t}] {message}{Environment.NewLine}");
	}

	/// <summary>
	/// Runs the callback directly on the UI thread, else blocks on Invoke until the UI thread has
	/// run it and returns its value.
	/// </summary>
	private T InvokeOnUiThread<T>(Func<T> callback) => InvokeRequired ? (T)Invoke(callback) : callback();

	/// <summary>
	/// Disposes the container and with it the tooltip and the designer timers; the server and
	/// transition timer are disposed in OnFormClosed.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			components?.Dispose();
		}

		base.Dispose(disposing);
	}

	/// <summary>
	/// Builds every control in code; layout is suspended while properties are set and resumed at
	/// the end so the form lays out once.
	/// </summary>
	private void InitializeComponent()
	{
		components = new Container();
		_templateGroupBox = new GroupBox();
		_templatePathTextBox = new TextBox();
		_browseTemplateButton = new Button();
		_saveTemplateButton = new Button();
		_connectionGroupBox = new GroupBox();
		_connectionLabel = new Label();
		_connectionValueLabel = new Label();
		_projectLabel = new Label();
		_projectValueLabel = new Label();
		_projectDocumentReportButton = new Button();
		_lastCheckedLabel = new Label();
		_lastCheckedValueLabel = new Label();
		_pairingLabel = new Label();
		_pairingValueLabel = new Label();
		_pairingRequestLabel = new Label();
		_pairingRequestValueLabel = new Label();
		_approvePairingButton = new Button();
		_denyPairingButton = new Button();
		_resetPairingButton = new Button();
		_rootLabel = new Label();
		_basePathTextBox = new TextBox();
		_browseBasePathButton = new Button();
		_saveBasePathButton = new Button();
		_updateValueLabel = new Label();
		_fileWeightSettingsButton = new Button();
		_openDiagnosticLogButton = new Button();
		_checkForUpdatesButton = new Button();
		_problemsGroupBox = new GroupBox();
		_problemsTextBox = new TextBox();
		_activityGroupBox = new GroupBox();
		_activityTextBox = new TextBox();
		_pathValidationToolTip = new ToolTip(components);
		_checkTimer = new System.Windows.Forms.Timer(components);
		_fileIndexTimer = new System.Windows.Forms.Timer(components);
		_connectionTimer = new System.Windows.Forms.Timer(components);
		_templateGroupBox.SuspendLayout();
		_connectionGroupBox.SuspendLayout();
		_problemsGroupBox.SuspendLayout();
		_activityGroupBox.SuspendLayout();
		SuspendLayout();
		//
		// _templateGroupBox
		//
		_templateGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_templateGroupBox.Controls.Add(_templatePathTextBox);
		_templateGroupBox.Controls.Add(_browseTemplateButton);
		_templateGroupBox.Controls.Add(_saveTemplateButton);
		_templateGroupBox.Location = new Point(15, 15);
		_templateGroupBox.Name = "_templateGroupBox";
		_templateGroupBox.Padding = new Padding(10);
		_templateGroupBox.Size = new Size(826, 67);
		_templateGroupBox.TabIndex = 0;
		_templateGroupBox.TabStop = false;
		_templateGroupBox.Text = "Worklog template";
		//
		// _templatePathTextBox
		//
		_templatePathTextBox.AccessibleName = "Worklog template file path";
		_templatePathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_templatePathTextBox.Location = new Point(13, 28);
		_templatePathTextBox.Name = "_templatePathTextBox";
		_templatePathTextBox.Size = new Size(634, 23);
		_templatePathTextBox.TabIndex = 0;
		//
		// _browseTemplateButton
		//
		_browseTemplateButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		_browseTemplateButton.Location = new Point(653, 27);
		_browseTemplateButton.Name = "_browseTemplateButton";
		_browseTemplateButton.Size = new Size(75, 25);
		_browseTemplateButton.TabIndex = 1;
		_browseTemplateButton.Text = "Browse…";
		_browseTemplateButton.UseVisualStyleBackColor = true;
		//
		// _saveTemplateButton
		//
		_saveTemplateButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		_saveTemplateButton.Location = new Point(734, 27);
		_saveTemplateButton.Name = "_saveTemplateButton";
		_saveTemplateButton.Size = new Size(75, 25);
		_saveTemplateButton.TabIndex = 2;
		_saveTemplateButton.Text = "Save";
		_saveTemplateButton.UseVisualStyleBackColor = true;
		//
		// _connectionGroupBox
		//
		_connectionGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_connectionGroupBox.Controls.Add(_connectionLabel);
		_connectionGroupBox.Controls.Add(_connectionValueLabel);
		_connectionGroupBox.Controls.Add(_projectLabel);
		_connectionGroupBox.Controls.Add(_projectValueLabel);
		_connectionGroupBox.Controls.Add(_projectDocumentReportButton);
		_connectionGroupBox.Controls.Add(_lastCheckedLabel);
		_connectionGroupBox.Controls.Add(_lastCheckedValueLabel);
		_connectionGroupBox.Controls.Add(_pairingLabel);
		_connectionGroupBox.Controls.Add(_pairingValueLabel);
		_connectionGroupBox.Controls.Add(_pairingRequestLabel);
		_connectionGroupBox.Controls.Add(_pairingRequestValueLabel);
		_connectionGroupBox.Controls.Add(_approvePairingButton);
		_connectionGroupBox.Controls.Add(_denyPairingButton);
		_connectionGroupBox.Controls.Add(_resetPairingButton);
		_connectionGroupBox.Location = new Point(15, 88);
		_connectionGroupBox.Name = "_connectionGroupBox";
		_connectionGroupBox.Padding = new Padding(2, 8, 2, 2);
		_connectionGroupBox.Size = new Size(826, 136);
		_connectionGroupBox.TabIndex = 1;
		_connectionGroupBox.TabStop = false;
		_connectionGroupBox.Text = "Web app connection";
		//
		// _connectionLabel
		//
		_connectionLabel.Font = new Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
		_connectionLabel.Location = new Point(10, 29);
		_connectionLabel.Name = "_connectionLabel";
		_connectionLabel.Size = new Size(118, 15);
		_connectionLabel.TabIndex = 0;
		_connectionLabel.Text = "Connection:";
		_connectionLabel.TextAlign = ContentAlignment.MiddleRight;
		//
		// _connectionValueLabel
		//
		_connectionValueLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_connectionValueLabel.Location = new Point(134, 25);
		_connectionValueLabel.Name = "_connectionValueLabel";
		_connectionValueLabel.Size = new Size(681, 19);
		_connectionValueLabel.TabIndex = 1;
		_connectionValueLabel.Text = "Waiting";
		_connectionValueLabel.TextAlign = ContentAlignment.MiddleLeft;
		//
		// _projectLabel
		//
		_projectLabel.Font = new Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
		_projectLabel.Location = new Point(10, 48);
		_projectLabel.Name = "_projectLabel";
		_projectLabel.Size = new Size(116, 15);
		_projectLabel.TabIndex = 2;
		_projectLabel.Text = "Current project:";
		_projectLabel.TextAlign = ContentAlignment.MiddleRight;
		//
		// _projectValueLabel
		//
		_projectValueLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_projectValueLabel.Location = new Point(134, 46);
		_projectValueLabel.Name = "_projectValueLabel";
		_projectValueLabel.Size = new Size(472, 19);
		_projectValueLabel.Padding = new Padding(4, 0, 4, 0);
		_projectValueLabel.AutoEllipsis = true;
		_projectValueLabel.TabIndex = 3;
		_projectValueLabel.Text = "No project connected";
		_projectValueLabel.TextAlign = ContentAlignment.MiddleLeft;
		//
		// _projectDocumentReportButton
		//
		_projectDocumentReportButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		_projectDocumentReportButton.Location = new Point(612, 44);
		_projectDocumentReportButton.Size = new Size(203, 25);
		_projectDocumentReportButton.Text = "Project Document Report";
		_projectDocumentReportButton.AccessibleName = "Project Document Report";
		_projectDocumentReportButton.TabIndex = 4;
		//
		// _lastCheckedLabel
		//
		_lastCheckedLabel.Font = new Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
		_lastCheckedLabel.Location = new Point(10, 68);
		_lastCheckedLabel.Name = "_lastCheckedLabel";
		_lastCheckedLabel.Size = new Size(116, 15);
		_lastCheckedLabel.TabIndex = 4;
		_lastCheckedLabel.Text = "Last checked:";
		_lastCheckedLabel.TextAlign = ContentAlignment.MiddleRight;
		//
		// _lastCheckedValueLabel
		//
		_lastCheckedValueLabel.Location = new Point(133, 68);
		_lastCheckedValueLabel.Name = "_lastCheckedValueLabel";
		_lastCheckedValueLabel.Size = new Size(195, 19);
		_lastCheckedValueLabel.TabIndex = 5;
		_lastCheckedValueLabel.Text = "Not checked yet";
		_lastCheckedValueLabel.TextAlign = ContentAlignment.MiddleLeft;
		//
		// _pairingLabel
		//
		_pairingLabel.Font = new Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
		_pairingLabel.Location = new Point(10, 89);
		_pairingLabel.Name = "_pairingLabel";
		_pairingLabel.Size = new Size(116, 15);
		_pairingLabel.TabIndex = 6;
		_pairingLabel.Text = "Pairing:";
		_pairingLabel.TextAlign = ContentAlignment.MiddleRight;
		//
		// _pairingValueLabel
		//
		_pairingValueLabel.Location = new Point(133, 89);
		_pairingValueLabel.Name = "_pairingValueLabel";
		_pairingValueLabel.Size = new Size(163, 19);
		_pairingValueLabel.TabIndex = 7;
		_pairingValueLabel.Text = "Not paired";
		_pairingValueLabel.TextAlign = ContentAlignment.MiddleLeft;
		//
		// _pairingRequestLabel
		//
		_pairingRequestLabel.Font = new Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
		_pairingRequestLabel.Location = new Point(10, 111);
		_pairingRequestLabel.Name = "_pairingRequestLabel";
		_pairingRequestLabel.Size = new Size(116, 15);
		_pairingRequestLabel.TabIndex = 8;
		_pairingRequestLabel.Text = "Connection request:";
		_pairingRequestLabel.TextAlign = ContentAlignment.MiddleRight;
		//
		// _pairingRequestValueLabel
		//
		_pairingRequestValueLabel.Location = new Point(133, 111);
		_pairingRequestValueLabel.Name = "_pairingRequestValueLabel";
		_pairingRequestValueLabel.Size = new Size(70, 19);
		_pairingRequestValueLabel.TabIndex = 9;
		_pairingRequestValueLabel.Text = "No request";
		_pairingRequestValueLabel.TextAlign = ContentAlignment.MiddleLeft;
		//
		// _approvePairingButton
		//
		_approvePairingButton.AutoSize = true;
		_approvePairingButton.Location = new Point(211, 104);
		_approvePairingButton.Name = "_approvePairingButton";
		_approvePairingButton.Size = new Size(75, 25);
		_approvePairingButton.TabIndex = 10;
		_approvePairingButton.Text = "Allow";
		_approvePairingButton.UseVisualStyleBackColor = true;
		//
		// _denyPairingButton
		//
		_denyPairingButton.AutoSize = true;
		_denyPairingButton.Location = new Point(292, 104);
		_denyPairingButton.Name = "_denyPairingButton";
		_denyPairingButton.Size = new Size(75, 25);
		_denyPairingButton.TabIndex = 11;
		_denyPairingButton.Text = "Deny";
		_denyPairingButton.UseVisualStyleBackColor = true;
		//
		// _resetPairingButton
		//
		_resetPairingButton.AutoSize = true;
		_resetPairingButton.Location = new Point(373, 104);
		_resetPairingButton.Name = "_resetPairingButton";
		_resetPairingButton.Size = new Size(85, 25);
		_resetPairingButton.TabIndex = 12;
		_resetPairingButton.Text = "Reset pairing";
		_resetPairingButton.UseVisualStyleBackColor = true;
		//
		// _rootLabel
		//
		_rootLabel.Location = new Point(15, 237);
		_rootLabel.Name = "_rootLabel";
		_rootLabel.Size = new Size(38, 15);
		_rootLabel.TabIndex = 2;
		_rootLabel.Text = "Root: ";
		_rootLabel.TextAlign = ContentAlignment.MiddleRight;
		//
		// _basePathTextBox
		//
		_basePathTextBox.AccessibleName = "Base path for current project";
		_basePathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_basePathTextBox.Location = new Point(59, 233);
		_basePathTextBox.Name = "_basePathTextBox";
		_basePathTextBox.Size = new Size(620, 23);
		_basePathTextBox.TabIndex = 3;
		//
		// _browseBasePathButton
		//
		_browseBasePathButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		_browseBasePathButton.Location = new Point(685, 232);
		_browseBasePathButton.Name = "_browseBasePathButton";
		_browseBasePathButton.Size = new Size(75, 25);
		_browseBasePathButton.TabIndex = 4;
		_browseBasePathButton.Text = "Browse…";
		_browseBasePathButton.UseVisualStyleBackColor = true;
		//
		// _saveBasePathButton
		//
		_saveBasePathButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		_saveBasePathButton.Location = new Point(766, 232);
		_saveBasePathButton.Name = "_saveBasePathButton";
		_saveBasePathButton.Size = new Size(75, 25);
		_saveBasePathButton.TabIndex = 5;
		_saveBasePathButton.Text = "Save";
		_saveBasePathButton.UseVisualStyleBackColor = true;
		//
		// _updateValueLabel
		//
		_updateValueLabel.AutoSize = true;
		_updateValueLabel.Location = new Point(15, 270);
		_updateValueLabel.Name = "_updateValueLabel";
		_updateValueLabel.Size = new Size(45, 15);
		_updateValueLabel.TabIndex = 6;
		_updateValueLabel.Text = "Version";
		//
		// _fileWeightSettingsButton
		//
		_fileWeightSettingsButton.Location = new Point(300, 264);
		_fileWeightSettingsButton.Name = "_fileWeightSettingsButton";
		_fileWeightSettingsButton.Size = new Size(160, 25);
		_fileWeightSettingsButton.TabIndex = 7;
		_fileWeightSettingsButton.Text = "File weight settings…";
		_fileWeightSettingsButton.AccessibleName = "File weight settings";
		_fileWeightSettingsButton.UseVisualStyleBackColor = true;
		//
		// _openDiagnosticLogButton
		//
		_openDiagnosticLogButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		_openDiagnosticLogButton.Location = new Point(579, 264);
		_openDiagnosticLogButton.Name = "_openDiagnosticLogButton";
		_openDiagnosticLogButton.Size = new Size(143, 25);
		_openDiagnosticLogButton.TabIndex = 8;
		_openDiagnosticLogButton.Text = "Open diagnostic log";
		_openDiagnosticLogButton.UseVisualStyleBackColor = true;
		//
		// _checkForUpdatesButton
		//
		_checkForUpdatesButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		_checkForUpdatesButton.Location = new Point(728, 264);
		_checkForUpdatesButton.Name = "_checkForUpdatesButton";
		_checkForUpdatesButton.Size = new Size(113, 25);
		_checkForUpdatesButton.TabIndex = 9;
		_checkForUpdatesButton.Text = "Check for updates";
		_checkForUpdatesButton.UseVisualStyleBackColor = true;
		//
		// _problemsGroupBox
		//
		_problemsGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_problemsGroupBox.Controls.Add(_problemsTextBox);
		_problemsGroupBox.Location = new Point(15, 296);
		_problemsGroupBox.Name = "_problemsGroupBox";
		_problemsGroupBox.Padding = new Padding(6, 0, 0, 4);
		_problemsGroupBox.Size = new Size(826, 94);
		_problemsGroupBox.TabIndex = 10;
		_problemsGroupBox.TabStop = false;
		_problemsGroupBox.Text = "Problems";
		//
		// _problemsTextBox
		//
		_problemsTextBox.BackColor = Color.White;
		_problemsTextBox.Dock = DockStyle.Fill;
		_problemsTextBox.Font = new Font("Cascadia Code", 9.75F, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, 0);
		_problemsTextBox.ForeColor = Color.Maroon;
		_problemsTextBox.Location = new Point(6, 16);
		_problemsTextBox.Multiline = true;
		_problemsTextBox.Name = "_problemsTextBox";
		_problemsTextBox.ReadOnly = true;
		_problemsTextBox.ScrollBars = ScrollBars.Vertical;
		_problemsTextBox.Size = new Size(820, 74);
		_problemsTextBox.TabIndex = 0;
		_problemsTextBox.Text = "Problems: ";
		//
		// _activityGroupBox
		//
		_activityGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		_activityGroupBox.Controls.Add(_activityTextBox);
		_activityGroupBox.Location = new Point(15, 400);
		_activityGroupBox.Name = "_activityGroupBox";
		_activityGroupBox.Padding = new Padding(1, 5, 1, 1);
		_activityGroupBox.Size = new Size(826, 130);
		_activityGroupBox.TabIndex = 11;
		_activityGroupBox.TabStop = false;
		_activityGroupBox.Text = "Activity";
		//
		// _activityTextBox
		//
		_activityTextBox.BackColor = Color.White;
		_activityTextBox.Dock = DockStyle.Fill;
		_activityTextBox.Font = new Font("Cascadia Code", 9.75F, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, 0);
		_activityTextBox.Location = new Point(1, 21);
		_activityTextBox.Multiline = true;
		_activityTextBox.Name = "_activityTextBox";
		_activityTextBox.ReadOnly = true;
		_activityTextBox.ScrollBars = ScrollBars.Vertical;
		_activityTextBox.Size = new Size(824, 108);
		_activityTextBox.TabIndex = 0;
		_activityTextBox.Text = "Activity";
		//
		// MainForm
		//
		AutoScaleDimensions = new SizeF(7F, 15F);
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new Size(856, 536);
		Controls.Add(_templateGroupBox);
		Controls.Add(_connectionGroupBox);
		Controls.Add(_rootLabel);
		Controls.Add(_basePathTextBox);
		Controls.Add(_browseBasePathButton);
		Controls.Add(_saveBasePathButton);
		Controls.Add(_updateValueLabel);
		Controls.Add(_fileWeightSettingsButton);
		Controls.Add(_openDiagnosticLogButton);
		Controls.Add(_checkForUpdatesButton);
		Controls.Add(_problemsGroupBox);
		Controls.Add(_activityGroupBox);
		Font = new Font("Segoe UI", 9F);
		MinimumSize = new Size(760, 520);
		Name = "MainForm";
		StartPosition = FormStartPosition.CenterScreen;
		Text = "Assist Companion";
		_templateGroupBox.ResumeLayout(false);
		_templateGroupBox.PerformLayout();
		_connectionGroupBox.ResumeLayout(false);
		_connectionGroupBox.PerformLayout();
		_problemsGroupBox.ResumeLayout(false);
		_problemsGroupBox.PerformLayout();
		_activityGroupBox.ResumeLayout(false);
		_activityGroupBox.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}

}
