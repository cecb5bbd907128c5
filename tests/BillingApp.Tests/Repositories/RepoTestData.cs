using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests.Repositories;

/// <summary>Rows the repository tests start from, saved through the program's own repositories.</summary>
internal static class RepoTestData
{
    /// <summary>A short unique suffix: the tests share one database.</summary>
    public static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 10);

    public static async Task<Product> ProductAsync(decimal stock, decimal price = 20m, string? barcode = null)
    {
        var p = new Product
        {
            ProductName = "Item " + Tag(), BarcodeId = barcode ?? "", StockQuantity = stock,
            MRP = price, SellingPrice = price, PurchasePrice = price * 0.8m, LastUpdated = DateTime.Now,
        };
        p.ProductId = await AppServices.ProductRepository.InsertAsync(p);
        return p;
    }

    public static async Task<Customer> CustomerAsync(decimal amountDue = 0m, string? phone = null)
    {
        var c = new Customer
        {
            Name = "Customer " + Tag(), Phone = phone, AmountDue = amountDue,
            CreatedDate = DateTime.Now, UpdatedDate = DateTime.Now,
        };
        c.CustomerId = await AppServices.CustomerRepository.InsertAsync(c);
        return c;
    }

    public static Task<int> InvoiceAsync(decimal finalAmount, int? customerId = null, int? paymentModeId = null,
        decimal balance = 0m, string status = "Paid") =>
        AppServices.InvoiceRepository.InsertInvoiceAsync(new Invoice
        {
            InvoiceNumber = "T" + Tag(), CustomerId = customerId, PaymentModeId = paymentModeId,
            TotalAmount = finalAmount, FinalAmount = finalAmount, ActualPaid = finalAmount - balance,
            BalanceAmount = balance, IsCredit = balance > 0, Status = status,
        });

    /// <summary>Moves an invoice to another day (the repository stamps the current time when it saves).</summary>
    public static void Backdate(int invoiceId, string createdDate) =>
        ShopDatabase.Exec($"UPDATE Invoices SET CreatedDate='{createdDate}' WHERE InvoiceId={invoiceId}");

    /// <summary>Reads one value with plain SQL (assertions on rows no repository reads back).</summary>
    public static object? Scalar(string sql)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
