namespace BillingApp.Helpers;

/// <summary>App identity and API constants.</summary>
public static class AppConstants
{
    /// <summary>Title-bar / UI name.</summary>
    public const string AppDisplayName = "QualaRix";

    /// <summary>Folder name used under %AppData%.</summary>
    public const string FolderName = "QualaRix";

    /// <summary>Previous folder name.</summary>
    public const string LegacyFolderName = "DorreVia SmartPOS";

    /// <summary>Logo image file name.</summary>
    public const string LogoFileName = "QualaRix.png";

    /// <summary>Base URL of the customer and licence APIs.</summary>
    public const string DorreviaApiBaseUrl = "https://api.example";

    /// <summary>License support contact.</summary>
    public const string SupportPhoneDisplay = "+91 90000 00000";

    /// <summary>
    /// Keep in step with SupportPhoneDisplay: this is the same number with the plus sign and spaces
    /// removed, for uses that need bare digits.
    /// </summary>
    public const string SupportPhoneDigits = "919000000000";

    /// <summary>
    /// Item catalog sync is switched off in this build.
    /// </summary>
    public const bool CatalogSyncEnabled = false;

    /// <summary>Default category slug for catalog sync.</summary>
    public const string DefaultCatalogCategorySlug = "dev";
}
