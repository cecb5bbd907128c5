using BillingApp.Repositories;

namespace BillingApp.Services;

/// <summary>Restores monthly API portal settings (license key / API secret) without profile keys or DB files.</summary>
public static class PortalSettingsRecoveryService
{
    /// <summary>
    /// When <paramref name="overwriteExisting"/> is true (e.g. "Fix License Login"), always apply server values for this machine.
    /// </summary>
    public static async Task<(bool Ok, string Message)> TryRecoverAsync(IAppSettingsRepository settingsRepo, bool overwriteExisting = false)
    {
        var existingLicense = (await settingsRepo.GetValueAsync("DorreviaLicenseKey")).Trim();
        var existingSecret = (await settingsRepo.GetValueAsync("DorreviaApiSecret")).Trim();
        // Without overwrite, recovery runs when either the key or the secret is blank locally; one
        // stored value alone doesn't stop it.
        if (!overwriteExisting && !string.IsNullOrWhiteSpace(existingLicense) && !string.IsNullOrWhiteSpace(existingSecret))
        {
            return (false, "Portal settings already exist locally.");
        }

        const string apiBase = "https://pos-portal.example";
        var (ok, err, licenseKey, apiSecret, _, _, _) =
            await DorreviaPosApiClient.RecoverPortalSettingsByMachineAsync(apiBase);
        if (!ok)
        {
            return (false, err ?? "No saved portal settings found for this machine.");
        }

        // Both values are required; a partial reply writes nothing, so local settings never pair a
        // new key with an old secret.
        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(apiSecret))
        {
            return (false, "Server did not return complete portal settings.");
        }

        await settingsRepo.SetValueAsync("DorreviaLicenseKey", licenseKey.Trim());
        await settingsRepo.SetValueAsync("DorreviaApiSecret", apiSecret);
        return (true, "Recovered online license settings for this machine.");
    }
}
