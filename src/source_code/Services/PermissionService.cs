/*
 * Caches per-screen show, read and write rights and the user's role for the current portal session
 * in static state behind one lock. LoadForCurrentSessionAsync fills the cache from the portal API,
 * and the CanShow, CanRead and CanWrite checks answer from it. The Ensure methods add an
 * access-denied message box, and ApplyWriteUi hides or disables write controls on read-only
 * screens. CanShowFromApiAsync asks the API about a single screen, then falls back to the cache.
 * Until a load finishes, every non-blank key is allowed; Clear returns to that state.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using System.Linq;
using System.Windows.Forms;

namespace BillingApp.Services
{
    /// <summary>Per-user screen permissions fetched from the portal API for the current session.</summary>
    public static class PermissionService
    {
        /// <summary>
        /// A single lock guards all four fields. The load continuation runs with
        /// ConfigureAwait(false), so it can run on a pool thread while UI code is reading.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Screen keys are looked up case-insensitively. The map is replaced as a whole, never
        /// edited in place.
        /// </summary>
        private static Dictionary<string, ScreenPermission> _byKey = new(StringComparer.OrdinalIgnoreCase);
        private static string _role = "Admin";
        /// <summary>
        /// While this is false, every permission check returns true for any non-blank key.
        /// </summary>
        private static bool _loaded;

        public static string CurrentRole
        {
            get { lock (Gate) return _role; }
        }

        public static bool IsSuperAdmin
        {
            get
            {
                lock (Gate)
                {
                    return _role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Used when no session token exists, so a signed-out state falls back to the permissive
        /// defaults.
        /// </summary>
        public static void Clear()
        {
            lock (Gate)
            {
                _byKey = new Dictionary<string, ScreenPermission>(StringComparer.OrdinalIgnoreCase);
                _role = "Admin";
                _loaded = false;
            }
        }

        public static async Task LoadForCurrentSessionAsync(CancellationToken ct = default)
        {
            var token = PortalSessionStore.GetSessionToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                Clear();
                return;
            }

            var (ok, _, perms, role) = await DorreviaPosApiClient
                .FetchPermissionsAsync("https://pos-portal.example", token, ct)
                .ConfigureAwait(false);

            lock (Gate)
            {
                // A blank role from the API becomes "Admin". Any other value is kept trimmed.
                _role = string.IsNullOrWhiteSpace(role) ? "Admin" : role.Trim();
                _byKey = new Dictionary<string, ScreenPermission>(StringComparer.OrdinalIgnoreCase);
                // A failed fetch still marks the cache loaded with an empty map, so decisions then
                // fall to the catalog rule in the checks.
                if (ok && perms != null)
                {
                    foreach (var p in perms)
                    {
                        // Entries with blank keys are dropped, and for duplicate keys the last
                        // entry wins.
                        if (string.IsNullOrWhiteSpace(p.ScreenKey)) continue;
                        _byKey[p.ScreenKey] = p;
                    }
                }

                // For SuperAdmin, every catalog screen is overwritten with full show, read and
                // write rights, replacing what the API sent.
                if (_role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var (key, title) in ScreenCatalog.AllWithTrade)
                    {
                        _byKey[key] = new ScreenPermission
                        {
                            ScreenKey = key,
                            DisplayName = title,
                            CanShow = true,
                            CanRead = true,
                            CanWrite = true,
                        };
                    }
                }

                _loaded = true;
            }
        }

        public static bool IsLoaded
        {
            get { lock (Gate) return _loaded; }
        }

        public static bool CanShow(string screenKey)
        {
            if (string.IsNullOrWhiteSpace(screenKey)) return false;
            lock (Gate)
            {
                if (!_loaded) return true;
                if (_role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase)) return true;
                if (_byKey.TryGetValue(screenKey, out var p)) return p.CanShow;
                // A key with no map entry is allowed only if the catalog lists it, matched with
                // case-sensitive ==. Keys not in the catalog are denied.
                return ScreenCatalog.AllWithTrade.Any(s => s.Key == screenKey);
            }
        }

        public static bool CanRead(string screenKey)
        {
            if (string.IsNullOrWhiteSpace(screenKey)) return false;
            lock (Gate)
            {
                if (!_loaded) return true;
                if (_role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase)) return true;
                // Write access implies read: an entry with CanRead false and CanWrite true still
                // returns true.
                if (_byKey.TryGetValue(screenKey, out var p)) return p.CanRead || p.CanWrite;
                return ScreenCatalog.AllWithTrade.Any(s => s.Key == screenKey);
            }
        }

        public static bool CanWrite(string screenKey)
        {
            if (string.IsNullOrWhiteSpace(screenKey)) return false;
            lock (Gate)
            {
                if (!_loaded) return true;
                if (_role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase)) return true;
                if (_byKey.TryGetValue(screenKey, out var p)) return p.CanWrite;
                return ScreenCatalog.AllWithTrade.Any(s => s.Key == screenKey);
            }
        }

        /// <summary>
        /// Returns whether writing is allowed. When it is not, a warning box is shown first, so
        /// callers can simply stop on false.
        /// </summary>
        public static bool EnsureCanWrite(string screenKey, IWin32Window? owner = null)
        {
            if (CanWrite(screenKey))
            {
                return true;
            }

            MessageBox.Show(
                owner,
                "You do not have permission to add, edit, or delete on this screen.",
                "Access denied",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Same pattern as EnsureCanWrite, but gated on CanRead, which write access also satisfies.
        /// </summary>
        public static bool EnsureCanRead(string screenKey, IWin32Window? owner = null)
        {
            if (CanRead(screenKey))
            {
                return true;
            }

            MessageBox.Show(
                owner,
                "You do not have permission to view data on this screen.",
                "Access denied",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>Hide edit column and disable write controls when read-only.</summary>
        public static void ApplyWriteUi(string screenKey, DataGridView? grid = null, params Control?[] writeControls)
        {
            // Nothing is changed when writing is allowed. Nothing here re-enables controls hidden
            // by an earlier call.
            if (CanWrite(screenKey))
            {
                return;
            }

            if (grid != null)
            {
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    var name = col.Name ?? "";
                    // Action columns are found only by these names, case-insensitively. Other
                    // columns stay visible.
                    if (name.Equals("ColEdit", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("ColDelete", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("ColAdd", StringComparison.OrdinalIgnoreCase))
                    {
                        col.Visible = false;
                    }
                }
            }

            foreach (var c in writeControls)
            {
                if (c == null) continue;
                c.Enabled = false;
                // Buttons are hidden as well as disabled, while other controls remain visible but
                // disabled.
                if (c is Button)
                {
                    c.Visible = false;
                }
            }
        }

        /// <summary>Live check against portal API (use after login; falls back to cached rights).</summary>
        public static async Task<bool> CanShowFromApiAsync(string screenKey, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(screenKey)) return false;
            var token = PortalSessionStore.GetSessionToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return CanShow(screenKey);
            }

            // Only the first and third values of the API reply are used.
            var (req, _, show) = await DorreviaPosApiClient
                .CheckScreenAccessAsync("https://pos-portal.example", token, screenKey, ct)
                .ConfigureAwait(false);
            // The cached answer is used when req is true but show is false. Only a false req leads
            // to loading the cache below.
            if (req && show) return true;
            if (req)
            {
                return CanShow(screenKey);
            }

            // The cache is loaded lazily here, so a later CanShow reflects the server's rights
            // instead of the permissive not-loaded default.
            if (!IsLoaded)
            {
                await LoadForCurrentSessionAsync(ct).ConfigureAwait(false);
            }

            return CanShow(screenKey);
        }
    }
}
