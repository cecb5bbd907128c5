using System.Globalization;

namespace BillingApp.Database.MySqlCompat;

/// <summary>
/// SQLite accepts, and hands back, far more value types than MariaDB will: bool, any numeric width, Guid,
/// DateTimeOffset, TimeSpan. One seam lets all of that be pinned in one place instead of every method
/// rediscovering it.
/// </summary>
internal static class SqliteValue
{
    /// <summary>
    /// Reduces a value to one of the shapes SQLite stores: integer, real, text or blob.
    /// </summary>
    public static object? Normalize(object? value) => value switch
    {
        null => null,
        DBNull => value,
        long or double or string or byte[] => value,
        int n => (long)n,
        short n => (long)n,
        sbyte n => (long)n,
        byte n => (long)n,
        uint n => (long)n,
        ushort n => (long)n,
        ulong n => n > long.MaxValue ? (double)n : (long)n,
        bool b => b ? 1L : 0L,
        float f => (double)f,
        decimal m => m == decimal.Truncate(m) && m >= long.MinValue && m <= long.MaxValue ? (long)m : (double)m,
        DateTime dt => dt.TimeOfDay == TimeSpan.Zero && dt.Kind == DateTimeKind.Unspecified
            ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        TimeSpan ts => ts.ToString("c", CultureInfo.InvariantCulture),
        Guid g => g.ToString(),
        _ => value,
    };

    /// <summary>
    /// The storage type a column of the given .NET type maps to: integer, real, blob or text.
    /// </summary>
    public static Type NormalizeType(Type t)
    {
        // Must stay in step with Normalize: bool and every integer width are stored as long.
        if (t == typeof(int) || t == typeof(short) || t == typeof(sbyte) || t == typeof(byte) ||
            t == typeof(uint) || t == typeof(ushort) || t == typeof(ulong) || t == typeof(bool) || t == typeof(long))
            return typeof(long);
        // As a column type, decimal maps to double, while Normalize turns a whole decimal into
        // long: 12m becomes 12L and 12.5m becomes 12.5d.
        if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) return typeof(double);
        if (t == typeof(byte[])) return typeof(byte[]);
        // Everything else is text, including DateTime, DateTimeOffset, TimeSpan and Guid, which
        // Normalize formats as strings.
        return typeof(string);
    }

    /// <summary>
    /// Reads a value as an integer. Text is parsed; a blob reads as 0.
    /// </summary>
    public static long ToInt64(object? value) => value switch
    {
        long n => n,
        double n => (long)n,
        string s => ParseLong(s),
        byte[] => 0L,
        _ => Convert.ToInt64(Normalize(value), CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Reads a value as a double. Text is parsed; a blob reads as 0.
    /// </summary>
    public static double ToDouble(object? value) => value switch
    {
        double d => d,
        long n => n,
        string s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
        byte[] => 0,
        _ => Convert.ToDouble(Normalize(value), CultureInfo.InvariantCulture),
    };

    /// <summary>An exact-scale typed column has to keep its value exact all the way through.</summary>
    public static decimal ToDecimal(object? value) => value switch
    {
        decimal m => m,
        long n => n,
        double d => (decimal)d,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 0m,
        byte[] => 0m,
        _ => Convert.ToDecimal(Normalize(value), CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Reads a value as text; a blob is decoded as UTF-8.
    /// </summary>
    public static string ToText(object? value) => value switch
    {
        string s => s,
        // "R" keeps the shortest text that round-trips the stored double.
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        byte[] bytes => System.Text.Encoding.UTF8.GetString(bytes),
        _ => Convert.ToString(Normalize(value), CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// Reads a value as a date: a DateTime as it is, text parsed, and a number as a Julian day number.
    /// </summary>
    public static DateTime ToDateTime(object? value) => value switch
    {
        DateTime dt => dt,
        string s => DateTime.Parse(s, CultureInfo.InvariantCulture),
        double d => DateTime.FromOADate(d - 2415018.5),
        _ => Convert.ToDateTime(value, CultureInfo.InvariantCulture),
    };

    /// <summary>Parses integer or decimal text; anything else reads as 0.</summary>
    private static long ParseLong(string s)
    {
        // Surrounding whitespace is ignored, so " 42 " reads as 42.
        var t = s.Trim();
        if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        // Decimal text truncates toward zero: "12.9" gives 12 and "-12.9" gives -12.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return (long)d;
        // Empty or non-numeric text reads as 0 rather than throwing, so it cannot be told apart
        // from a stored zero.
        return 0;
    }
}
