/*
 * Copies portal shop details into app settings and the default shop record. The name is written
 * only when non-blank, while address and phone always overwrite, with null becoming an empty
 * string.
 */
using BillingApp.Helpers;
using BillingApp.Repositories;

namespace BillingApp.Services;

/// <summary>Copies shop name / address / phone from portal/login JSON into AppSettings and the ShopDetail row.</summary>
public static class PortalShopProfileApplier
{
    public static async Task ApplyAsync(string? shopName, string? shopAddress, string? shopPhone)
    {
        var settings = AppServices.AppSettingsRepository;
        var shopRepo = AppServices.ShopDetailRepository;

        if (!string.IsNullOrWhiteSpace(shopName))
        {
            await settings.SetValueAsync("ShopName", shopName.Trim());
        }

        var addr = shopAddress?.Trim() ?? "";
        var phone = shopPhone?.Trim() ?? "";
        await settings.SetValueAsync("ShopAddress", addr);
        await settings.SetValueAsync("ShopPhone", phone);

        // Creates the default row when none exists. Only name and address reach the row; the phone
        // goes to settings alone.
        var d = await shopRepo.GetOrCreateDefaultAsync();
        if (!string.IsNullOrWhiteSpace(shopName))
        {
            d.ShopName = shopName.Trim();
        }

        d.Address = addr;
        d.LastUpdated = DateTime.Now;
        await shopRepo.UpdateAsync(d);
    }
}
