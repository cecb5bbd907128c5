/*
 * Reads the shop detail, typed as non-nullable, and updates it asynchronously.
 */
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IShopDetailRepository
{
    Task<ShopDetail> GetOrCreateDefaultAsync();
    Task UpdateAsync(ShopDetail detail);
}
