/*
 * Authentication contract: login with optional progress messages, registration with a password
 * confirmation and a role, and resuming or clearing a stored portal session.
 */
using System;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Services;

public interface IAuthService
{
    Task<(bool Success, string Message, User? User)> LoginAsync(string username, string password, IProgress<string>? progress = null);
    Task<(bool Success, string Message)> RegisterAsync(string username, string password, string confirmPassword, string role);
    Task<User?> TryResumeValidPortalSessionAsync();

    Task ClearPortalSessionAsync();
}
