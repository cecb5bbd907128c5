/*
 * Reads and writes milk membership rows, and each call opens its own connection through
 * DbConnectionFactory and disposes it when the method returns. Dates are written as yyyy-MM-dd
 * text and parsed back with DateTime.Parse. The purchase total is read as a double and converted
 * to decimal. The lookup by customer gives back only the membership with the latest end date.
 * Updates change only the free-packet count, purchase count and total, so customer and dates keep
 * their inserted values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;
using BillingApp.Database;

namespace BillingApp.Repositories;

public class MilkMembershipRepository : IMilkMembershipRepository
{
    /// <summary>
    /// Returns the row with the greatest EndDate for the customer, or null when the customer has
    /// none; if two rows share that EndDate, the database decides which one comes back. Sorting
    /// these text dates works because yyyy-MM-dd text sorts in the same order as the dates it
    /// holds.
    /// </summary>
    public async Task<MilkMembership?> GetByCustomerIdAsync(int customerId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MembershipId, CustomerId, StartDate, EndDate, FreeMilkPacketsGiven, PurchasesMade, TotalPurchaseAmount FROM MilkMembership WHERE CustomerId=@Id ORDER BY EndDate DESC LIMIT 1";
        cmd.Parameters.AddWithValue("@Id", customerId);
        using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            return new MilkMembership
            {
                MembershipId = r.GetInt32(0),
                CustomerId = r.GetInt32(1),
                StartDate = DateTime.Parse(r.GetString(2)),
                EndDate = DateTime.Parse(r.GetString(3)),
                FreeMilkPacketsGiven = r.GetInt32(4),
                PurchasesMade = r.GetInt32(5),
                TotalPurchaseAmount = (decimal)r.GetDouble(6)
            };
        }
        return null;
    }

    /// <summary>
    /// Lists every membership with the latest end date first; an empty table gives an empty list,
    /// not null.
    /// </summary>
    public async Task<List<MilkMembership>> GetAllAsync()
    {
        var list = new List<MilkMembership>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MembershipId, CustomerId, StartDate, EndDate, FreeMilkPacketsGiven, PurchasesMade, TotalPurchaseAmount FROM MilkMembership ORDER BY EndDate DESC";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new MilkMembership
            {
                MembershipId = r.GetInt32(0),
                CustomerId = r.GetInt32(1),
                StartDate = DateTime.Parse(r.GetString(2)),
                EndDate = DateTime.Parse(r.GetString(3)),
                FreeMilkPacketsGiven = r.GetInt32(4),
                PurchasesMade = r.GetInt32(5),
                TotalPurchaseAmount = (decimal)r.GetDouble(6)
            });
        }
        return list;
    }

    /// <summary>
    /// The MembershipId on the passed object is ignored, and the method does not set it on the
    /// object; the new id is only returned.
    /// </summary>
    public async Task<int> InsertAsync(MilkMembership membership)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO MilkMembership (CustomerId, StartDate, EndDate, FreeMilkPacketsGiven, PurchasesMade, TotalPurchaseAmount) VALUES (@CustId, @Start, @End, @Given, @Purchases, @Total)";
        cmd.Parameters.AddWithValue("@CustId", membership.CustomerId);
        cmd.Parameters.AddWithValue("@Start", membership.StartDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@End", membership.EndDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@Given", membership.FreeMilkPacketsGiven);
        cmd.Parameters.AddWithValue("@Purchases", membership.PurchasesMade);
        cmd.Parameters.AddWithValue("@Total", membership.TotalPurchaseAmount);
        await cmd.ExecuteNonQueryAsync();
        // The new id is read from the same open connection that ran the INSERT, so this has to
        // happen before the using declaration disposes it.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    /// <summary>
    /// Returns the number of rows changed, so 0 means no membership has that MembershipId; changes
    /// to CustomerId, StartDate or EndDate on the object are not saved.
    /// </summary>
    public async Task<int> UpdateAsync(MilkMembership membership)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE MilkMembership SET FreeMilkPacketsGiven=@Given, PurchasesMade=@Purchases, TotalPurchaseAmount=@Total WHERE MembershipId=@Id";
        cmd.Parameters.AddWithValue("@Id", membership.MembershipId);
        cmd.Parameters.AddWithValue("@Given", membership.FreeMilkPacketsGiven);
        cmd.Parameters.AddWithValue("@Purchases", membership.PurchasesMade);
        cmd.Parameters.AddWithValue("@Total", membership.TotalPurchaseAmount);
        return await cmd.ExecuteNonQueryAsync();
    }
}
