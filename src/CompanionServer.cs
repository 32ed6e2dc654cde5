/*
 * Runs a small HTTP server on a loopback address that lets one allowed browser origin drive local
 * desktop operations through delegates supplied by the host. Start registers the prefix and
 * launches a background accept loop, and each accepted request gets its own task in
 * HandleRequestAsync. That method applies the gates in a fixed order (origin, CORS preflight,
 * health, rate limit, pairing, pairing token) and then routes by HTTP method and path. Every /api/
 * route not handled before the context gate also needs the client id, context token and project id
 * that a successful /api/project-context call registered with the coordinator. Responses are JSON
 * written by WriteJsonAsync, which also closes the response. Dispose cancels and closes the
 * listener so the accept loop ends.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Assist_Companion;

/// <summary>
/// Owns no project logic of its own: each route checks its input, calls one injected delegate, and
/// maps the result to a status code, usually 200 on Succeeded and 400 otherwise.
/// </summary>
internal sealed class CompanionServer : IDisposable
{
    /// <summary>
    /// Default listener prefix, used when the constructor gets no endpoint. HttpListener prefixes
    /// must end with a slash.
    /// </summary>
    public const string Endpoint = "http://127.0.0.1:48173/";
    /// <summary>
    /// The only Origin header value accepted, compared by exact ordinal match. The same value is
    /// echoed in the CORS allow-origin header.
    /// </summary>
    private const string AllowedOrigin = "https://assist.synefen.net";
    /// <summary>
    /// Host callbacks, one per route or route pair. They are called on request tasks, so they can
    /// run concurrently with each other and with the host.
    /// </summary>
    private readonly Func<ProjectContextRequest, ProjectContextResult> _setProjectContext;
    private readonly Func<IReadOnlyList<ProjectItemValidation>> _getStatus;
    private readonly Func<long?, LocalFileIndexResponse> _getFiles;
    private readonly Func<CreateWorklogRequest, WorklogOperationResult> _createWorklog;
    private readonly Func<IndexedFileRequest, WorklogOperationResult> _createIndexedWorklog;
    private readonly Func<OpenPathRequest, OpenPathResult> _openPath;
    private readonly Func<OpenPathRequest, OpenPathResult> _explorePath;
    private readonly Func<IndexedFileRequest, OpenPathResult> _openIndexedFile;
    private readonly Func<IndexedFileRequest, OpenPathResult> _exploreIndexedFile;
    private readonly Func<IndexedFolderRequest, OpenPathResult> _exploreIndexedFolder;
    private readonly Func<IndexedFileRequest, ExternalFocusFileResult> _selectExternalFocusFile;
    private readonly Func<IndexedFolderRequest, ExternalFocusFolderResult> _selectExternalFocusFolder;
    private readonly Func<IndexedFileRequest, ExternalFocusFileResult> _removeExternalFocusFile;
    private readonly Func<RenameIndexedEntryRequest, RenameProjectFolderResult> _renameIndexedFile;
    private readonly Func<RenameIndexedEntryRequest, RenameProjectFolderResult> _renameIndexedFolder;
    private readonly Func<MoveProjectItemRequest, MoveProjectItemResult> _moveProjectItem;
    private readonly Func<RenameProjectFolderRequest, RenameProjectFolderResult> _renameProjectFolder;
    private readonly Func<CompleteFolderRenameRequest, CompleteFolderRenameResult> _completeFolderRename;
    private readonly Func<int, bool> _removeProjectSettings;
    /// <summary>
    /// Called when /api/project-transition succeeds. It is never null, because the constructor
    /// swaps a missing value for a no-op.
    /// </summary>
    private readonly Action _beginProjectTransition;
    /// <summary>
    /// Called once for every request that passes the pairing token check, before routing.
    /// </summary>
    private readonly Action _recordWebActivity;
    /// <summary>
    /// Decides whether pairing exists, runs the pairing handshake and checks the
    /// X-Assist-Companion-Token header.
    /// </summary>
    private readonly CompanionPairingService _pairing;
    /// <summary>
    /// Receives short error texts for accept-loop failures and for requests that throw.
    /// </summary>
    private readonly Action<string> _reportError;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Cancelled only in Dispose. The accept loop reads it to tell a shutdown from a real listener
    /// error.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Shared by all request tasks. It tracks which client id owns control, which context token and
    /// project are verified, and the process instance id that is echoed in responses and logs.
    /// </summary>
    private readonly CompanionContextCoordinator _contextCoordinator = new();
    private readonly string _endpoint;
    private Task? _listenTask;
    /// <summary>
    /// Lock for _recentRequests, needed because requests are handled on parallel tasks.
    /// </summary>
    private readonly object _rateLimitSync = new();
    /// <summary>
    /// UTC timestamps of requests accepted by the rate limiter within the last minute, oldest at
    /// the head.
    /// </summary>
    private readonly Queue<DateTime> _recentRequests = new();

    /// <summary>
    /// Only stores its arguments. Nothing listens until Start is called.
    /// </summary>
    public CompanionServer(
        Func<ProjectContextRequest, ProjectContextResult> setProjectContext,
        Func<IReadOnlyList<ProjectItemValidation>> getStatus,
        Func<long?, LocalFileIndexResponse> getFiles,
        Func<CreateWorklogRequest, WorklogOperationResult> createWorklog,
        Func<IndexedFileRequest, WorklogOperationResult> createIndexedWorklog,
        Func<OpenPathRequest, OpenPathResult> openPath,
        Func<OpenPathRequest, OpenPathResult> explorePath,
        Func<IndexedFileRequest, OpenPathResult> openIndexedFile,
        Func<IndexedFileRequest, OpenPathResult> exploreIndexedFile,
        Func<IndexedFolderRequest, OpenPathResult> exploreIndexedFolder,
        Func<IndexedFileRequest, ExternalFocusFileResult> selectExternalFocusFile,
        Func<IndexedFolderRequest, ExternalFocusFolderResult> selectExternalFocusFolder,
        Func<IndexedFileRequest, ExternalFocusFileResult> removeExternalFocusFile,
        Func<RenameIndexedEntryRequest, RenameProjectFolderResult> renameIndexedFile,
        Func<RenameIndexedEntryRequest, RenameProjectFolderResult> renameIndexedFolder,
        Func<MoveProjectItemRequest, MoveProjectItemResult> moveProjectItem,
        Func<RenameProjectFolderRequest, RenameProjectFolderResult> renameProjectFolder,
        Func<CompleteFolderRenameRequest, CompleteFolderRenameResult> completeFolderRename,
        Func<int, bool> removeProjectSettings,
        Action recordWebActivity,
        CompanionPairingService pairing,
        Action<string> reportError,
        string endpoint = Endpoint,
        Action? beginProjectTransition = null)
    {
        _setProjectContext = setProjectContext;
        _getStatus = getStatus;
        _getFiles = getFiles;
        _createWorklog = createWorklog;
        _createIndexedWorklog = createIndexedWorklog;
        _openPath = openPath;
        _explorePath = explorePath;
        _openIndexedFile = openIndexedFile;
        _exploreIndexedFile = exploreIndexedFile;
        _exploreIndexedFolder = exploreIndexedFolder;
        _selectExternalFocusFile = selectExternalFocusFile;
        _selectExternalFocusFolder = selectExternalFocusFolder;
        _removeExternalFocusFile = removeExternalFocusFile;
        _renameIndexedFile = renameIndexedFile;
        _renameIndexedFolder = renameIndexedFolder;
        _moveProjectItem = moveProjectItem;
        _renameProjectFolder = renameProjectFolder;
        _completeFolderRename = completeFolderRename;
        _removeProjectSettings = removeProjectSettings;
        // Defaulting here lets the transition route call the hook without a null check.
        _beginProjectTransition = beginProjectTransition ?? (() => { });
        _recordWebActivity = recordWebActivity;
        _pairing = pairing;
        _reportError = reportError;
        // Any custom endpoint must satisfy HttpListener prefix rules, including the trailing
        // slash, or Start will throw.
        _endpoint = endpoint;
    }

    /// <summary>
    /// The prefix has to be added before _listener.Start. Start throws if the listener cannot bind,
    /// for example when another process holds the port.
    /// </summary>
    public void Start()
    {
        _listener.Prefixes.Add(_endpoint);
        _listener.Start();
        // The loop runs on the thread pool, so Start returns as soon as the listener is bound.
        _listenTask = Task.Run(ListenAsync);
    }

    /// <summary>
    /// Accepts connections until cancellation is requested. Each context is handed off at once so
    /// that a slow handler never delays the next accept.
    /// </summary>
    private async Task ListenAsync()
    {
        while (!_cancellationTokenSource.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // Once Dispose has cancelled the token and closed the listener, this await throws.
                // The two filtered catches below treat that as a normal exit.
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException) when (_cancellationTokenSource.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException) when (_cancellationTokenSource.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                _reportError($"Local connection error: {exception.Message}");
                continue;
            }

            // The task is fire-and-forget. HandleRequestAsync catches its own exceptions, so
            // nothing goes unobserved here.
            _ = Task.Run(() => HandleRequestAsync(context));
        }
    }

    /// <summary>
    /// Runs the gates in order, so the cheap checks reject a request before anything touches
    /// pairing or project state. Every branch writes exactly one response through WriteJsonAsync,
    /// or closes it directly, and then returns.
    /// </summary>
    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        try
        {
            // The origin check runs before CORS headers are added, so a rejected cross-origin
            // caller gets a 403 with no allow-origin header, and its browser will not expose the
            // body.
            if (!IsAllowedOrigin(context.Request, context.Request.Url?.AbsolutePath ?? "/"))
            {
                context.Response.StatusCode = 403;
                await WriteJsonAsync(context.Response, new { message = "This request is not from the Assist web app." }).ConfigureAwait(false);
                return;
            }

            AddCorsHeaders(context.Response);
            // Preflights are answered with 204 before the token and rate-limit checks. Browsers
            // send preflights without the custom token header, so the token could not be checked
            // here anyway.
            if (context.Request.HttpMethod == "OPTIONS")
            {
                context.Response.StatusCode = 204;
                context.Response.Close();
                return;
            }

            var path = context.Request.Url?.AbsolutePath ?? "/";
            if (context.Request.HttpMethod == "GET" && path == "/health")
            {
                await WriteJsonAsync(context.Response, new
                {
                    status = "ready",
                    version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown",
                    paired = _pairing.IsPaired,
                    pairingRequired = !_pairing.IsPaired
                }).ConfigureAwait(false);
                return;
            }

            // Only requests past the preflight and health branches count toward the limit, so
            // polling /health never uses up the budget.
            if (!TryConsumeRequest())
            {
                context.Response.StatusCode = 429;
                await WriteJsonAsync(context.Response, new { message = "Too many local Companion requests. Try again shortly." }).ConfigureAwait(false);
                return;
            }

            // Pairing start is reachable without a token, since no token exists yet. An already
            // paired companion answers 409 and any other failure answers 400.
            if (context.Request.HttpMethod == "POST" && path == "/api/pair/request")
            {
                var request = await ReadJsonAsync<PairingStartRequest>(context.Request).ConfigureAwait(false);
                if (request is null || string.IsNullOrWhiteSpace(request.RequestId))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A pairing request ID is required." }).ConfigureAwait(false);
                    return;
                }

                var result = _pairing.StartRequest(request);
                context.Response.StatusCode = result.Succeeded ? 200 : result.Status == "already_paired" ? 409 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "GET" && path == "/api/pair/status")
            {
                // The request id comes straight from the query string and may be null. The pairing
                // service decides what to report for it.
                var status = _pairing.GetRequestStatus(context.Request.QueryString["requestId"]);
                await WriteJsonAsync(context.Response, status).ConfigureAwait(false);
                return;
            }

            // Every route below this line needs the token issued by a completed pairing, and a
            // missing or wrong header gives 401.
            if (!_pairing.ValidateToken(context.Request.Headers["X-Assist-Companion-Token"]))
            {
                context.Response.StatusCode = 401;
                await WriteJsonAsync(context.Response, new { message = "Pair the Assist web app with this companion." }).ConfigureAwait(false);
                return;
            }

            _recordWebActivity();

            if (context.Request.HttpMethod == "POST" && path == "/api/heartbeat")
            {
                // A plain observation: it reports whether this client id currently owns control
                // without trying to take it over.
                var heartbeat = _contextCoordinator.Observe(context.Request.Headers["X-Assist-Client-Id"]);
                await WriteJsonAsync(context.Response, new
                {
                    status = "connected",
                    hostName = Environment.MachineName,
                    owner = heartbeat.OwnsControl,
                    processInstanceId = heartbeat.ProcessInstanceId,
                    projectId = heartbeat.ProjectId,
                    message = heartbeat.Message
                }).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/control/take")
            {
                // Passing true asks the coordinator to give control to this client. A refusal
                // becomes a 400 whose body still carries the ownership details.
                var ownership = _contextCoordinator.Observe(context.Request.Headers["X-Assist-Client-Id"], true);
                CompanionSyncLog.Write("ControlTakeover", ownership.OwnsControl ? "accepted" : "rejected", ownership.ProjectId, context.Request.Headers["X-Assist-Client-Id"], null, ownership.ProcessInstanceId);
                context.Response.StatusCode = ownership.OwnsControl ? 200 : 400;
                await WriteJsonAsync(context.Response, ownership).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/control/release")
            {
                // The result tells whether this client's release changed anything. It is logged as
                // released or ignored and always returned with 200.
                var released = _contextCoordinator.Release(context.Request.Headers["X-Assist-Client-Id"]);
                CompanionSyncLog.Write("ControlRelease", released ? "released" : "ignored", null, context.Request.Headers["X-Assist-Client-Id"], processInstanceId: _contextCoordinator.ProcessInstanceId);
                await WriteJsonAsync(context.Response, new { released }).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/project-transition")
            {
                // A transition still needs a verified context, so only the client whose context is
                // current can clear it.
                if (!TryValidateVerifiedContext(context.Request, out var contextMessage))
                {
                    await WriteSynchronizationConflictAsync(context.Response, contextMessage).ConfigureAwait(false);
                    return;
                }

                // A missing or non-numeric project header gives null. The value is only logged and
                // echoed back.
                var projectId = int.TryParse(context.Request.Headers["X-Assist-Project-Id"], out var transitionProjectId)
                    ? transitionProjectId
                    : (int?)null;
                // The client's context is invalidated before the host hook runs, so any requests
                // in flight with the old token fail validation from now on.
                _contextCoordinator.InvalidateContext(context.Request.Headers["X-Assist-Client-Id"]);
                _beginProjectTransition();
                CompanionSyncLog.Write("ProjectTransition", "started", projectId, context.Request.Headers["X-Assist-Client-Id"], processInstanceId: _contextCoordinator.ProcessInstanceId);
                await WriteJsonAsync(context.Response, new { cleared = true, projectId }).ConfigureAwait(false);
                return;
            }

            // Status needs only the pairing token. It is handled before the verified-context gate
            // further down.
            if (context.Request.HttpMethod == "GET" && path == "/api/status")
            {
                await WriteJsonAsync(context.Response, new { items = _getStatus() }).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "GET" && path == "/api/files")
            {
                // The file index needs a verified context. The rejection is logged with the
                // project id from the header when that header parses.
                if (!TryValidateVerifiedContext(context.Request, out var contextMessage))
                {
                    CompanionSyncLog.Write("FileIndex", "rejected", int.TryParse(context.Request.Headers["X-Assist-Project-Id"], out var rejectedProjectId) ? rejectedProjectId : null, context.Request.Headers["X-Assist-Client-Id"], processInstanceId: _contextCoordinator.ProcessInstanceId);
                    await WriteSynchronizationConflictAsync(context.Response, contextMessage).ConfigureAwait(false);
                    return;
                }
                // A missing or non-numeric version query is passed to the host as null.
                long? knownVersion = long.TryParse(context.Request.QueryString["version"], out var version) ? version : null;
                await WriteJsonAsync(context.Response, _getFiles(knownVersion)).ConfigureAwait(false);
                return;
            }

            // The only route that creates a verified context. The body is checked, its client id
            // must match the header, and the coordinator must accept the sequence and issue a
            // token. Then the host applies the project, and a host conflict cancels the
            // just-issued context again.
            if (context.Request.HttpMethod == "POST" && path == "/api/project-context")
            {
                var request = await ReadJsonAsync<ProjectContextRequest>(context.Request).ConfigureAwait(false);
                // The project id must be present, the sequence must be at least 1, and the project
                // name and client instance id must be non-blank. A null body also fails this test.
                if (request is not { ProjectId: not null, ContextSequence: > 0 } || string.IsNullOrWhiteSpace(request.ProjectName) || string.IsNullOrWhiteSpace(request.ClientInstanceId))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project, browser-tab identity, and context sequence are required." }).ConfigureAwait(false);
                    return;
                }

                // An ordinal comparison with the header stops one tab from registering a context
                // under another tab's id.
                if (!string.Equals(request.ClientInstanceId, context.Request.Headers["X-Assist-Client-Id"], StringComparison.Ordinal))
                {
                    CompanionSyncLog.Write("ProjectContext", "client_mismatch", request.ProjectId, request.ClientInstanceId, request.ContextSequence, _contextCoordinator.ProcessInstanceId);
                    await WriteSynchronizationConflictAsync(context.Response, "The browser-tab identity did not match the request.").ConfigureAwait(false);
                    return;
                }
                // The coordinator may refuse, for example when the sequence is not acceptable for
                // this client, and then it supplies the message sent back with the 409.
                if (!_contextCoordinator.TryAcceptContext(request.ClientInstanceId!, request.ProjectId!.Value, request.ContextSequence, out var contextToken, out var contextMessage))
                {
                    CompanionSyncLog.Write("ProjectContext", "rejected", request.ProjectId, request.ClientInstanceId, request.ContextSequence, _contextCoordinator.ProcessInstanceId);
                    await WriteSynchronizationConflictAsync(context.Response, contextMessage).ConfigureAwait(false);
                    return;
                }
                var result = _setProjectContext(request);
                // The host reports a conflict by setting SyncStatus to "conflict". Invalidating
                // the context here means the token issued just above can never pass Validate.
                if (result.SyncStatus == "conflict")
                {
                    _contextCoordinator.InvalidateContext(request.ClientInstanceId);
                    CompanionSyncLog.Write("ProjectContext", "base_path_conflict", request.ProjectId, request.ClientInstanceId, request.ContextSequence, _contextCoordinator.ProcessInstanceId);
                    await WriteSynchronizationConflictAsync(context.Response, result.Message ?? "Companion detected conflicting local project settings.", "base_path_conflict").ConfigureAwait(false);
                    return;
                }
                // The host result is copied with the request's identity, the new token and the
                // coordinator's message, and it is marked verified. The client must send this
                // token in X-Assist-Context-Token on later /api/ calls.
                var verifiedResult = result with
                {
                    ClientInstanceId = request.ClientInstanceId,
                    ContextSequence = request.ContextSequence,
                    ContextToken = contextToken,
                    SyncStatus = "verified",
                    Message = contextMessage,
                    ProjectId = request.ProjectId
                };
                CompanionSyncLog.Write("ProjectContext", "verified", request.ProjectId, request.ClientInstanceId, request.ContextSequence, _contextCoordinator.ProcessInstanceId);
                await WriteJsonAsync(context.Response, verifiedResult).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "DELETE" && path.StartsWith("/api/project-settings/", StringComparison.Ordinal))
            {
                // Deleting settings needs control ownership rather than a verified context.
                // Ownership is checked before the id is parsed, so a non-owner gets 409 even when
                // the id is bad.
                var ownership = _contextCoordinator.Observe(context.Request.Headers["X-Assist-Client-Id"]);
                if (!ownership.OwnsControl)
                {
                    await WriteSynchronizationConflictAsync(context.Response, ownership.Message).ConfigureAwait(false);
                    return;
                }

                // For "/api/project-settings/42" the suffix is "42" and gives 42. A suffix of "0",
                // "-3" or "abc", or an empty one, fails the next test and gets 400.
                var projectIdText = path["/api/project-settings/".Length..];
                if (!int.TryParse(projectIdText, out var projectId) || projectId <= 0)
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A valid project ID is required." }).ConfigureAwait(false);
                    return;
                }

                var removed = _removeProjectSettings(projectId);
                await WriteJsonAsync(context.Response, new { projectId, removed }).ConfigureAwait(false);
                return;
            }

            // This is the verified-context gate for all remaining /api/ routes. Paths outside
            // /api/ skip it and end at the 404 below.
            if (path.StartsWith("/api/", StringComparison.Ordinal) && !TryValidateVerifiedContext(context.Request, out var contextMismatch))
            {
                if (path.StartsWith("/api/worklog/", StringComparison.Ordinal))
                {
                    // Worklog calls that fail the gate also go to the worklog diagnostics,
                    // together with the incident id header, so the failed creation can be traced.
                    WorklogDiagnostics.Write("WorklogCreation", "verified_context", "rejected", int.TryParse(context.Request.Headers["X-Assist-Project-Id"], out var worklogProjectId) ? worklogProjectId : null, null, context.Request.Headers["X-Assist-Incident-Id"], "verified_context_mismatch", null, DateTime.Today);
                }
                CompanionSyncLog.Write("LocalRequest", "rejected", int.TryParse(context.Request.Headers["X-Assist-Project-Id"], out var mismatchedProjectId) ? mismatchedProjectId : null, context.Request.Headers["X-Assist-Client-Id"], processInstanceId: _contextCoordinator.ProcessInstanceId);
                await WriteSynchronizationConflictAsync(context.Response, contextMismatch).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/worklog/create")
            {
                var request = await ReadJsonAsync<CreateWorklogRequest>(context.Request).ConfigureAwait(false);
                // A body that is null or has a blank project name or item path is rejected. The
                // incident id comes from the body, or from the header when there is no body.
                if (request is null || string.IsNullOrWhiteSpace(request.ProjectName) || string.IsNullOrWhiteSpace(request.ItemPath))
                {
                    WorklogDiagnostics.Write("WorklogCreation", "request_validation", "rejected", null, null, request?.IncidentId ?? context.Request.Headers["X-Assist-Incident-Id"], "invalid_request", today: DateTime.Today);
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project name and Worklog path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _createWorklog(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/worklog/create-from-indexed-file")
            {
                var request = await ReadJsonAsync<IndexedFileRequest>(context.Request).ConfigureAwait(false);
                // The indexed variant needs a project id and a full path instead of a project name
                // and item path.
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.FullPath))
                {
                    WorklogDiagnostics.Write("WorklogCreation", "request_validation", "rejected", request?.ProjectId, null, request?.IncidentId ?? context.Request.Headers["X-Assist-Incident-Id"], "invalid_request", today: DateTime.Today);
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project ID and indexed Worklog path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _createIndexedWorklog(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/open-path")
            {
                var request = await ReadJsonAsync<OpenPathRequest>(context.Request).ConfigureAwait(false);
                // Opening a path needs a project id and a non-blank item path. Everything else
                // about the path is left to the host delegate.
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.ItemPath))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project, item, and path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _openPath(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/explore-path")
            {
                var request = await ReadJsonAsync<OpenPathRequest>(context.Request).ConfigureAwait(false);
                // Same input rules as /api/open-path. Only the delegate differs.
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.ItemPath))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project, item, and path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _explorePath(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            // The two routes share one body type and one check, and the path picks the delegate.
            if (context.Request.HttpMethod == "POST" && (path == "/api/open-indexed-file" || path == "/api/explore-indexed-file"))
            {
                var request = await ReadJsonAsync<IndexedFileRequest>(context.Request).ConfigureAwait(false);
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.FullPath))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project and indexed file path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = path == "/api/open-indexed-file" ? _openIndexedFile(request) : _exploreIndexedFile(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/explore-indexed-folder")
            {
                var request = await ReadJsonAsync<IndexedFolderRequest>(context.Request).ConfigureAwait(false);
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.FullPath))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project and indexed folder path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _exploreIndexedFolder(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            // Selecting needs only a project id, while removal also needs the full path. In both
            // cases a result with Cancelled set still answers 200, so the client does not treat it
            // as an error.
            if (context.Request.HttpMethod == "POST" && (path == "/api/select-external-focus-file" || path == "/api/remove-external-focus-file"))
            {
                var request = await ReadJsonAsync<IndexedFileRequest>(context.Request).ConfigureAwait(false);
                var adding = path == "/api/select-external-focus-file";
                if (request is not { ProjectId: not null } || (!adding && string.IsNullOrWhiteSpace(request.FullPath)))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = adding ? "A project is required." : "A project and external file path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = adding ? _selectExternalFocusFile(request) : _removeExternalFocusFile(request);
                context.Response.StatusCode = result.Succeeded || result.Cancelled ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            // Only a project id is required. As with the file selection, a cancelled result
            // answers 200.
            if (context.Request.HttpMethod == "POST" && path == "/api/select-external-focus-folder")
            {
                var request = await ReadJsonAsync<IndexedFolderRequest>(context.Request).ConfigureAwait(false);
                if (request is not { ProjectId: not null })
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project is required." }).ConfigureAwait(false);
                    return;
                }

                var result = _selectExternalFocusFolder(request);
                context.Response.StatusCode = result.Succeeded || result.Cancelled ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            // This route reads an IndexedFileRequest and calls the same delegate as
            // /api/remove-external-focus-file. Only Succeeded maps to 200 here.
            if (context.Request.HttpMethod == "POST" && path == "/api/remove-external-focus-folder")
            {
                var request = await ReadJsonAsync<IndexedFileRequest>(context.Request).ConfigureAwait(false);
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.FullPath))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project and external folder path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _removeExternalFocusFile(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            // Both rename routes need a project id, the current full path and a non-blank new
            // name, and the path picks the file or folder delegate.
            if (context.Request.HttpMethod == "POST" && (path == "/api/rename-indexed-file" || path == "/api/rename-indexed-folder"))
            {
                var request = await ReadJsonAsync<RenameIndexedEntryRequest>(context.Request).ConfigureAwait(false);
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.FullPath) || string.IsNullOrWhiteSpace(request.NewName))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project, indexed path, and new name are required." }).ConfigureAwait(false);
                    return;
                }

                var result = path == "/api/rename-indexed-file" ? _renameIndexedFile(request) : _renameIndexedFolder(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/project-item/move")
            {
                var request = await ReadJsonAsync<MoveProjectItemRequest>(context.Request).ConfigureAwait(false);
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.OldItemPath) || string.IsNullOrWhiteSpace(request.NewItemPath))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project, item, old path, and new path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _moveProjectItem(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/project-folder/rename")
            {
                var request = await ReadJsonAsync<RenameProjectFolderRequest>(context.Request).ConfigureAwait(false);
                // Unlike a move, a folder rename also needs a positive project item id.
                if (request is not { ProjectId: not null, ProjectItemId: > 0 } || string.IsNullOrWhiteSpace(request.OldItemPath) || string.IsNullOrWhiteSpace(request.NewItemPath))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project, item, old path, and new path are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _renameProjectFolder(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            if (context.Request.HttpMethod == "POST" && path == "/api/project-folder/sync-complete")
            {
                var request = await ReadJsonAsync<CompleteFolderRenameRequest>(context.Request).ConfigureAwait(false);
                // Completing a rename is keyed by the operation id, which is not checked further
                // here.
                if (request is not { ProjectId: not null } || string.IsNullOrWhiteSpace(request.OperationId))
                {
                    context.Response.StatusCode = 400;
                    await WriteJsonAsync(context.Response, new { message = "A project and folder rename operation ID are required." }).ConfigureAwait(false);
                    return;
                }

                var result = _completeFolderRename(request);
                context.Response.StatusCode = result.Succeeded ? 200 : 400;
                await WriteJsonAsync(context.Response, result).ConfigureAwait(false);
                return;
            }

            // Reached by any method and path pair not matched above, including non-/api/ paths and
            // known paths called with the wrong method.
            context.Response.StatusCode = 404;
            await WriteJsonAsync(context.Response, new { message = "Endpoint not found." }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _reportError($"Request failed: {exception.Message}");
            // Writing the 500 can itself fail, for example when the response was already closed or
            // the client went away. That failure is swallowed because there is nowhere left to
            // report it.
            try
            {
                context.Response.StatusCode = 500;
                await WriteJsonAsync(context.Response, new { message = "The companion could not complete this request." }).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Sliding one-minute window of at most 120 accepted requests, shared by all clients. With 120
    /// requests in the last 30 seconds, the 121st is refused until the oldest stamp is more than a
    /// minute old. Refused requests are not stored, so retrying does not extend the lockout.
    /// </summary>
    private bool TryConsumeRequest()
    {
        lock (_rateLimitSync)
        {
            // UTC avoids a jump in local clock time resizing the window.
            var cutoff = DateTime.UtcNow.AddMinutes(-1);
            while (_recentRequests.TryPeek(out var timestamp) && timestamp < cutoff)
            {
                _recentRequests.Dequeue();
            }

            if (_recentRequests.Count >= 120)
            {
                return false;
            }

            _recentRequests.Enqueue(DateTime.UtcNow);
            return true;
        }
    }

    /// <summary>
    /// Accepts the allowed origin by exact ordinal match. The only exception is a GET to /health
    /// with no Origin header at all. Any other Origin value is refused, even for /health.
    /// </summary>
    private static bool IsAllowedOrigin(HttpListenerRequest request, string path)
    {
        var origin = request.Headers["Origin"];
        return string.Equals(origin, AllowedOrigin, StringComparison.Ordinal)
            || (string.IsNullOrEmpty(origin) && request.HttpMethod == "GET" && path == "/health");
    }

    /// <summary>
    /// The allowed headers list every custom header the routes read.
    /// </summary>
    private static void AddCorsHeaders(HttpListenerResponse response)
    {
        response.Headers["Access-Control-Allow-Origin"] = AllowedOrigin;
        response.Headers["Access-Control-Allow-Methods"] = "GET, POST, DELETE, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Assist-Companion-Token, X-Assist-Client-Id, X-Assist-Context-Token, X-Assist-Project-Id, X-Assist-Incident-Id";
        // Lets browsers that enforce private network access checks permit a page on a public site
        // to call this loopback server.
        response.Headers["Access-Control-Allow-Private-Network"] = "true";
        // Tells caches the response depends on the request Origin.
        response.Headers["Vary"] = "Origin";
    }

    /// <summary>
    /// Reads the client id, context token and project id from headers and lets the coordinator
    /// compare them with the verified context. The message explains a mismatch.
    /// </summary>
    private bool TryValidateVerifiedContext(HttpListenerRequest request, out string? message)
    {
        // A missing, non-numeric, zero or negative project header becomes null.
        int? projectId = int.TryParse(request.Headers["X-Assist-Project-Id"], out var value) && value > 0
            ? value
            : null;

        return _contextCoordinator.Validate(
            request.Headers["X-Assist-Client-Id"],
            request.Headers["X-Assist-Context-Token"],
            projectId,
            out message);
    }

    /// <summary>
    /// All context, ownership and conflict refusals share this 409 body, with a stable code the
    /// client can branch on.
    /// </summary>
    private static async Task WriteSynchronizationConflictAsync(HttpListenerResponse response, string? message, string code = "companion_sync_conflict")
    {
        response.StatusCode = 409;
        await WriteJsonAsync(response, new
        {
            message,
            code,
            status = "conflict"
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Limits the body to 262,144 bytes (256 KiB). The declared length is checked first, and the
    /// bytes actually read are counted as well, because Content-Length can be absent (chunked
    /// bodies report -1) or wrong. Exceeding the limit throws, which the handler turns into a 500.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(HttpListenerRequest request)
    {
        if (request.ContentLength64 > 262_144)
        {
            throw new InvalidOperationException("The request is too large.");
        }

        using var boundedPayload = new MemoryStream();
        // Each read fills at most 16 KiB, so the running total passes the limit by at most one
        // buffer before the throw.
        var buffer = new byte[16 * 1024];
        var totalBytes = 0;
        int bytesRead;
        while ((bytesRead = await request.InputStream.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false)) > 0)
        {
            totalBytes += bytesRead;
            if (totalBytes > 262_144)
            {
                throw new InvalidOperationException("The request is too large.");
            }

            await boundedPayload.WriteAsync(buffer.AsMemory(0, bytesRead)).ConfigureAwait(false);
        }

        // The buffer is rewound so deserialization starts at the first byte. An empty body makes
        // the deserializer throw, and a literal JSON null returns null.
        boundedPayload.Position = 0;
        // Property names are matched case-insensitively, so both camelCase and PascalCase bodies
        // bind.
        return await JsonSerializer.DeserializeAsync<T>(boundedPayload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes with camelCase names, sets the length before writing, and closes the response.
    /// That makes this the last call on a response, and later writes would fail.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerResponse response, object value)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        response.Close();
    }

    /// <summary>
    /// Cancellation comes first, so the exception raised in GetContextAsync by Close matches the
    /// shutdown filters and the loop exits instead of reporting an error.
    /// </summary>
    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
        _listener.Close();
        _cancellationTokenSource.Dispose();
    }
}
