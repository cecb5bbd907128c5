/*
 * Lists held bills from the hold-bill repository, one grid row per bill with the HoldBill stored
 * in the row's Tag, and returns the chosen bill through SelectedHoldBill together with an OK
 * result. The list loads when the form loads and again after every delete, and _held always holds
 * the most recently loaded list. Recall reads the current row's Tag. Delete requires a selection,
 * the Billing write permission and a Yes answer before it removes the bill by id and reloads.
 * Closing the form returns Cancel and leaves SelectedHoldBill null.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

/// <summary>Held bills (F4); the chosen one is recalled into the current billing tab.</summary>
public sealed class RecallBillsForm : Form
{
    private readonly DataGridView _grid;
    /// <summary>
    /// Starts as an empty list so it is never null before the first load; each reload replaces it
    /// rather than appending to it.
    /// </summary>
    private List<HoldBill> _held = [];

    public HoldBill? SelectedHoldBill { get; private set; }

    public RecallBillsForm()
    {
        Text = "Recall held bill";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(720, 420);
        Font = new Font("Segoe UI", 9.5f);

        _grid = new DataGridView
        {
            Name = "dgHeld",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "HoldCode", HeaderText = "Hold no.", FillWeight = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CustomerName", HeaderText = "Customer", FillWeight = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ItemCount", HeaderText = "Items", FillWeight = 50 });
        // The amount column shows text already formatted to two decimals by LoadHeldAsync.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FinalAmount", HeaderText = "Amount (₹)", FillWeight = 80 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "HeldAt", HeaderText = "Held at", FillWeight = 110 });
        // RowIndex -1 is the header row, so double-clicking a header does not recall anything.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Recall(); };

        // Right-to-left flow places Close at the right edge, then Recall, with Delete furthest
        // left.
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 10)
        };
        var btnClose = new Button { Text = "Close", Size = new Size(100, 36), DialogResult = DialogResult.Cancel };
        var btnRecall = new Button { Name = "btnRecall", Text = "Recall", Size = new Size(100, 36) };
        var btnDelete = new Button { Name = "btnDelete", Text = "Delete", Size = new Size(100, 36) };
        btnRecall.Click += (_, _) => Recall();
        btnDelete.Click += async (_, _) => await DeleteSelectedAsync();
        bar.Controls.Add(btnClose);
        bar.Controls.Add(btnRecall);
        bar.Controls.Add(btnDelete);
        ManagementScreenTheme.StyleSecondaryButton(btnClose);
        ManagementScreenTheme.StylePrimaryButton(btnRecall);
        ManagementScreenTheme.StyleDangerButton(btnDelete);

        Controls.Add(_grid);
        Controls.Add(bar);
        // Escape clicks Close, and its Cancel DialogResult ends the dialog without a selection.
        CancelButton = btnClose;
        UITheme.ApplyForm(this);
        ManagementScreenTheme.Apply(this);
        // The query runs once the form loads; until it completes the grid has no rows.
        Load += async (_, _) => await LoadHeldAsync();
    }

    private async Task LoadHeldAsync()
    {
        _held = await AppServices.HoldBillRepository.GetHeldAsync();
        // Clearing first prevents the reload after a delete from adding the remaining bills a
        // second time.
        _grid.Rows.Clear();
        // A null customer name shows as empty. Times use day-month-year with a 24-hour clock, so
        // 2:05 pm appears as 14:05.
        foreach (var h in _held)
            _grid.Rows[_grid.Rows.Add(h.HoldCode, h.CustomerName ?? "", h.ItemCount, h.FinalAmount.ToString("N2"), h.CreatedDate.ToString("dd-MM-yyyy HH:mm"))].Tag = h;
    }

    private HoldBill? CurrentHoldBill()
    {
        // The bill comes from the row's Tag, not from the cell text; the result is null when there
        // is no current row.
        return _grid.CurrentRow?.Tag as HoldBill;
    }

    private void Recall()
    {
        var hold = CurrentHoldBill();
        if (hold == null)
        {
            MessageBox.Show("Select a held bill.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SelectedHoldBill = hold;
        DialogResult = DialogResult.OK;
        Close();
    }

    private async Task DeleteSelectedAsync()
    {
        var hold = CurrentHoldBill();
        // With no selection nothing happens at all; the permission check runs only when a bill is
        // selected.
        if (hold == null || !PermissionService.EnsureCanWrite("Billing", this))
            return;
        if (MessageBox.Show($"Delete held bill {hold.HoldCode}?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Deleting by id and then reloading makes the grid reflect the repository instead of
        // removing the row locally.
        await AppServices.HoldBillRepository.DeleteAsync(hold.HoldBillId);
        await LoadHeldAsync();
    }
}
