/*
 * Recalculates each billing tab's totals and GST, resets the payment panel, writes edited rates
 * back to product records, and handles the grid's action column, custom-column menus and two-line
 * product name painting. RecalcTabTotal walks the grid rows, writes each line total and a profit
 * suffix, and stores the sums on the tab's BillingTabState. Only for the current tab does it then
 * refresh the GST labels and call UpdatePaymentPanel, which zeroes discount, reward and paid
 * inputs. Act-column clicks either open a quick product edit or remove the row, and both paths end
 * in RecalcTabTotal. Active special price types are loaded once into _specialPriceTypes and shared
 * by price persistence and option preloading.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        // Payment panel
        // Updates discount, paid and balance UI for the current tab state
        void UpdatePaymentPanel(BillingTabState state)
        {
            // The flag stays raised for the whole block of programmatic discount-control writes
            // and is cleared in finally even if one of those writes throws.
            _updatingDiscount = true;
            try
            {
                lblTotal.Text = state.TotalAmount.ToString("N2");
                // Every refresh forces amount mode; index 1 of cmbDiscountMode matches
                // DiscountIsPercent = false, and the numeric is adjusted for that mode before its
                // value is set to 0.
                state.DiscountIsPercent = false;
                cmbDiscountMode.SelectedIndex = 1; // ₹ only
                AdjustDiscountNumericForMode();
                numDiscountValue.Value = 0;
            }
            finally
            {
                _updatingDiscount = false;
            }
            // Discount, reward redemption and paid amount are zeroed on every refresh, so anything
            // entered earlier is cleared whenever RecalcTabTotal runs for the current tab.
            state.DiscountAmount = 0;
            state.DiscountPercent = 0;
            state.RewardDiscountAmount = 0;
            state.RedeemedPoints = 0;
            // The reward controls may not exist, so each one is null-checked before it is touched.
            if (numRedeemPoints != null)
            {
                _updatingRewardUi = true;
                numRedeemPoints.Value = 0;
                _updatingRewardUi = false;
            }

            if (lblRedeemValue != null)
                lblRedeemValue.Text = "Discount: ₹0.00";
            state.PaidInputValue = 0;
            _updatingPaidInputs = true;
            try
            {
                // The paid numeric is switched to amount-only limits before its value is set to 0.
                AdjustPaidNumericForAmountOnly();
                numPaidValue.Value = 0;
            }
            finally
            {
                _updatingPaidInputs = false;
            }
            // Runs only after every discount, reward and paid field has been zeroed, so the final
            // amount and the items/qty summary see the reset state.
            ApplyFinalAmountToUi(state);
            UpdateBillItemsQtySummary(state, _lblItemsQty);
        }

        /// <summary>
        /// Writes a row's edited rate back to product data, routed by the row's special-price key:
        /// the MRP key updates MRP and mirrors it into the MRP selector cell, the custom key
        /// updates the selling price, and "t:&lt;id&gt;" keys upsert that type's special price.
        /// Each route needs its permission flag; when no key or parseable SpRate is found, only the
        /// MRP cell is saved.
        /// </summary>
        private async Task PersistProductMasterPricesFromGridRowAsync(DataGridViewRow row)
        {
            if (row.IsNewRow)
                return;

            object pidCell = row.Cells["ProductId"].Value;
            // Only a boxed int above zero counts; a ProductId held as a string or as another
            // numeric type ends the method here.
            if (pidCell is not int productId || productId <= 0)
                return;

            // Makes sure _specialPriceTypes is loaded before the row's key is read and routed.
            await EnsureSpecialPriceTypesAsync();
            var grid = row.DataGridView;
            if (grid == null)
                return;

            string key = GetRowSpKey(row);
            if (key != null && TryReadDecimalFromGridCell(grid, row.Cells["SpRate"], out decimal v))
            {
                if (key == SpKeyMrp)
                {
                    if (_allowMRPChange)
                    {
                        row.Cells[SpSelectorMrp].Value = v;
                        await AppServices.ProductRepository.UpdateMRPAsync(productId, v);
                    }
                }
                else if (key == SpKeyCustom)
                {
                    // Enabled if either toggle is on (matches "Edit selling price" vs custom-rate flows).
                    if (_allowCustomSpecialPrice || _allowSellingPriceChange)
                        await AppServices.ProductRepository.UpdateSellingPriceAsync(productId, v);
                }
                else
                {
                    // Example: the key "t:7" parses 7 from the text after the prefix and upserts
                    // type 7's price; "t:x" fails to parse and nothing is saved.
                    if (_allowSellingPriceChange &&
                        key.StartsWith("t:", StringComparison.Ordinal) &&
                        int.TryParse(key.AsSpan(2), out int specialTypeId))
                    {
                        await AppServices.ProductSpecialPriceRepository.UpsertPriceAsync(productId, specialTypeId, v);
                    }
                }

                // Returning here keeps the MRP fallback below from running once a rate was read,
                // even when no permission flag allowed a save.
                return;
            }

            // Reached when the row has no key or SpRate does not parse; the MRP selector cell is
            // then parsed with NumberStyles.Any in the current culture.
            if (_allowMRPChange &&
                row.Cells[SpSelectorMrp].Value != null &&
                decimal.TryParse(
                    row.Cells[SpSelectorMrp].Value.ToString(),
                    NumberStyles.Any,
                    CultureInfo.CurrentCulture,
                    out decimal mrpOnly))
            {
                await AppServices.ProductRepository.UpdateMRPAsync(productId, mrpOnly);
            }
        }

        /// <summary>
        /// Loads active special price types only on first use; an empty list is non-null and is
        /// kept, while a null result means the next call queries again.
        /// </summary>
        private async Task EnsureSpecialPriceTypesAsync()
        {
            if (_specialPriceTypes != null)
                return;
            _specialPriceTypes = await AppServices.SpecialPriceTypeRepository.GetAllActiveAsync();
        }

        /// <summary>
        /// Builds one option per active special price type for the product and stores the list in
        /// _specialPriceCache, replacing any earlier entry. Example: types 3 and 5, with a stored
        /// price only for type 5, give options "t:3" at 0 and "t:5" at the stored price. With no
        /// types, an empty list is cached.
        /// </summary>
        private async Task PreloadProductSpecialPriceExtrasAsync(int productId)
        {
            await EnsureSpecialPriceTypesAsync();
            var opts = new List<SpecialPriceOption>();
            if (_specialPriceTypes != null && _specialPriceTypes.Count > 0)
            {
                var products = await AppServices.ProductSpecialPriceRepository.GetByProductIdAsync(productId);
                foreach (var t in _specialPriceTypes)
                {
                    // Types with no stored price for this product get 0; if several rows match a
                    // type, the first one wins.
                    decimal ep = products.FirstOrDefault(x => x.SpecialPriceTypeId == t.Id)?.Price ?? 0m;
                    opts.Add(new SpecialPriceOption
                    {
                        TypeId = t.Id,
                        Key = $"t:{t.Id}",
                        Price = ep,
                        DisplayName = t.Name
                    });
                }
            }

            _specialPriceCache[productId] = opts;
        }

        /// <summary>
        /// Rebuilds every line total, the tab totals and the per-line profit text from the grid
        /// cells. It does nothing when the tab carries no state or grid, and it pushes results to
        /// the shared payment UI only when the tab is the current one.
        /// </summary>
        private void RecalcTabTotal(TabPage tab)
        {
            if (tab?.Tag is not BillingTabState state || state.Grid == null)
                return;

            var billingGrid = state.Grid;

            decimal total = 0;
            decimal cgst = 0;
            decimal sgst = 0;
            decimal igst = 0;
            foreach (DataGridViewRow row in billingGrid.Rows)
            {
                // The placeholder new row and the inline search row hold no bill line and are
                // never summed.
                if (row.IsNewRow || IsBillingSearchRow(row))
                    continue;

                // Bill-only lines are passed with 0% CGST and SGST, so they add to the total but
                // not to the tax sums, and both name cells get the plain name without a profit
                // suffix.
                if (IsBillOnlyRow(row))
                {
                    decimal price = GetLineSellingPriceForTotals(row);
                    // A Qty that does not parse counts as 0.
                    decimal qty = decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out var q) ? q : 0;
                    var billOnlyLine = ComputeLineGstAmounts(state, price * qty, 0m, 0m);
                    row.Cells["Total"].Value = billOnlyLine.LineTotal;

                    string billOnlyName = BillOnlyDisplayName(row);
                    row.Cells["BaseProductName"].Value = billOnlyName;
                    row.Cells["ProductName"].Value = billOnlyName;
                    total += billOnlyLine.LineTotal;
                    continue;
                }

                decimal price2 = GetLineSellingPriceForTotals(row);
                decimal qty2 = decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out var q2) ? q2 : 0;
                decimal amount = price2 * qty2;
                decimal cgstPct = GetRowGstPercent(row, "GstCgstPct");
                decimal sgstPct = GetRowGstPercent(row, "GstSgstPct");
                // ComputeLineGstAmounts uses the tab state to split the amount; LineTotal goes
                // into the Total cell and the grand total, while the tax parts are summed
                // separately.
                var line = ComputeLineGstAmounts(state, amount, cgstPct, sgstPct);
                decimal lineTotal = line.LineTotal;

                row.Cells["Total"].Value = lineTotal;
                cgst += line.Cgst;
                sgst += line.Sgst;
                igst += line.Igst;

                // Keep a stable plain product name (used for BaseProductName cells and any place that
                // needs clean line text). The displayed ProductName below gets the live Profit/Loss suffix.
                string prodName = row.Cells["BaseProductName"]?.Value?.ToString();
                // BaseProductName is filled once from the text before the first newline of
                // ProductName. Example: "Rice 1kg\nProfit: 10.00% | ₹5.00" gives "Rice 1kg"; a
                // newline at index 0 keeps the whole string.
                if (string.IsNullOrWhiteSpace(prodName))
                {
                    string oldVal = row.Cells["ProductName"]?.Value?.ToString() ?? "";
                    int idx = oldVal.IndexOf('\n');
                    prodName = idx > 0 ? oldVal.Substring(0, idx) : oldVal;
                    row.Cells["BaseProductName"].Value = prodName;
                }

                decimal purchasePrice = decimal.TryParse(row.Cells["PurchasePrice"]?.Value?.ToString(),
                                NumberStyles.Any, CultureInfo.CurrentCulture, out var p) ? p : 0m;
                // Profit is per unit, from the selling price and not the line amount. Example:
                // price 110 and purchase 100 give "Profit: 10.00% | ₹10.00"; a purchase price of 0
                // shows 0% but the full price as profit.
                decimal profitVal = price2 - purchasePrice;
                decimal profitPct = purchasePrice > 0 ? (profitVal / purchasePrice) * 100m : 0m;
                string profitLabel = profitVal >= 0 ? "Profit" : "Loss";
                // ProductName is rebuilt from the base name on each pass, so the suffix is
                // replaced rather than appended again.
                row.Cells["ProductName"].Value = $"{prodName}\n{profitLabel}: {profitPct:N2}% | ₹{profitVal:N2}";

                total += lineTotal;
            }

            ApplyInvalidPriceRowHighlight(billingGrid);
            state.TotalAmount = total;
            state.TotalCgst = cgst;
            state.TotalSgst = sgst;
            state.TotalIgst = igst;

            // The payment controls are shared by all tabs, so a background tab only stores its
            // totals on its state.
            if (state == CurrentTabState)
            {
                UpdateGstTotalsUi(state);
                UpdatePaymentPanel(state);
            }
        }

        /// <summary>
        /// Creates the items/qty label pair once; later calls, or calls before pnlPayment exists,
        /// return without adding duplicates.
        /// </summary>
        private void EnsureItemsQtyLabels()
        {
            if (_lblItemsQtyLabel != null || pnlPayment == null)
                return;

            _lblItemsQtyLabel = new Label
            {
                AutoSize = false,
                Font = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(60, 60, 60),
                Text = "Items/Qty:",
                TextAlign = ContentAlignment.MiddleRight
            };

            _lblItemsQty = new Label
            {
                AutoSize = false,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = BillingScreenTheme.PrimaryBlue,
                Text = "0/0",
                TextAlign = ContentAlignment.MiddleLeft
            };

            pnlPayment.Controls.Add(_lblItemsQtyLabel);
            pnlPayment.Controls.Add(_lblItemsQty);
        }

        /// <summary>
        /// Shows "distinct lines/total quantity" for a tab, or "0/0" when the tab has no grid.
        /// </summary>
        private static void UpdateBillItemsQtySummary(BillingTabState state, Label valueLabel)
        {
            if (valueLabel == null)
                return;

            if (state?.Grid == null)
            {
                valueLabel.Text = "0/0";
                return;
            }

            var distinct = new HashSet<int>();
            decimal totalQty = 0;

            foreach (DataGridViewRow row in state.Grid.Rows)
            {
                if (row.IsNewRow)
                    continue;

                // Each named bill-only row gets its own negative key, -(Index+1), which never
                // collides with a positive product id, while repeated products count once.
                // Example: product 12 with qty 2, product 12 with qty 1.5, and a bill-only row at
                // index 2 with qty 1 give {12, -3} and "2/4.5".
                if (IsBillOnlyRow(row) && BillOnlyDisplayName(row).Length > 0)
                    distinct.Add(-(row.Index + 1));
                else if (int.TryParse(row.Cells["ProductId"].Value?.ToString(), out int pid) && pid > 0)
                    distinct.Add(pid);

                if (decimal.TryParse(row.Cells["Qty"].Value?.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal q))
                    totalQty += q;
            }

            // Whole quantities print with no decimals and others with up to two. Example: 3.00
            // gives "3" and 1.256 gives "1.26".
            string qtyText = (totalQty == Math.Truncate(totalQty))
                ? totalQty.ToString("0", CultureInfo.CurrentCulture)
                : totalQty.ToString("0.##", CultureInfo.CurrentCulture);
            valueLabel.Text = $"{distinct.Count}/{qtyText}";
        }

        /// <summary>
        /// Rightmost visible column on the billing grid — where an "Add column" (+) button belongs.
        /// Null when every column is hidden (nothing to anchor the button to).
        /// </summary>
        static DataGridViewColumn LastVisibleBillingColumn(DataGridView grid)
        {
            // Compares DisplayIndex rather than collection order, so a column the user dragged to
            // the far right is the one found.
            DataGridViewColumn last = null;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (!col.Visible)
                    continue;
                if (last == null || col.DisplayIndex > last.DisplayIndex)
                    last = col;
            }

            return last;
        }

        /// <summary>
        /// Opens a picker of every custom billing column Super Admin defined (System → Billing
        /// columns) that this bill hasn't already shown, letting the cashier pick any number and
        /// add them in one go.
        /// </summary>
        async Task PromptAddCustomColumnAsync()
        {
            // The column catalogue is loaded before it is filtered against the columns already
            // shown.
            await BillingCustomColumns.EnsureLoadedAsync();

            var available = BillingCustomColumns.All.Where(c => !BillingCustomColumns.IsShown(c.Id)).ToList();

            using var dlg = new Form
            {
                Text = "Add column",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(420, 420),
                MinimizeBox = false,
                MaximizeBox = false,
                BackColor = BillingScreenTheme.ContentBack
            };

            dlg.Controls.Add(new Label
            {
                Text = available.Count == 0
                    ? "Every column from Billing columns is already on this bill. Super Admin adds more from System → Billing columns."
                    : "Choose columns Super Admin added in System → Billing columns.",
                Location = new Point(16, 12),
                Size = new Size(388, 40),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = BillingScreenTheme.TextDark
            });

            // Checkbox list of every not-yet-shown column; multi-select so the cashier can add
            // several at once instead of reopening the dialog repeatedly. CheckOnClick toggles
            // on a single click (no need to click the tiny checkbox itself).
            var list = new CheckedListBox
            {
                Location = new Point(16, 56),
                Size = new Size(388, 280),
                CheckOnClick = true,
                IntegralHeight = false
            };
            foreach (var c in available)
                list.Items.Add(c);
            dlg.Controls.Add(list);

            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 110 };
            // Add starts disabled when every column is already shown, leaving only Cancel.
            var btnAdd = new Button { Text = "Add", Width = 110, BackColor = UITheme.SuccessButtonBack, Enabled = available.Count > 0 };
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12, 10, 12, 10),
                BackColor = BillingScreenTheme.PanelCard
            };
            TradeChrome.AddButton(bar, btnCancel, false);
            TradeChrome.AddButton(bar, btnAdd, true);
            dlg.Controls.Add(bar);

            dlg.CancelButton = btnCancel;
            // Add carries no DialogResult of its own; the handler sets OK only when something is
            // checked, so an empty selection leaves the dialog open after the warning.
            btnAdd.Click += (_, _) =>
            {
                if (list.CheckedItems.Count == 0)
                {
                    MessageBox.Show(dlg, "Select at least one column.", "Add column", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                dlg.DialogResult = DialogResult.OK;
            };

            UITheme.ApplyForm(dlg);
            ManagementScreenTheme.Apply(dlg);

            // Cancel or closing the window leaves the grids unchanged.
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            // The checked items are still readable here because the dialog is only disposed at the
            // end of the method; their ids are saved, and then every open grid is refreshed.
            await BillingCustomColumns.ShowOnGridAsync(list.CheckedItems.Cast<BillingCustomColumn>().Select(c => c.Id));
            ApplyCustomColumnsToOpenGrids();
        }

        /// <summary>
        /// Right-click offers "Add column" on the header or any cell of the last visible column,
        /// and "Delete" on custom column headers only. Left-click on the Act cell edits the product
        /// from the left half and removes the row from the right half, matching the icons drawn by
        /// PaintBillingActCell.
        /// </summary>
        private async void BillingGrid_MouseDown(object sender, MouseEventArgs e)
        {
            if (sender is not DataGridView dg)
                return;

            // Right-click on a column header or on a cell of the last visible column opens
            // "Add column"; headers of custom columns also offer "Delete".
            if (e.Button == MouseButtons.Right)
            {
                var rHit = dg.HitTest(e.X, e.Y);
                // A negative column index means the click hit the row headers or empty space.
                if (rHit.ColumnIndex < 0)
                    return;

                var column = dg.Columns[rHit.ColumnIndex];
                bool onHeader = rHit.Type == DataGridViewHitTestType.ColumnHeader;
                bool onRowsArea = rHit.Type == DataGridViewHitTestType.Cell;
                if (!onHeader && !onRowsArea)
                    return;

                var lastVisible = LastVisibleBillingColumn(dg);
                bool isLast = lastVisible != null && column.Index == lastVisible.Index;

                bool onCustomHeader = onHeader && BillingCustomColumns.IsCustom(column.Name);
                // Right-clicks anywhere else open no menu at all.
                if (!onCustomHeader && !isLast)
                    return;

                var menu = new ContextMenuStrip();

                if (isLast)
                {
                    var miAdd = new ToolStripMenuItem("Add column");
                    miAdd.Click += async (_, _) => await PromptAddCustomColumnAsync();
                    menu.Items.Add(miAdd);
                }

                if (onCustomHeader)
                {
                    var miDel = new ToolStripMenuItem("Delete");
                    miDel.Click += async (_, _) =>
                    {
                        if (MessageBox.Show(this, $"Remove \"{column.HeaderText}\" from the billing grid?", "Billing",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;

                        await BillingCustomColumns.HideFromGridAsync(column.Name);
                        ApplyCustomColumnsToOpenGrids();
                    };
                    menu.Items.Add(miDel);
                }

                menu.Show(dg, e.Location);
                return;
            }

            if (e.Button != MouseButtons.Left)
                return;

            BillingTabState state = null;
            TabPage tab = null;
            // The grid is matched back to the tab whose state owns it, because removal and
            // recalculation work on that tab.
            foreach (TabPage t in tabsBilling.TabPages)
            {
                if (t.Tag is BillingTabState bs && bs.Grid == dg)
                {
                    state = bs;
                    tab = t;
                    break;
                }
            }

            if (state == null || tab == null)
                return;

            var hit = dg.HitTest(e.X, e.Y);
            if (hit.Type != DataGridViewHitTestType.Cell || hit.RowIndex < 0 || hit.ColumnIndex < 0)
                return;
            if (dg.Rows[hit.RowIndex].IsNewRow)
                return;
            if (IsBillingSearchRow(dg.Rows[hit.RowIndex]))
                return;

            // Only the Act column reacts to a left-click; other cells keep their normal editing
            // behaviour.
            if (dg.Columns[hit.ColumnIndex].Name != "Act")
                return;

            // Bill-only rows show a single trash icon, so a click anywhere in their Act cell
            // removes them.
            if (IsBillOnlyRow(dg.Rows[hit.RowIndex]))
            {
                // The special-price editor is hidden before the row is removed.
                if (state.SpEditor?.Visible == true)
                    HideSpEditor(state, tab);
                dg.Rows.RemoveAt(hit.RowIndex);
                // When the separate search box is off, the grid's own search row is restored and
                // focused again after the removal.
                if (!_showBillingSearchBox)
                {
                    EnsureBillingSearchRow(dg);
                    ScheduleFocusBillingGridSearchCell(state);
                }

                RecalcTabTotal(tab);
                return;
            }

            Rectangle bounds = dg.GetCellDisplayRectangle(hit.ColumnIndex, hit.RowIndex, false);
            if (bounds.Width <= 0)
                return;

            // The click is made relative to the cell, falling back to raw e.X if it lands outside.
            // Example: in a cell 60 pixels wide, x = 20 edits and x = 40 deletes.
            int xInCell = e.X - bounds.X;
            if (xInCell < 0 || xInCell > bounds.Width)
                xInCell = e.X;

            if (xInCell < bounds.Width / 2)
            {
                await OpenBillingLineProductEditAsync(state, tab, dg, hit.RowIndex);
                if (!_showBillingSearchBox)
                    ScheduleFocusBillingGridSearchCell(state);
            }
            else
            {
                if (state.SpEditor?.Visible == true)
                    HideSpEditor(state, tab);
                dg.Rows.RemoveAt(hit.RowIndex);
                if (!_showBillingSearchBox)
                {
                    EnsureBillingSearchRow(dg);
                    ScheduleFocusBillingGridSearchCell(state);
                }

                RecalcTabTotal(tab);
            }
        }

        /// <summary>
        /// Paints the Act cell by hand: nothing for the search row, one centred trash icon for
        /// bill-only rows, and edit and trash icons each centred in one half of the cell for
        /// product rows.
        /// </summary>
        private static void PaintBillingActCell(DataGridView dg, DataGridViewCellPaintingEventArgs e)
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
            if (e.RowIndex >= 0 && e.RowIndex < dg.Rows.Count && IsBillingSearchRow(dg.Rows[e.RowIndex]))
            {
                e.Handled = true;
                return;
            }

            if (e.RowIndex >= 0 && e.RowIndex < dg.Rows.Count && IsBillOnlyRow(dg.Rows[e.RowIndex]))
            {
                // Bill-only lines support a single trash action.
                Bitmap trash = GridIcons.GetBillingGridDeleteIcon();
                int yActOnly = e.CellBounds.Top + (e.CellBounds.Height - trash.Height) / 2;
                int xActOnly = e.CellBounds.Left + (e.CellBounds.Width - trash.Width) / 2;
                e.Graphics.DrawImage(trash, xActOnly, yActOnly);
                e.Handled = true;
                return;
            }

            Bitmap edit = GridIcons.GetBillingGridEditIcon();
            Bitmap trash2 = GridIcons.GetBillingGridDeleteIcon();
            int half = e.CellBounds.Width / 2;
            // Both icons share a baseline centred on the taller icon; the trash icon is then
            // shifted to centre on its own height.
            int y = e.CellBounds.Top + (e.CellBounds.Height - Math.Max(edit.Height, trash2.Height)) / 2;
            e.Graphics.DrawImage(edit, e.CellBounds.Left + (half - edit.Width) / 2, y);
            e.Graphics.DrawImage(trash2, e.CellBounds.Left + half + (half - trash2.Width) / 2, y + (edit.Height - trash2.Height) / 2);
            e.Handled = true;
        }

        /// <summary>
        /// Opens the quick edit dialog for a row's product. On OK it refreshes the name, barcode
        /// and English name cells from the product object, then RecalcTabTotal adds the profit
        /// suffix back to the plain name written here.
        /// </summary>
        private async Task OpenBillingLineProductEditAsync(BillingTabState state, TabPage tab, DataGridView dg, int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dg.Rows.Count)
                return;
            var row = dg.Rows[rowIndex];
            if (row.IsNewRow)
                return;

            string idText = row.Cells["ProductId"].Value?.ToString();
            // Rows without a positive ProductId, such as bill-only lines, have no product to edit.
            if (!int.TryParse(idText, out int productId) || productId <= 0)
                return;

            if (state.SpEditor?.Visible == true)
                HideSpEditor(state, tab);

            var product = await AppServices.ProductRepository.GetByIdAsync(productId);
            if (product == null)
            {
                MessageBox.Show("Product not found.", "Edit product", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var dlg = new BillingProductQuickEditForm(product);
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                // Focus goes back to the search row even when the edit is cancelled.
                if (!_showBillingSearchBox)
                    ScheduleFocusBillingGridSearchCell(state);
                return;
            }

            string productName = FormatBillingLineProductName(product);
            row.Cells["ProductName"].Value = productName;
            row.Cells["BaseProductName"].Value = productName;
            row.Cells["Barcode"].Value = product.BarcodeId;

            if (row.DataGridView?.Columns.Contains("ProductNameEnglish") == true)
                row.Cells["ProductNameEnglish"].Value = FormatProductEnglishName(product);

            RecalcTabTotal(tab);
            if (!_showBillingSearchBox)
                ScheduleFocusBillingGridSearchCell(state);
        }

        /// <summary>
        /// Draws a product line's name on one row and a smaller profit line under it. Search and
        /// bill-only rows return without setting Handled, so the grid paints them normally. The
        /// profit text is worked out the same way as in RecalcTabTotal, but from BaseProductName
        /// and the current prices, so it never depends on the suffix stored in ProductName.
        /// </summary>
        private void PaintProductNameCell(DataGridView grid, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count)
                return;

            var row = grid.Rows[e.RowIndex];
            if (IsBillingSearchRow(row) || IsBillOnlyRow(row))
                return;

            string baseName = row.Cells["BaseProductName"]?.Value?.ToString();
            if (string.IsNullOrWhiteSpace(baseName))
            {
                string raw = row.Cells["ProductName"]?.Value?.ToString() ?? "";
                int idx = raw.IndexOf('\n');
                baseName = idx > 0 ? raw.Substring(0, idx) : raw;
            }

            decimal salePrice = GetLineSellingPriceForTotals(row);
            decimal purchasePrice = decimal.TryParse(row.Cells["PurchasePrice"]?.Value?.ToString(),
                            NumberStyles.Any, CultureInfo.CurrentCulture, out var pp) ? pp : 0m;
            decimal unitProfit = salePrice - purchasePrice;
            decimal profitPct = purchasePrice > 0 ? (unitProfit / purchasePrice) * 100m : 0m;
            string profitLabel = unitProfit >= 0 ? "Profit" : "Loss";
            string profitText = $"{profitLabel}: {profitPct:N2}% | ₹{unitProfit:N2}";
            // Only a loss below -0.005 is drawn red, so tiny negative rounding values stay green.
            Color profitColor = unitProfit < -0.005m
                ? Color.FromArgb(190, 20, 20)
                : Color.FromArgb(0, 120, 0);


            e.PaintBackground(e.CellBounds, e.State.HasFlag(DataGridViewElementStates.Selected));

            e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);

            // Slightly inset from the cell edges and reserve two text rows (name line + profit line).
            const int horizontalPad = 6;
            const int verticalPad = 3;
            var textArea = new Rectangle(
                e.CellBounds.X + horizontalPad,
                e.CellBounds.Y + verticalPad,
                Math.Max(8, e.CellBounds.Width - horizontalPad * 2),
                Math.Max(8, e.CellBounds.Height - verticalPad * 2));

            // The profit line uses a font 2.5 points smaller than the cell font, but never under 7
            // points.
            float profitPointSize = Math.Max(7f, e.CellStyle.Font.Size - 2.5f);
            using (Font profitFont = new Font(e.CellStyle.Font.FontFamily, profitPointSize, FontStyle.Regular))
            {
                Color nameColor = e.State.HasFlag(DataGridViewElementStates.Selected)
                    ? e.CellStyle.SelectionForeColor
                    : BillingScreenTheme.TextDark;

                // Line heights are measured on "Ag" so that ascenders and descenders both fit,
                // plus one pixel of spacing.
                int profitLineHeight = TextRenderer.MeasureText("Ag", profitFont, Size.Empty, TextFormatFlags.NoPadding).Height + 1;
                int nameLineHeight = TextRenderer.MeasureText("Ag", e.CellStyle.Font, Size.Empty, TextFormatFlags.NoPadding).Height + 1;
                // The name zone is capped so the profit line still fits below it, but it keeps at
                // least 14 pixels.
                int maxNameZoneHeight = Math.Max(14, textArea.Height - profitLineHeight - 2);
                int nameZoneHeight = Math.Min(nameLineHeight, maxNameZoneHeight);

                var nameZone = new Rectangle(textArea.X, textArea.Y, textArea.Width, nameZoneHeight);
                var profitZone = new Rectangle(textArea.X, textArea.Bottom - profitLineHeight, textArea.Width, profitLineHeight);

                // In a cell too short for both lines, the profit zone is pushed just below the
                // name, even if that runs past the text area.
                if (profitZone.Top < nameZone.Bottom + 1)
                    profitZone.Y = nameZone.Bottom + 1;

                TextRenderer.DrawText(
                    e.Graphics,
                    baseName ?? "",
                    e.CellStyle.Font,
                    nameZone,
                    nameColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

                TextRenderer.DrawText(
                    e.Graphics,
                    profitText,
                    profitFont,
                    profitZone,
                    profitColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

                e.Handled = true;
            }
        }
    }
}
