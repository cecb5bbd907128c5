using BillingApp.Repositories;

namespace BillingApp.Services
{
    /// <summary>
    /// Keeps this shop's licence row in step with the maker's licence server. The check itself is
    /// <see cref="LicenseService"/>'s; this holds the same licence and settings stores for it.
    /// </summary>
    public class ServerLicenseSyncService
    {
        private readonly IAppLicenseRepository _licenseRepo;
        private readonly IAppSettingsRepository _settingsRepo;

        /// <summary>
        /// Both stores come from the caller, and this type keeps them for the licence check.
        /// </summary>
        public ServerLicenseSyncService(IAppLicenseRepository licenseRepo, IAppSettingsRepository settingsRepo)
        {
            _licenseRepo = licenseRepo;
            _settingsRepo = settingsRepo;
        }
    }
}
