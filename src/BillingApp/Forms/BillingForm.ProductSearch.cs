/*
 * Drives the billing grid's inline product search: it fills a suggestion ListBox from the product
 * repository as the user types, places it above the search cell, and adds the chosen product to
 * the bill within stock limits. Typing in the ProductName editor calls
 * RefreshGridProductSuggestionsAsync, which queries the repository and fills the list, then hands
 * it to PositionGridSearchSuggestions to size and show it and register a key message filter.
 * Hiding the list removes that filter again. A shared counter, _billingProductSearchToken, lets
 * later searches or adds discard results from earlier awaits. Timing fields tell scanner bursts
 * from typing, and separate handlers manage Tab on bill-only rows, the amount editor and a double
 * Alt shortcut.
 */
using BillingApp.Forms.Controls;
using Timer = System.Windows.Forms.Timer;
using System.Data;
using System.Globalization;
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;
using System.Drawing;
using ClosedXML.Excel;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Hides the list on every tab whose Tag is a BillingTabState with a list. Unlike the
        /// single-tab version, it always removes the key filter and leaves the items in place.
        /// </summary>
        private void HideAllGridProductSuggestions()
        {
            _gridSuggestionsOpen = false;
            UnregisterGridSuggestionKeyFilter();
            foreach (TabPage tab in tabsBilling.TabPages)
            {
                if (tab.Tag is not BillingTabState state || state.GridSuggestionList == null)
                    continue;
                state.GridSuggestionList.Visible = false;
            }
        }

        /// <summary>
        /// Closes and empties one tab's list. The key filter is not removed while
        /// _gridSearchEditActive is true, so key interception can outlast the list being hidden.
        /// </summary>
        private void HideGridProductSuggestions(BillingTabState state)
        {
            _gridSuggestionsOpen = false;
            if (!_gridSearchEditActive)
                UnregisterGridSuggestionKeyFilter();
            if (state.GridSuggestionList == null)
                return;
            state.GridSuggestionList.Visible = false;
            // DataSource is cleared first because WinForms does not allow Items to be changed
            // while a DataSource is set.
            state.GridSuggestionList.DataSource = null;
            state.GridSuggestionList.Items.Clear();
        }

        /// <summary>
        /// Idempotent: at most one filter instance is added. Setting the field back to null on
        /// unregister allows a later re-register.
        /// </summary>
        private void RegisterGridSuggestionKeyFilter()
        {
            if (_gridSuggestionKeyFilter != null)
                return;
            _gridSuggestionKeyFilter = new GridSuggestionKeyMessageFilter(this);
            Application.AddMessageFilter(_gridSuggestionKeyFilter);
        }

        private void UnregisterGridSuggestionKeyFilter()
        {
            if (_gridSuggestionKeyFilter == null)
                return;
            Application.RemoveMessageFilter(_gridSuggestionKeyFilter);
            _gridSuggestionKeyFilter = null;
        }

        /// <summary>
        /// Same single-instance pattern, but it also refuses to add a filter once the form is
        /// disposed.
        /// </summary>
        private void RegisterBillingHotKeyFilter()
        {
            if (_billingHotKeyFilter != null || IsDisposed)
                return;
            _billingHotKeyFilter = new BillingHotKeyMessageFilter(this);
            Application.AddMessageFilter(_billingHotKeyFilter);
        }

        private void UnregisterBillingHotKeyFilter()
        {
            if (_billingHotKeyFilter == null)
                return;
            Application.RemoveMessageFilter(_billingHotKeyFilter);
            _billingHotKeyFilter = null;
        }

        /// <summary>
        /// Shows the list just above the current search cell, spanning the grid's full inner width,
        /// and turns on key routing through the message filter.
        /// </summary>
        private void PositionGridSearchSuggestions(
            BillingTabState state,
            DataGridView dg,
            ListBox lst)
        {
            // With no current cell there is nothing to anchor to, and the list's state is left
            // unchanged.
            if (dg.CurrentCell == null)
                return;

            // Suggestions belong only to the ProductName cell of the search row; any other cell
            // closes them.
            if (dg.CurrentCell.OwningColumn?.Name != "ProductName" || !IsBillingSearchRow(dg.CurrentRow))
            {
                HideGridProductSuggestions(state);
                return;
            }

            try
            {
                /* Keep current cell in view; scroll by whole rows only — free scroll clips search row under suggestions. */
                int currentRow = dg.CurrentCell.RowIndex;
                try
                {
                    // Scrolls so the current row sits second from the bottom. With 10 rows
                    // displayed and current row 25, targetFirst = 25 - 10 + 2 = 17, showing rows
                    // 17 to 26. A count below 2 is treated as 2, which keeps targetFirst at or
                    // below the current row.
                    int visibleDataRows = Math.Max(2, dg.DisplayedRowCount(false));
                    int targetFirst = Math.Max(0, currentRow - visibleDataRows + 2);
                    if (dg.FirstDisplayedScrollingRowIndex != targetFirst)
                        dg.FirstDisplayedScrollingRowIndex = targetFirst;
                }
                catch
                {
                    /* Virtual rows can throw while scrolling. */
                }

                Rectangle cellScreen;
                // In edit mode the editing control's rectangle is used. Otherwise the cell's
                // display rectangle (cut to the visible area) is converted to screen coordinates.
                if (dg.EditingControl != null)
                {
                    Control editor = dg.EditingControl;
                    cellScreen = editor.RectangleToScreen(editor.ClientRectangle);
                }
                else
                {
                    Rectangle cell = dg.GetCellDisplayRectangle(
                        dg.CurrentCell.ColumnIndex,
                        dg.CurrentCell.RowIndex,
                        true);
                    Point loc = dg.PointToScreen(cell.Location);
                    cellScreen = new Rectangle(loc, cell.Size);
                }

                // The list is placed relative to pnlBillingBody, or to the form itself if that
                // panel is null.
                Control host = pnlBillingBody;
                host ??= this;
                HostGridSuggestionListOnBody(lst);

                /* Full grid width — never confined to the clipped search cell rect. */
                int left = dg.RowHeadersVisible ? dg.RowHeadersWidth : 0;
                // The inner rectangle leaves out the row and column headers and is kept at least
                // 200 wide and 40 high, even for a tiny grid.
                int headerH = dg.ColumnHeadersVisible ? dg.ColumnHeadersHeight : 0;
                Rectangle gridInnerScreen = dg.RectangleToScreen(new Rectangle(
                    left,
                    headerH,
                    Math.Max(200, dg.ClientSize.Width - (dg.RowHeadersVisible ? dg.RowHeadersWidth : 0)),
                    Math.Max(40, dg.ClientSize.Height - (dg.ColumnHeadersVisible ? dg.ColumnHeadersHeight : 0))));

                // Width is the grid's inner width minus 8, but never below 360.
                int listWidth = Math.Max(360, gridInnerScreen.Width - 8);
                Rectangle hostScreen = host.RectangleToScreen(host.ClientRectangle);
                // Space between the top of the host and the cell, minus an 8-pixel margin, with a
                // floor of 114.
                int availableAbove = Math.Max(114, cellScreen.Top - hostScreen.Top - 8);
                // Shows between 3 rows and the configured maximum. With a maximum of 8 and 5
                // items, 5 rows are used; with 1 item, 3 rows are used. The height is 4 plus rows
                // times the row height, capped by the space above (at least 114).
                int visibleRows = Math.Min(_billingSearchSuggestionVisibleRows, Math.Max(3, lst.Items.Count));
                int listHeight = Math.Min(4 + visibleRows * ProductSearchSuggestionRowHeight, Math.Max(114, availableAbove));
                /* Screen coords then convert to host client coords so it stays aligned when the window moves. */
                int screenLeft = gridInnerScreen.Left;
                // The list's bottom sits 2 pixels above the cell, but its top never rises above
                // the host's top plus 4. If it is clamped, the list can overlap the cell.
                int screenTop = Math.Max(hostScreen.Top + 4, cellScreen.Top - listHeight - 2);
                Point clientLoc = host.PointToClient(new Point(screenLeft, screenTop));
                lst.SetBounds(clientLoc.X, clientLoc.Y, listWidth, listHeight);
                lst.Visible = true;
                lst.BringToFront();
                // Marks the list open and routes keys through the filter so arrows, Enter and
                // Escape can drive the list while the editor keeps typing focus.
                _gridSuggestionsOpen = true;
                RegisterGridSuggestionKeyFilter();
                // Returns focus to the grid's text editor after BringToFront, so typing continues
                // in the cell.
                if (dg.EditingControl is TextBox editTb && !editTb.IsDisposed)
                    editTb.Focus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes Enter, Escape, the arrow keys and the listed function keys input keys. The editor
        /// then gets them in KeyDown instead of the grid or form treating them as navigation or
        /// dialog keys.
        /// </summary>
        private static void GridSearchEdit_PreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode is Keys.Enter or Keys.Escape or Keys.Up or Keys.Down
                or Keys.F3 or Keys.F4 or Keys.F5 or Keys.F6 or Keys.F7 or Keys.F8 or Keys.F9
                or Keys.F11 or Keys.F12)
                e.IsInputKey = true;
        }

        /// <summary>
        /// Starts a refresh on every key release except the list-navigation keys, without awaiting
        /// it. Overlapping refreshes are sorted out by the token check inside.
        /// </summary>
        private void GridSearchEdit_KeyUp(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode is Keys.Enter or Keys.Escape or Keys.Down or Keys.Up)
                return;

            if (sender is TextBox editTb)
                _ = RefreshGridProductSuggestionsAsync(editTb);
        }

        private async void GridSearchEdit_TextChanged(object? sender, EventArgs e)
        {
            if (sender is TextBox editTb)
                await RefreshGridProductSuggestionsAsync(editTb);
        }

        /// <summary>
        /// Results are shown only if, after the await, this call is still the latest, the text is
        /// unchanged and the cell is still the search row's ProductName editor.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshGridProductSuggestionsAsync(TextBox editTb)
        {
            if (editTb.Tag is not GridSearchEditContext ctx)
                return;

            // Grid suggestions run only when the separate search box is hidden and bill-only
            // products are allowed. The list is explicitly hidden only in the bill-only-disabled
            // case.
            if (_showBillingSearchBox || !_allowBillOnlyProducts)
            {
                if (!_allowBillOnlyProducts)
                    HideGridProductSuggestions(ctx.State);
                return;
            }

            if (ctx.Grid.CurrentCell?.OwningColumn?.Name != "ProductName" ||
                ctx.Grid.CurrentRow == null ||
                !IsBillingSearchRow(ctx.Grid.CurrentRow))
            {
                HideGridProductSuggestions(ctx.State);
                return;
            }

            ListBox lst = ctx.Suggestions;
            string text = editTb.Text?.Trim() ?? "";
            // The token is taken before the empty-text check, so clearing the text also makes any
            // pending search's results be thrown away.
            int searchToken = ++_billingProductSearchToken;

            if (text.Length < 1)
            {
                HideGridProductSuggestions(ctx.State);
                return;
            }

            List<Product> hits;
            try
            {
                // A failed repository search leaves the list exactly as it was.
                hits = await AppServices.ProductRepository.SearchAsync(text);
            }
            catch
            {
                return;
            }

            // A newer refresh, or an add that bumped the token, has started since this one, so
            // these hits are stale.
            if (searchToken != _billingProductSearchToken)
                return;

            // The text changed during the await, so the hits no longer match what is typed.
            if (!string.Equals(editTb.Text?.Trim() ?? "", text, StringComparison.Ordinal))
                return;

            if (hits.Count == 0)
            {
                HideGridProductSuggestions(ctx.State);
                return;
            }

            // Editing ended or moved off the search cell while the search ran; the list is left
            // untouched.
            if (ctx.Grid.EditingControl is not TextBox ||
                ctx.Grid.CurrentCell?.OwningColumn?.Name != "ProductName" ||
                !IsBillingSearchRow(ctx.Grid.CurrentRow))
                return;

            lst.BeginUpdate();
            try
            {
                lst.DataSource = null;
                lst.Items.Clear();
                // At least 8 hits are loaded even if fewer rows are visible; the list scrolls for
                // the rest. A setting of 5 loads 8, and a setting of 12 loads 12.
                int bag = Math.Max(8, _billingSearchSuggestionVisibleRows);
                foreach (var product in hits.Take(bag))
                    lst.Items.Add(product);
                // The top hit is preselected so Enter can commit it without any arrow key.
                if (lst.Items.Count > 0)
                    lst.SelectedIndex = 0;
            }
            finally
            {
                lst.EndUpdate();
            }

            PositionGridSearchSuggestions(ctx.State, ctx.Grid, lst);
        }

        /// <summary>
        /// Order matters: billing hotkeys first, then Enter commits, then navigation keys, then
        /// scanner timing for everything else.
        /// </summary>
        private void GridSearchEdit_KeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not TextBox editTb)
                return;

            if (TryHandleBillingHotKey(e.KeyCode))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;

                // If the editor's Tag has no context, one is built from the selected tab's state
                // and stored on the Tag so later keys reuse it.
                if (editTb.Tag is not GridSearchEditContext ctx)
                {
                    if (tabsBilling.SelectedTab?.Tag is not BillingTabState state ||
                        state.GridSuggestionList == null ||
                        state.Grid == null)
                        return;

                    ctx = new GridSearchEditContext
                    {
                        Tab = tabsBilling.SelectedTab!,
                        State = state,
                        Suggestions = state.GridSuggestionList,
                        HostPanel = state.SearchPanel?.Parent as Panel ?? pnlBillingBody!,
                        Grid = state.Grid
                    };
                    editTb.Tag = ctx;
                }

                // Commit runs without being awaited, so the key event returns at once.
                _ = CommitGridProductSuggestionFromEditorAsync(editTb, ctx);
                return;
            }

            // These keys are swallowed only while the list is open; otherwise the grid handles
            // them as usual.
            if (e.KeyCode is Keys.Escape or Keys.Down or Keys.Up)
            {
                if (_gridSuggestionsOpen)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                return;
            }

            // Every other key feeds the scanner-burst timing used when Enter arrives.
            TrackBillingSearchScannerKey();
        }

        /// <summary>
        /// Awaitable form of search-and-add; nothing is added when the text resolves to no product.
        /// </summary>
        private async System.Threading.Tasks.Task AddProductBySearchAwaitable(
            TabPage tab,
            string searchText,
            BillingTabState state)
        {
            Product? product = await ResolveProductFromSearchAsync(searchText);
            if (product == null)
                return;

            await AddProductToGridAsync(tab, state, product);
        }

        /// <summary>
        /// Returns true only when direct barcode adding is enabled and the trimmed text matches a
        /// barcode exactly. In that case the product is added and the search box refocused.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TryAddExactBarcodeMatchAsync(
            TabPage tab,
            BillingTabState state,
            ListBox lstSuggestions,
            TextBox txtSearch)
        {
            if (!_addExactBarcodeMatchDirect)
                return false;

            string text = txtSearch.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(text))
                return false;

            Product? product = await AppServices.ProductRepository.GetByBarcodeAsync(text);
            if (product == null)
                return false;

            // Bumping the token makes any suggestion search still in flight discard its results,
            // so the list does not reappear after the add.
            _billingProductSearchToken++;
            lstSuggestions.Visible = false;
            txtSearch.Clear();
            await AddProductToGridAsync(tab, state, product);
            FocusSearchBox();
            return true;
        }

        /// <summary>
        /// Keys 55 ms or less apart count as one burst. For keys at 0, 30 and 70 ms the count goes
        /// 1, 2, 3 and the scanner flag turns on. A 100 ms gap resets the count to 1 and clears the
        /// flag.
        /// </summary>
        private void TrackBillingSearchScannerKey()
        {
            var now = DateTime.UtcNow;
            if (_billingSearchLastKeyUtc != DateTime.MinValue &&
                (now - _billingSearchLastKeyUtc).TotalMilliseconds <= 55)
                _billingSearchRapidCharCount++;
            else
                _billingSearchRapidCharCount = 1;

            _billingSearchLastKeyUtc = now;
            _billingSearchLooksLikeScanner = _billingSearchRapidCharCount >= 3;
        }

        /// <summary>
        /// Enter counts as scanner input only after a burst of 3 or more fast keys, and only if it
        /// comes within 120 ms of the last character.
        /// </summary>
        private bool IsLikelyBillingBarcodeScannerEnter()
        {
            if (!_billingSearchLooksLikeScanner && _billingSearchRapidCharCount < 3)
                return false;

            if (_billingSearchLastKeyUtc == DateTime.MinValue)
                return false;

            return (DateTime.UtcNow - _billingSearchLastKeyUtc).TotalMilliseconds <= 120;
        }

        /// <summary>
        /// DateTime.MinValue marks "no previous key", so the next key starts a fresh count of 1.
        /// </summary>
        private void ResetBillingSearchScannerDetect()
        {
            _billingSearchLastKeyUtc = DateTime.MinValue;
            _billingSearchRapidCharCount = 0;
            _billingSearchLooksLikeScanner = false;
        }

        /// <summary>
        /// Uses the selected suggestion, or the first item if none is selected. It returns true as
        /// soon as the add starts, not when it finishes.
        /// </summary>
        private bool TryAddSelectedSuggestion(
            TabPage tab,
            BillingTabState state,
            ListBox lstSuggestions,
            TextBox txtSearch)
        {
            if (!lstSuggestions.Visible || lstSuggestions.Items.Count == 0)
                return false;

            Product? product = null;
            if (lstSuggestions.SelectedItem is Product selected)
                product = selected;
            else if (lstSuggestions.Items[0] is Product first)
                product = first;

            if (product == null)
                return false;

            _billingProductSearchToken++;
            lstSuggestions.Visible = false;
            txtSearch.Clear();
            // The continuation runs on the thread pool, so focus is marshalled back to the UI
            // thread with BeginInvoke. The disposed check avoids invoking on a closed form.
            _ = AddProductToGridAsync(tab, state, product).ContinueWith(_ =>
            {
                if (IsDisposed)
                    return;
                BeginInvoke(FocusSearchBox);
            }, TaskScheduler.Default);
            return true;
        }

        /// <summary>
        /// async void counterpart of AddProductBySearchAwaitable: callers cannot await it or see
        /// its completion.
        /// </summary>
        private async void AddProductBySearch(TabPage tab, string searchText, BillingTabState state)
        {
            Product? product = await ResolveProductFromSearchAsync(searchText);
            if (product == null)
                return;

            await AddProductToGridAsync(tab, state, product);
        }

        /// <summary>
        /// Steps the current line's quantity by delta, never below 1, then clamps it to the stock
        /// limit with a warning.
        /// </summary>
        private async System.Threading.Tasks.Task AdjustQtyByArrowKeyAsync(
            BillingTabState state,
            DataGridView dg,
            TabPage tab,
            decimal delta)
        {
            DataGridViewRow row = dg.CurrentRow;
            if (row == null || row.IsNewRow)
                return;

            object? pidCell = row.Cells["ProductId"].Value;
            if (pidCell is not int productId || productId <= 0)
                return;

            // Qty is parsed in the current culture, and a value that cannot be parsed is treated
            // as 1. With Qty 1 and delta -1, Math.Max gives 1 again.
            decimal currentQty = decimal.TryParse(
                row.Cells["Qty"].Value?.ToString(),
                NumberStyles.Any,
                CultureInfo.CurrentCulture,
                out var q) ? q : 1m;
            decimal newQty = Math.Max(1, currentQty + delta);

            decimal maxQty = await GetMaxSellableQtyForLineAsync(state, productId, row.Index, dg);
            // decimal.MaxValue means the product is not stock-tracked, so no clamp applies.
            if (maxQty < decimal.MaxValue && newQty > maxQty)
            {
                MessageBox.Show(
                    $"Maximum quantity for this line is {maxQty} (stock limit).",
                    "Stock",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                newQty = maxQty;
            }

            row.Cells["Qty"].Value = newQty;
            RecalcTabTotal(tab);
        }

        /// <summary>Stock from DB plus qty currently on this bill for this product (decimal.MaxValue = not stock-tracked).</summary>
        private async System.Threading.Tasks.Task<decimal> GetMaxSellableQtyForLineAsync(
            BillingTabState state,
            int productId,
            int rowIndex,
            DataGridView grid)
        {
            // An unknown product or negative stock means unlimited.
            var product = await AppServices.ProductRepository.GetByIdAsync(productId);
            if (product == null || product.StockQuantity < 0)
                return decimal.MaxValue;

            // Quantity held by the bill being edited is added back, since it came out of stock
            // already.
            decimal released = state.EditingReleasedQtyByProductId == null
                ? 0m
                : (state.EditingReleasedQtyByProductId.TryGetValue(productId, out var rel) ? rel : 0m);
            decimal dbStock = product.StockQuantity + released;
            decimal reserved = 0m;
            // Adds up the Qty of other rows with the same product, skipping rowIndex (-1 skips
            // none). With stock 10, released 2 and other rows of 3 and 4, the limit is 12 - 7 = 5.
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow || row.Index == rowIndex)
                    continue;
                if (row.Cells["ProductId"].Value is int pid && pid == productId)
                {
                    reserved += decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out var q) ? q : 0m;
                }
            }

            // The limit is never negative, even when other rows already exceed stock.
            return Math.Max(0m, dbStock - reserved);
        }

        /// <summary>
        /// Adds one unit of a product: it increments a matching line or appends a new line, after
        /// checking the stock limit.
        /// </summary>
        private async System.Threading.Tasks.Task AddProductToGridAsync(
            TabPage tab,
            BillingTabState state,
            Product product)
        {
            /* Partial return must be built from the original bill's lines. */
            if (state.ReturningInvoiceId.HasValue)
            {
                MessageBox.Show(
                    this,
                    "Partial return only allows lines from the original bill. Change Qty or remove a line; do not add new products.",
                    "Partial return",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Reloads the product for current price and stock, falling back to the passed instance
            // if the lookup returns null.
            var fresh = await AppServices.ProductRepository.GetByIdAsync(product.ProductId) ?? product;
            if (state.Grid == null)
                return;

            int? addedRowIndex = null;
            bool inventoryChanged = false;
            // The search row is removed before matching and added back in the finally block, even
            // when a stock warning returns early.
            if (!_showBillingSearchBox)
                RemoveBillingSearchRows(state.Grid);
            try
            {
                // Lines are matched by barcode when the product has one, otherwise by ProductId;
                // search rows never match.
                var existingRow = state.Grid.Rows
                    .Cast<DataGridViewRow>()
                    .FirstOrDefault(r =>
                        !IsBillingSearchRow(r) &&
                        (string.IsNullOrEmpty(fresh.BarcodeId)
                            ? r.Cells["ProductId"]?.Value is int pid && pid == fresh.ProductId
                            : r.Cells["Barcode"]?.Value?.ToString() == fresh.BarcodeId));

                if (existingRow != null)
                {
                    decimal current = decimal.TryParse(
                        existingRow.Cells["Qty"].Value?.ToString(),
                        out var q) ? q : 1m;
                    decimal targetQty = current + 1m;
                    // The limit leaves out this row's own quantity, so targetQty is compared
                    // against everything else on the bill.
                    decimal maxA = await GetMaxSellableQtyForLineAsync(
                        state,
                        fresh.ProductId,
                        existingRow.Index,
                        state.Grid);
                    if (maxA < decimal.MaxValue && targetQty > maxA)
                    {
                        MessageBox.Show(
                            maxA <= 0m
                                ? fresh.ProductName + " is out of stock."
                                : $"Only {maxA} unit(s) available for {fresh.ProductName} (stock limit).",
                            "Stock",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // Besides the quantity, the line's name, price, tax and code fields are
                    // refreshed from the reloaded product.
                    existingRow.Cells["Qty"].Value = targetQty;

                    string bn = FormatBillingLineProductName(fresh);
                    existingRow.Cells["ProductName"].Value = bn;
                    existingRow.Cells["BaseProductName"].Value = bn;
                    if (existingRow.DataGridView?.Columns.Contains("ProductNameEnglish") == true)
                    {
                        existingRow.Cells["ProductNameEnglish"].Value = FormatProductEnglishName(fresh);
                    }
                    existingRow.Cells["Unit"].Value = fresh.Unit ?? "";
                    existingRow.Cells["BaseListPrice"].Value = fresh.SellingPrice;
                    if (existingRow.Cells["Stock"] != null)
                        existingRow.Cells["Stock"].Value = FormatProductStockDisplay(fresh);
                    if (existingRow.Cells["GstCgstPct"] != null)
                        existingRow.Cells["GstCgstPct"].Value = fresh.CgstPercent;
                    if (existingRow.Cells["GstSgstPct"] != null)
                        existingRow.Cells["GstSgstPct"].Value = fresh.SgstPercent;
                    if (existingRow.Cells["HsnCode"] != null)
                        existingRow.Cells["HsnCode"].Value = fresh.HsnCode ?? "";
                    existingRow.Cells["ItemCode"].Value = fresh.ItemCode ?? "";
                    BindSpRowAsync(fresh.ProductId, existingRow);
                    inventoryChanged = true;
                }
                else
                {
                    // rowIndex -1 counts every existing row as reserved, since the new line has
                    // none yet.
                    decimal maxNew = await GetMaxSellableQtyForLineAsync(
                        state,
                        fresh.ProductId,
                        -1,
                        state.Grid);
                    if (maxNew < decimal.MaxValue && 1m > maxNew)
                    {
                        MessageBox.Show(
                            maxNew <= 0m
                                ? fresh.ProductName + " is out of stock."
                                : $"Only {maxNew} unit(s) available for {fresh.ProductName} (stock limit).",
                            "Stock",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    string lineName = FormatBillingLineProductName(fresh);
                    // Rows.Add takes values by position, so this list must follow the grid's
                    // column order. The new line starts with quantity 1.
                    var billQty = state.Grid.Rows[
                        state.Grid.Rows.Add(
                            fresh.ProductId,
                            fresh.BarcodeId,
                            FormatProductEnglishName(fresh),
                            lineName,
                            FormatProductStockDisplay(fresh),
                            lineName,
                            fresh.Unit ?? "",
                            fresh.PurchasePrice,
                            fresh.MRP,
                            fresh.SellingPrice,
                            fresh.CgstPercent,
                            fresh.SgstPercent,
                            fresh.HsnCode ?? "",
                            null,
                            null,
                            null,
                            1,
                            0m,
                            null)];
                    // PurchasePrice and ItemCode are also set by column name after the positional
                    // add.
                    billQty.Cells["PurchasePrice"].Value = fresh.PurchasePrice;
                    billQty.Cells["ItemCode"].Value = fresh.ItemCode ?? "";
                    BindSpRowAsync(fresh.ProductId, billQty);
                    addedRowIndex = billQty.Index;
                    inventoryChanged = true;
                }
            }
            finally
            {
                if (!_showBillingSearchBox && state.Grid != null)
                    EnsureBillingSearchRow(state.Grid);
            }

            // Totals, scrolling and refocus happen only after a line actually changed.
            if (!inventoryChanged)
                return;

            RecalcTabTotal(tab);
            // Scrolling happens only for a newly appended row, not for a quantity bump.
            if (addedRowIndex is int rowIndex)
                ScrollGridToRevealAddedRow(state.Grid, rowIndex);
            if (!_showBillingSearchBox)
                ScheduleFocusBillingGridSearchCell(state);
        }

        /// <summary>
        /// Tab inside the amount editor overlay: the first press focuses the amount, and the next
        /// commits it and moves on to quantity. Repeats are consumed without action. It returns
        /// false when the overlay is hidden or unfocused, so Tab is handled elsewhere.
        /// </summary>
        private bool TryHandleSpAmountTab(bool repeat)
        {
            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state)
                return false;
            BillingSpEditorOverlay? spEditor = state.SpEditor;
            if (spEditor == null || !spEditor.Visible || !spEditor.ContainsFocus)
                return false;
            if (repeat)
                return true;
            if (!spEditor.IsAmountFocused)
            {
                spEditor.FocusAmount(true);
                return true;
            }
            spEditor.CommitAmountAndMoveToQty();
            return true;
        }

        /// <summary>Inline Tab on ProductName / MRP / Qty — commit, then focus next cell or search editor.</summary>
        private bool TryHandleBillOnlyGridTab(bool repeat)
        {
            if (tabsBilling.SelectedTab?.Tag is not BillingTabState state || state.Grid is not DataGridView dg)
                return false;

            // Only acts while a bill-only row's ProductName, MRP or Qty cell is being edited.
            if (!dg.IsCurrentCellInEditMode || dg.CurrentCell == null || dg.CurrentRow == null)
                return false;

            if (!IsBillOnlyRow(dg.CurrentRow))
                return false;

            string col = dg.CurrentCell.OwningColumn?.Name ?? "";
            if (col != "ProductName" && col != SpSelectorMrp && col != "Qty")
                return false;

            if (repeat)
                return true;

            int rowIndex = dg.CurrentRow.Index;
            // The typed name is captured now because the deferred callback runs after the key
            // event, when the editor may already be gone.
            string? typedName = col == "ProductName" && dg.EditingControl is TextBox nameTb
                ? nameTb.Text.Trim()
                : null;

            BeginInvoke(() =>
            {
                // Checks again inside the callback because the grid or its rows may have changed
                // before it runs.
                if (dg.IsDisposed || rowIndex < 0 || rowIndex >= dg.Rows.Count)
                    return;

                // The flag is cleared only in a later posted callback, so it stays true through
                // these focus moves and anything queued before the reset.
                _billOnlyTabFocusPending = true;
                try
                {
                    if (typedName != null)
                    {
                        dg.Rows[rowIndex].Cells["ProductName"].Value = typedName;
                        dg.Rows[rowIndex].Cells["BaseProductName"].Value = typedName;
                    }

                    if (dg.IsCurrentCellInEditMode)
                        dg.EndEdit();

                    if (col == "ProductName")
                        FocusAfterBillOnlyName(state, dg, rowIndex);
                    else if (col == SpSelectorMrp)
                        FocusBillOnlySpAmount(state, dg, rowIndex);
                    else
                        FocusNextProductEntry(state);
                }
                finally
                {
                    BeginInvoke(() => _billOnlyTabFocusPending = false);
                }
            });

            return true;
        }

        /// <summary>
        /// Double ALT (≤600 ms) → bill-only product on current row.
        /// </summary>
        private bool TryConsumeDoubleAltForBillOnlyProduct(bool keyUp, bool repeat)
        {
            if (!_allowBillOnlyProducts)
                return false;

            if (keyUp)
            {
                if (!_swallowAltKeyUp)
                    return false;
                _swallowAltKeyUp = false;
                return true;
            }

            // When bill-only products are allowed, every Alt key-down is consumed, including
            // repeats.
            _swallowAltKeyUp = true;
            if (repeat)
                return true;

            // Two presses at 1000 and 1400 ticks give a gap of 400, which starts the action;
            // presses at 1000 and 1700 do not. Because the last tick is updated each time, every
            // press within 600 ms of the previous one triggers. The gap > 0 check ignores a
            // negative gap.
            long now = Environment.TickCount;
            long gap = now - _lastAltTick;
            _lastAltTick = now;
            if (gap > 0 && gap <= 600)
                BeginBillOnlyProductOnCurrentRow();

            return true;
        }

        /// <summary>
        /// A bill-only row is a committed row tagged with either bill-only marker.
        /// </summary>
        private static bool IsBillOnlyRow(DataGridViewRow? row)
        {
            return row is not null &&
                   !row.IsNewRow &&
                   (IsHighlightedBillOnlyRow(row) || IsPlainBillOnlyRow(row));
        }

        private static bool IsHighlightedBillOnlyRow(DataGridViewRow row)
        {
            // The Tag matches either by reference or by ordinal string equality with the marker.
            return row is not null &&
                   (row.Tag == BillOnlyRowTag ||
                    string.Equals(row.Tag as string, BillOnlyRowTag, StringComparison.Ordinal));
        }

        private static bool IsPlainBillOnlyRow(DataGridViewRow row)
        {
            return row is not null &&
                   (row.Tag == BillOnlyPlainTag ||
                    string.Equals(row.Tag as string, BillOnlyPlainTag, StringComparison.Ordinal));
        }

        /// <summary>
        /// Sets the tooltip on each tab's search box; the text depends only on whether bill-only
        /// products are allowed.
        /// </summary>
        private void ApplyProductNameEntryMode()
        {
            string hint = _allowBillOnlyProducts
                ? "Search or scan product — barcode, name, or ID"
                : "Type a custom product name, or scan a barcode";

            foreach (BillingTabState state in _tabStates)
            {
                if (state.SearchTextBox != null)
                    tt.SetToolTip(state.SearchTextBox, hint);
            }
        }
    }
}
