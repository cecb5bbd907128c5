using System.Data;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Repositories;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>
/// Home screen: today's sales and profit, dues, stock value, low stock, items expiring in 30 days and this month's
/// best sellers. Each card opens its rows in <see cref="DashboardDetailForm"/>.
/// </summary>
public class DashboardForm : Form
{
    private readonly User _user;
    private readonly Label _lblTitle;
    private readonly FlowLayoutPanel _cards;

    /// <summary>Set by MainForm: opens the billing screen.</summary>
    public Action? OpenBillingRequested { get; set; }

    public DashboardForm(User user)
    {
        _user = user;
        Text = "Dashboard";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1180;
        Height = 720;
        UITheme.ApplyForm(this);

        var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = BillingScreenTheme.PanelCard };
        _lblTitle = new Label
        {
            AutoSize = true,
            Location = new Point(20, 18),
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            ForeColor = BillingScreenTheme.TextDark
        };
        var btnNewBill = new Button { Text = "New bill", Size = new Size(120, 38) };
        var btnRefresh = new Button { Text = "Refresh", Size = new Size(110, 38) };
        UITheme.ApplySuccessButton(btnNewBill);
        btnNewBill.Click += (_, _) => OpenBillingRequested?.Invoke();
        btnRefresh.Click += async (_, _) => await LoadCardsAsync();
        header.Controls.Add(_lblTitle);
        header.Controls.Add(btnNewBill);
        header.Controls.Add(btnRefresh);
        header.Resize += (_, _) =>
        {
            btnRefresh.Location = new Point(header.ClientSize.Width - btnRefresh.Width - 64, 13);
            btnNewBill.Location = new Point(btnRefresh.Left - btnNewBill.Width - 10, 13);
        };

        _cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16), BackColor = BillingScreenTheme.ContentBack };

        Controls.Add(_cards);
        Controls.Add(header);

        Load += async (_, _) => await LoadCardsAsync();
        ManagementScreenTheme.Apply(this);
    }

    private async Task LoadCardsAsync()
    {
        var today = DateTime.Today;
        _lblTitle.Text = $"Welcome, {_user.Username}  –  {today:dddd, dd MMM yyyy}";
        _cards.Controls.Clear();

        var bills = (await AppServices.InvoiceRepository.GetFilteredAsync(today, today, null, null, null, hideEditedOriginalBills: true))
            .Where(i => i.Status is not ("Cancelled" or "Returned"))
            .ToList();
        var billTable = new DataTable();
        billTable.Columns.Add("Bill");
        billTable.Columns.Add("Time");
        billTable.Columns.Add("Customer");
        billTable.Columns.Add("Amount", typeof(decimal));
        billTable.Columns.Add("Paid", typeof(decimal));
        billTable.Columns.Add("Due", typeof(decimal));
        foreach (var b in bills)
            billTable.Rows.Add(b.InvoiceNumber, b.CreatedDate.ToString("HH:mm"), b.CustomerName ?? "Cash", b.FinalAmount, b.ActualPaid, b.BalanceAmount);
        AddCard("Today's sales", $"₹{bills.Sum(b => b.FinalAmount):N2}", $"{bills.Count} bills", billTable);

        var trade = AppServices.TradeRepository;
        var todayFilter = new TradeFilter { From = today, To = today };
        var profit = await trade.LoadAsync(TradeScreenCatalog.Get("BizProfit"), todayFilter);
        AddCard("Today's profit", $"₹{Sum(profit, "Profit"):N2}", $"{profit.Rows.Count} products sold", profit);

        var dues = await trade.LoadAsync(TradeScreenCatalog.Get("BizDues"), todayFilter);
        AddCard("Customer dues", $"₹{Sum(dues, "AmountDue"):N2}", $"{dues.Rows.Count} customers", dues);

        var stock = await trade.LoadAsync(TradeScreenCatalog.Get("BizStockValue"), todayFilter);
        AddCard("Stock value", $"₹{Sum(stock, "CostValue"):N2}", $"MRP value ₹{Sum(stock, "MrpValue"):N2}", stock);

        var low = await trade.LoadAsync(TradeScreenCatalog.Get("BizReorder"), todayFilter);
        AddCard("Low stock", low.Rows.Count.ToString(), "at or below minimum", low);

        var expiring = await trade.LoadAsync(TradeScreenCatalog.Get("BizExpiryRpt"), new TradeFilter { From = today, To = today.AddDays(30) });
        AddCard("Expiring in 30 days", expiring.Rows.Count.ToString(), "batches and products", expiring);

        var top = await trade.LoadAsync(TradeScreenCatalog.Get("BizItemSales"), new TradeFilter { From = new DateTime(today.Year, today.Month, 1), To = today });
        var best = top.Rows.Count > 0 ? top.Rows[0]["Item"]?.ToString() ?? "" : "No sales yet";
        AddCard("Top products this month", best, $"{top.Rows.Count} products sold", top);
    }

    private static decimal Sum(DataTable table, string column) =>
        table.Rows.Cast<DataRow>().Where(r => r[column] != DBNull.Value).Sum(r => Convert.ToDecimal(r[column]));

    private void AddCard(string title, string value, string note, DataTable rows)
    {
        var card = new Panel
        {
            Size = new Size(260, 130),
            Margin = new Padding(0, 0, 16, 16),
            BackColor = Color.White,
            Cursor = Cursors.Hand,
            Tag = title
        };
        var lblTitle = new Label { Text = title, AutoSize = false, Bounds = new Rectangle(16, 12, 230, 24), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = BillingScreenTheme.TextDark };
        var lblValue = new Label { Text = value, AutoSize = false, Bounds = new Rectangle(16, 40, 230, 40), Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = BillingScreenTheme.PrimaryBlue, AutoEllipsis = true };
        var lblNote = new Label { Text = note, AutoSize = false, Bounds = new Rectangle(16, 88, 230, 24), Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(90, 90, 90) };
        card.Controls.Add(lblTitle);
        card.Controls.Add(lblValue);
        card.Controls.Add(lblNote);

        void Open(object? _, EventArgs __)
        {
            using var detail = new DashboardDetailForm(title, rows);
            detail.ShowDialog(this);
        }
        card.Click += Open;
        foreach (Control c in card.Controls)
            c.Click += Open;

        _cards.Controls.Add(card);
    }
}
