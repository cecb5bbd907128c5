/*
 * Async key-to-text settings store; a read may come back null.
 */
namespace BillingApp.Repositories;

public interface IAppSettingsRepository
{
    Task<string?> GetValueAsync(string key);
    Task SetValueAsync(string key, string value);
}
