namespace BillingApp.Helpers;

/// <summary>Files this PC keeps in its per-user data folder: designs and the shop's images.</summary>
public static class LocalDataPaths
{
    /// <summary>
    /// Reading any of these paths resolves LocalDataRoot, which can move the legacy folder on first
    /// use.
    /// </summary>
    public static string AppDataDir => AppPaths.LocalDataRoot;

    public static string ShopLogoPath => Path.Combine(AppDataDir, "shop-logo.png");

    public static string ShopQrCodePath => Path.Combine(AppDataDir, "shop-qr.png");

    public static string SignaturePath => Path.Combine(AppDataDir, "signature.png");
}
