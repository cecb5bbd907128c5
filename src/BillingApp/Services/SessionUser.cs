namespace BillingApp.Services;

/// <summary>
/// The role of the account that is signed in.
/// </summary>
public static class SessionUser
{
    /// <summary>The role this account has; empty until it is set.</summary>
    public static string Role { get; set; } = "";

    /// <summary>
    /// Whether the role is SuperAdmin, compared without regard to case.
    /// </summary>
    public static bool IsSuperAdmin => Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase);
}
