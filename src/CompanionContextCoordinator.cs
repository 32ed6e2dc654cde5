namespace Assist_Companion;

/// <summary>
/// Decides which browser tab controls this companion and which project context it verified.
/// One tab owns control at a time; its accepted context gets a random token that every
/// project-bound call must carry.
/// </summary>
internal sealed class CompanionContextCoordinator
{
    private readonly object _sync = new();
    private string? _ownerClientId;
    /// <summary>
    /// The highest sequence accepted from the owner since it gained control.
    /// </summary>
    private long _lastSequence;
    private string? _contextToken;
    private int? _contextProjectId;

    /// <summary>
    /// One id for this run of the program, so the web app can tell a restart apart.
    /// </summary>
    public string ProcessInstanceId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// A heartbeat keeps control, or claims it when nobody owns it; take moves it to this tab, and
    /// the previous owner loses its context with it.
    /// </summary>
    public CompanionControlState Observe(string? clientId, bool take = false)
    {
        lock (_sync)
        {
            if (string.IsNullOrWhiteSpace(clientId))
            {
                return new CompanionControlState(false, ProcessInstanceId, _contextProjectId, "A browser-tab identity is required.");
            }

            if (!string.Equals(_ownerClientId, clientId, StringComparison.Ordinal) && (take || _ownerClientId is null))
            {
                SetOwner(clientId);
            }

            return string.Equals(_ownerClientId, clientId, StringComparison.Ordinal)
                ? new CompanionControlState(true, ProcessInstanceId, _contextProjectId, null)
                : new CompanionControlState(false, ProcessInstanceId, _contextProjectId, "Another Assist tab controls this companion. Take control in this tab to use it here.");
        }
    }

    public bool Release(string? clientId)
    {
        lock (_sync)
        {
            if (!IsOwner(clientId))
            {
                return false;
            }

            SetOwner(null);
            return true;
        }
    }

    public bool TryAcceptContext(string clientId, int projectId, long sequence, out string contextToken, out string? message)
    {
        lock (_sync)
        {
            contextToken = string.Empty;
            if (!IsOwner(clientId))
            {
                message = "This tab does not control the companion. Take control in this tab first.";
                return false;
            }

            if (sequence <= _lastSequence)
            {
                message = "A newer project context from this tab was already accepted.";
                return false;
            }

            _lastSequence = sequence;
            _contextToken = contextToken = CompanionPairingService.CreateToken();
            _contextProjectId = projectId;
            message = "Project context verified.";
            return true;
        }
    }

    /// <summary>
    /// A null project id means the caller sent none, and the token alone decides.
    /// </summary>
    public bool Validate(string? clientId, string? contextToken, int? projectId, out string? message)
    {
        lock (_sync)
        {
            if (!IsOwner(clientId))
            {
                message = "This tab does not control the companion. Take control in this tab first.";
                return false;
            }

            if (_contextToken is null || string.IsNullOrWhiteSpace(contextToken) ||
                !CompanionPairingService.FixedTimeEquals(_contextToken, contextToken))
            {
                message = "The project context is not verified. Send the project context again.";
                return false;
            }

            if (projectId is not null && projectId != _contextProjectId)
            {
                message = "The request's project does not match the verified project context.";
                return false;
            }

            message = null;
            return true;
        }
    }

    /// <summary>
    /// The tab keeps control and its sequence, but its token no longer validates.
    /// </summary>
    public void InvalidateContext(string? clientId)
    {
        lock (_sync)
        {
            if (IsOwner(clientId))
            {
                _contextToken = null;
                _contextProjectId = null;
            }
        }
    }

    private bool IsOwner(string? clientId)
        => !string.IsNullOrWhiteSpace(clientId) && string.Equals(_ownerClientId, clientId, StringComparison.Ordinal);

    private void SetOwner(string? clientId)
    {
        _ownerClientId = clientId;
        _lastSequence = 0;
        _contextToken = null;
        _contextProjectId = null;
    }
}

internal sealed record CompanionControlState(bool OwnsControl, string ProcessInstanceId, int? ProjectId, string? Message);
