/*
 * Turns a trade screen definition into a two-part help page of fixed English text, with no stored
 * state and no side effects. For reads only the screen's Key and compares it against a fixed set
 * of literal keys in one switch expression. It builds a new Page on each call. Only when no
 * literal matches does it read the screen's Hint, pairing it with a generic second sentence. The
 * first part of each page says what to enter or what the screen shows, and the second says which
 * screens feed or read it and what saving does or does not change.
 */
namespace BillingApp.Helpers;

/// <summary>Plain-language help for trade screens. Per-screen overrides live here; unknown keys use the screen hint.</summary>
public static class TradeScreenHelp
{
    /// <summary>
    /// Holds one help page as two strings. What covers the screen's own job or input, and Used
    /// covers how its data connects to other screens. As a readonly record struct it is a value
    /// type with equality over both strings, so two pages with identical text compare equal. A
    /// default(Page) carries null in both properties rather than text.
    /// </summary>
    public readonly record struct Page(string What, string Used);

    /// <summary>
    /// Gets the help for a screen from its Key alone. The rest of the definition matters only
    /// through Hint, and only for keys that have no arm of their own. The method is static and
    /// keeps nothing between calls, so it can be called any number of times in any order with the
    /// same result for the same Key and Hint.
    /// </summary>
    public static Page For(TradeScreenDef screen)
    {
        // String constants match by exact, case-sensitive ordinal comparison, so "BizGstr3b" hits
        // its arm while "bizgstr3b", or a key with a trailing space, falls through to the discard.
        // The discard also catches a null Key, since no constant pattern matches null. For
        // example, Key "BizNew" with Hint "Enter rates" yields What "Enter rates" and Used "The
        // rows on this screen stay in this list." Hint is passed through unchanged, so whatever it
        // holds is shown as is. A new screen needs its arm placed before the discard, because an
        // arm after it is unreachable and the compiler rejects it.
        return screen.Key switch
        {
            "BizSuppliers" => new Page(
                "This screen stores the people and companies you buy from. Enter the name, phone, GSTIN, and the opening amount you already owe them.",
                "Purchase bill, Purchase return, Purchase order, and Supplier payment use this list when you pick a supplier. Opening balance starts the amount due; purchase bills raise it, and returns/payments lower it. Supplier ledger shows opening, bills, returns, and payments."),
            "BizPurchaseBill" => new Page(
                "Enter a supplier invoice: the supplier, the date, and each product with quantity and rate.",
                "Saving adds the quantity to that product's stock, updates the product purchase price, and increases what you owe the supplier. Billing and Stock availability then sell from that stock. The same bill is listed on Purchase list, Purchase register, Supplier ledger, and Stock ledger. GSTR-3B uses these bills for the inward tax estimate."),
            "BizPurchaseList" => new Page(
                "Shows the purchase bills for the dates you choose. Use Search to filter by supplier, bill number, or reference.",
                "This screen only reads purchase bills. It does not change stock. New bills are entered on Purchase bill. Purchase register, Supplier ledger, Stock ledger, and GSTR-3B read the same bills."),
            "BizPurchaseReturn" => new Page(
                "Enter goods you send back to a supplier, with quantity and rate. The product must have tracked stock (not unlimited).",
                "Saving removes that quantity from product stock and reduces what you owe the supplier. Supplier ledger shows the return. Stock ledger shows the quantity going out. Billing and Stock availability use the reduced stock."),
            "BizPurchaseOrder" => new Page(
                "Enter an order you have placed with a supplier before the goods arrive.",
                "The order is stored in this list so you can follow it up. It does not change stock, supplier dues, or GST reports, and it does not appear on the stock ledger. When the goods arrive, enter them on Purchase bill. That is the screen that updates stock."),
            "BizPurchaseRegister" => new Page(
                "Shows purchase bills with the supplier and the amount, in the shape of a purchase book. Use Search to filter by supplier or bill number.",
                "It reads the same bills as Purchase list. Export writes a CSV file for the accountant. GSTR-3B estimates inward tax from these bills."),
            "BizCustomerReceipt" => new Page(
                "Enter money a customer paid against old dues. Pick the customer, the date, and the amount.",
                "The customer's amount due goes down. Customers, Billing, and Dues list show that balance. Customer ledger lists the receipt next to their bills."),
            "BizCustomerLedger" => new Page(
                "Shows one customer's bills, receipts, and sales returns for the dates you pick.",
                "Bills come from the billing screen. Receipts come from Customer receipt. Sales returns come from Sales return / Bill List return. This screen does not change the balance."),
            "BizSupplierPayment" => new Page(
                "Enter money you paid a supplier. Put the bill number or other reference in Reference.",
                "The supplier's amount due goes down. Supplier ledger shows the payment against that supplier's purchase bills. Stock stays the same."),
            "BizSupplierLedger" => new Page(
                "Shows one supplier's opening balance, purchase bills, purchase returns, and payments.",
                "The rows come from Supplier master (opening), Purchase bill, Purchase return, and Supplier payment. This screen does not change stock; balances are updated when those documents are saved."),
            "BizExpense" => new Page(
                "Enter shop expenses such as rent, salary, and electricity, with the amount and a note.",
                "The voucher stays in this list and in the CSV export. It does not change stock, customer dues, or the GST reports."),
            "BizCheque" => new Page(
                "Enter a cheque. Put the party name in Name, the cheque number (6–12 digits) in Reference, and the status in Notes: pending, cleared, or bounced.",
                "This list is your cheque book. Clearing status is for your records; it does not change stock or dues by itself."),
            "BizDues" => new Page(
                "Lists every customer who still has an amount due, with phone and balance.",
                "The balance changes when Billing saves a credit bill, when Customer receipt records a collection, and when Sales return takes goods back. Record the collection on Customer receipt."),
            "BizAgeing" => new Page(
                "Splits each customer's unpaid credit bills into 0–30 days, 31–60 days, 61–90 days, and above 90 days.",
                "The figures come from credit bills on the billing screen. Read it with Dues list and Credit limit and days before you give more credit. This screen does not change the bills."),
            "BizFinancialYear" => new Page(
                "Stores the month your accounts year starts, and a date through which the books are locked.",
                "Purchase bill, purchase return, purchase order, sales return, receipts, payments, expenses, cheques, stock adjustment, e-invoice, and e-way bill cannot be saved on or before that date. The billing screen is not locked by this date."),
            "BizCreditLimit" => new Page(
                "Set a credit limit and the number of credit days for each customer. Edit the cells, then press Save.",
                "The numbers are stored on the customer. Dues list shows how much they already owe, and Ageing report shows how old the credit bills are. The billing screen does not block a bill from these numbers. Use this list as your check before you give more credit."),
            "BizBusinessType" => new Page(
                "Records whether the shop is a supermarket, a grocery, a wholesaler, or a distributor.",
                "The choice is saved with the shop settings. Every menu stays available. Other screens do not hide or change because of this choice."),
            "BizSalesReturn" => new Page(
                "Enter goods a customer brought back, with quantity and rate.",
                "Saving adds the quantity back to product stock. The customer's amount due goes down, which updates Customers, Billing, and Dues list. Stock ledger shows the quantity coming back in."),
            "BizQuotation" => new Page(
                "Enter a rate quote for a customer, with products, quantity, and rate.",
                "The quote stays in this list so you can look it up later. It does not change stock, dues, or GST. When the customer agrees, bill the same items on the billing screen."),
            "BizSalesOrder" => new Page(
                "Enter an order a customer has booked before you dispatch it.",
                "The order stays open here and on Pending orders. It does not change stock. After you make the tax bill on the billing screen, open Pending orders and use Close order."),
            "BizDeliveryChallan" => new Page(
                "Enter goods you sent to a customer before the tax bill.",
                "The challan stays in this list. It does not change stock. Raise the tax bill for the same goods on the billing screen."),
            "BizPendingOrders" => new Page(
                "Lists sales orders that are still open.",
                "The rows come from Sales order. Select one and use Close order after you have billed it. Closing the order does not change stock."),
            "BizCustomerPrices" => new Page(
                "Save a special rate for one customer and one product.",
                "The rate stays in this list. The billing screen still uses the product's normal selling price. Look the rate up here when you bill that customer."),
            "BizPacks" => new Page(
                "Record how many pieces are in a box or carton for a product.",
                "The pack size stays in this list. Product stock stays in the piece unit used by Billing and Stock availability. This screen does not convert stock by itself."),
            "BizSchemes" => new Page(
                "Record an offer: a name, buy quantity, free quantity, a discount percent, and the from and to dates.",
                "The offer stays in this list. The billing screen does not apply it on its own. Use the dates here when you give the offer on a bill."),
            "BizSalesman" => new Page(
                "Record a salesman, with phone and the route or beat they cover.",
                "The list stays on this screen for your routes. Bills are not tagged with a salesman."),
            "BizGodown" => new Page(
                "Add a godown, van, or shop, then record a transfer between places.",
                "The place names stay in this list. A transfer is stored as its own voucher. The total product stock used by Billing does not change."),
            "BizBatch" => new Page(
                "Receive a batch for a product, with batch number, expiry date, and quantity.",
                "Saving adds that quantity to the product stock used by Billing, Stock availability, and Reorder report. This list is where you see which batch expires first. The billing screen does not choose the batch for you, and Stock ledger does not show a separate batch row."),
            "BizLooseScale" => new Page(
                "Work out the amount for a loose item: weight times rate per kg. A scale barcode can fill the weight from the last digits, which are grams.",
                "The result is shown in a message only. Nothing is saved. Enter that quantity and rate on the billing screen."),
            "BizEInvoice" => new Page(
                "Store the IRN you already received. Put the 64-character IRN in Reference and the acknowledgement number in Notes.",
                "The number stays in this list. This screen does not send the bill to the government portal, and it does not change the bill on the billing screen."),
            "BizEWay" => new Page(
                "Store the e-way bill number for a dispatch. Put the 12-digit e-way bill number in Reference. Notes are optional.",
                "The number stays in this list. This screen does not create the e-way bill on the government portal."),
            "BizShiftClose" => new Page(
                "Enter the cash you counted at the end of a shift, and a note of the notes and coins.",
                "The count is listed here. Day closing still holds the sales totals for cash, card, UPI, and credit. This screen does not replace day closing."),
            "BizStockAdjust" => new Page(
                "Add or remove stock that did not come from a purchase or a bill. Use a positive quantity for stock found, and a negative quantity for damage or wastage.",
                "Saving changes the product stock used by Billing, Stock availability, and Reorder report. Stock ledger shows the adjustment."),
            "BizStockLedger" => new Page(
                "Shows quantity in and quantity out for products that match the name you type, between the dates you pick.",
                "Inward quantity comes from purchase bills, sales returns, and stock found. Outward quantity comes from billing, purchase returns, and wastage. This screen does not change stock."),
            "BizUserSales" => new Page(
                "Shows the number of bills, the amount, and the discount for each user who saved a bill.",
                "The name is the user who was signed in on the billing screen. Bills saved before this column existed are grouped as not recorded. Counter sales is a separate report by computer name."),
            "BizCustomerSales" => new Page(
                "Shows the number of bills, the amount, and the discount for each customer.",
                "Bills with no customer are grouped as Cash. The rows come from the billing screen. Customer ledger shows one customer's bills and receipts."),
            "BizSalesReturnRpt" => new Page(
                "Lists goods taken back from customers, with quantity and amount.",
                "The rows come from Sales return. Stock was added back and the customer dues were reduced when the return was saved."),
            "BizReturnedBills" => new Page(
                "Lists sales bills that were fully returned, with the sales return note, reason, and amount.",
                "Dates use when the bill was marked returned. Partial returns stay on Sales return report until the bill is fully returned. Cancelled bills are listed separately."),
            "BizCancelledBills" => new Page(
                "Lists sales bills that were cancelled, with the cancel note, reason, and amount.",
                "Dates use when the bill was cancelled. Stock and dues were already reversed when Cancel bill was used. Returned bills are listed separately."),
            "BizDiscountRpt" => new Page(
                "Lists bills that have a discount, with the discount and the bill amount.",
                "The figures come from the billing screen. This report does not change the bills."),
            "BizPaymentRpt" => new Page(
                "Shows the number of bills, the bill amount, and the amount paid for each payment mode.",
                "The mode is the one chosen on the bill. Use it with Day closing when you check cash, card, and UPI."),
            "BizHourlySales" => new Page(
                "Shows the number of bills and the amount for each hour.",
                "The hour comes from the time on the bill. Use it to see the busy hours in a supermarket or grocery."),
            "BizEditedBills" => new Page(
                "Lists bills that were edited or replaced, with the new bill number and the reason.",
                "The rows come from the billing screen. The replacement bill is the one still used for sales totals. Use Returned bills and Cancelled bills for those statuses."),
            "BizStockValue" => new Page(
                "Shows tracked stock valued at purchase cost and at MRP.",
                "Unlimited stock is left out. The prices are the ones stored on the product. This report does not change stock."),
            "BizExpiryRpt" => new Page(
                "Lists batches and products whose expiry falls in the dates you pick.",
                "Batch rows come from Batch and expiry. Product rows use the expiry stored on the product. Sell or return the ones that expire first."),
            "BizNonMoving" => new Page(
                "Lists tracked products that had no sale in the dates you pick.",
                "Use it with Fast and slow items when you decide what to order less of. This report does not change stock."),
            "BizNegativeStock" => new Page(
                "Lists products whose stock is below zero.",
                "Unlimited stock is left out. Correct the quantity with Stock adjustment or a purchase bill."),
            "BizWastage" => new Page(
                "Lists stock adjustments that reduced stock, such as damage or wastage.",
                "The rows come from Stock adjustment when the quantity was negative. Stock was already reduced when the adjustment was saved."),
            "BizGodownMoves" => new Page(
                "Lists transfers between a godown, a van, and the shop.",
                "The rows come from Godown and van stock. The product stock used by Billing does not change on a transfer."),
            "BizSalesRegister" => new Page(
                "Shows one row per bill with taxable value, CGST, SGST, IGST, and the bill amount.",
                "The figures come from the billing screen. Give the export to the accountant with GSTR-1."),
            "BizReturnRegister" => new Page(
                "Lists sales returns and purchase returns with the party, item, quantity, and amount.",
                "Sales returns come from Sales return. Purchase returns come from Purchase return. Use it as the credit-note list."),
            "BizPartySplit" => new Page(
                "Splits bills into cash bills and customer bills, with taxable value and tax.",
                "A bill with no customer is cash. A bill with a customer is the party total. This is the split to use before GSTR-1."),
            "BizHsnPurchase" => new Page(
                "Groups purchase bills by HSN and estimates CGST and SGST from the product tax percent.",
                "The amounts come from Purchase bill. GSTR-3B uses the same purchase bills for inward tax."),
            "BizExpenseRpt" => new Page(
                "Groups expense vouchers by the name you entered, with the voucher count and the amount.",
                "The rows come from Expense voucher. They are not part of the GST sales reports."),
            "BizProfitLoss" => new Page(
                "Shows sales, sales profit, expenses, and profit after expenses for the dates you pick.",
                "Sales profit comes from the billing screen. Expenses come from Expense voucher. This report does not change any voucher."),
            "BizOverCredit" => new Page(
                "Lists customers whose amount due is higher than their credit limit.",
                "The limit is saved on Credit limit and days. The due amount comes from billing, receipts, and sales returns. Ageing report shows how old the bills are."),
            "BizCollection" => new Page(
                "Shows how much was collected from each customer in the dates you pick.",
                "The rows come from Customer receipt. Customer ledger shows the same receipts next to the bills."),
            "BizItemSales" => new Page(
                "Shows quantity, amount, and profit for each product sold in the dates you pick.",
                "The rows come from bills on the billing screen. Profit is the selling price minus the purchase cost stored on each bill line. This screen does not change bills or stock."),
            "BizCategorySales" => new Page(
                "Shows quantity, amount, and profit grouped by product category.",
                "The rows come from bills on the billing screen and the category on each product. This screen does not change bills or stock."),
            "BizGstSales" => new Page(
                "Shows taxable value and CGST, SGST, and IGST by HSN and tax rate.",
                "The figures come from bills on the billing screen. Use them while preparing GST sales. GSTR-1 is the same tax bill by bill, and GSTR-3B is the summary. This screen does not change the bills."),
            "BizProfit" => new Page(
                "Shows selling amount and profit for each product in the dates you pick.",
                "Profit is the selling price minus the purchase cost stored on each bill line. The rows come from the billing screen. This screen does not change bills or stock."),
            "BizCounterSales" => new Page(
                "Shows the number of bills and the amount for each computer name stored on the bill.",
                "The rows come from the billing screen. Use them to compare counters. This screen does not change the bills."),
            "BizReorder" => new Page(
                "Lists products whose stock is at or below the minimum. If the minimum is blank, the list uses 5.",
                "Stock comes from purchase bills, billing, sales returns, purchase returns, stock adjustment, and batches. This screen does not change stock. Raise the order on Purchase order, then enter the goods on Purchase bill when they arrive."),
            "BizFastSlow" => new Page(
                "Lists products that sold the most, or the least, in the dates you pick. Switch the list with Show.",
                "The quantities come from bills on the billing screen. Use the list when you order stock or set an offer on Schemes and offers. This screen does not change stock."),
            "BizDelivery" => new Page(
                "Lists bills that were marked for the delivery van.",
                "The rows come from the billing screen, from bills where the delivery van was selected. This screen does not change the bills."),
            "BizGstr1" => new Page(
                "Lists outward bills for the dates you pick, with taxable value and CGST, SGST, and IGST.",
                "The rows come from the billing screen. Export writes a CSV file for the accountant. This screen does not upload the return to the government portal and does not change the bills."),
            "BizGstr3b" => new Page(
                "Shows outward tax from bills, and an estimate of inward tax from purchase bills.",
                "Outward tax comes from the billing screen. Inward tax is estimated from Purchase bill using the GST percent on each product. This screen does not file the return and does not change the bills."),
            _ => new Page(screen.Hint, "The rows on this screen stay in this list.")
        };
    }
}
