/*
 * Validates the license into an active state, a message and nullable days remaining; also reads
 * and updates the license.
 */
namespace BillingApp.Services;

using System.Threading.Tasks;
using BillingApp.Models;

public interface ILicenseService
{
    Task<(bool IsActive, string Message, int? DaysRemaining)> ValidateLicenseAsync();
    Task<AppLicense?> GetCurrentLicenseAsync();
    Task UpdateLicenseAsync(AppLicense license);
}
