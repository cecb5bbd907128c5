namespace BillingApp.Services;

/// <summary>AppSettings keys of the maker's portal, under the names the rest of the code reads and writes.</summary>
public static class AppSettingsKeys
{
    public const string DorreViaLicenseKey = "DorreviaLicenseKey";
    public const string DorreViaApiSecret = "DorreviaApiSecret";
    public const string DorreViaPortalSessionToken = "DorreviaPortalSessionToken";
    public const string DorreViaPortalSessionExpiresUtc = "DorreviaPortalSessionExpiresUtc";
    public const string DorreViaPortalSubscriptionValidTo = "DorreviaPortalSubscriptionValidTo";
    public const string DorreViaPortalLastUsername = "DorreviaPortalLastUsername";
    public const string DorreViaPortalMachineId = "DorreviaPortalMachineId";
}
