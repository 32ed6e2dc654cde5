using System.Security.Cryptography;
using System.Text;

namespace Assist_Companion;

/// <summary>
/// Pairs the Assist web app with this companion. The web app files one request at a time, the
/// user allows or denies it in the window, and an allowed request hands its token out once. Only
/// the token's SHA-256 hash is kept, in the settings, so the pairing survives a restart.
/// </summary>
internal sealed class CompanionPairingService
{
    /// <summary>
    /// A request, and a token that was allowed but not yet collected, lapse after this time.
    /// </summary>
    public static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(5);

    private readonly object _sync = new();
    private readonly CompanionSettings _settings;
    private readonly Func<DateTime> _utcNow;
    private string? _requestId;
    /// <summary>
    /// "none", "pending", "approved", "denied" or "expired" for the request in _requestId.
    /// </summary>
    private string _status = "none";
    private DateTime _expiresUtc;

    public CompanionPairingService(CompanionSettings settings, Func<DateTime>? utcNow = null)
    {
        _settings = settings;
        // Injectable for expiry tests, as in WebConnectionTracker.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Raised off the UI thread whenever the pairing or the pending request changes.
    /// </summary>
    public event Action? PairingStateChanged;

    public bool IsPaired
    {
        get
        {
            lock (_sync)
            {
                return !string.IsNullOrEmpty(_settings.PairingTokenHash);
            }
        }
    }

    /// <summary>
    /// A new request replaces any earlier one that was not completed.
    /// </summary>
    public PairingStartResult StartRequest(PairingStartRequest request)
    {
        var requestId = request.RequestId?.Trim();
        lock (_sync)
        {
            if (string.IsNullOrEmpty(requestId))
            {
                return new PairingStartResult(false, "invalid_request", "A pairing request ID is required.");
            }

            if (!string.IsNullOrEmpty(_settings.PairingTokenHash))
            {
                return new PairingStartResult(false, "already_paired", "This companion is already paired. Reset pairing in the companion to pair again.");
            }

            _requestId = requestId;
            _status = "pending";
            _expiresUtc = _utcNow() + RequestLifetime;
        }

        PairingStateChanged?.Invoke();
        return new PairingStartResult(true, "pending", "Choose Allow in Assist Companion to finish pairing.");
    }

    public PairingDisplayState GetDisplayState()
    {
        lock (_sync)
        {
            ExpireIfDue();
            return new PairingDisplayState(_status, _status == "pending" ? _expiresUtc.ToLocalTime() : null);
        }
    }

    public bool ApprovePendingRequest() => DecidePendingRequest("approved");

    public bool DenyPendingRequest() => DecidePendingRequest("denied");

    /// <summary>
    /// Collecting an allowed request completes the pairing: the token is made, its hash saved,
    /// and the request forgotten, so the token is handed out in this one answer only.
    /// </summary>
    public PairingStatusResult GetRequestStatus(string? requestId)
    {
        string token;
        lock (_sync)
        {
            ExpireIfDue();
            if (string.IsNullOrWhiteSpace(requestId) || !string.Equals(_requestId, requestId.Trim(), StringComparison.Ordinal))
            {
                return new PairingStatusResult("unknown", "No pairing request with this ID is waiting.", null);
            }

            switch (_status)
            {
                case "pending":
                    return new PairingStatusResult("pending", "Waiting for Allow or Deny in Assist Companion.", null);
                case "denied":
                    return new PairingStatusResult("denied", "The pairing request was denied in Assist Companion.", null);
                case "expired":
                    return new PairingStatusResult("expired", "The pairing request expired. Start pairing again.", null);
            }

            token = CreateToken();
            _settings.PairingTokenHash = Hash(token);
            _settings.Save();
            _requestId = null;
            _status = "none";
        }

        PairingStateChanged?.Invoke();
        return new PairingStatusResult("paired", "Assist Companion is paired.", token);
    }

    public bool ValidateToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        lock (_sync)
        {
            var savedHash = _settings.PairingTokenHash;
            return !string.IsNullOrEmpty(savedHash) && FixedTimeEquals(savedHash, Hash(token.Trim()));
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _settings.PairingTokenHash = null;
            _requestId = null;
            _status = "none";
            _settings.Save();
        }

        PairingStateChanged?.Invoke();
    }

    private bool DecidePendingRequest(string decision)
    {
        lock (_sync)
        {
            ExpireIfDue();
            if (_status != "pending")
            {
                return false;
            }

            _status = decision;
        }

        PairingStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Only an open request lapses; a denial stays readable until the next request.
    /// </summary>
    private void ExpireIfDue()
    {
        if (_status is "pending" or "approved" && _utcNow() > _expiresUtc)
        {
            _status = "expired";
        }
    }

    /// <summary>
    /// 32 random bytes as hex; also the coordinator's context tokens.
    /// </summary>
    internal static string CreateToken()
    {
        var tokenBytes = new byte[32];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(tokenBytes);
        }

        return Convert.ToHexString(tokenBytes);
    }

    internal static bool FixedTimeEquals(string expected, string actual)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));

    private static string Hash(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
