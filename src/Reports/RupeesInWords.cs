namespace BillingApp.Helpers;

/// <summary>
/// Bill amount in words for printed tax invoices, in the Indian system (thousand, lakh, crore),
/// e.g. 125050.75 → "Rupees One Lakh Twenty Five Thousand Fifty and Seventy Five Paise Only".
/// </summary>
public static class RupeesInWords
{
    private static readonly string[] Ones =
    {
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
        "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    };

    private static readonly string[] Tens =
    {
        "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety",
    };

    /// <summary>Full wording of the amount, rounded to paise, starting with "Rupees" and ending with "Only".</summary>
    public static string Format(decimal amount)
    {
        var sign = amount < 0 ? "Minus " : "";
        var rounded = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var rupees = (long)decimal.Truncate(rounded);
        var paise = (int)((rounded - rupees) * 100m);

        if (rupees == 0 && paise > 0)
            return sign + Words(paise) + " Paise Only";

        var text = sign + "Rupees " + Words(rupees);
        if (paise > 0)
            text += " and " + Words(paise) + " Paise";
        return text + " Only";
    }

    private static string Words(long n)
    {
        if (n < 20) return Ones[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");

        var parts = new List<string>();
        if (n >= 10000000)
        {
            parts.Add(Words(n / 10000000) + " Crore");
            n %= 10000000;
        }
        if (n >= 100000)
        {
            parts.Add(Words(n / 100000) + " Lakh");
            n %= 100000;
        }
        if (n >= 1000)
        {
            parts.Add(Words(n / 1000) + " Thousand");
            n %= 1000;
        }
        if (n >= 100)
        {
            parts.Add(Ones[n / 100] + " Hundred");
            n %= 100;
        }
        if (n > 0)
            parts.Add(Words(n));
        return string.Join(" ", parts);
    }
}
