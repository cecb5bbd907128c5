/*
 * Data classes for an installation and what hangs off it: the license, shop contact details and
 * limits; roles that are either tenant-owned or shared templates; per-screen show, read and write
 * flags; portal user rows joined with installation details; and a backup schedule. Apart from the
 * role's computed label, they carry values only.
 */
using System;

namespace BillingApp.Models
{
    /// <summary>
    /// Defaults are active, two systems, ten users and the "mariadb" engine. DbPort stays null
    /// unless set, and SubscriptionValidTo is kept as a string rather than a date.
    /// </summary>
    public sealed class OnlineInstallation
    {
        public int Id { get; set; }
        public string LicenseKey { get; set; } = "";
        public string ApiSecret { get; set; } = "";
        public string ShopLabel { get; set; } = "";
        public string ShopAddress { get; set; } = "";
        public string ShopPhone { get; set; } = "";
        public string OwnerName { get; set; } = "";
        public string ContactEmail { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public string? SubscriptionValidTo { get; set; }
        public bool IsTrial { get; set; }
        public int MaxSystems { get; set; } = 2;
        public int MaxUsers { get; set; } = 10;
        public string DbEngine { get; set; } = "mariadb";
        public int? DbPort { get; set; }
    }

    public sealed class OnlineRole
    {
        public int Id { get; set; }

        /// <summary>NULL = shared template visible for all tenants.</summary>
        public int? InstallationId { get; set; }
        public string RoleCode { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool IsSystem { get; set; }

        /// <summary>
        /// A role with an installation shows just its DisplayName. A shared one gets a suffix, so
        /// "Cashier" becomes "Cashier (shared template)". ToString returns this label, so a control
        /// that lists roles through ToString shows it.
        /// </summary>
        public string ListLabel =>
            InstallationId.HasValue ? DisplayName : DisplayName + " (shared template)";

        public override string ToString() => ListLabel;
    }

    /// <summary>
    /// One screen's permission entry, with a menu group and a sort order. The three flags are
    /// independent; nothing here ties CanWrite to CanRead or CanShow.
    /// </summary>
    public sealed class ScreenPermission
    {
        public string ScreenKey { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string MenuGroup { get; set; } = "";
        public int SortOrder { get; set; }
        public bool CanShow { get; set; }
        public bool CanRead { get; set; }
        public bool CanWrite { get; set; }
    }

    /// <summary>
    /// Portal user row that also carries the installation's shop label, license key and active
    /// state. CreatedUtc is held as a string.
    /// </summary>
    public sealed class OnlinePortalUser
    {
        public int Id { get; set; }
        public int InstallationId { get; set; }
        public string Username { get; set; } = "";
        public string RoleName { get; set; } = "";
        public bool IsActive { get; set; }
        public bool IsApproved { get; set; }
        public string? CreatedUtc { get; set; }
        public string ShopLabel { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public bool InstallationActive { get; set; }
    }

    /// <summary>
    /// The defaults describe a schedule id of 1, a local destination, and a daily run at "02:00:00"
    /// Asia/Kolkata time, kept for 30 days. RunWeekday is null until set.
    /// </summary>
    public class PosBackupSchedule
    {
        public int ScheduleId { get; set; } = 1;
        public int InstallationId { get; set; }
        public string ShopLabel { get; set; } = "";
        public bool IsEnabled { get; set; }
        public string Destination { get; set; } = "local";
        public string Frequency { get; set; } = "daily";
        public string RunAtTime { get; set; } = "02:00:00";
        public string TimezoneName { get; set; } = "Asia/Kolkata";
        public int? RunWeekday { get; set; }
        public int RetentionDays { get; set; } = 30;
        public string? LastRunSlotKey { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
    }
}
