/*
 * Stores day-closing records, each for a business date held as yyyy-MM-dd text, with sales totals,
 * a count for each denomination, and the cash reconciliation. The three readers select the same 26
 * columns in the same order, so Map can read any of them by position. InsertAsync and UpdateAsync
 * both bind their values through BindClosing. GetSalesSummaryForDateAsync totals one day's
 * invoices into credit, cash, card and UPI buckets using ClassifyPaymentMode. Edits are logged to
 * a separate audit table by InsertEditAuditAsync.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Repositories;

public class DayClosingRepository : IDayClosingRepository
{
    /// <summary>
    /// The time part of businessDate is dropped, so any time on the day finds the same record.
    /// LIMIT 1 returns a single row even if several share the date, and the method returns null
    /// when none do.
    /// </summary>
    public async Task<DayClosing?> GetByBusinessDateAsync(DateTime businessDate)
    {
        string dateKey = businessDate.ToString("yyyy-MM-dd");
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT c.ClosingId, c.BusinessDate, c.OpeningBalance, c.TotalSales, c.CashSales, c.CardSales, c.UpiSales, c.CreditSales,
       c.TotalBills, c.Count500, c.Count200, c.Count100, c.Count50, c.Count20, c.Count10, c.Count5, c.Count2, c.Count1,
       c.CashInHand, c.ExpectedCash, c.CashDifference, c.ClosingNotes, c.ClosedByUserId, c.ClosedAt, c.LastUpdated,
       u.Username
FROM DayClosings c
LEFT JOIN Users u ON u.UserId = c.ClosedByUserId
WHERE c.BusinessDate = @Date
LIMIT 1";
        cmd.Parameters.AddWithValue("@Date", dateKey);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Finds the nearest closing strictly before the given date, so that date's own record is
    /// skipped. Comparing and sorting yyyy-MM-dd text gives calendar order because the format is
    /// fixed width with the year first.
    /// </summary>
    public async Task<DayClosing?> GetLatestBeforeDateAsync(DateTime businessDate)
    {
        string dateKey = businessDate.ToString("yyyy-MM-dd");
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT c.ClosingId, c.BusinessDate, c.OpeningBalance, c.TotalSales, c.CashSales, c.CardSales, c.UpiSales, c.CreditSales,
       c.TotalBills, c.Count500, c.Count200, c.Count100, c.Count50, c.Count20, c.Count10, c.Count5, c.Count2, c.Count1,
       c.CashInHand, c.ExpectedCash, c.CashDifference, c.ClosingNotes, c.ClosedByUserId, c.ClosedAt, c.LastUpdated,
       u.Username
FROM DayClosings c
LEFT JOIN Users u ON u.UserId = c.ClosedByUserId
WHERE c.BusinessDate < @Date
ORDER BY c.BusinessDate DESC
LIMIT 1";
        cmd.Parameters.AddWithValue("@Date", dateKey);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<List<DayClosing>> GetAllAsync(int limit = 365)
    {
        var list = new List<DayClosing>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        string sql = @"SELECT c.ClosingId, c.BusinessDate, c.OpeningBalance, c.TotalSales, c.CashSales, c.CardSales, c.UpiSales, c.CreditSales,
       c.TotalBills, c.Count500, c.Count200, c.Count100, c.Count50, c.Count20, c.Count10, c.Count5, c.Count2, c.Count1,
       c.CashInHand, c.ExpectedCash, c.CashDifference, c.ClosingNotes, c.ClosedByUserId, c.ClosedAt, c.LastUpdated,
       u.Username
FROM DayClosings c
LEFT JOIN Users u ON u.UserId = c.ClosedByUserId
ORDER BY c.BusinessDate DESC
LIMIT @Limit";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A limit of 0 or below is raised to 1, so the query always asks for at least one row.
        // Results come newest date first.
        cmd.Parameters.AddWithValue("@Limit", Math.Max(1, limit));
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    public async Task<int> InsertAsync(DayClosing closing)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The insert and SELECT last_insert_rowid() run as one command, so ExecuteScalarAsync
        // returns the new ClosingId from the same connection.
        cmd.CommandText = @"INSERT INTO DayClosings (
    BusinessDate, OpeningBalance, TotalSales, CashSales, CardSales, UpiSales, CreditSales, TotalBills,
    Count500, Count200, Count100, Count50, Count20, Count10, Count5, Count2, Count1,
    CashInHand, ExpectedCash, CashDifference, ClosingNotes, ClosedByUserId, ClosedAt, LastUpdated, SystemName)
VALUES (
    @BusinessDate, @OpeningBalance, @TotalSales, @CashSales, @CardSales, @UpiSales, @CreditSales, @TotalBills,
    @Count500, @Count200, @Count100, @Count50, @Count20, @Count10, @Count5, @Count2, @Count1,
    @CashInHand, @ExpectedCash, @CashDifference, @ClosingNotes, @ClosedByUserId, @ClosedAt, @LastUpdated, @SystemName);
SELECT last_insert_rowid();";
        BindClosing(cmd, closing);
        cmd.Parameters.AddWithValue("@SystemName", SystemIdentity.Name);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    public async Task UpdateAsync(DayClosing closing)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // BusinessDate and SystemName are not in the SET list, so an update keeps the record's
        // date and system name. ClosingId alone selects the row.
        cmd.CommandText = @"UPDATE DayClosings SET
    OpeningBalance=@OpeningBalance, TotalSales=@TotalSales, CashSales=@CashSales, CardSales=@CardSales,
    UpiSales=@UpiSales, CreditSales=@CreditSales, TotalBills=@TotalBills,
    Count500=@Count500, Count200=@Count200, Count100=@Count100, Count50=@Count50, Count20=@Count20,
    Count10=@Count10, Count5=@Count5, Count2=@Count2, Count1=@Count1,
    CashInHand=@CashInHand, ExpectedCash=@ExpectedCash, CashDifference=@CashDifference,
    ClosingNotes=@ClosingNotes, ClosedByUserId=@ClosedByUserId, ClosedAt=@ClosedAt, LastUpdated=@LastUpdated
WHERE ClosingId=@ClosingId";
        cmd.Parameters.AddWithValue("@ClosingId", closing.ClosingId);
        BindClosing(cmd, closing);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task InsertEditAuditAsync(DayClosingEditAudit audit)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO DayClosingEdits (ClosingId, EditedByUserId, EditReason, EditedAt, SystemName)
VALUES (@ClosingId, @EditedByUserId, @EditReason, @EditedAt, @SystemName)";
        cmd.Parameters.AddWithValue("@ClosingId", audit.ClosingId);
        cmd.Parameters.AddWithValue("@EditedByUserId", audit.EditedByUserId);
        // A null reason becomes an empty string, and EditedAt uses the same text timestamp form as
        // the other tables.
        cmd.Parameters.AddWithValue("@EditReason", audit.EditReason ?? "");
        cmd.Parameters.AddWithValue("@EditedAt", audit.EditedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@SystemName", SystemIdentity.Name);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<DayClosingSalesSummary> GetSalesSummaryForDateAsync(DateTime businessDate)
    {
        string dateKey = businessDate.ToString("yyyy-MM-dd");
        var summary = new DayClosingSalesSummary();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Classify each non-return invoice to exactly ONE bucket based on its PaymentMode name.
        cmd.CommandText = @"SELECT i.FinalAmount, i.IsCredit, i.BalanceAmount, pm.Name
FROM Invoices i
LEFT JOIN PaymentModes pm ON pm.PaymentModeId = i.PaymentModeId
WHERE date(i.CreatedDate) = @Date AND i.Status NOT IN ('Edited','Cancelled','Returned')";
        // Invoices with status Edited, Cancelled or Returned are left out, and every other status
        // counts. The day is matched on the date part of CreatedDate.
        cmd.Parameters.AddWithValue("@Date", dateKey);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            decimal amount = (decimal)r.GetDouble(0);
            bool isCredit = r.GetInt32(1) != 0;
            decimal balance = (decimal)r.GetDouble(2);
            string modeName = r.IsDBNull(3) ? "" : r.GetString(3);

            // Every selected invoice adds to TotalSales and TotalBills and then to exactly one
            // bucket, so the four bucket sums add up to TotalSales.
            summary.TotalSales += amount;
            summary.TotalBills++;

            // Outstanding balance is checked before payment mode. An invoice counts as credit when
            // it is flagged as credit or when more than 0.005 is still owed. For example, a 1000
            // card invoice with 0.01 outstanding counts as credit, while 0.004 outstanding lets it
            // fall through to card.
            if (isCredit || balance > 0.005m)
            {
                summary.CreditSales += amount;
                continue;
            }

            // For example, mode "Debit Card" lands in CardSales and "Store Credit" in CreditSales.
            // An unrecognised name returns Other and reaches CashSales through the default branch.
            switch (ClassifyPaymentMode(modeName))
            {
                case PaymentBucket.Cash: summary.CashSales += amount; break;
                case PaymentBucket.Card: summary.CardSales += amount; break;
                case PaymentBucket.Upi: summary.UpiSales += amount; break;
                case PaymentBucket.Credit: summary.CreditSales += amount; break;
                default: summary.CashSales += amount; break;
            }
        }
        return summary;
    }

    // Payment-method buckets. Other catches anything that doesn't match a keyword and is
    // counted as cash in the sales summary.
    private enum PaymentBucket { Cash, Card, Upi, Credit, Other }

    /// <summary>
    /// Tests keywords on the trimmed, lower-cased name in a fixed order, and the first match wins.
    /// "Cash / UPI" becomes Cash because cash is tested before the UPI keywords, and "Credit Card"
    /// skips the credit test and becomes Card. A null name is treated as empty.
    /// </summary>
    private static PaymentBucket ClassifyPaymentMode(string name)
    {
        string n = (name ?? "").Trim().ToLowerInvariant();
        if (n.Length == 0) return PaymentBucket.Cash; // legacy invoices with no mode recorded
        // "Credit" check first -- a mode named "Credit Card" shouldn't be mistaken for credit-note/on-account.
        if (n.Contains("credit") && !n.Contains("card")) return PaymentBucket.Credit;
        if (n.Contains("cash")) return PaymentBucket.Cash;
        if (n.Contains("card") || n.Contains("debit")) return PaymentBucket.Card;
        if (n.Contains("upi") || n.Contains("gpay") || n.Contains("phonepe") || n.Contains("paytm") ||
            n.Contains("digital") || n.Contains("neft") || n.Contains("imps")) return PaymentBucket.Upi;
        return PaymentBucket.Other;
    }

    /// <summary>
    /// Reads columns by position, so it depends on the column order shared by the three SELECT
    /// statements; adding or moving a column there means changing every index here. A NULL
    /// ClosingNotes becomes an empty string, and ClosedByUsername is null when no user row was
    /// joined.
    /// </summary>
    private static DayClosing Map(System.Data.Common.DbDataReader r)
    {
        return new DayClosing
        {
            ClosingId = r.GetInt32(0),
            BusinessDate = DateTime.Parse(r.GetString(1)),
            OpeningBalance = (decimal)r.GetDouble(2),
            TotalSales = (decimal)r.GetDouble(3),
            CashSales = (decimal)r.GetDouble(4),
            CardSales = (decimal)r.GetDouble(5),
            UpiSales = (decimal)r.GetDouble(6),
            CreditSales = (decimal)r.GetDouble(7),
            TotalBills = r.GetInt32(8),
            Count500 = r.GetInt32(9),
            Count200 = r.GetInt32(10),
            Count100 = r.GetInt32(11),
            Count50 = r.GetInt32(12),
            Count20 = r.GetInt32(13),
            Count10 = r.GetInt32(14),
            Count5 = r.GetInt32(15),
            Count2 = r.GetInt32(16),
            Count1 = r.GetInt32(17),
            CashInHand = (decimal)r.GetDouble(18),
            ExpectedCash = (decimal)r.GetDouble(19),
            CashDifference = (decimal)r.GetDouble(20),
            ClosingNotes = r.IsDBNull(21) ? "" : r.GetString(21),
            ClosedByUserId = r.GetInt32(22),
            ClosedAt = DateTime.Parse(r.GetString(23)),
            LastUpdated = DateTime.Parse(r.GetString(24)),
            ClosedByUsername = r.IsDBNull(25) ? null : r.GetString(25)
        };
    }

    private static void BindClosing(System.Data.Common.DbCommand cmd, DayClosing c)
    {
        cmd.Parameters.AddWithValue("@BusinessDate", c.BusinessDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@OpeningBalance", c.OpeningBalance);
        cmd.Parameters.AddWithValue("@TotalSales", c.TotalSales);
        cmd.Parameters.AddWithValue("@CashSales", c.CashSales);
        cmd.Parameters.AddWithValue("@CardSales", c.CardSales);
        cmd.Parameters.AddWithValue("@UpiSales", c.UpiSales);
        cmd.Parameters.AddWithValue("@CreditSales", c.CreditSales);
        cmd.Parameters.AddWithValue("@TotalBills", c.TotalBills);
        cmd.Parameters.AddWithValue("@Count500", c.Count500);
        cmd.Parameters.AddWithValue("@Count200", c.Count200);
        cmd.Parameters.AddWithValue("@Count100", c.Count100);
        cmd.Parameters.AddWithValue("@Count50", c.Count50);
        cmd.Parameters.AddWithValue("@Count20", c.Count20);
        cmd.Parameters.AddWithValue("@Count10", c.Count10);
        cmd.Parameters.AddWithValue("@Count5", c.Count5);
        cmd.Parameters.AddWithValue("@Count2", c.Count2);
        cmd.Parameters.AddWithValue("@Count1", c.Count1);
        cmd.Parameters.AddWithValue("@CashInHand", c.CashInHand);
        cmd.Parameters.AddWithValue("@ExpectedCash", c.ExpectedCash);
        cmd.Parameters.AddWithValue("@CashDifference", c.CashDifference);
        cmd.Parameters.AddWithValue("@ClosingNotes", c.ClosingNotes ?? "");
        cmd.Parameters.AddWithValue("@ClosedByUserId", c.ClosedByUserId);
        cmd.Parameters.AddWithValue("@ClosedAt", c.ClosedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@LastUpdated", c.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss"));
    }
}
