/*
 * Async store for the app licence: read the current one, update it, and ensure a default exists.
 */
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IAppLicenseRepository
{
    Task<AppLicense> GetCurrentLicenseAsync();
    Task<int> UpdateLicenseAsync(AppLicense license);
    Task EnsureDefaultLicenseAsync();
}
