/*
 * Serves the trade screens of the billing app. LoadAsync turns a screen key, a date range and
 * search text into a DataTable, either with one SQL query or through a private builder that runs
 * several queries and assembles the rows in code. The save methods write masters for suppliers,
 * salesmen, schemes, packs, customer prices, credit terms, godowns and batches. SaveDocumentAsync
 * writes a trade document and its lines, then moves product stock and customer or supplier
 * balances through ProductRepository and CustomerRepository. All SQL goes through QueryAsync and
 * ExecAsync, which open a fresh connection per call and bind values as named parameters; dates are
 * kept as text, so every range check is a string comparison.
 */
using System.Data;
using System.Globalization;
using BillingApp.Database;
using BillingApp.Helpers;

namespace BillingApp.Repositories;

/// <summary>
/// Every trade screen. The generic ones map straight onto <c>TradeDocs</c>;
/// the rest use their own tables and queries.
/// </summary>
public sealed class TradeRepository
{
    /// <summary>
    /// Shared instance used to look up products, check and adjust stock, and set purchase prices
    /// while documents and batches are saved.
    /// </summary>
    private readonly ProductRepository _products = new();
    /// <summary>
    /// Used only by SaveDocumentAsync, to read a customer's AmountDue and write the reduced balance
    /// after a receipt or sales return.
    /// </summary>
    private readonly CustomerRepository _customers = new();

    /// <summary>
    /// Picks the query from screen.Key. Keys not listed fall to the last arm, which lists TradeDocs
    /// of screen.DocType only when the screen's Ui is Document, AmountDoc or Report, and otherwise
    /// returns an empty table with no columns. Most sales reports leave out invoices whose Status
    /// is Edited, Cancelled or Returned, so replaced and reversed bills are not counted. Several
    /// stock reports keep only StockQuantity&gt;=0, which leaves out products whose stock is
    /// negative; SaveDocumentAsync treats such products as having unlimited stock.
    /// </summary>
    public async Task<DataTable> LoadAsync(TradeScreenDef screen, TradeFilter filter)
    {
        // Invoice CreatedDate values are compared against this bound as text, so the fixed
        // yyyy-MM-dd layout with invariant digits is what makes text order match date order.
        // Queries on TradeDocs pass from[..10], which is the same ten characters.
        var from = filter.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The end-of-day suffix lets a text comparison take in every time on the To day: a
        // CreatedDate on that day at 18:45:10 still sorts at or below this bound.
        // TradeDocs.DocDate holds only yyyy-MM-dd, and a date on the To day also passes because it
        // is a prefix of the bound. Queries that need a bare date, such as the expiry report, cut
        // it back with to[..10].
        var to = filter.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 23:59:59";
        // Wraps the trimmed search text in LIKE wildcards; a null or blank search gives %% and
        // matches any non-null value. Where a query wraps a column in IFNULL, rows with a null
        // there still match an empty search; a bare null column never matches LIKE.
        var like = "%" + (filter.Search ?? "").Trim() + "%";

        // BizItemSales, BizFastSlow and BizProfit share one query whose order comes from
        // filter.Slow, and BizGstSales and BizGstr3b share GstAsync, with the key choosing detail
        // or summary. BizReorder flags a product at or below its MinStock, or at or below 5 when
        // no positive MinStock is set, so MinStock 0 with stock 4 is listed. BizPartySplit sums
        // tax per invoice first and then by Cash or Customer, so COUNT(*) counts each bill once
        // however many items it has. The returned and cancelled lists filter on LastUpdated, not
        // CreatedDate.
        return screen.Key switch
        {
            // ---- masters ----
            "BizSuppliers" => await QueryAsync(
                "SELECT SupplierId AS Id, Name, IFNULL(Phone,'') AS Phone, Gstin, Address, OpeningBalance, IFNULL(AmountDue, OpeningBalance) AS AmountDue FROM Suppliers WHERE IsActive=1 AND Name LIKE @Q ORDER BY Name",
                ("@Q", like)),

            "BizSalesman" => await QueryAsync(
                "SELECT SalesmanId AS Id, Name, IFNULL(Phone,'') AS Phone, Beat FROM Salesmen WHERE IsActive=1 AND Name LIKE @Q ORDER BY Name",
                ("@Q", like)),

            "BizGodown" => await QueryAsync(
                "SELECT GodownId AS Id, Name, Kind FROM Godowns WHERE IsActive=1 AND Name LIKE @Q ORDER BY Name",
                ("@Q", like)),

            "BizSchemes" => await QueryAsync(
                "SELECT SchemeId AS Id, Name, BuyQty, FreeQty, DiscountPercent, FromDate, ToDate FROM Schemes WHERE IsActive=1 AND Name LIKE @Q ORDER BY Name",
                ("@Q", like)),

            "BizPacks" => await QueryAsync(
                """
                SELECT k.Id, IFNULL(p.ProductName,'') AS Product, k.PackName, k.BaseQty
                FROM PackConversions k LEFT JOIN Products p ON p.ProductId=k.ProductId
                WHERE IFNULL(p.ProductName,'') LIKE @Q OR k.PackName LIKE @Q
                ORDER BY p.ProductName, k.PackName
                """,
                ("@Q", like)),

            "BizCustomerPrices" => await QueryAsync(
                """
                SELECT r.Id, c.Name AS Customer, p.ProductName AS Product, r.Rate
                FROM CustomerPrices r
                JOIN Customers c ON c.CustomerId=r.CustomerId
                JOIN Products p ON p.ProductId=r.ProductId
                WHERE c.Name LIKE @Q OR p.ProductName LIKE @Q
                ORDER BY c.Name, p.ProductName
                """,
                ("@Q", like)),

            "BizBatch" => await QueryAsync(
                """
                SELECT b.BatchId AS Id, p.ProductName AS Product, b.BatchNo, b.ExpiryDate, b.Quantity
                FROM StockBatches b JOIN Products p ON p.ProductId=b.ProductId
                WHERE p.ProductName LIKE @Q OR b.BatchNo LIKE @Q
                ORDER BY b.ExpiryDate, p.ProductName
                """,
                ("@Q", like)),

            "BizCreditLimit" => await QueryAsync(
                "SELECT CustomerId AS Id, Name, Phone, AmountDue, IFNULL(CreditLimit,0) AS CreditLimit, IFNULL(CreditDays,0) AS CreditDays FROM Customers WHERE IsActive=1 AND Name LIKE @Q ORDER BY Name",
                ("@Q", like)),

            // ---- purchase listings ----
            "BizPurchaseList" or "BizPurchaseRegister" => await DocsAsync("Purchase", from, to, like),

            "BizPendingOrders" => await QueryAsync(
                """
                SELECT DocId AS Id, DocNumber, DocDate, PartyName, TotalAmount, Status
                FROM TradeDocs WHERE DocType='SalesOrder' AND Status='Open' AND DocDate>=@From AND DocDate<=@To
                ORDER BY DocDate, DocId
                """,
                ("@From", from), ("@To", to)),

            "BizDues" => await QueryAsync(
                "SELECT Name, IFNULL(Phone,'') AS Phone, AmountDue FROM Customers WHERE IsActive=1 AND AmountDue>0 ORDER BY AmountDue DESC"),

            // ---- item, gst and report sales ----
            "BizItemSales" or "BizFastSlow" or "BizProfit" => await ItemSalesAsync(from, to, filter.Slow),

            "BizCategorySales" => await QueryAsync(
                """
                SELECT IFNULL(c.CategoryName,'No category') AS Category, SUM(ii.Quantity) AS Qty, SUM(ii.TotalAmount) AS Amount,
                       SUM((ii.SellingPrice-ii.PurchasePrice)*ii.Quantity) AS Profit
                FROM InvoiceItems ii
                JOIN Invoices i ON i.InvoiceId=ii.InvoiceId
                LEFT JOIN Products p ON p.ProductId=ii.ProductId
                LEFT JOIN Categories c ON c.CategoryId=p.CategoryId
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                GROUP BY IFNULL(c.CategoryName,'No category')
                ORDER BY Amount DESC
                """,
                ("@From", from), ("@To", to)),

            "BizGstSales" or "BizGstr3b" => await GstAsync(from, to, screen.Key == "BizGstr3b"),

            "BizGstr1" => await QueryAsync(
                """
                SELECT i.InvoiceNumber, i.CreatedDate AS BillDate, IFNULL(c.Name,'Cash') AS Customer, i.FinalAmount,
                       SUM(ii.TaxableAmount) AS Taxable, SUM(ii.CgstAmount) AS CGST, SUM(ii.SgstAmount) AS SGST, SUM(ii.IgstAmount) AS IGST
                FROM Invoices i
                LEFT JOIN Customers c ON c.CustomerId=i.CustomerId
                LEFT JOIN InvoiceItems ii ON ii.InvoiceId=i.InvoiceId
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                GROUP BY i.InvoiceId, i.InvoiceNumber, i.CreatedDate, c.Name, i.FinalAmount
                ORDER BY i.CreatedDate
                """,
                ("@From", from), ("@To", to)),

            // ---- counter / customer / bill report sales ----
            "BizUserSales" => await QueryAsync(
                """
                SELECT IFNULL(NULLIF(BilledByUsername,''),'(not recorded)') AS User, COUNT(*) AS Bills,
                       SUM(FinalAmount) AS Amount, SUM(DiscountAmount) AS Discount
                FROM Invoices
                WHERE CreatedDate>=@From AND CreatedDate<=@To
                  AND Status NOT IN ('Edited','Cancelled','Returned')
                  AND IFNULL(BilledByUsername,'') LIKE @Q
                GROUP BY IFNULL(NULLIF(BilledByUsername,''),'(not recorded)')
                ORDER BY Amount DESC
                """,
                ("@From", from), ("@To", to), ("@Q", like)),

            "BizCustomerSales" => await QueryAsync(
                """
                SELECT IFNULL(c.Name,'Cash') AS Customer, IFNULL(c.Phone,'') AS Phone,
                       COUNT(*) AS Bills, SUM(i.FinalAmount) AS Amount, SUM(i.DiscountAmount) AS Discount
                FROM Invoices i
                LEFT JOIN Customers c ON c.CustomerId=i.CustomerId
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                  AND (IFNULL(c.Name,'Cash') LIKE @Q OR IFNULL(c.Phone,'') LIKE @Q)
                GROUP BY IFNULL(c.Name,'Cash'), IFNULL(c.Phone,'')
                ORDER BY Amount DESC
                """,
                ("@From", from), ("@To", to), ("@Q", like)),

            "BizSalesReturnRpt" => await QueryAsync(
                """
                SELECT d.DocDate, d.DocNumber, d.PartyName AS Customer, l.ItemName, l.Quantity, l.Rate, l.Amount
                FROM TradeDocs d
                JOIN TradeDocLines l ON l.DocId=d.DocId
                WHERE d.DocType='SalesReturn' AND d.DocDate>=@From AND d.DocDate<=@To
                  AND (d.PartyName LIKE @Q OR l.ItemName LIKE @Q)
                ORDER BY d.DocDate, d.DocId
                """,
                ("@From", from[..10]), ("@To", to), ("@Q", like)),

            "BizDiscountRpt" => await QueryAsync(
                """
                SELECT i.InvoiceNumber, i.CreatedDate AS BillDate, IFNULL(c.Name,'Cash') AS Customer,
                       i.DiscountAmount AS Discount, i.FinalAmount AS Amount
                FROM Invoices i
                LEFT JOIN Customers c ON c.CustomerId=i.CustomerId
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To AND i.DiscountAmount>0
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                  AND (i.InvoiceNumber LIKE @Q OR IFNULL(c.Name,'Cash') LIKE @Q)
                ORDER BY i.CreatedDate
                """,
                ("@From", from), ("@To", to), ("@Q", like)),

            "BizPaymentRpt" => await QueryAsync(
                """
                SELECT IFNULL(pm.Name,'Not set') AS PaymentMode, COUNT(*) AS Bills,
                       SUM(i.FinalAmount) AS Amount, SUM(i.ActualPaid) AS Paid
                FROM Invoices i
                LEFT JOIN PaymentModes pm ON pm.PaymentModeId=i.PaymentModeId
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                GROUP BY IFNULL(pm.Name,'Not set')
                ORDER BY Amount DESC
                """,
                ("@From", from), ("@To", to)),

            "BizHourlySales" => await QueryAsync(
                """
                SELECT SUBSTRING(i.CreatedDate, 12, 2) AS Hour, COUNT(*) AS Bills, SUM(i.FinalAmount) AS Amount
                FROM Invoices i
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                GROUP BY SUBSTRING(i.CreatedDate, 12, 2)
                ORDER BY Hour
                """,
                ("@From", from), ("@To", to)),

            "BizEditedBills" => await QueryAsync(
                """
                SELECT i.InvoiceNumber, i.CreatedDate AS BillDate, i.Status,
                       IFNULL(i.SupersededByInvoiceNumber,'') AS ReplacedBy, IFNULL(i.EditRemarks,'') AS Remarks, i.FinalAmount AS Amount
                FROM Invoices i
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status IN ('Edited','Void')
                  AND (i.InvoiceNumber LIKE @Q OR IFNULL(i.SupersededByInvoiceNumber,'') LIKE @Q OR IFNULL(i.EditRemarks,'') LIKE @Q)
                ORDER BY i.CreatedDate
                """,
                ("@From", from), ("@To", to), ("@Q", like)),

            "BizReturnedBills" => await QueryAsync(
                """
                SELECT i.InvoiceNumber AS BillNo,
                       IFNULL(i.SupersededByInvoiceNumber,'') AS ReturnNote,
                       i.CreatedDate AS BillDate,
                       i.LastUpdated AS ReturnedOn,
                       IFNULL(c.Name,'Cash') AS Customer,
                       IFNULL(i.EditRemarks,'') AS Reason,
                       i.FinalAmount AS Amount,
                       IFNULL(i.BilledByUsername,'') AS BilledBy
                FROM Invoices i
                LEFT JOIN Customers c ON c.CustomerId=i.CustomerId
                WHERE i.Status='Returned'
                  AND i.LastUpdated>=@From AND i.LastUpdated<=@To
                  AND (i.InvoiceNumber LIKE @Q OR IFNULL(i.SupersededByInvoiceNumber,'') LIKE @Q
                       OR IFNULL(i.EditRemarks,'') LIKE @Q OR IFNULL(c.Name,'') LIKE @Q)
                ORDER BY i.LastUpdated DESC
                """,
                ("@From", from), ("@To", to), ("@Q", like)),

            "BizCancelledBills" => await QueryAsync(
                """
                SELECT i.InvoiceNumber AS BillNo,
                       IFNULL(i.SupersededByInvoiceNumber,'') AS CancelNote,
                       i.CreatedDate AS BillDate,
                       i.LastUpdated AS CancelledOn,
                       IFNULL(c.Name,'Cash') AS Customer,
                       IFNULL(i.EditRemarks,'') AS Reason,
                       i.FinalAmount AS Amount,
                       IFNULL(i.BilledByUsername,'') AS BilledBy
                FROM Invoices i
                LEFT JOIN Customers c ON c.CustomerId=i.CustomerId
                WHERE i.Status='Cancelled'
                  AND i.LastUpdated>=@From AND i.LastUpdated<=@To
                  AND (i.InvoiceNumber LIKE @Q OR IFNULL(i.SupersededByInvoiceNumber,'') LIKE @Q
                       OR IFNULL(i.EditRemarks,'') LIKE @Q OR IFNULL(c.Name,'') LIKE @Q)
                ORDER BY i.LastUpdated DESC
                """,
                ("@From", from), ("@To", to), ("@Q", like)),

            // ---- stock reports ----
            "BizStockValue" => await QueryAsync(
                """
                SELECT ProductName, ItemCode, StockQuantity AS Qty, PurchasePrice, MRP,
                       StockQuantity * PurchasePrice AS CostValue, StockQuantity * MRP AS MrpValue
                FROM Products
                WHERE IFNULL(is_deleted,0)=0 AND StockQuantity>=0 AND ProductName LIKE @Q
                ORDER BY CostValue DESC, ProductName
                """,
                ("@Q", like)),

            "BizExpiryRpt" => await QueryAsync(
                """
                SELECT p.ProductName AS Product, b.BatchNo AS Batch, b.ExpiryDate, b.Quantity AS Qty, 'Batch' AS Source
                FROM StockBatches b
                JOIN Products p ON p.ProductId=b.ProductId
                WHERE IFNULL(b.ExpiryDate,'')<>'' AND b.ExpiryDate>=@From AND b.ExpiryDate<=@ToDay
                  AND p.ProductName LIKE @Q
                UNION ALL
                SELECT ProductName, '', ExpiryDate, StockQuantity, 'Product'
                FROM Products
                WHERE IFNULL(is_deleted,0)=0 AND IFNULL(ExpiryDate,'')<>'' AND ExpiryDate>=@From AND ExpiryDate<=@ToDay
                  AND ProductName LIKE @Q
                ORDER BY ExpiryDate, Product
                """,
                ("@From", from[..10]), ("@ToDay", to[..10]), ("@Q", like)),

            "BizNonMoving" => await QueryAsync(
                """
                SELECT p.ProductName, p.ItemCode, p.StockQuantity AS Qty
                FROM Products p
                WHERE IFNULL(p.is_deleted,0)=0 AND p.StockQuantity>=0 AND p.ProductName LIKE @Q
                  AND p.ProductId NOT IN (
                    SELECT ii.ProductId FROM InvoiceItems ii
                    JOIN Invoices i ON i.InvoiceId=ii.InvoiceId
                    WHERE ii.ProductId IS NOT NULL AND i.CreatedDate>=@From AND i.CreatedDate<=@To)
                ORDER BY p.ProductName
                """,
                ("@Q", like), ("@From", from), ("@To", to)),

            "BizNegativeStock" => await QueryAsync(
                """
                SELECT ProductName, ItemCode, StockQuantity AS Qty
                FROM Products
                WHERE IFNULL(is_deleted,0)=0 AND StockQuantity<0 AND StockQuantity<>-1 AND ProductName LIKE @Q
                ORDER BY StockQuantity, ProductName
                """,
                ("@Q", like)),

            "BizWastage" => await QueryAsync(
                """
                SELECT d.DocDate, d.DocNumber, l.ItemName, l.Quantity, l.Amount
                FROM TradeDocs d
                JOIN TradeDocLines l ON l.DocId=d.DocId
                WHERE d.DocType='StockAdjust' AND l.Quantity<0 AND d.DocDate>=@From AND d.DocDate<=@To
                  AND l.ItemName LIKE @Q
                ORDER BY d.DocDate, d.DocId
                """,
                ("@From", from[..10]), ("@To", to), ("@Q", like)),

            "BizGodownMoves" => await QueryAsync(
                """
                SELECT DocDate, DocNumber, PartyName AS Place, Notes, TotalAmount AS Amount
                FROM TradeDocs
                WHERE DocType='StockTransfer' AND DocDate>=@From AND DocDate<=@To AND (PartyName LIKE @Q OR Notes LIKE @Q)
                ORDER BY DocDate, DocId
                """,
                ("@From", from[..10]), ("@To", to), ("@Q", like)),

            // ---- register style reports ----
            "BizSalesRegister" => await QueryAsync(
                """
                SELECT i.InvoiceNumber, i.CreatedDate AS BillDate, IFNULL(c.Name,'Cash') AS Customer,
                       SUM(ii.TaxableAmount) AS Taxable, SUM(ii.CgstAmount) AS CGST, SUM(ii.SgstAmount) AS SGST,
                       SUM(ii.IgstAmount) AS IGST, i.FinalAmount AS Amount
                FROM Invoices i
                LEFT JOIN Customers c ON c.CustomerId=i.CustomerId
                LEFT JOIN InvoiceItems ii ON ii.InvoiceId=i.InvoiceId
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                  AND (i.InvoiceNumber LIKE @Q OR IFNULL(c.Name,'Cash') LIKE @Q)
                GROUP BY i.InvoiceId, i.InvoiceNumber, i.CreatedDate, IFNULL(c.Name,'Cash'), i.FinalAmount
                ORDER BY i.CreatedDate
                """,
                ("@From", from), ("@To", to), ("@Q", like)),

            "BizReturnRegister" => await QueryAsync(
                """
                SELECT d.DocDate, d.DocType AS Kind, d.DocNumber, d.PartyName, l.ItemName, l.Quantity, l.Amount
                FROM TradeDocs d
                JOIN TradeDocLines l ON l.DocId=d.DocId
                WHERE d.DocType IN ('SalesReturn','PurchaseReturn') AND d.DocDate>=@From AND d.DocDate<=@To
                  AND (d.PartyName LIKE @Q OR l.ItemName LIKE @Q)
                ORDER BY d.DocDate, d.DocId
                """,
                ("@From", from[..10]), ("@To", to), ("@Q", like)),

            "BizPartySplit" => await QueryAsync(
                """
                SELECT k.Kind, COUNT(*) AS Bills, SUM(k.Amount) AS Amount, SUM(k.Taxable) AS Taxable,
                       SUM(k.CGST) AS CGST, SUM(k.SGST) AS SGST, SUM(k.IGST) AS IGST
                FROM (
                    SELECT CASE WHEN i.CustomerId IS NULL THEN 'Cash' ELSE 'Customer' END AS Kind,
                           i.FinalAmount AS Amount,
                           IFNULL(SUM(ii.TaxableAmount),0) AS Taxable, IFNULL(SUM(ii.CgstAmount),0) AS CGST,
                           IFNULL(SUM(ii.SgstAmount),0) AS SGST, IFNULL(SUM(ii.IgstAmount),0) AS IGST
                    FROM Invoices i
                    LEFT JOIN InvoiceItems ii ON ii.InvoiceId=i.InvoiceId
                    WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                      AND i.Status NOT IN ('Edited','Cancelled','Returned')
                    GROUP BY i.InvoiceId, CASE WHEN i.CustomerId IS NULL THEN 'Cash' ELSE 'Customer' END, i.FinalAmount
                ) k
                GROUP BY k.Kind
                ORDER BY k.Kind
                """,
                ("@From", from), ("@To", to)),

            "BizHsnPurchase" => await QueryAsync(
                """
                SELECT IFNULL(p.HsnCode,'') AS HSN, SUM(l.Amount) AS Amount,
                       SUM(l.Amount * IFNULL(p.CgstPercent,0) / 100.0) AS CGST,
                       SUM(l.Amount * IFNULL(p.SgstPercent,0) / 100.0) AS SGST
                FROM TradeDocLines l
                JOIN TradeDocs d ON d.DocId=l.DocId
                LEFT JOIN Products p ON p.ProductId=l.ProductId
                WHERE d.DocType='Purchase' AND d.DocDate>=@From AND d.DocDate<=@To
                GROUP BY IFNULL(p.HsnCode,'')
                ORDER BY HSN
                """,
                ("@From", from[..10]), ("@To", to)),

            "BizExpenseRpt" => await QueryAsync(
                """
                SELECT IFNULL(NULLIF(PartyName,''),'(no name)') AS Expense, COUNT(*) AS Vouchers, SUM(TotalAmount) AS Amount
                FROM TradeDocs
                WHERE DocType='Expense' AND DocDate>=@From AND DocDate<=@To AND IFNULL(PartyName,'') LIKE @Q
                GROUP BY IFNULL(NULLIF(PartyName,''),'(no name)')
                ORDER BY Amount DESC
                """,
                ("@From", from[..10]), ("@To", to), ("@Q", like)),

            // ---- summaries ----
            "BizProfitLoss" => await ProfitLossAsync(from, to),

            "BizOverCredit" => await QueryAsync(
                """
                SELECT Name, IFNULL(Phone,'') AS Phone, AmountDue, IFNULL(CreditLimit,0) AS CreditLimit, IFNULL(CreditDays,0) AS CreditDays
                FROM Customers
                WHERE IsActive=1 AND IFNULL(CreditLimit,0)>0 AND AmountDue>CreditLimit AND Name LIKE @Q
                ORDER BY AmountDue DESC
                """,
                ("@Q", like)),

            "BizCollection" => await QueryAsync(
                """
                SELECT IFNULL(NULLIF(PartyName,''),'(no name)') AS Customer, COUNT(*) AS Receipts, SUM(TotalAmount) AS Collected
                FROM TradeDocs
                WHERE DocType='CustomerReceipt' AND DocDate>=@From AND DocDate<=@To AND IFNULL(PartyName,'') LIKE @Q
                GROUP BY IFNULL(NULLIF(PartyName,''),'(no name)')
                ORDER BY Collected DESC
                """,
                ("@From", from[..10]), ("@To", to), ("@Q", like)),

            "BizCounterSales" => await QueryAsync(
                """
                SELECT IFNULL(NULLIF(SystemName,''),'(not set)') AS Counter, COUNT(*) AS Bills, SUM(FinalAmount) AS Amount
                FROM Invoices
                WHERE CreatedDate>=@From AND CreatedDate<=@To
                  AND Status NOT IN ('Edited','Cancelled','Returned')
                GROUP BY IFNULL(NULLIF(SystemName,''),'(not set)')
                ORDER BY Amount DESC
                """,
                ("@From", from), ("@To", to)),

            "BizReorder" => await QueryAsync(
                """
                SELECT ProductName, ItemCode, StockQuantity, IFNULL(MinStock,0) AS MinStock
                FROM Products
                WHERE IFNULL(is_deleted,0)=0 AND StockQuantity>=0
                  AND ((IFNULL(MinStock,0)>0 AND StockQuantity<=MinStock) OR (IFNULL(MinStock,0)<=0 AND StockQuantity<=5))
                ORDER BY StockQuantity, ProductName
                """),

            "BizDelivery" => await QueryAsync(
                """
                SELECT i.InvoiceNumber, i.CreatedDate AS BillDate, IFNULL(c.Name,'Cash') AS Customer, i.FinalAmount
                FROM Invoices i LEFT JOIN Customers c ON c.CustomerId=i.CustomerId
                WHERE i.DeliveryVanSelected=1 AND i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                ORDER BY i.CreatedDate DESC
                """,
                ("@From", from), ("@To", to)),

            "BizAgeing" => await AgeingAsync(),

            "BizCustomerLedger" => await CustomerLedgerAsync(filter.PartyId, from, to),
            "BizSupplierLedger" => await SupplierLedgerAsync(filter.PartyId, from, to),
            "BizStockLedger" => await StockLedgerAsync(like, from, to),

            // ---- closing and e-documents (listed) ----
            "BizShiftClose" => await QueryAsync(
                """
                SELECT DocNumber, DocDate, TotalAmount AS CountedCash, Notes
                FROM TradeDocs WHERE DocType='ShiftClose' AND DocDate>=@From AND DocDate<=@To
                ORDER BY DocDate DESC
                """,
                ("@From", from), ("@To", to)),

            "BizEInvoice" or "BizEWay" => await DocsAsync(screen.DocType, from, to, like),

            _ => screen.Ui is TradeUi.Document or TradeUi.AmountDoc or TradeUi.Report
                ? await DocsAsync(screen.DocType, from, to, like)
                : new DataTable(),
        };
    }

    // ------------------------------------------------------------------ masters

    /// <summary>Saves a supplier master row. <c>0</c> id inserts.</summary>
    public async Task SaveSupplierAsync(int id, string name, string phone, string gstin, string address, decimal opening)
    {
        // One timestamp is used for both CreatedDate and UpdatedDate on insert, and for
        // UpdatedDate on update.
        var now = Now();
        // A new supplier starts owing exactly the opening balance. On update, AmountDue moves by
        // the change in opening balance instead of being reset, so documents already posted stay
        // in it: opening 1000 with due 1500, edited to opening 800, gives 1500 + (800 - 1000) =
        // 1300. GREATEST keeps the result at 0 or above, and a null AmountDue counts as the old
        // opening balance, the same fallback BizSuppliers shows.
        if (id <= 0)
            await ExecAsync(
                """
                INSERT INTO Suppliers (Name, Phone, Gstin, Address, OpeningBalance, AmountDue, IsActive, CreatedDate, UpdatedDate)
                VALUES (@Name, @Phone, @Gstin, @Address, @Open, @Open, 1, @Now, @Now)
                """,
                ("@Name", name), ("@Phone", phone), ("@Gstin", gstin), ("@Address", address), ("@Open", (double)opening), ("@Now", now));
        else
            await ExecAsync(
                """
                UPDATE Suppliers SET
                    AmountDue = GREATEST(0, IFNULL(AmountDue, OpeningBalance) + (@Open - OpeningBalance)),
                    Name=@Name, Phone=@Phone, Gstin=@Gstin, Address=@Address, OpeningBalance=@Open, UpdatedDate=@Now
                WHERE SupplierId=@Id
                """,
                ("@Name", name), ("@Phone", phone), ("@Gstin", gstin), ("@Address", address), ("@Open", (double)opening), ("@Now", now), ("@Id", id));
    }

    /// <summary>
    /// Supplier masters are deactivated, never removed, so past purchase,
    /// return and payment documents stay linked.
    /// </summary>
    public Task DeactivateSupplierAsync(int id) =>
        ExecAsync("UPDATE Suppliers SET IsActive=0, UpdatedDate=@Now WHERE SupplierId=@Id", ("@Now", Now()), ("@Id", id));

    /// <summary>
    /// Saves one of the simple name based masters: salesman, scheme, pack
    /// conversion. Each has its own table and extra columns.
    /// </summary>
    public async Task SaveNamedAsync(TradeScreenDef screen, int id, string name, string extra, string extra2, decimal n1, decimal n2, decimal n3)
    {
        // A key other than the three handled writes nothing. For salesmen, extra is the phone and
        // extra2 the beat; for schemes, n1, n2 and n3 are buy quantity, free quantity and discount
        // percent, and extra and extra2 are the from and to dates, stored as given.
        switch (screen.Key)
        {
            case "BizSalesman":
                // An id of zero or less inserts an active row; any other id updates that row in
                // place and leaves IsActive as it is.
                if (id <= 0)
                {
                    await ExecAsync("INSERT INTO Salesmen (Name, Phone, Beat, IsActive) VALUES (@N, @P, @B, 1)",
                        ("@N", name), ("@P", extra), ("@B", extra2));
                }
                else
                {
                    await ExecAsync("UPDATE Salesmen SET Name=@N, Phone=@P, Beat=@B WHERE SalesmanId=@Id",
                        ("@N", name), ("@P", extra), ("@B", extra2), ("@Id", id));
                }
                break;

            case "BizSchemes":
                if (id <= 0)
                {
                    // Decimals are bound as double, as elsewhere in this class.
                    await ExecAsync(
                        "INSERT INTO Schemes (Name, BuyQty, FreeQty, DiscountPercent, FromDate, ToDate, IsActive) VALUES (@N, @A, @B, @C, @F, @T, 1)",
                        ("@N", name), ("@A", (double)n1), ("@B", (double)n2), ("@C", (double)n3), ("@F", extra), ("@T", extra2));
                }
                else
                {
                    await ExecAsync(
                        "UPDATE Schemes SET Name=@N, BuyQty=@A, FreeQty=@B, DiscountPercent=@C, FromDate=@F, ToDate=@T WHERE SchemeId=@Id",
                        ("@N", name), ("@A", (double)n1), ("@B", (double)n2), ("@C", (double)n3), ("@F", extra), ("@T", extra2), ("@Id", id));
                }
                break;

            // Pack conversions are always inserted, because id carries the product rather than a
            // row key; saving the same pack name twice adds a second row.
            case "BizPacks":
                // id = product id, n1 = base quantity per pack.
                await ExecAsync("INSERT INTO PackConversions (ProductId, PackName, BaseQty) VALUES (@P, @N, @Q)",
                    ("@P", id), ("@N", name), ("@Q", (double)n1));
                break;
        }
    }

    /// <summary>
    /// Always inserts a new CustomerPrices row, so calling it again for the same customer and
    /// product adds another row rather than changing the existing rate.
    /// </summary>
    public async Task SavePriceAsync(int customerId, int productId, decimal rate)
    {
        await ExecAsync("INSERT INTO CustomerPrices (CustomerId, ProductId, Rate) VALUES (@C, @P, @R)",
            ("@C", customerId), ("@P", productId), ("@R", (double)rate));
    }

    /// <summary>Sets the credit terms on a customer master.</summary>
    public async Task SaveCreditAsync(int customerId, decimal limit, int days)
    {
        // Changes only the credit columns and UpdatedDate. BizCreditLimit and BizOverCredit read
        // these back with null as 0, and a limit of 0 keeps the customer off the over-credit list.
        await ExecAsync(
            "UPDATE Customers SET CreditLimit=@L, CreditDays=@D, UpdatedDate=@Now WHERE CustomerId=@Id",
            ("@L", (double)limit), ("@D", days), ("@Now", Now()), ("@Id", customerId));
    }

    /// <summary>
    /// Receives stock as a batch. Quantity adds to the product's stock, which
    /// is one balance across all batches.
    /// </summary>
    public async Task SaveBatchAsync(int productId, string batch, string expiry, decimal qty)
    {
        // The batch row is written first; the product's single stock figure is then raised by qty,
        // so batch quantities and product stock are kept separately.
        await ExecAsync("INSERT INTO StockBatches (ProductId, BatchNo, ExpiryDate, Quantity) VALUES (@P, @B, @E, @Q)",
            ("@P", productId), ("@B", batch), ("@E", expiry), ("@Q", (double)qty));

        // A zero quantity skips the stock call. The third argument is the same flag
        // SaveDocumentAsync passes as convertUnlimited, here always off.
        if (qty != 0)
            await _products.AdjustStockAsync(productId, qty, false);
    }

    // ------------------------------------------------------------------ documents

    /// <summary>
    /// Saves a stock-moving document together with its lines and then applies
    /// the stock and party balance effects.
    /// </summary>
    public async Task SaveDocumentAsync(TradeDocSave doc)
    {
        // The total is the sum of quantity times rate over the lines: a line of 2 at 50 and one of
        // 3 at 10 give 130. A document with no lines keeps the TotalAmount set by the caller, and
        // this total drives both the stored header and the balance changes.
        var total = doc.Lines.Count > 0 ? doc.Lines.Sum(l => l.Quantity * l.Rate) : doc.TotalAmount;

        // Stock check before anything is written: a product with unlimited
        // stock cannot be returned, and a tracked product cannot go below zero.
        if (doc.StockSign != 0)
        {
            // Runs before a number is reserved and before any insert, so a rejected line leaves no
            // document behind. StockSign turns the line quantity into a stock change: with a sign
            // of -1, returning 5 gives a delta of -5. Lines with no product or a zero quantity are
            // skipped here and in the stock step below.
            foreach (var line in doc.Lines.Where(l => l.ProductId > 0 && l.Quantity != 0))
            {
                var delta = line.Quantity * doc.StockSign;
                var product = await _products.GetByIdAsync(line.ProductId)
                              ?? throw new InvalidOperationException($"Product \"{line.ItemName}\" was not found.");

                // A negative StockQuantity marks unlimited stock, which may receive stock but not
                // give any away. For tracked stock, available 4 with delta -5 gives -1 and throws;
                // an inbound delta is never rejected at this point.
                if (product.StockQuantity < 0)
                {
                    if (delta < 0)
                        throw new InvalidOperationException($"\"{line.ItemName}\" has unlimited stock. Set a tracked stock quantity on the product before purchase return.");
                }
                else if (delta < 0 && product.StockQuantity + delta < 0)
                {
                    throw new InvalidOperationException($"Not enough stock for \"{line.ItemName}\". Available: {product.StockQuantity:0.###}, return qty: {line.Quantity:0.###}.");
                }
            }
        }

        // Comes after the stock check, so a save rejected there does not reserve a sales return
        // number.
        var number = await ResolveDocNumberAsync(doc);

        // The header and all its lines share this one connection, and the new DocId is read from
        // the same connection that ran the header insert.
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                INSERT INTO TradeDocs (DocType, DocNumber, DocDate, PartyKind, PartyId, PartyName, RefNumber, Notes, TotalAmount, Status, CreatedDate)
                VALUES (@Type, @Num, @Date, @Kind, @Pid, @Name, @Ref, @Notes, @Total, @Status, @Created)
                """;
            // A party id of zero or less is stored as null, and DocDate keeps only the yyyy-MM-dd
            // part, which the text range checks in the reports compare against.
            Add(cmd,
                ("@Type", doc.DocType), ("@Num", number), ("@Date", doc.DocDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                ("@Kind", doc.PartyKind), ("@Pid", doc.PartyId <= 0 ? DBNull.Value : doc.PartyId),
                ("@Name", doc.PartyName), ("@Ref", doc.RefNumber), ("@Notes", doc.Notes),
                ("@Total", (double)total), ("@Status", doc.Status), ("@Created", Now()));
            await cmd.ExecuteNonQueryAsync();
        }

        // Read right after the header insert and before any line insert on this connection, so it
        // is the header's DocId.
        var docId = DbConnectionFactory.GetLastInsertRowId(conn);

        foreach (var line in doc.Lines)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    INSERT INTO TradeDocLines (DocId, ProductId, ItemName, Quantity, Rate, Amount, BatchNo, ExpiryDate, UnitName)
                    VALUES (@Doc, @Pid, @Name, @Qty, @Rate, @Amt, @Batch, @Exp, @Unit)
                    """;
                // A product id of zero or less is stored as null, and the line Amount is quantity
                // times rate, the same figure that makes up the document total.
                Add(cmd,
                    ("@Doc", docId), ("@Pid", line.ProductId <= 0 ? DBNull.Value : line.ProductId),
                    ("@Name", line.ItemName), ("@Qty", (double)line.Quantity), ("@Rate", (double)line.Rate),
                    ("@Amt", (double)(line.Quantity * line.Rate)),
                    ("@Batch", line.BatchNo), ("@Exp", line.ExpiryDate), ("@Unit", line.UnitName));
                await cmd.ExecuteNonQueryAsync();

                // Stock moves line by line, right after each line row is written.
                // ConvertUnlimitedStockOnInbound applies only to inbound deltas, and a false
                // result from AdjustStockAsync stops the save with an error.
                if (doc.StockSign != 0 && line.ProductId > 0 && line.Quantity != 0)
                {
                    var delta = line.Quantity * doc.StockSign;
                    var convertUnlimited = doc.ConvertUnlimitedStockOnInbound && delta > 0;
                    if (!await _products.AdjustStockAsync(line.ProductId, delta, convertUnlimited))
                        throw new InvalidOperationException($"Could not update stock for \"{line.ItemName}\". Check the product still exists and stock is not blocked.");
                }

                // On purchases, each line with a positive rate is passed to ProductRepository as
                // the product's new purchase price; lines with a zero rate leave the price alone.
                if (doc.DocType == "Purchase" && line.ProductId > 0 && line.Rate > 0)
                    await _products.UpdatePurchasePriceAsync(line.ProductId, line.Rate);
            }
        }

        // When SkipPartyBalance is set, lines and stock are saved but no customer or supplier
        // balance changes.
        if (doc.SkipPartyBalance)
            return;

        // Receipt and sales return reduce what the customer owes.
        if (doc.PartyId > 0 && doc.DocType is "CustomerReceipt" or "SalesReturn")
        {
            // The customer's due drops by the total and is floored at 0: due 500 with a receipt of
            // 700 becomes 0, not -200. PartyKind is not checked on this path, and a customer that
            // is not found leaves balances as they are.
            var c = await _customers.GetByIdAsync(doc.PartyId);
            if (c != null)
            {
                var newDue = c.AmountDue - total;
                if (newDue < 0) newDue = 0;
                await _customers.UpdateAmountDueAsync(doc.PartyId, newDue);
            }
        }

        // Purchase, purchase return and supplier payment move the supplier balance (AmountDue).
        if (doc.PartyId > 0 && doc.PartyKind == "Supplier" && total != 0)
        {
            // A purchase adds the total to what is owed, while a purchase return or supplier
            // payment subtracts it; any other supplier document maps to 0 and nothing is written.
            var delta = doc.DocType switch
            {
                "Purchase" => total,
                "PurchaseReturn" or "SupplierPayment" => -total,
                _ => 0m
            };
            if (delta != 0)
                await AdjustSupplierAmountDueAsync(doc.PartyId, delta);
        }
    }

    /// <summary>
    /// Updates only active suppliers. A null AmountDue starts from OpeningBalance, and GREATEST
    /// keeps the result at 0 or above: due 300 with a payment of 500 ends at 0.
    /// </summary>
    private Task AdjustSupplierAmountDueAsync(int supplierId, decimal delta) =>
        ExecAsync(
            """
            UPDATE Suppliers
            SET AmountDue = GREATEST(0, IFNULL(AmountDue, OpeningBalance) + @Delta), UpdatedDate=@Now
            WHERE SupplierId=@Id AND IsActive=1
            """,
            ("@Delta", (double)delta), ("@Now", Now()), ("@Id", supplierId));

    /// <summary>
    /// Uses the document number typed on the form unless it is blank. A sales
    /// return then takes the next number from its own sequence; any other
    /// document gets a timestamp based number.
    /// </summary>
    private static async Task<string> ResolveDocNumberAsync(TradeDocSave doc)
    {
        // A number typed on the form is kept after trimming, whatever the document type.
        if (!string.IsNullOrWhiteSpace(doc.DocNumber))
            return doc.DocNumber.Trim();

        // A blank sales return number comes from BillDocumentNumbers, using the two setting keys
        // and the SR value passed here.
        if (doc.DocType == "SalesReturn")
            return await BillDocumentNumbers.ReserveFormattedAsync(new AppSettingsRepository(), "SalesReturnNumberNext", "SalesReturnNumberPrefix", "SR");

        // Any other blank number becomes the document type, a dash and the local time to the
        // second in yyyyMMddHHmmss form.
        return doc.DocType + "-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Setting Status to Closed takes a sales order off BizPendingOrders, which lists only orders
    /// whose Status is Open.
    /// </summary>
    public Task CloseOrderAsync(int docId) =>
        ExecAsync("UPDATE TradeDocs SET Status='Closed' WHERE DocId=@Id", ("@Id", docId));

    // ------------------------------------------------------------------ pickers

    public async Task<List<(int Id, string Name)>> CustomersAsync()
    {
        // Each picker returns (id, name) pairs in name order for active rows; a null name becomes
        // an empty string.
        var t = await QueryAsync("SELECT CustomerId, Name FROM Customers WHERE IsActive=1 ORDER BY Name");
        return t.Rows.Cast<DataRow>().Select(r => (Convert.ToInt32(r[0]), r[1]?.ToString() ?? "")).ToList();
    }

    public async Task<List<(int Id, string Name)>> SuppliersAsync()
    {
        var t = await QueryAsync("SELECT SupplierId, Name FROM Suppliers WHERE IsActive=1 ORDER BY Name");
        return t.Rows.Cast<DataRow>().Select(r => (Convert.ToInt32(r[0]), r[1]?.ToString() ?? "")).ToList();
    }

    public async Task<List<(int Id, string Name, decimal Cost, decimal Stock)>> ProductsAsync()
    {
        // Returns at most the first 800 products by name, and unlimited stock comes back as its
        // negative value. Cost and stock are parsed with the current culture, as the other readers
        // in this class do.
        var t = await QueryAsync("SELECT ProductId, ProductName, PurchasePrice, StockQuantity FROM Products WHERE IFNULL(is_deleted,0)=0 ORDER BY ProductName LIMIT 800");
        return t.Rows.Cast<DataRow>()
                .Select(r => (Convert.ToInt32(r[0]), r[1]?.ToString() ?? "",
                              Convert.ToDecimal(r[2], CultureInfo.CurrentCulture), Convert.ToDecimal(r[3], CultureInfo.CurrentCulture)))
                .ToList();
    }

    public async Task<List<(int Id, string Name)>> GodownsAsync()
    {
        var t = await QueryAsync("SELECT GodownId, Name FROM Godowns WHERE IsActive=1 ORDER BY Name");
        return t.Rows.Cast<DataRow>().Select(r => (Convert.ToInt32(r[0]), r[1]?.ToString() ?? "")).ToList();
    }

    /// <summary>
    /// Always inserts a new active godown.
    /// </summary>
    public Task SaveGodownAsync(string name, string kind) =>
        ExecAsync("INSERT INTO Godowns (Name, Kind, IsActive) VALUES (@N, @K, 1)", ("@N", name), ("@K", kind));

    // ------------------------------------------------------------------ query helpers

    private async Task<DataTable> DocsAsync(string docType, string from, string to, string like = "%") =>
        await QueryAsync(
            """
            SELECT DocId AS Id, DocNumber, DocDate, PartyName, RefNumber, TotalAmount, Status, Notes
            FROM TradeDocs
            WHERE DocType=@Type AND DocDate>=@From AND DocDate<=@To
              AND (PartyName LIKE @Q OR DocNumber LIKE @Q OR IFNULL(RefNumber,'') LIKE @Q OR IFNULL(Notes,'') LIKE @Q)
            ORDER BY DocDate DESC, DocId DESC
            """,
            ("@Type", docType), ("@From", from), ("@To", to), ("@Q", like));

    /// <summary>
    /// Builds a four-row Line/Amount table. Sales profit sums (selling price - purchase price)
    /// times quantity over counted invoice items, and Expenses sums Expense documents over the same
    /// dates. With sales 10000, profit 2500 and expenses 600, the last row is 2500 - 600 = 1900.
    /// </summary>
    private async Task<DataTable> ProfitLossAsync(string from, string to)
    {
        var sales = await QueryAsync(
            """
            SELECT SUM(ii.TotalAmount) AS Sales, SUM((ii.SellingPrice-ii.PurchasePrice)*ii.Quantity) AS Profit
            FROM InvoiceItems ii
            JOIN Invoices i ON i.InvoiceId=ii.InvoiceId
            WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To AND i.Status NOT IN ('Edited','Cancelled','Returned')
            """,
            ("@From", from), ("@To", to));

        var expenses = await QueryAsync(
            """
            SELECT SUM(TotalAmount) AS Expenses FROM TradeDocs
            WHERE DocType='Expense' AND DocDate>=@From AND DocDate<=@To
            """,
            ("@From", from[..10]), ("@To", to));

        // SUM over no rows yields null, which Dec turns into 0, so a period with no bills or
        // expenses shows 0.00 on every line.
        var salesAmt = Dec(sales, "Sales");
        var profit = Dec(sales, "Profit");
        var exp = Dec(expenses, "Expenses");

        var table = new DataTable();
        table.Columns.Add("Line");
        table.Columns.Add("Amount");
        // Amounts are written as invariant text with two decimals, since the columns are added
        // without a type.
        table.Rows.Add("Sales", salesAmt.ToString("0.00", CultureInfo.InvariantCulture));
        table.Rows.Add("Sales profit", profit.ToString("0.00", CultureInfo.InvariantCulture));
        table.Rows.Add("Expenses", exp.ToString("0.00", CultureInfo.InvariantCulture));
        table.Rows.Add("Profit after expenses", (profit - exp).ToString("0.00", CultureInfo.InvariantCulture));
        return table;
    }

    private async Task<DataTable> ItemSalesAsync(string from, string to, bool slow)
    {
        // The ORDER BY is spliced into the SQL text, but only from these two literals; slow puts
        // the lowest-selling items first.
        var order = slow ? "Qty ASC" : "Qty DESC";
        // Items with no product row group under their ad hoc name, and Profit uses the selling and
        // purchase prices stored on each invoice item.
        return await QueryAsync(
            $"""
            SELECT IFNULL(p.ProductName, ii.AdhocProductName) AS Item, SUM(ii.Quantity) AS Qty,
                   SUM(ii.TotalAmount) AS Amount, SUM((ii.SellingPrice-ii.PurchasePrice)*ii.Quantity) AS Profit
            FROM InvoiceItems ii
            JOIN Invoices i ON i.InvoiceId=ii.InvoiceId
            LEFT JOIN Products p ON p.ProductId=ii.ProductId
            WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
              AND i.Status NOT IN ('Edited','Cancelled','Returned')
            GROUP BY IFNULL(p.ProductName, ii.AdhocProductName)
            ORDER BY {order}
            """,
            ("@From", from), ("@To", to));
    }

    /// <summary>
    /// With summary false this returns tax per HSN code and rate; with summary true it returns two
    /// rows, outward and inward.
    /// </summary>
    private async Task<DataTable> GstAsync(string from, string to, bool summary)
    {
        // Detail rows are grouped by HSN code together with the CGST and SGST percent, so one HSN
        // sold at two rates gives two rows.
        if (!summary)
        {
            // Taxable / CGST / SGST / IGST grouped by HSN and rate.
            return await QueryAsync(
                """
                SELECT ii.HsnCode AS HSN, ii.CgstPercent AS CGSTPercent, ii.SgstPercent AS SGSTPercent,
                       SUM(ii.TaxableAmount) AS Taxable, SUM(ii.CgstAmount) AS CGST, SUM(ii.SgstAmount) AS SGST, SUM(ii.IgstAmount) AS IGST
                FROM InvoiceItems ii JOIN Invoices i ON i.InvoiceId=ii.InvoiceId
                WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
                  AND i.Status NOT IN ('Edited','Cancelled','Returned')
                GROUP BY ii.HsnCode, ii.CgstPercent, ii.SgstPercent
                ORDER BY ii.HsnCode
                """,
                ("@From", from), ("@To", to));
        }

        // GSTR-3B: outward tax from sales, inward (estimated) tax from purchases.
        var outward = await QueryAsync(
            """
            SELECT SUM(ii.TaxableAmount) AS Taxable, SUM(ii.CgstAmount) AS CGST, SUM(ii.SgstAmount) AS SGST, SUM(ii.IgstAmount) AS IGST
            FROM InvoiceItems ii JOIN Invoices i ON i.InvoiceId=ii.InvoiceId
            WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
              AND i.Status NOT IN ('Edited','Cancelled','Returned')
            """,
            ("@From", from), ("@To", to));

        // Purchase lines carry no tax, so the inward side estimates it from each line Amount and
        // the product's CGST and SGST percent as they stand now: a line of 1000 at 9 percent gives
        // 90 of each. This result has no Taxable or IGST column, so those cells show 0.
        var inward = await QueryAsync(
            """
            SELECT SUM(l.Amount * IFNULL(p.CgstPercent,0) / 100.0) AS CGST,
                   SUM(l.Amount * IFNULL(p.SgstPercent,0) / 100.0) AS SGST
            FROM TradeDocLines l
            JOIN TradeDocs d ON d.DocId=l.DocId
            LEFT JOIN Products p ON p.ProductId=l.ProductId
            WHERE d.DocType='Purchase' AND d.DocDate>=@From AND d.DocDate<=@To
            """,
            ("@From", from[..10]), ("@To", to));

        // Every cell is text produced by Num, with two decimals.
        var table = new DataTable();
        table.Columns.Add("Side");
        table.Columns.Add("Taxable");
        table.Columns.Add("CGST");
        table.Columns.Add("SGST");
        table.Columns.Add("IGST");
        AddGst("Outward (sales)", outward);
        AddGst("Inward (purchases, estimated)", inward);
        return table;

        // Local helper that writes into the table built above; when the query returns no row,
        // every amount in the row is written as 0.
        void AddGst(string side, DataTable src)
        {
            var row = src.Rows.Count > 0 ? src.Rows[0] : null;
            table.Rows.Add(side, Num(row, "Taxable"), Num(row, "CGST"), Num(row, "SGST"), Num(row, "IGST"));
        }
    }

    private async Task<DataTable> AgeingAsync()
    {
        // Only credit invoices with a positive BalanceAmount are aged, and the inner join leaves
        // out bills that have no customer.
        var raw = await QueryAsync(
            """
            SELECT c.Name, i.CreatedDate, i.BalanceAmount
            FROM Invoices i JOIN Customers c ON c.CustomerId=i.CustomerId
            WHERE i.IsCredit=1 AND i.BalanceAmount>0
              AND i.Status NOT IN ('Edited','Cancelled','Returned')
            """);

        // Keyed by customer name with case-insensitive comparison, so two customers whose names
        // differ only in case share one row.
        var buckets = new Dictionary<string, (decimal B0, decimal B1, decimal B2, decimal B3)>(StringComparer.OrdinalIgnoreCase);
        var today = DateTime.Today;

        foreach (DataRow r in raw.Rows)
        {
            var name = r["Name"]?.ToString() ?? "";
            // A CreatedDate that fails to parse leaves d at its default value, which the age step
            // maps to 0 days.
            DateTime.TryParse(r["CreatedDate"]?.ToString(), out var d);
            var amt = Convert.ToDecimal(r["BalanceAmount"], CultureInfo.CurrentCulture);
            // Age is whole days from the bill's date to today.
            var age = d == default ? 0 : (today - d.Date).Days;

            // A name not seen yet yields a zeroed tuple. Edges are 30 days or less, 31 to 60, 61
            // to 90, and over 90: a bill 45 days old with 300 due adds 300 to B1. The tuple is a
            // copy, so it is written back to the dictionary.
            buckets.TryGetValue(name, out var b);
            if (age <= 30) b.B0 += amt;
            else if (age <= 60) b.B1 += amt;
            else if (age <= 90) b.B2 += amt;
            else b.B3 += amt;
            buckets[name] = b;
        }

        var table = new DataTable();
        table.Columns.Add("Customer");
        table.Columns.Add("Days0to30");
        table.Columns.Add("Days31to60");
        table.Columns.Add("Days61to90");
        table.Columns.Add("Above90");
        // Customers are listed by their total outstanding across all four buckets, largest first.
        foreach (var kv in buckets.OrderByDescending(p => p.Value.B0 + p.Value.B1 + p.Value.B2 + p.Value.B3))
            table.Rows.Add(kv.Key, kv.Value.B0, kv.Value.B1, kv.Value.B2, kv.Value.B3);
        return table;
    }

    private async Task<DataTable> CustomerLedgerAsync(int customerId, string from, string to)
    {
        var table = new DataTable();
        table.Columns.Add("Date");
        table.Columns.Add("Particular");
        table.Columns.Add("Debit");
        table.Columns.Add("Credit");
        // With no customer chosen, the caller still gets the four columns, so a grid bound to it
        // keeps its headers.
        if (customerId <= 0) return table;

        // Edited bills are left out, but cancelled and returned ones stay, labelled with their
        // status; each bill debits FinalAmount and credits ActualPaid on the same row.
        var sales = await QueryAsync(
            """
            SELECT CreatedDate, InvoiceNumber, FinalAmount, ActualPaid, Status
            FROM Invoices
            WHERE CustomerId=@Id AND CreatedDate>=@From AND CreatedDate<=@To
              AND Status NOT IN ('Edited')
            ORDER BY CreatedDate
            """,
            ("@Id", customerId), ("@From", from), ("@To", to));
        foreach (DataRow r in sales.Rows)
        {
            var st = r["Status"]?.ToString() ?? "";
            var label = st is "Cancelled" or "Returned"
                ? $"Bill {r["InvoiceNumber"]} ({st})"
                : "Bill " + r["InvoiceNumber"];
            table.Rows.Add(r["CreatedDate"], label, r["FinalAmount"], r["ActualPaid"]);
        }

        // Receipts post only to the credit side. Rows are appended source by source, bills, then
        // receipts, then returns, each in date order, so the table is not one merged date
        // sequence.
        var receipts = await QueryAsync(
            """
            SELECT DocDate, DocNumber, TotalAmount FROM TradeDocs
            WHERE DocType='CustomerReceipt' AND PartyId=@Id AND DocDate>=@From AND DocDate<=@To
            ORDER BY DocDate
            """,
            ("@Id", customerId), ("@From", from[..10]), ("@To", to));
        foreach (DataRow r in receipts.Rows)
            table.Rows.Add(r["DocDate"], "Receipt " + r["DocNumber"], 0, r["TotalAmount"]);

        var returns = await QueryAsync(
            """
            SELECT DocDate, DocNumber, TotalAmount, RefNumber FROM TradeDocs
            WHERE DocType='SalesReturn' AND PartyId=@Id AND DocDate>=@From AND DocDate<=@To
            ORDER BY DocDate
            """,
            ("@Id", customerId), ("@From", from[..10]), ("@To", to));
        // A return that names its bill in RefNumber shows that bill number in the label; the
        // returned amount is credited.
        foreach (DataRow r in returns.Rows)
        {
            var refBill = r["RefNumber"]?.ToString();
            var label = string.IsNullOrWhiteSpace(refBill)
                ? "Sales return " + r["DocNumber"]
                : $"Sales return {r["DocNumber"]} (bill {refBill})";
            table.Rows.Add(r["DocDate"], label, 0, r["TotalAmount"]);
        }

        return table;
    }

    private async Task<DataTable> SupplierLedgerAsync(int supplierId, string from, string to)
    {
        var table = new DataTable();
        table.Columns.Add("Date");
        table.Columns.Add("Particular");
        table.Columns.Add("Debit");
        table.Columns.Add("Credit");
        if (supplierId <= 0) return table;

        // Purchases, purchase returns and supplier payments all live on
        // TradeDocs, so this is one statement of account.
        var open = await QueryAsync("SELECT OpeningBalance FROM Suppliers WHERE SupplierId=@Id", ("@Id", supplierId));
        // The opening balance row is added only when it is non-zero, dated at the start of the
        // range and on the credit side, whatever range is chosen.
        if (open.Rows.Count > 0)
        {
            var o = Convert.ToDecimal(open.Rows[0]["OpeningBalance"], CultureInfo.CurrentCulture);
            if (o != 0) table.Rows.Add(from[..10], "Opening balance", 0, o);
        }

        var rows = await QueryAsync(
            """
            SELECT DocDate, DocType, DocNumber, TotalAmount FROM TradeDocs
            WHERE PartyId=@Id AND PartyKind='Supplier'
              AND DocType IN ('Purchase','PurchaseReturn','SupplierPayment')
              AND DocDate>=@From AND DocDate<=@To
            ORDER BY DocDate, DocId
            """,
            ("@Id", supplierId), ("@From", from[..10]), ("@To", to));

        foreach (DataRow r in rows.Rows)
        {
            var type = r["DocType"]?.ToString() ?? "";
            var amt = r["TotalAmount"];
            // Purchase raises what we owe the supplier (credit side); payment
            // and purchase return reduce it (debit side).
            var debit = type is "SupplierPayment" or "PurchaseReturn" ? amt : 0;
            // Only these three types are selected, so each row has an amount on exactly one side.
            var credit = type == "Purchase" ? amt : 0;
            table.Rows.Add(r["DocDate"], type + " " + r["DocNumber"], debit, credit);
        }

        return table;
    }

    private async Task<DataTable> StockLedgerAsync(string like, string from, string to)
    {
        // Sales come from the bill tables; purchases, returns, adjustments and
        // batches from the trade register.
        var table = new DataTable();
        table.Columns.Add("Date");
        table.Columns.Add("Particular");
        table.Columns.Add("InQty");
        table.Columns.Add("OutQty");

        // Every sold quantity goes under OutQty, and the search matches the product name or the ad
        // hoc name on the bill item.
        var sales = await QueryAsync(
            """
            SELECT i.CreatedDate, i.InvoiceNumber, ii.Quantity, IFNULL(p.ProductName, ii.AdhocProductName) AS Item
            FROM InvoiceItems ii
            JOIN Invoices i ON i.InvoiceId=ii.InvoiceId
            LEFT JOIN Products p ON p.ProductId=ii.ProductId
            WHERE i.CreatedDate>=@From AND i.CreatedDate<=@To
              AND i.Status NOT IN ('Edited','Cancelled','Returned')
              AND IFNULL(p.ProductName, ii.AdhocProductName) LIKE @Q
            """,
            ("@From", from), ("@To", to), ("@Q", like));
        foreach (DataRow r in sales.Rows)
            table.Rows.Add(r["CreatedDate"], "Sale " + r["InvoiceNumber"] + " " + r["Item"], 0, r["Quantity"]);

        // Trade lines match the search on the ItemName stored on the line, not on the product
        // table.
        var moves = await QueryAsync(
            """
            SELECT d.DocDate, d.DocType, d.DocNumber, l.Quantity, l.ItemName
            FROM TradeDocLines l JOIN TradeDocs d ON d.DocId=l.DocId
            WHERE d.DocDate>=@From AND d.DocDate<=@To AND l.ItemName LIKE @Q
              AND d.DocType IN ('Purchase','PurchaseReturn','SalesReturn','StockAdjust','Batch')
            """,
            ("@From", from[..10]), ("@To", to), ("@Q", like));
        foreach (DataRow r in moves.Rows)
        {
            var type = r["DocType"]?.ToString() ?? "";
            var qty = Convert.ToDecimal(r["Quantity"], CultureInfo.CurrentCulture);
            // StockAdjust direction comes from the sign of its quantity, so an adjustment of -3
            // shows 3 under OutQty. A StockAdjust of zero is neither in nor out and adds no row.
            var isIn = type is "Purchase" or "SalesReturn" or "Batch" || (type == "StockAdjust" && qty > 0);
            var isOut = type == "PurchaseReturn" || (type == "StockAdjust" && qty < 0);
            if (isIn || isOut)
                table.Rows.Add(r["DocDate"], type + " " + r["DocNumber"] + " " + r["ItemName"], isIn ? Math.Abs(qty) : 0, isOut ? Math.Abs(qty) : 0);
        }

        return table;
    }

    /// <summary>
    /// Returns 0 as text when the row, the column or the value is missing; otherwise it reads the
    /// cell with the current culture and writes two decimals in invariant form.
    /// </summary>
    private static string Num(DataRow? row, string column) =>
        row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value
            ? "0"
            : Convert.ToDecimal(row[column], CultureInfo.CurrentCulture).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads only the first row, which is all that the aggregate queries return, and gives 0 for no
    /// rows, a missing column or a null sum.
    /// </summary>
    internal static decimal Dec(DataTable table, string column) =>
        table.Rows.Count == 0 || !table.Columns.Contains(column) || table.Rows[0][column] == DBNull.Value
            ? 0
            : Convert.ToDecimal(table.Rows[0][column], CultureInfo.CurrentCulture);

    /// <summary>
    /// Local time in the same text layout as the from and to bounds, so stored timestamps compare
    /// with them as strings.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Opens its own connection for each call and copies the whole result into a DataTable before
    /// the reader and connection are disposed.
    /// </summary>
    private static async Task<DataTable> QueryAsync(string sql, params (string, object?)[] args)
    {
        var table = new DataTable();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        Add(cmd, args);

        using var reader = await cmd.ExecuteReaderAsync();
        // Column names come from the SQL aliases, which is why callers index rows by names such as
        // Profit or Expenses; no type is given, so each column takes DataTable's default string
        // type.
        for (var i = 0; i < reader.FieldCount; i++)
            table.Columns.Add(reader.GetName(i));

        while (await reader.ReadAsync())
        {
            var row = table.NewRow();
            for (var i = 0; i < reader.FieldCount; i++)
                row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Runs one statement on a connection of its own and discards any affected-row count.
    /// </summary>
    private static async Task ExecAsync(string sql, params (string, object?)[] args)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        Add(cmd, args);
        await cmd.ExecuteNonQueryAsync();
    }

    private static void Add(System.Data.Common.DbCommand cmd, params (string, object?)[] args)
    {
        // A null value is bound as DBNull.Value, so optional fields such as a missing party id
        // reach the database as SQL NULL.
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}
