/*
 * Async contract for products: lookups by barcode, item code or id, listing and search, insert,
 * update, delete, single-field price updates, stock adjustment and a stock availability search.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IProductRepository
{
    Task<Product?> GetByBarcodeAsync(string barcode);
    Task<Product?> GetByItemCodeAsync(string itemCode);
    /// <summary>
    /// Both of these lookups take a product id to leave out of the match.
    /// </summary>
    Task<Product?> FindOtherByBarcodeAsync(string barcode, int excludeProductId);
    Task<Product?> FindOtherByItemCodeAsync(string itemCode, int excludeProductId);
    Task<Product?> GetDeletedByBarcodeAsync(string barcode);
    Task<int> ReviveAsync(Product product);
    Task<Product?> GetByIdAsync(int id);
    Task<List<Product>> GetAllAsync();
    Task<List<Product>> SearchAsync(string searchText);
    Task<int> InsertAsync(Product product);
    Task<int> UpdateAsync(Product product);
    Task<int> UpdateMRPAsync(int productId, decimal mrp);
    Task<int> UpdateSellingPriceAsync(int productId, decimal sellingPrice);
    Task<int> UpdatePurchasePriceAsync(int productId, decimal purchasePrice);
    Task<int> DeleteAsync(int id);
    Task<List<Product>> GetNonBrandedOrderedAsync();
    /// <summary>
    /// Takes a decimal delta and returns a bool; convertUnlimitedOnInbound defaults to false.
    /// </summary>
    Task<bool> AdjustStockAsync(int productId, decimal delta, bool convertUnlimitedOnInbound = false);

    /// <summary>
    /// searchText and the expiry cutoff are nullable, while lowStockOnly and maxQuantityForLowStock
    /// must always be given.
    /// </summary>
    Task<List<Product>> SearchStockAvailabilityAsync(string? searchText, DateTime? expiresOnOrBefore, bool lowStockOnly, decimal maxQuantityForLowStock);
}
