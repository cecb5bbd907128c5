using System.Reflection;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests.Forms;

/// <summary>Shop rows the screen tests start from, and lookups of a screen's controls by type and caption.</summary>
internal static class FormsTestKit
{
    public static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

    public static async Task<Product> NewProductAsync(string name, decimal stock, decimal price, string itemCode = "")
    {
        var product = new Product
        {
            ProductName = Unique(name), ItemCode = itemCode, MRP = price, SellingPrice = price, PurchasePrice = price / 2,
            StockQuantity = stock, Unit = "PCS"
        };
        product.ProductId = await AppServices.ProductRepository.InsertAsync(product);
        return product;
    }

    public static async Task<Customer> NewCustomerAsync(string name, decimal amountDue = 0)
    {
        var customer = new Customer { Name = Unique(name), Phone = "9876543210", AmountDue = amountDue, CreatedDate = DateTime.Now, UpdatedDate = DateTime.Now };
        customer.CustomerId = await AppServices.CustomerRepository.InsertAsync(customer);
        return customer;
    }

    /// <summary>A paid bill of one product line through the billing service, as the billing screen saves it.</summary>
    public static async Task<Invoice> SellAsync(Product product, decimal qty, int? customerId = null, string paymentMode = "Cash")
    {
        var modes = await AppServices.PaymentModeRepository.GetActiveOrderedAsync();
        var amount = qty * product.SellingPrice;
        var invoice = new Invoice
        {
            TotalAmount = amount, FinalAmount = amount, ActualPaid = amount,
            PaymentModeId = modes.First(m => m.Name == paymentMode).PaymentModeId,
            CreatedDate = DateTime.Now, LastUpdated = DateTime.Now
        };
        var item = new InvoiceItem
        {
            ProductId = product.ProductId, ProductName = product.ProductName, Quantity = qty, MRP = product.MRP,
            SellingPrice = product.SellingPrice, PurchasePrice = product.PurchasePrice, TotalAmount = amount, TaxableAmount = amount
        };
        invoice.InvoiceId = await AppServices.BillingService.SaveInvoiceAsync(invoice, new List<InvoiceItem> { item }, customerId);
        return invoice;
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control => FormParts.Descendants(root).OfType<T>();

    public static Button Button(Control root, string text) =>
        All<Button>(root).FirstOrDefault(b => b.Text == text || b.AccessibleName == text)
        ?? throw new InvalidOperationException($"No button \"{text}\" on {root.Text}: " + string.Join(", ", All<Button>(root).Select(b => b.Text)));

    /// <summary>The input placed right after the caption label <paramref name="caption"/> in the same panel.</summary>
    public static T Field<T>(Control root, string caption) where T : Control
    {
        var label = All<Label>(root).First(l => l.Text == caption);
        var siblings = label.Parent!.Controls;
        if (label.Parent is TableLayoutPanel table)
        {
            var cell = table.GetPositionFromControl(label);
            return (T)(table.GetControlFromPosition(cell.Column + 1, cell.Row) ?? table.GetControlFromPosition(cell.Column, cell.Row + 1))!;
        }
        return (T)siblings[siblings.IndexOf(label) + 1];
    }

    /// <summary>Picks the item whose text is <paramref name="text"/>.</summary>
    public static void Select(ComboBox box, string text) => box.SelectedItem = box.Items.Cast<object>().First(i => box.GetItemText(i) == text);

    /// <summary>Rows of a grid bound to a DataTable (the trade screens).</summary>
    public static IEnumerable<System.Data.DataRow> Rows(DataGridView grid) =>
        grid.DataSource is System.Data.DataTable table ? table.Rows.Cast<System.Data.DataRow>() : Enumerable.Empty<System.Data.DataRow>();

    public static decimal Number(object value) => Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);

    public static DataGridView Grid(Control root) => All<DataGridView>(root).First(g => g.Visible);
}
