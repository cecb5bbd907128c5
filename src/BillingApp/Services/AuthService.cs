/*
 * Signs users in and registers them against a remote portal, then keeps a local user row that
 * mirrors each portal account so the rest of the app works with a local User. Login and
 * registration both read the license key from settings and retry once after settings recovery when
 * it is blank. They then call the portal and create or refresh the local mirror through
 * EnsureLocalShadowUserAsync. After a successful login the session token lives in
 * PortalSessionStore. Older session values kept in settings are blanked on login and on
 * ClearPortalSessionAsync.
 */
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Security;
using BillingApp.Helpers;

namespace BillingApp.Services
{
    public class AuthService : IAuthService
    {
        /// <summary>
        /// Prefix of the placeholder stored as PasswordHash for users created as portal mirrors.
        /// </summary>
        private const string ShadowPasswordMarkerPrefix = "PORTAL:";

        private readonly IUserRepository _userRepo;
        private readonly IAppSettingsRepository _settingsRepo;

        public AuthService(IUserRepository userRepo, IAppSettingsRepository settingsRepo)
        {
            _userRepo = userRepo;
            _settingsRepo = settingsRepo;
        }

        /// <summary>
        /// Null, empty or blank input becomes "Admin". Spaces, underscores and hyphens are ignored
        /// only when testing for SuperAdmin, so "super_admin" or " Super Admin " become
        /// "SuperAdmin". Any other value is returned trimmed with its case kept, so "cashier" stays
        /// "cashier".
        /// </summary>
        private static string NormalizeRole(string? role)
        {
            var r = (role ?? "Admin").Trim();
            if (r.Length == 0) return "Admin";
            if (r.Replace(" ", "").Replace("_", "").Replace("-", "")
                .Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
                return "SuperAdmin";
            return r;
        }

        /// <summary>
        /// The user's real password never reaches this method. A new row gets a placeholder hash
        /// built from a random GUID, the name and the current ticks. An existing row keeps its
        /// stored hash and only has its role, approval and active flag overwritten. The row is read
        /// back after the write so the caller gets the stored UserId.
        /// </summary>
        private async Task<User?> EnsureLocalShadowUserAsync(string username, string role, bool isApproved)
        {
            var uname = username.Trim();
            var normalizedRole = NormalizeRole(role);
            var existing = await _userRepo.GetByUsernameAsync(uname);
            var marker = ShadowPasswordMarkerPrefix + PasswordHelper.Hash(
                Guid.NewGuid().ToString("N") + uname + DateTime.UtcNow.Ticks);

            if (existing == null)
            {
                var u = new User
                {
                    Username = uname,
                    PasswordHash = marker,
                    Role = normalizedRole,
                    IsApproved = isApproved,
                    IsActive = true,
                    CreatedDate = DateTime.Now
                };
                await _userRepo.InsertAsync(u);
                return await _userRepo.GetByUsernameAsync(uname);
            }

            existing.Role = normalizedRole;
            existing.IsApproved = isApproved;
            existing.IsActive = true;
            await _userRepo.UpdateAsync(existing);
            return await _userRepo.GetByUsernameAsync(uname);
        }

        public Task<User?> TryResumeValidPortalSessionAsync()
        {
            // Always yields null, so no saved session is resumed and callers fall back to an
            // interactive sign-in.
            return Task.FromResult<User?>(null);
        }

        public async Task<(bool Success, string Message, User? User)> LoginAsync(string username, string password, IProgress<string>? progress = null)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                return (false, "Please enter username and password.", null);

            progress?.Report("Connecting to DorreVia…");
            var apiBase = AppConstants.DorreviaApiBaseUrl;
            var licenseKey = (await _settingsRepo.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey)).Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                // One recovery attempt, then the key is read again; a key that is still blank is
                // passed to the sign-in call as is.
                await PortalSettingsRecoveryService.TryRecoverAsync(_settingsRepo, false);
                licenseKey = (await _settingsRepo.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey)).Trim();
            }

            var login = await BillingApp.Services.MultiSystem.MultiSystemSignIn.SignInAsync(
                apiBase, licenseKey, username, password, Form.ActiveForm, progress);
            var sessionToken = login.SessionToken;
            if (!login.Ok || string.IsNullOrWhiteSpace(sessionToken))
                return (false, login.Error ?? "Portal login failed.", null);

            await PortalShopProfileApplier.ApplyAsync(login.ShopName, login.ShopAddress, login.ShopPhone);

            // The portal's role is normalized and stored locally, and the mirror is written as
            // approved and active; the checks below test the row as read back.
            var portalUser = await EnsureLocalShadowUserAsync(username.Trim(), login.Role, isApproved: true);
            if (portalUser == null)
                return (false, "Could not sync local user profile. Try again.", null);

            if (!portalUser.IsActive)
                return (false, "Your account has been disabled. Contact administrator.", null);
            if (!portalUser.IsApproved && portalUser.Role != "SuperAdmin")
                return (false, "Your account is pending approval.", null);

            await _userRepo.UpdateLastLoginAsync(portalUser.UserId);

            // The session is stored before permissions load, because LoadForCurrentSessionAsync
            // works from the current session.
            PortalSessionStore.SetSession(sessionToken);
            await WipeLegacyPortalSessionSettingsAsync();

            await PermissionService.LoadForCurrentSessionAsync();
            // Not awaited, so login returns without waiting for the schedule download.
            // SyncFromServerAsync catches its own errors and returns false, so a failure is only
            // logged.
            _ = BackupScheduleSyncService.SyncFromServerAsync();
            return (true, "Login successful.", portalUser);
        }

        public async Task<(bool Success, string Message)> RegisterAsync(string username, string password, string confirmPassword, string role)
        {
            if (string.IsNullOrWhiteSpace(username)) return (false, "Username is required.");
            if (string.IsNullOrWhiteSpace(password)) return (false, "Password is required.");
            if (password != confirmPassword) return (false, "Passwords do not match.");

            // Only Admin and SuperAdmin pass this check, but the portal receives the caller's
            // trimmed role text, not the normalized one.
            var normalizedRole = NormalizeRole(role);
            if (normalizedRole != "Admin" && normalizedRole != "SuperAdmin")
                return (false, "Invalid role.");

            var apiBase = AppConstants.DorreviaApiBaseUrl;
            var licenseKey = (await _settingsRepo.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey)).Trim();
            var apiSecret = await _settingsRepo.GetValueAsync(AppSettingsKeys.DorreViaApiSecret);

            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(apiSecret))
            {
                await PortalSettingsRecoveryService.TryRecoverAsync(_settingsRepo, false);
                licenseKey = (await _settingsRepo.GetValueAsync(AppSettingsKeys.DorreViaLicenseKey)).Trim();
                apiSecret = await _settingsRepo.GetValueAsync(AppSettingsKeys.DorreViaApiSecret);
            }

            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(apiSecret))
                return (false, "License key and API secret are required. Set them under \"Online license settings\" on the sign-in screen.");

            var (ok, err, msg, assignedRole, approved) = await DorreviaPosApiClient.PortalRegisterAsync(
                apiBase, licenseKey, apiSecret, username.Trim(), password, role?.Trim() ?? "Admin");
            if (!ok) return (false, err ?? "Registration failed.");

            // A role assigned by the portal wins over the requested one, and the approval flag is
            // copied from the portal's answer. The result of the local write is not checked.
            var roleAfter = NormalizeRole(assignedRole ?? role);
            await EnsureLocalShadowUserAsync(username.Trim(), roleAfter, approved);

            return (true, msg ?? "Registration successful. A DorreVia SuperAdmin must approve your account and assign a role before you can sign in.");
        }

        public async Task ClearPortalSessionAsync()
        {
            PortalSessionStore.Clear();
            await WipeLegacyPortalSessionSettingsAsync();
        }

        /// <summary>
        /// Values are overwritten with empty strings rather than removed.
        /// </summary>
        private async Task WipeLegacyPortalSessionSettingsAsync()
        {
            foreach (var key in LegacyPortalSessionKeys)
                await _settingsRepo.SetValueAsync(key, "");
        }

        private static readonly string[] LegacyPortalSessionKeys =
        {
            AppSettingsKeys.DorreViaPortalSessionToken,
            AppSettingsKeys.DorreViaPortalSessionExpiresUtc,
            AppSettingsKeys.DorreViaPortalSubscriptionValidTo,
            AppSettingsKeys.DorreViaPortalLastUsername,
            AppSettingsKeys.DorreViaPortalMachineId
        };
    }
}
