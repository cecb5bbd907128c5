using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests.Services;

/// <summary>Shop data made through the program's own repositories, for the service tests.</summary>
internal static class Shop
{
    public static async Task<Product> ProductAsync(string name, decimal price, decimal stock)
    {
        var product = new Product
        {
            ProductName = name, BarcodeId = "T-" + Guid.NewGuid().ToString("N").Substring(0, 12), Unit = "Nos",
            MRP = price, SellingPrice = price, StockQuantity = stock
        };
        product.ProductId = await AppServices.ProductRepository.InsertAsync(product);
        return product;
    }

    public static Task<int> CustomerAsync(string name, decimal due = 0m) =>
        AppServices.CustomerRepository.InsertAsync(new Customer
        {
            Name = name, AmountDue = due, CreatedDate = DateTime.Now, UpdatedDate = DateTime.Now
        });

    public static InvoiceItem Line(Product product, decimal qty) => new()
    {
        ProductId = product.ProductId, ProductName = product.ProductName, ProductUnit = product.Unit,
        Quantity = qty, MRP = product.MRP, SellingPrice = product.SellingPrice, TotalAmount = qty * product.SellingPrice
    };

    /// <summary>A bill-only line (no product, no stock).</summary>
    public static InvoiceItem AdhocLine(string name, decimal amount) => new()
    {
        ProductName = name, Quantity = 1, MRP = amount, SellingPrice = amount, TotalAmount = amount
    };

    public static Invoice Bill(decimal total, decimal paid, int? paymentModeId = null) => new()
    {
        TotalAmount = total, FinalAmount = total, ActualPaid = paid, PaymentModeId = paymentModeId
    };

    public static async Task<int> PaymentModeIdAsync(string name) =>
        (await AppServices.PaymentModeRepository.GetActiveOrderedAsync()).Single(m => m.Name == name).PaymentModeId;

    public static async Task SettingsAsync(params (string Key, string Value)[] settings)
    {
        foreach (var (key, value) in settings)
            await AppServices.AppSettingsRepository.SetValueAsync(key, value);
    }

    public static async Task<decimal> StockAsync(Product product) =>
        (await AppServices.ProductRepository.GetByIdAsync(product.ProductId))!.StockQuantity;

    public static async Task<decimal> DueAsync(int customerId) =>
        (await AppServices.CustomerRepository.GetByIdAsync(customerId))!.AmountDue;
}
