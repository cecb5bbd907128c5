namespace BillingApp.Services;

/// <summary>The shop's settings for code that is handed no repository.</summary>
public static class AppSettingsService
{
    public static Task<string> GetSettingAsync(string key) => AppServices.AppSettingsRepository.GetValueAsync(key);
}
