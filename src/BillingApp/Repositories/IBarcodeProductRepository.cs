using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IBarcodeProductRepository
{
    /// <summary>
    /// Null when no product carries this barcode id, so callers must handle an unknown barcode.
    /// </summary>
    Task<BarcodeProduct?> GetByBarcodeIdAsync(string barcodeId);
    Task<int> InsertAsync(BarcodeProduct item);
    Task<bool> UpdateBarcodeIdsAsync(int productId, string newBarcodeId);
    /// <summary>
    /// Replace every user-editable field on the row whose Id == item.Id.
    /// </summary>
    Task<bool> UpdateByProductIdAsync(BarcodeProduct item);
}
