using System.Globalization;
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests;

/// <summary>Shop data the tests start from, made through the program's own repositories and billing service.</summary>
internal static class Shop
{
    /// <summary>A short unique suffix: the tests share one database.</summary>
    public static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 10);

    /// <summary>
    /// Names made with a tag do not clash with earlier runs in the shared database.
    /// </summary>
    public static string Unique(string name) => name + " " + Tag();

    public static async Task<Product> ProductAsync(string name, decimal price, decimal stock, string? barcode = null)
    {
        // Each product gets its own barcode unless one is given; the purchase price is 80% of the
        // price, e.g. 250 → 200.
        var product = new Product
        {
            ProductName = name, BarcodeId = barcode ?? "T-" + Tag(), Unit = "Nos",
            MRP = price, SellingPrice = price, PurchasePrice = price * 0.8m, StockQuantity = stock
        };
        product.ProductId = await AppServices.ProductRepository.InsertAsync(product);
        return product;
    }

    public static async Task<Customer> CustomerAsync(string name, decimal due = 0m, string? phone = null)
    {
        var customer = new Customer { Name = name, Phone = phone, AmountDue = due, CreatedDate = DateTime.Now, UpdatedDate = DateTime.Now };
        customer.CustomerId = await AppServices.CustomerRepository.InsertAsync(customer);
        return customer;
    }

    /// <summary>
    /// The line total is qty × selling price, e.g. 2 × 250 = 500; taxable amount is the same.
    /// </summary>
    public static InvoiceItem Line(Product product, decimal qty) => new()
    {
        ProductId = product.ProductId, ProductName = product.ProductName, ProductUnit = product.Unit, Quantity = qty, MRP = product.MRP,
        SellingPrice = product.SellingPrice, PurchasePrice = product.PurchasePrice, TotalAmount = qty * product.SellingPrice, TaxableAmount = qty * product.SellingPrice
    };

    /// <summary>A bill-only line (no product, no stock).</summary>
    public static InvoiceItem AdhocLine(string name, decimal amount) => new()
    {
        ProductName = name, Quantity = 1, MRP = amount, SellingPrice = amount, TotalAmount = amount
    };

    /// <summary>
    /// No discount: the final amount equals the total. The balance and status are left to the
    /// billing service.
    /// </summary>
    public static Invoice Bill(decimal total, decimal paid, int? paymentModeId = null) => new()
    {
        TotalAmount = total, FinalAmount = total, ActualPaid = paid, PaymentModeId = paymentModeId
    };

    /// <summary>A paid bill of one product line through the billing service, as the billing screen saves it.</summary>
    public static async Task<Invoice> SellAsync(Product product, decimal qty, int? customerId = null, string paymentMode = "Cash")
    {
        // Paid in full: qty × price is both the total and the amount paid.
        var bill = Bill(qty * product.SellingPrice, qty * product.SellingPrice, await PaymentModeIdAsync(paymentMode));
        bill.InvoiceId = await AppServices.BillingService.SaveInvoiceAsync(bill, [Line(product, qty)], customerId);
        return bill;
    }

    /// <summary>An invoice row as the repository saves it, in any status (no stock, due or points).</summary>
    public static Task<int> InvoiceAsync(decimal finalAmount, int? customerId = null, int? paymentModeId = null,
        decimal balance = 0m, string status = "Paid") =>
        AppServices.InvoiceRepository.InsertInvoiceAsync(new Invoice
        {
            InvoiceNumber = "T" + Tag(), CustomerId = customerId, PaymentModeId = paymentModeId,
            TotalAmount = finalAmount, FinalAmount = finalAmount, ActualPaid = finalAmount - balance,
            BalanceAmount = balance, IsCredit = balance > 0, Status = status,
        });

    /// <summary>Moves an invoice to another day (the program stamps the current time when it saves).</summary>
    public static void Backdate(int invoiceId, string createdDate) =>
        ShopDatabase.Exec($"UPDATE Invoices SET CreatedDate='{createdDate}' WHERE InvoiceId={invoiceId}");

    /// <summary>
    /// Single throws if the mode name is missing or appears twice among active modes.
    /// </summary>
    public static async Task<int> PaymentModeIdAsync(string name) =>
        (await AppServices.PaymentModeRepository.GetActiveOrderedAsync()).Single(m => m.Name == name).PaymentModeId;

    public static async Task SettingsAsync(params (string Key, string Value)[] settings)
    {
        foreach (var (key, value) in settings)
            await AppServices.AppSettingsRepository.SetValueAsync(key, value);
    }

    /// <summary>
    /// A stock of -1 here means unlimited stock.
    /// </summary>
    public static async Task<decimal> StockAsync(int productId) =>
        (await AppServices.ProductRepository.GetByIdAsync(productId))!.StockQuantity;

    public static async Task<decimal> DueAsync(int customerId) =>
        (await AppServices.CustomerRepository.GetByIdAsync(customerId))!.AmountDue;

    /// <summary>
    /// DataRow values may come boxed as any numeric type or as text; the invariant culture keeps
    /// the decimal point fixed.
    /// </summary>
    public static decimal Number(object value) => Convert.ToDecimal(value, CultureInfo.InvariantCulture);

    /// <summary>Reads one value with plain SQL (rows no repository reads back).</summary>
    public static object? Scalar(string sql)
    {
        // A new connection on each call, closed when the method returns.
        using var conn = DbConnectionFactory.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
