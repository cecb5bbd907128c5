/*
 * Async report queries: coupon impact rows for a date range and optional type, and a customer's
 * invoice history within a range.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IMilkCouponReportRepository
{
    Task<List<MilkCouponImpactRow>> GetCouponImpactAsync(DateTime fromDate, DateTime toDate, int? couponTypeId);
    Task<List<Invoice>> GetCustomerInvoiceHistoryAsync(int customerId, DateTime fromDate, DateTime toDate);
}
