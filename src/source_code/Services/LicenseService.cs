/*
 * Decides whether the app may run and what expiry notice to show. It reads the stored license row,
 * confirms the subscription with the portal API using the session token, and writes any
 * server-supplied end date back through the license repository. Each result is a tuple of active
 * flag, user message and days remaining, and the days value is null whenever the app is blocked. A
 * successful portal check also copies the shop profile into settings before the date is updated.
 * GetCurrentLicenseAsync and UpdateLicenseAsync pass straight through to the repository, and
 * UpdateLicenseAsync also stamps the check time.
 */
using BillingApp.Models;
using BillingApp.Repositories;

namespace BillingApp.Services
{
    public class LicenseService : ILicenseService
    {
        /// <summary>Warn when this many days remain until expiry (display ceiling).</summary>
        private const int ExpiryWarningDays = 7;

        /// <summary>Warn when remote-license machines exceed this age since last server confirmation.</summary>
        private const int ServerRecheckDays = 14;

        /// <summary>One-time +1 week validity on offline-only installs (no license server configured).</summary>
        private const string OfflineGraceWeekSettingKey = "LicenseOfflineGraceWeekApplied";

        /// <summary>
        /// The license repository holds the single current license row that every validation reads
        /// and rewrites.
        /// </summary>
        private readonly IAppLicenseRepository _licenseRepo;
        /// <summary>
        /// The settings repository supplies key/value configuration such as the license server URL,
        /// system id and grace-week flag.
        /// </summary>
        private readonly IAppSettingsRepository _settingsRepo;

        public LicenseService(IAppLicenseRepository licenseRepo, IAppSettingsRepository settingsRepo)
        {
            _licenseRepo = licenseRepo;
            _settingsRepo = settingsRepo;
        }

        /// <summary>
        /// Online checks require a real server URL and a non-placeholder system registration.
        /// Older installs often stored LicenseServerBaseUrl / LicenseSystemId = "0", which would
        /// otherwise be treated as "configured" and block offline / local installs.
        /// </summary>
        private static bool IsRemoteLicenseServerConfigured(string? apiBase, string? systemId)
        {
            // Both values must pass. A URL or id that is blank, or that trims to "0" (for example
            // " 0 "), makes the server count as not configured.
            if (string.IsNullOrWhiteSpace(apiBase) || string.Equals(apiBase.Trim(), "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(systemId) || string.Equals(systemId.Trim(), "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each blocking condition returns false with a message and null days. An active result
        /// carries the whole days left, with a message only when the warning threshold is reached.
        /// </summary>
        public async Task<(bool IsActive, string Message, int? DaysRemaining)> ValidateLicenseAsync()
        {
            // The default row is ensured before reading, so the null branch below is reached only
            // if the repository still has no row afterwards.
            await _licenseRepo.EnsureDefaultLicenseAsync();
            var license = await _licenseRepo.GetCurrentLicenseAsync();

            if (license == null)
            {
                return (false, "License not found. Please contact administrator.", null);
            }

            // Both sides are cut to the date, so comparisons and day counts use whole calendar
            // days in local time.
            var now = DateTime.Now.Date;
            var validTo = license.ValidToDate.Date;

            var apiBase = "https://pos-portal.example";
            if (!string.IsNullOrWhiteSpace(apiBase))
            {
                // With no stored session token the app is blocked before any network call is made.
                var token = PortalSessionStore.GetSessionToken();
                if (string.IsNullOrEmpty(token))
                {
                    return (false, "Portal session missing. Please sign in again.", null);
                }

                // Only the success flag, error text, subscription end and three shop fields are
                // used; the two discarded values are ignored.
                var (portalOk, portalErr, subTo, _, _, portalShopName, portalShopAddress, portalShopPhone) =
                    await DorreviaPosApiClient.PortalVerifyAsync(apiBase!, token);

                if (portalOk)
                {
                    // The shop profile is applied on every successful verify, even when no usable
                    // end date comes back.
                    await PortalShopProfileApplier.ApplyAsync(portalShopName, portalShopAddress, portalShopPhone);
                    // The end date is parsed with the invariant culture. If it is blank or
                    // unparsable, the stored date and LastCheckedDate stay unchanged.
                    if (!string.IsNullOrWhiteSpace(subTo) &&
                        DateTime.TryParse(subTo, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var serverDate))
                    {
                        // The server date replaces the local one and clears the trial-expired
                        // flag, so the portal's answer overrides earlier local expiry.
                        license.ValidToDate = serverDate.Date;
                        license.IsTrialExpired = false;
                        license.LastCheckedDate = DateTime.UtcNow;
                        await _licenseRepo.UpdateLicenseAsync(license);
                    }
                }
                else if (!(portalErr?.StartsWith("Cannot reach", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    // Reached for any error not starting with "Cannot reach". A null error also
                    // lands here, because the null-conditional yields null, ?? gives false and the
                    // negation gives true, so the default text is used.
                    return (false, (portalErr ?? "Subscription check failed.") + "\r\nPlease sign in again if the problem continues.", null);
                }
                else
                {
                    // When the portal is unreachable, the attempt time is recorded and validation
                    // falls through to the stored end date, so work continues until that date
                    // passes.
                    license.LastCheckedDate = DateTime.UtcNow;
                    await _licenseRepo.UpdateLicenseAsync(license);
                }

                // The date is re-read because the portal branch may have just replaced
                // ValidToDate.
                validTo = license.ValidToDate.Date;
                // Expiry starts the day after validTo. On the end date itself the subscription is
                // still active with 0 days left.
                if (license.IsTrialExpired || now > validTo)
                {
                    return (false, "Your subscription has expired.\r\nPlease contact administrator to renew.", null);
                }

                // For example, validTo on the 10th and today the 5th gives 5, which is at most 7,
                // so the warning is returned with 5.
                var pdl = (validTo - now).Days;
                if (pdl <= ExpiryWarningDays)
                {
                    return (true, $"Your subscription will expire in {pdl} days.\r\nPlease renew to avoid interruption.", pdl);
                }

                // More than ExpiryWarningDays days left gives an active result with an empty
                // message.
                return (true, string.Empty, pdl);
            }

            var licenseServerBaseUrl = await _settingsRepo.GetValueAsync("LicenseServerBaseUrl");
            var systemId = await _settingsRepo.GetValueAsync("LicenseSystemId");
            var useRemoteLicense = IsRemoteLicenseServerConfigured(licenseServerBaseUrl, systemId);

            var applyOfflineGraceWeek =
                !useRemoteLicense
                && await _settingsRepo.GetValueAsync(OfflineGraceWeekSettingKey) != "1";

            if (applyOfflineGraceWeek)
            {
                if (license.ValidToDate.Date <= now.AddDays(20))
                {
                    license.ValidToDate = license.ValidToDate.Date.AddDays(7);
                    license.TrialDays += 7;
                    await _licenseRepo.UpdateLicenseAsync(license);
                }

                await _settingsRepo.SetValueAsync(OfflineGraceWeekSettingKey, "1");
                license = await _licenseRepo.GetCurrentLicenseAsync();
                if (license == null)
                {
                    return (false, "License not found. Please contact administrator.", null);
                }

                validTo = license.ValidToDate.Date;
            }

            if (useRemoteLicense)
            {
                if (!license.IsTrialExpired && license.LastCheckedDate.HasValue && (now - license.LastCheckedDate.Value.Date).TotalDays > ServerRecheckDays)
                {
                    return (false, $"Please connect to internet so the app can confirm license validity.\r\nNo server confirmation for more than {ServerRecheckDays} days.", null);
                }

                // Fresh URL/ID or new trial rows: require one successful server confirmation before local expiry rules.
                if (!license.IsTrialExpired && !license.LastCheckedDate.HasValue)
                {
                    return (false, "Please connect to internet to confirm license validity.", null);
                }
            }

            if (license.IsTrialExpired || now > validTo)
            {
                return (
                    false,
                    "Your trial period has expired.\r\nPlease contact administrator to activate the software.",
                    null);
            }

            var days = (validTo - now).Days;
            if (days <= ExpiryWarningDays)
            {
                return (
                    true,
                    $"Your license will expire in {days} days.\r\nPlease renew to avoid interruption.",
                    days);
            }

            return (true, string.Empty, days);
        }

        /// <summary>
        /// Returns the repository row as is, with no default creation and no validation.
        /// </summary>
        public async Task<AppLicense?> GetCurrentLicenseAsync()
        {
            return await _licenseRepo.GetCurrentLicenseAsync();
        }

        public async Task UpdateLicenseAsync(AppLicense license)
        {
            // Any save through this method counts as a check, because LastCheckedDate is set to
            // the local current time before saving.
            license.LastCheckedDate = DateTime.Now;
            await _licenseRepo.UpdateLicenseAsync(license);
        }
    }
}
