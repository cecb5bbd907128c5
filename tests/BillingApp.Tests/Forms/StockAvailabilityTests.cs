/*
 * Checks that the stock availability screen reflects a sale. The test searches for a new product
 * with a stock of 10 and sells 3 of it. It then searches again and expects the stock column to
 * read 7.
 */
using BillingApp.Forms;
using static BillingApp.Tests.Forms.FormParts;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class StockAvailabilityTests
{
    [Fact]
    public async Task The_stock_shown_for_a_searched_product_drops_after_a_sale()
    {
        var soap = await Shop.ProductAsync(Shop.Unique("Soap"), 35, 10);

        Ui.Run(async () =>
        {
            using var form = new StockAvailabilityForm();
            form.Show();
            var grid = Grid(form);
            // Reads the Stock cell of the product's row as text, or null when the row is not
            // shown.
            string? Stock() => grid.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(r => Equals(r.Cells["Product"].Value, soap.ProductName))?.Cells["Stock"].Value as string;

            Field<TextBox>(form, "Search:").Text = soap.ProductName;
            Button(form, "Search").PerformClick();
            // The search must narrow the grid to this single product before its stock is checked.
            await Ui.Until(() => grid.Rows.Count == 1 && Stock() == "10");

            await Shop.SellAsync(soap, 3);
            Button(form, "Search").PerformClick();
            // A new search is needed because the grid does not refresh by itself: 10 − 3 = 7.
            await Ui.Until(() => Stock() == "7");
        });
    }
}
