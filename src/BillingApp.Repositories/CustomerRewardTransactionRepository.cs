/*
 * Stores reward transactions tied to invoices, holding points earned and redeemed and an IsActive
 * flag in place of deletion. MarkInactiveByInvoiceIdAsync clears the flag on an invoice's active
 * rows, InsertAsync adds a row that is always active, and GetActiveByInvoiceIdAsync reads an
 * active row back. Calling the deactivation before the insert for the same invoice leaves the new
 * row as the only active one.
 */
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Repositories;

public class CustomerRewardTransactionRepository : ICustomerRewardTransactionRepository
{
    public async Task<CustomerRewardTransaction?> GetActiveByInvoiceIdAsync(int invoiceId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT TransactionId, InvoiceId, CustomerId, PointsEarned, PointsRedeemed, IsActive, CreatedDate
FROM CustomerRewardTransactions
WHERE InvoiceId=@InvId AND IsActive=1";
        cmd.Parameters.AddWithValue("@InvId", invoiceId);
        using var r = await cmd.ExecuteReaderAsync();
        // Returns null when the invoice has no active row. If several are active, only the first
        // row read is returned.
        if (!await r.ReadAsync()) return null;
        return new CustomerRewardTransaction
        {
            TransactionId = r.GetInt32(0),
            InvoiceId = r.GetInt32(1),
            CustomerId = r.GetInt32(2),
            PointsEarned = (decimal)r.GetDouble(3),
            PointsRedeemed = (decimal)r.GetDouble(4),
            IsActive = r.GetInt32(5),
            CreatedDate = DateTime.Parse(r.GetString(6))
        };
    }

    public async Task<int> InsertAsync(CustomerRewardTransaction txn)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // IsActive is fixed at 1 here, whatever the passed object holds.
        cmd.CommandText = @"INSERT INTO CustomerRewardTransactions
(InvoiceId, CustomerId, PointsEarned, PointsRedeemed, IsActive, CreatedDate, SystemName)
VALUES (@InvId, @CustId, @Earned, @Redeemed, 1, @Created, @SystemName)";
        cmd.Parameters.AddWithValue("@InvId", txn.InvoiceId);
        cmd.Parameters.AddWithValue("@CustId", txn.CustomerId);
        cmd.Parameters.AddWithValue("@Earned", txn.PointsEarned);
        cmd.Parameters.AddWithValue("@Redeemed", txn.PointsRedeemed);
        cmd.Parameters.AddWithValue("@Created", txn.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@SystemName", SystemIdentity.Name);
        await cmd.ExecuteNonQueryAsync();
        // The new TransactionId is read on the same connection that ran the insert, before that
        // connection is disposed.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    public async Task<int> MarkInactiveByInvoiceIdAsync(int invoiceId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE CustomerRewardTransactions
SET IsActive=0
WHERE InvoiceId=@InvId AND IsActive=1";
        cmd.Parameters.AddWithValue("@InvId", invoiceId);
        // Returns the number of rows switched off, which is 0 when the invoice had none active.
        return await cmd.ExecuteNonQueryAsync();
    }
}
