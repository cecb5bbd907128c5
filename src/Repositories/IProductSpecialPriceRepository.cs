/*
 * Async contract for per-product special prices: read a product's prices, replace the whole set,
 * or upsert one price for a given price type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IProductSpecialPriceRepository
{
    Task<List<ProductSpecialPrice>> GetByProductIdAsync(int productId);
    Task ReplacePricesAsync(int productId, IEnumerable<ProductSpecialPrice> prices);
    Task UpsertPriceAsync(int productId, int specialPriceTypeId, decimal price);
}
