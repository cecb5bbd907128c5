/*
 * Holds the catalogue of trading, accounts and report screens as a fixed array of definitions,
 * plus a separate table of keyboard shortcuts keyed by the same screen key strings. Callers look a
 * screen up by its Key: IsTrade answers whether a key belongs to the catalogue, and Get returns
 * its definition. MenuShortcut reads the shortcut table and falls back to no shortcut, and
 * FormatKeys turns that combination into the short text shown beside a menu item. The two tables
 * are linked only by matching key strings, so a screen added to Entries has no shortcut until a
 * line with the same key is added to MenuShortcuts.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace BillingApp.Helpers;

/// <summary>What a menu choice performs.</summary>
public sealed class TradeScreenDef
{
    /// <summary>
    /// The lookup key shared by Entries, MenuShortcuts, IsTrade and Get. Every lookup here uses
    /// plain string equality, so it is case-sensitive: "bizsuppliers" would not find BizSuppliers.
    /// Because it is required, an initializer that leaves it out does not compile.
    /// </summary>
    public required string Key { get; init; }
    /// <summary>
    /// Heading shown for the screen. It is not used for lookups, so two screens may share a title
    /// without clashing.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// The menu block the screen sits in. The entries use Purchase, Accounts, Trade and Reports. A
    /// Reports entry also fills ReportCategory, which chooses its block on the Reports page.
    /// </summary>
    public required string Group { get; init; }
    /// <summary>
    /// Chooses the kind of screen to build, for example a Document form with lines, an AmountDoc
    /// voucher, a Report grid or one of the single-purpose layouts. Several entries share one value
    /// and differ only in DocType, StockSign and Hint.
    /// </summary>
    public required TradeUi Ui { get; init; }

    /// <summary>+1, -1, or 0. 0 means the screen is a query and must not change stock.</summary>
    public int StockSign { get; init; }

    /// <summary>trade_documents.doc_type. Empty when the screen writes a fixed table.</summary>
    public string DocType { get; init; } = "";

    /// <summary>Left block of the Reports page. Empty for trading screens.</summary>
    public string ReportCategory { get; init; } = "";

    /// <summary>One line under the title. Every bit of it is something the shopkeeper typed once.</summary>
    public string Hint { get; init; } = "";
}

/// <summary>
/// A static lookup over one shared array and one shared dictionary. Both are created once, when the
/// type is first used, and no method here changes them.
/// </summary>
public static class TradeScreenCatalog
{
    /// <summary>
    /// One definition per screen. IsTrade and Get search this array from the start on each call,
    /// and with a repeated Key, Get returns the earlier entry. A report that shares a DocType with
    /// a document screen reads the rows that screen writes: Purchase list and Purchase register use
    /// Purchase like Purchase bill, and Pending orders uses SalesOrder like Sales order. Only
    /// Purchase bill (+1), Purchase return (-1), Sales return (+1) and Stock adjustment (+1) set
    /// StockSign. Stock adjustment's hint asks for a negative quantity on wastage, so the sign
    /// typed on the quantity decides which way stock moves there.
    /// </summary>
    public static readonly TradeScreenDef[] Entries =
    {
        new() { Key = "BizSuppliers", Title = "Supplier master", Group = "Purchase", Ui = TradeUi.PartyMaster,
            Hint = "People you buy from. Opening balance is what you already owe them." },

        new() { Key = "BizPurchaseBill", Title = "Purchase bill", Group = "Purchase", Ui = TradeUi.Document,
            DocType = "Purchase", StockSign = 1,
            Hint = "Supplier invoice. Saving adds the quantity to stock." },

        new() { Key = "BizPurchaseList", Title = "Purchase list", Group = "Purchase", Ui = TradeUi.Report, DocType = "Purchase",
            Hint = "Purchase bills in the selected dates." },

        new() { Key = "BizPurchaseReturn", Title = "Purchase return", Group = "Purchase", Ui = TradeUi.Document,
            DocType = "PurchaseReturn", StockSign = -1,
            Hint = "Goods sent back to a supplier. Saving removes the quantity from stock." },

        new() { Key = "BizPurchaseOrder", Title = "Purchase order", Group = "Purchase", Ui = TradeUi.Document,
            DocType = "PurchaseOrder",
            Hint = "Order placed with a supplier before the goods arrive." },

        new() { Key = "BizPurchaseRegister", Title = "Purchase register", Group = "Purchase", Ui = TradeUi.Report, DocType = "Purchase",
            Hint = "Purchases for the accountant, with supplier and amount." },

        new() { Key = "BizCustomerReceipt", Title = "Customer receipt", Group = "Accounts", Ui = TradeUi.AmountDoc,
            DocType = "CustomerReceipt",
            Hint = "Money collected against old dues. The customer balance is reduced." },

        new() { Key = "BizCustomerLedger", Title = "Customer ledger", Group = "Accounts", Ui = TradeUi.Report,
            Hint = "Bills and receipts for one customer. Pick the customer, then Refresh." },

        new() { Key = "BizSupplierPayment", Title = "Supplier payment", Group = "Accounts", Ui = TradeUi.AmountDoc,
            DocType = "SupplierPayment",
            Hint = "Money paid to a supplier." },

        new() { Key = "BizSupplierLedger", Title = "Supplier ledger", Group = "Accounts", Ui = TradeUi.Report,
            Hint = "Purchases and payments for one supplier." },

        new() { Key = "BizExpense", Title = "Expense voucher", Group = "Accounts", Ui = TradeUi.AmountDoc,
            DocType = "Expense",
            Hint = "Rent, salary, current, and other shop expenses." },

        new() { Key = "BizCheque", Title = "Cheque register", Group = "Accounts", Ui = TradeUi.AmountDoc,
            DocType = "Cheque",
            Hint = "Party name, cheque number in Reference, status in Notes: pending, cleared, or bounced." },

        new() { Key = "BizDues", Title = "Dues list", Group = "Accounts", Ui = TradeUi.Report,
            Hint = "Customers who still owe money." },

        new() { Key = "BizAgeing", Title = "Ageing report", Group = "Accounts", Ui = TradeUi.Report,
            Hint = "Credit bills split by how old they are." },

        new() { Key = "BizFinancialYear", Title = "Financial year lock", Group = "Accounts", Ui = TradeUi.FinancialYear,
            Hint = "Indian books run April to March. A lock date stops new purchase and account vouchers before that day." },

        new() { Key = "BizCreditLimit", Title = "Credit limit and days", Group = "Accounts", Ui = TradeUi.CreditLimits,
            Hint = "Warn yourself before billing a party who is over the limit or past the credit days." },

        new() { Key = "BizBusinessType", Title = "Business type", Group = "Trade", Ui = TradeUi.BusinessType,
            Hint = "Choose the kind of shop. Every screen stays available." },

        new() { Key = "BizSalesReturn", Title = "Sales return", Group = "Trade", Ui = TradeUi.Document,
            DocType = "SalesReturn", StockSign = 1,
            Hint = "Goods taken back from a customer. Stock goes up and their dues go down." },

        new() { Key = "BizQuotation", Title = "Quotation", Group = "Trade", Ui = TradeUi.Document,
            DocType = "Quotation",
            Hint = "Rate quote. It does not change stock." },

        new() { Key = "BizSalesOrder", Title = "Sales order", Group = "Trade", Ui = TradeUi.Document,
            DocType = "SalesOrder",
            Hint = "Order booked before dispatch. Mark it closed from Pending orders after you bill it." },

        new() { Key = "BizDeliveryChallan", Title = "Delivery challan", Group = "Trade", Ui = TradeUi.Document,
            DocType = "DeliveryChallan",
            Hint = "Goods sent out. Convert the same lines into a tax bill on the billing screen." },

        new() { Key = "BizPendingOrders", Title = "Pending orders", Group = "Trade", Ui = TradeUi.Report, DocType = "SalesOrder",
            Hint = "Sales orders still open. Select a row and use Close order when it is billed." },

        new() { Key = "BizCustomerPrices", Title = "Customer price list", Group = "Trade", Ui = TradeUi.PriceList,
            Hint = "A special rate for one customer and one product." },

        new() { Key = "BizPacks", Title = "Pack conversion", Group = "Trade", Ui = TradeUi.NamedMaster,
            Hint = "How many pieces are in a box or carton. Stock stays in the base unit." },

        new() { Key = "BizSchemes", Title = "Schemes and offers", Group = "Trade", Ui = TradeUi.NamedMaster,
            Hint = "Buy quantity, free quantity, and a discount percent between two dates." },

        new() { Key = "BizSalesman", Title = "Salesman and beat", Group = "Trade", Ui = TradeUi.NamedMaster,
            Hint = "Name, phone, and the route or beat they cover." },

        new() { Key = "BizGodown", Title = "Godown and van stock", Group = "Trade", Ui = TradeUi.Document,
            DocType = "StockTransfer",
            Hint = "Add a godown or van, then record a transfer memo. Product stock quantity does not change (location stock is not tracked)." },

        new() { Key = "BizBatch", Title = "Batch and expiry", Group = "Trade", Ui = TradeUi.Batch,
            Hint = "Receive a batch. Sell the batch that expires first." },

        new() { Key = "BizLooseScale", Title = "Loose and scale billing", Group = "Trade", Ui = TradeUi.LooseScale,
            Hint = "Weight times rate per kg. Scale barcodes use item code then weight in grams." },

        new() { Key = "BizEInvoice", Title = "E-invoice", Group = "Trade", Ui = TradeUi.Compliance,
            DocType = "EInvoice",
            Hint = "Save the IRN and acknowledgement for a bill. This screen stores the number you received." },

        new() { Key = "BizEWay", Title = "E-way bill", Group = "Trade", Ui = TradeUi.Compliance,
            DocType = "EWay",
            Hint = "Save the e-way bill number for a dispatch." },

        new() { Key = "BizShiftClose", Title = "Shift close", Group = "Trade", Ui = TradeUi.ShiftClose,
            Hint = "Count notes for this shift. Day closing still has the sales totals." },

        new() { Key = "BizStockAdjust", Title = "Stock adjustment", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Document,
            DocType = "StockAdjust", StockSign = 1,
            Hint = "Use a negative quantity for damage or wastage. Positive quantity adds stock." },

        new() { Key = "BizStockLedger", Title = "Stock ledger", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Report,
            Hint = "Purchases, sales, and adjustments for one product. Type part of the product name." },

        new() { Key = "BizUserSales", Title = "User wise sales", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Bills and amount for each signed-in user. Bills saved before this report show as not recorded." },

        new() { Key = "BizCustomerSales", Title = "Customer wise sales", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Bills, amount, and discount for each customer. Cash bills are grouped as Cash." },

        new() { Key = "BizItemSales", Title = "Product wise sales", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Quantity, amount, and profit for each product." },

        new() { Key = "BizCategorySales", Title = "Category sales report", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Sales and profit by category." },

        new() { Key = "BizGstSales", Title = "GST sales summary", Group = "Reports", ReportCategory = "GST", Ui = TradeUi.Report,
            Hint = "Taxable value and tax by HSN and rate." },

        new() { Key = "BizProfit", Title = "Profit report", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Selling amount minus the purchase cost stored on each bill line." },

        new() { Key = "BizCounterSales", Title = "Counter sales report", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Bills and amount by the computer name on the bill." },

        new() { Key = "BizReorder", Title = "Reorder report", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Report,
            Hint = "Items at or below minimum stock. If minimum is blank, the report uses 5." },

        new() { Key = "BizFastSlow", Title = "Fast and slow items", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Use the list box to switch between items that sold the most and the least." },

        new() { Key = "BizDelivery", Title = "Home delivery list", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Bills marked for the delivery van." },

        new() { Key = "BizGstr1", Title = "GSTR-1 export", Group = "Reports", ReportCategory = "GST", Ui = TradeUi.Report,
            Hint = "Outward bills for the dates you pick. Export writes a CSV file." },

        new() { Key = "BizGstr3b", Title = "GSTR-3B sheet", Group = "Reports", ReportCategory = "GST", Ui = TradeUi.Report,
            Hint = "Outward tax from bills and inward tax estimated from purchase bills." },

        new() { Key = "BizSalesReturnRpt", Title = "Sales return report", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Goods taken back from customers in the selected dates." },

        new() { Key = "BizReturnedBills", Title = "Returned bills", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Sales bills marked fully returned, with the sales return note and reason." },

        new() { Key = "BizCancelledBills", Title = "Cancelled bills", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Sales bills that were cancelled, with the cancel note and reason." },

        new() { Key = "BizDiscountRpt", Title = "Discount report", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Bills that have a discount, with the discount and the bill amount." },

        new() { Key = "BizPaymentRpt", Title = "Payment collection", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Bills and amount by payment mode: cash, card, UPI, and the rest." },

        new() { Key = "BizHourlySales", Title = "Hourly sales", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Bills and amount for each hour of the day." },

        new() { Key = "BizEditedBills", Title = "Edited bills", Group = "Reports", ReportCategory = "Sales", Ui = TradeUi.Report,
            Hint = "Bills that were edited or replaced, with the reason. Cancelled and returned bills have their own reports." },

        new() { Key = "BizStockValue", Title = "Stock valuation", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Report,
            Hint = "Tracked stock valued at purchase cost and at MRP. Unlimited stock is left out." },

        new() { Key = "BizExpiryRpt", Title = "Expiry report", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Report,
            Hint = "Batches and products whose expiry falls in the selected dates." },

        new() { Key = "BizNonMoving", Title = "Non-moving items", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Report,
            Hint = "Tracked products with no sale in the selected dates." },

        new() { Key = "BizNegativeStock", Title = "Negative stock", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Report,
            Hint = "Products whose stock is below zero. Unlimited stock is left out." },

        new() { Key = "BizWastage", Title = "Wastage and damage", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Report,
            Hint = "Stock adjustments with a negative quantity." },

        new() { Key = "BizGodownMoves", Title = "Godown transfers", Group = "Reports", ReportCategory = "Stock", Ui = TradeUi.Report,
            Hint = "Transfers recorded between a godown, van, and shop. Quantity stays on the product, not on the place." },

        new() { Key = "BizSalesRegister", Title = "Sales register", Group = "Reports", ReportCategory = "GST", Ui = TradeUi.Report,
            Hint = "One row per bill with taxable value and CGST, SGST, and IGST." },

        new() { Key = "BizReturnRegister", Title = "Return register", Group = "Reports", ReportCategory = "GST", Ui = TradeUi.Report,
            Hint = "Sales returns and purchase returns for the accountant." },

        new() { Key = "BizPartySplit", Title = "Cash and customer sales", Group = "Reports", ReportCategory = "GST", Ui = TradeUi.Report,
            Hint = "Cash bills and customer bills, with taxable value and tax." },

        new() { Key = "BizHsnPurchase", Title = "HSN purchase report", Group = "Reports", ReportCategory = "GST", Ui = TradeUi.Report,
            Hint = "Purchase bills grouped by HSN. Tax is estimated from the product GST percent." },

        new() { Key = "BizExpenseRpt", Title = "Expense summary", Group = "Reports", ReportCategory = "Accounts", Ui = TradeUi.Report,
            Hint = "Expense vouchers grouped by the name you entered." },

        new() { Key = "BizProfitLoss", Title = "Profit and loss", Group = "Reports", ReportCategory = "Accounts", Ui = TradeUi.Report,
            Hint = "Sales profit from bills, minus expense vouchers." },

        new() { Key = "BizOverCredit", Title = "Over credit limit", Group = "Reports", ReportCategory = "Accounts", Ui = TradeUi.Report,
            Hint = "Customers whose amount due is above the credit limit." },

        new() { Key = "BizCollection", Title = "Collection report", Group = "Reports", ReportCategory = "Accounts", Ui = TradeUi.Report,
            Hint = "Customer receipts in the selected dates." },
    };

    /// <summary>Ctrl+Alt and Ctrl+Alt+Shift, clear of the built-in shortcuts.</summary>
    public static readonly IReadOnlyDictionary<string, Keys> MenuShortcuts = new Dictionary<string, Keys>
    {
        ["BizSuppliers"] = Keys.Control | Keys.Alt | Keys.S,
        ["BizPurchaseBill"] = Keys.Control | Keys.Alt | Keys.B,
        ["BizPurchaseList"] = Keys.Control | Keys.Alt | Keys.L,
        ["BizPurchaseReturn"] = Keys.Control | Keys.Alt | Keys.R,
        ["BizPurchaseOrder"] = Keys.Control | Keys.Alt | Keys.O,
        ["BizPurchaseRegister"] = Keys.Control | Keys.Alt | Keys.G,
        ["BizCustomerReceipt"] = Keys.Control | Keys.Alt | Keys.C,
        ["BizCustomerLedger"] = Keys.Control | Keys.Alt | Keys.D,
        ["BizSupplierPayment"] = Keys.Control | Keys.Alt | Keys.P,
        ["BizSupplierLedger"] = Keys.Control | Keys.Alt | Keys.K,
        ["BizExpense"] = Keys.Control | Keys.Alt | Keys.E,
        ["BizCheque"] = Keys.Control | Keys.Alt | Keys.H,
        ["BizDues"] = Keys.Control | Keys.Alt | Keys.U,
        ["BizAgeing"] = Keys.Control | Keys.Alt | Keys.A,
        ["BizFinancialYear"] = Keys.Control | Keys.Alt | Keys.F,
        ["BizCreditLimit"] = Keys.Control | Keys.Alt | Keys.Y,
        ["BizBusinessType"] = Keys.Control | Keys.Alt | Keys.T,
        ["BizSalesReturn"] = Keys.Control | Keys.Alt | Keys.N,
        ["BizQuotation"] = Keys.Control | Keys.Alt | Keys.Q,
        ["BizSalesOrder"] = Keys.Control | Keys.Alt | Keys.W,
        ["BizDeliveryChallan"] = Keys.Control | Keys.Alt | Keys.V,
        ["BizPendingOrders"] = Keys.Control | Keys.Alt | Keys.J,
        ["BizCustomerPrices"] = Keys.Control | Keys.Alt | Keys.I,
        ["BizPacks"] = Keys.Control | Keys.Alt | Keys.X,
        ["BizSchemes"] = Keys.Control | Keys.Alt | Keys.M,
        ["BizSalesman"] = Keys.Control | Keys.Alt | Keys.Z,
        ["BizGodown"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.G,
        ["BizBatch"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.B,
        ["BizLooseScale"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.L,
        ["BizEInvoice"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.I,
        ["BizEWay"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.E,
        ["BizShiftClose"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.S,
        ["BizStockAdjust"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.A,
        ["BizStockLedger"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.K,
        ["BizUserSales"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.U,
        ["BizCustomerSales"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.W,
        ["BizItemSales"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.T,
        ["BizCategorySales"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.C,
        ["BizGstSales"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.H,
        ["BizProfit"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.P,
        ["BizCounterSales"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.O,
        ["BizReorder"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.R,
        ["BizFastSlow"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F,
        ["BizDelivery"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.D,
        ["BizGstr1"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F2,
        ["BizGstr3b"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F3,
        ["BizSalesReturnRpt"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.J,
        ["BizReturnedBills"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.D5,
        ["BizCancelledBills"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.D6,
        ["BizDiscountRpt"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.M,
        ["BizPaymentRpt"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.Y,
        ["BizHourlySales"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F4,
        ["BizEditedBills"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F6,
        ["BizStockValue"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F7,
        ["BizExpiryRpt"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F8,
        ["BizNonMoving"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F9,
        ["BizNegativeStock"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.N,
        ["BizWastage"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.X,
        ["BizGodownMoves"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.Q,
        ["BizSalesRegister"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.V,
        ["BizReturnRegister"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.Z,
        ["BizPartySplit"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F5,
        ["BizHsnPurchase"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F11,
        ["BizExpenseRpt"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.F12,
        ["BizProfitLoss"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.D1,
        ["BizOverCredit"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.D2,
        ["BizCollection"] = Keys.Control | Keys.Alt | Keys.Shift | Keys.D4,
    };

    /// <summary>
    /// True only when the key is not null, empty or whitespace and some entry has exactly that Key.
    /// A caller can check this before calling Get, which does not accept unknown keys.
    /// </summary>
    public static bool IsTrade(string key)
    {
        // The whitespace test comes first. It returns false before the search runs, so a null key
        // never reaches the comparison and a blank key is never matched against the entries.
        return !string.IsNullOrWhiteSpace(key) && Array.Exists(Entries, e => e.Key == key);
    }

    /// <summary>
    /// Returns the first entry whose Key equals the argument. Enumerable.First throws
    /// InvalidOperationException when nothing matches, so an unknown or misspelled key fails loudly
    /// here rather than returning null. Check IsTrade first when the key comes from outside the
    /// catalogue.
    /// </summary>
    public static TradeScreenDef Get(string key) => Entries.First(e => e.Key == key);

    /// <summary>
    /// Returns the combination stored for the screen key, or Keys.None when the table has no entry
    /// for it. A screen without a shortcut is therefore shown with an empty label, not with an
    /// error.
    /// </summary>
    public static Keys MenuShortcut(string key)
    {
        // TryGetValue avoids the KeyNotFoundException that the indexer would throw for a screen
        // that has no shortcut. The dictionary uses the default string comparer, so this lookup is
        // case-sensitive like Get. A null key would make TryGetValue throw ArgumentNullException.
        return MenuShortcuts.TryGetValue(key, out Keys keys) ? keys : Keys.None;
    }

    /// <summary>Text shown beside a menu item. The widget still performs ShortcutKeys.</summary>
    public static string FormatMenuShortcut(string key) => FormatKeys(MenuShortcut(key));

    /// <summary>
    /// Builds the short label for a key combination. Keys.None gives an empty string, so a menu
    /// item without a shortcut shows no text beside it. Any other value is converted and then
    /// reshaped by the replacements below.
    /// </summary>
    public static string FormatKeys(Keys keys)
    {
        // Keys.None is caught first, so the converter never has to render a zero value and an
        // empty label needs no later trimming.
        if (keys == Keys.None)
            return "";
        // The type converter registered for Keys is asked for the display text first.
        // ConvertToString is declared as returning a nullable string, and when it gives null the
        // enum's own ToString is used instead, so the replacements below always receive text.
        string text = TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString(keys) ?? keys.ToString();
        // The three replacements run in order. The word Control becomes Ctrl, each comma followed
        // by a space becomes a plus sign, and any other space is removed. For example, a text like
        // "S, Control, Alt" becomes "S+Ctrl+Alt". Because the comma-space pairs are replaced
        // before the spaces are removed, separators turn into plus signs instead of leaving bare
        // commas.
        return text.Replace("Control", "Ctrl").Replace(", ", "+").Replace(" ", "");
    }
}
