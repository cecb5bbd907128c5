namespace BillingApp.Helpers;

/// <summary>Bill amount in words for printed tax invoices and shared bills, worded as the bill designs word it.</summary>
public static class RupeesInWords
{
    public static string Format(decimal amount) => Reports.BillDesignHtml.RupeesInWords(amount);
}
