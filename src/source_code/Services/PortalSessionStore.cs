/*
 * Holds one process-wide session token behind a lock. Readers get it trimmed, and an empty or
 * whitespace-only token reads as null, so callers need only a null check.
 */
namespace BillingApp.Services;

/// <summary>Session token for POS → portal API calls (subscription, screens). Not a database password.</summary>
public static class PortalSessionStore
{
    private static readonly object Gate = new object();
    private static string? _sessionToken;

    public static void SetSession(string sessionToken)
    {
        lock (Gate)
        {
            // Stored as given; trimming happens on every read.
            _sessionToken = sessionToken;
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            _sessionToken = null;
        }
    }

    public static string? GetSessionToken()
    {
        lock (Gate)
        {
            var t = _sessionToken?.Trim();
            return string.IsNullOrEmpty(t) ? null : t;
        }
    }
}
