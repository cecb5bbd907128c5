using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using static BillingApp.Helpers.GstCalculationHelper;

namespace BillingApp.Tests.Services;

/// <summary>GST of bill lines (GstCalculationHelper.CalculateLine, as the billing screen calls it) and the bill total in words.</summary>
[Collection(ShopDatabaseCollection.Name)]
public class GstAndAmountInWordsTests
{
    private static InvoiceItem TaxedLine(string name, decimal gross, decimal cgstPct, decimal sgstPct, LineResult gst, bool igst = false) => new()
    {
        ProductName = name, Quantity = 1, MRP = gross, SellingPrice = gross,
        TaxableAmount = gst.Taxable, CgstPercent = igst ? 0 : cgstPct, SgstPercent = igst ? 0 : sgstPct,
        IgstPercent = igst ? DeriveIgstPercent(sgstPct, cgstPct) : 0,
        CgstAmount = gst.Cgst, SgstAmount = gst.Sgst, IgstAmount = gst.Igst, TotalAmount = gst.LineTotal
    };

    [Fact]
    public async Task Each_gst_mode_splits_a_line_into_taxable_value_and_tax_and_the_bill_keeps_them()
    {
        var inclusive = CalculateLine(105m, 2.5m, 2.5m, GstCalculationMode.Inclusive, includeInCalculations: true, useIgst: false);
        var exclusive = CalculateLine(100m, 9m, 9m, GstCalculationMode.Exclusive, true, false);
        var igst = CalculateLine(50m, 6m, 6m, GstCalculationMode.Exclusive, true, useIgst: true);
        var without = CalculateLine(40m, 9m, 9m, GstCalculationMode.WithoutGst, true, false);

        Assert.Equal(new LineResult(100m, 2.5m, 2.5m, 0m, 105m), inclusive);
        Assert.Equal(new LineResult(100m, 9m, 9m, 0m, 118m), exclusive);
        Assert.Equal(new LineResult(50m, 0m, 0m, 6m, 56m), igst);
        Assert.Equal(new LineResult(40m, 0m, 0m, 0m, 40m), without);
        // Inclusive tax is rounded to paise per tax and the taxable value takes the remainder.
        Assert.Equal(new LineResult(95.24m, 2.38m, 2.38m, 0m, 100m), CalculateLine(100m, 2.5m, 2.5m, GstCalculationMode.Inclusive, true, false));
        // GST turned off in Settings: no tax even on an exclusive bill.
        Assert.Equal(new LineResult(100m, 0m, 0m, 0m, 100m), CalculateLine(100m, 9m, 9m, GstCalculationMode.Exclusive, false, false));

        var items = new List<InvoiceItem>
        {
            TaxedLine("Biscuits", 105m, 2.5m, 2.5m, inclusive), TaxedLine("Shampoo", 100m, 9m, 9m, exclusive),
            TaxedLine("Tea (interstate)", 50m, 6m, 6m, igst, igst: true), TaxedLine("Loose rice", 40m, 9m, 9m, without),
        };
        var bill = Shop.Bill(items.Sum(i => i.TotalAmount), 319m);
        bill.GstCalculationMode = ToSettingValue(GstCalculationMode.Exclusive);
        bill.UseIgstOnBill = true;
        var id = await AppServices.BillingService.SaveInvoiceAsync(bill, items, null);

        var saved = (await AppServices.InvoiceRepository.GetByIdAsync(id))!;
        Assert.Equal((319m, GstCalculationMode.Exclusive, true), (saved.FinalAmount, Parse(saved.GstCalculationMode), saved.UseIgstOnBill));
        var lines = (await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(id)).OrderBy(i => i.InvoiceItemId)
            .Select(i => (i.ProductName, new LineResult(i.TaxableAmount, i.CgstAmount, i.SgstAmount, i.IgstAmount, i.TotalAmount), i.IgstPercent));
        Assert.Equal([("Biscuits", inclusive, 0m), ("Shampoo", exclusive, 0m), ("Tea (interstate)", igst, 12m), ("Loose rice", without, 0m)], lines);
    }

    [Fact]
    public void A_bill_total_is_written_in_indian_words_rounded_to_paise()
    {
        Assert.Equal("Rupees Three Hundred Nineteen Only", RupeesInWords.Format(319m));
        Assert.Equal("Rupees One Lakh Twenty Five Thousand Fifty and Seventy Five Paise Only", RupeesInWords.Format(125050.75m));
        Assert.Equal("Rupees Two Crore Five Lakh Eleven Only", RupeesInWords.Format(20500011m));
        Assert.Equal("Rupees Two Thousand Only", RupeesInWords.Format(1999.999m));
        Assert.Equal("Fifty Paise Only", RupeesInWords.Format(0.5m));
        Assert.Equal("Rupees Zero Only", RupeesInWords.Format(0m));
        Assert.Equal("Minus Rupees Fifteen Only", RupeesInWords.Format(-15m));
    }
}
