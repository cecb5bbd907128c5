using System.Globalization;
using System.Text.RegularExpressions;

namespace BillingApp.Helpers;

/// <summary>
/// Checks what a shopkeeper typed on the Tally-style forms before anything is saved.
/// Every check shows a clear message, puts the cursor on the box that is wrong, and
/// selects its text, so the next press of a key replaces it at once.
/// </summary>
public static class TradeInput
{
    /// <summary>
    /// Fifteen characters in fixed slots: two digits, five letters, four digits, a letter, a digit
    /// 1-9 or a letter, a literal Z, then a letter or digit. The text is upper-cased before
    /// matching, so lower-case typing passes.
    /// </summary>
    private static readonly Regex GstinPattern = new(
        @"^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Shows the problem, moves the cursor to <paramref name="focus"/>, and returns false.</summary>
    public static bool Reject(IWin32Window owner, string message, Control? focus = null)
    {
        // The box gets focus only after the modal message closes, so the cursor lands where the
        // user types next.
        MessageBox.Show(owner, message, "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        if (focus != null && focus.CanFocus)
        {
            focus.Focus();
            // Only a TextBox has its text selected. A NumericUpDown just gets focus.
            if (focus is TextBox text) text.SelectAll();
        }
        return false;
    }

    /// <summary>Trimmed text that must be filled in and must not be longer than the column allows.</summary>
    public static bool TryRequired(IWin32Window owner, TextBox box, string label,
        out string value, int maxLength = 200)
    {
        value = box.Text.Trim();
        if (value.Length == 0) return Reject(owner, label + " is required.", box);
        // A value that fits returns true. An overlong one falls through to Reject, which always
        // returns false. Either way, value still holds the trimmed text.
        return value.Length <= maxLength || Reject(owner, label + " must be " + maxLength + " characters or less.", box);
    }

    /// <summary>
    /// An Indian mobile number is 10 digits: it starts with 6, 7, 8, or 9 and holds
    /// nothing but digits after spaces, dashes, or +91 have been taken away.
    /// </summary>
    public static bool TryPhone(IWin32Window owner, TextBox box, out string phone, bool required)
    {
        phone = "";
        string text = box.Text.Trim();
        if (text.Length == 0)
            return required ? Reject(owner, "Phone number is required.", box) : true;
        return TryNormalizeIndianMobile(text, out phone, out string error) || Reject(owner, error, box);
    }

    /// <summary>A GSTIN is 15 characters. The field is left blank when the customer has none.</summary>
    public static bool TryGstin(IWin32Window owner, TextBox box, out string gstin)
    {
        gstin = box.Text.Trim().ToUpperInvariant();
        // A blank box passes with gstin empty, so callers must read empty as "no GSTIN".
        if (gstin.Length == 0) return true;
        return GstinPattern.IsMatch(gstin)
            || Reject(owner, "GSTIN must be 15 characters, for example 33AAAAA0000A1Z5.", box);
    }

    /// <summary>
    /// The date is stored as the yyyy-MM-dd text the office programs expect, so the
    /// cell is read as free text and turned straight back into that pattern here.
    /// Words and impossible dates such as 31/02/2027 are turned away with a message.
    /// </summary>
    public static bool TryDateText(IWin32Window owner, TextBox box, string label,
        out string iso, bool required)
    {
        iso = "";
        string text = box.Text.Trim();
        if (text.Length == 0)
            return required ? Reject(owner, label + " is required. Use yyyy-MM-dd.", box) : true;
        if (!TryParseDate(text, out DateTime date))
            return Reject(owner, label + " must be a date like yyyy-MM-dd.", box);
        // Every accepted pattern is stored the same way. For example, 5/3/2027 is stored as
        // 2027-03-05.
        iso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>A report range whose start day falls after its end day would return nothing.</summary>
    public static bool TryDateRange(IWin32Window owner, DateTimePicker from, DateTimePicker to)
    {
        // Only the day parts are compared, so the same day at both ends passes.
        if (from.Value.Date <= to.Value.Date) return true;
        return Reject(owner, "From date cannot be after To date.", from);
    }

    /// <summary>Quantity, rate, price, deposit, or any other amount. Zero is allowed only where noted.</summary>
    public static bool TryAmount(IWin32Window owner, NumericUpDown box, string label, bool allowZero)
    {
        if (box.Value < 0m) return Reject(owner, label + " cannot be negative.", box);
        return allowZero || box.Value > 0m
            || Reject(owner, label + " must be greater than zero.", box);
    }

    /// <summary>A percent typed as a number. Enter 5 for 5%.</summary>
    public static bool TryPercent(IWin32Window owner, NumericUpDown box, string label)
    {
        return box.Value >= 0m && box.Value <= 100m
            || Reject(owner, label + " must be between 0 and 100.", box);
    }

    /// <summary>A count such as invoices per year or digits in a reference number.</summary>
    public static bool TryWholeNumber(IWin32Window owner, NumericUpDown box, string label,
        decimal min, decimal max)
    {
        // For example, 2.5 differs from its truncation 2 and is refused, whatever the box allows
        // to be typed.
        if (box.Value != decimal.Truncate(box.Value))
            return Reject(owner, label + " must be a whole number.", box);
        // Both limits are inclusive.
        return box.Value >= min && box.Value <= max
            || Reject(owner, label + " must be from " + min.ToString("0", CultureInfo.CurrentCulture)
                + " to " + max.ToString("0", CultureInfo.CurrentCulture) + ".", box);
    }

    /// <summary>
    /// Turns what a shopkeeper typed into ten digits. Spaces, dashes, brackets, and a
    /// leading +91 or 91 are accepted; anything left over that is not a digit is refused.
    /// </summary>
    public static bool TryNormalizeIndianMobile(string input, out string normalized, out string error)
    {
        normalized = "";
        error = "";
        string digits = input.Trim();
        // Separators are removed first, so "+91 98765-43210" still starts with +91 when the prefix
        // is checked.
        digits = Regex.Replace(digits, @"[\s\-\(\)]", "");
        // +91 is always dropped, but a bare 91 only when more than ten characters remain. So
        // 9198765432 keeps its leading 91, while 919876543210 becomes 9876543210.
        if (digits.StartsWith("+91", StringComparison.Ordinal))
            digits = digits[3..];
        else if (digits.StartsWith("91", StringComparison.Ordinal) && digits.Length > 10)
            digits = digits[2..];
        if (!digits.All(char.IsDigit))
        {
            error = "Mobile number must contain digits only (0-9).";
            return false;
        }
        if (digits.Length != 10)
        {
            error = "Mobile number must be 10 digits. You entered " + digits.Length + " digits.";
            return false;
        }
        // This check is reached only with exactly ten digits, so digits[0] always exists.
        if (digits[0] is >= '0' and <= '5')
        {
            error = "Mobile number should start with 6, 7, 8, or 9.";
            return false;
        }
        normalized = digits;
        return true;
    }

    /// <summary>
    /// Dates are stored as yyyy-MM-dd text. Keep TextBox patterns as plain text so this
    /// parser stays the single source of truth.
    /// </summary>
    private static readonly string[] DateFormats =
        { "yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "d/M/yyyy", "d-M-yyyy" };

    public static bool TryParseDate(string raw, out DateTime date)
    {
        // Day comes before month in the slash and dash forms, so 03/05/2027 is 3 May. Exact
        // parsing refuses words and days that do not exist, such as 31/02/2027.
        return DateTime.TryParseExact(raw.Trim(), DateFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);
    }
}
