/*
 * Event handlers for a billing tab's grid, its in-cell text editors and a product search box with
 * a suggestion list. Begin-edit decides which cells may be edited, and editing-control-showing
 * attaches wheel and key hooks to the TextBox editor. End-edit removes that key hook, normalises
 * the typed value, saves MRP or purchase price through the product repository, clamps quantity to
 * stock, recalculates the tab total and then returns focus. The qtyEditHook/qtyEditKeyDown pair
 * holds at most one KeyDown subscription at a time and is cleared both when a new editor appears
 * and when an edit ends. Suggestions come from async repository searches; the form's
 * _billingProductSearchToken is bumped on each text change and on add, so results from an older
 * search are dropped.
 */
using System.Globalization;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        private sealed partial class BillTabScope
        {
            /// <summary>
            /// Header rows (RowIndex below 0) are ignored. Custom columns are editable on every row
            /// except the billing search row. The MRP column is blocked unless _allowMRPChange is
            /// set or the row is bill-only. ProductName is blocked while the search box is shown,
            /// except on bill-only rows.
            /// </summary>
            internal void OnGridCellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
            {
                if (e.RowIndex < 0) return;
                string col = dg!.Columns[e.ColumnIndex].Name;
                DataGridViewRow row = dg.Rows[e.RowIndex];
                if (BillingCustomColumns.IsCustom(col))
                {
                    if (IsBillingSearchRow(row)) { e.Cancel = true; return; }
                    // Clearing ReadOnly on this one cell lets a custom column accept typing even
                    // if it was marked read-only, and the return skips the MRP and ProductName
                    // checks below.
                    row.Cells[e.ColumnIndex].ReadOnly = false;
                    return;
                }
                if (col == SpSelectorMrp && !form!._allowMRPChange && !IsBillOnlyRow(row))
                {
                    e.Cancel = true; return;
                }
                if (col == "ProductName" && form!._showBillingSearchBox && !IsBillOnlyRow(row))
                    e.Cancel = true;
            }
            internal void OnGridEditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs ev)
            {
                // DataGridView reuses its editing controls across cells, so removing the wheel
                // handler before adding it keeps a single subscription on a reused control.
                ev.Control.MouseWheel -= OnEditorMouseWheel;
                ev.Control.MouseWheel += OnEditorMouseWheel;
                // Detach any KeyDown hook left from a previous edit first, so a reused TextBox
                // never keeps a stale handler bound to an older row.
                if (qtyEditHook != null && qtyEditKeyDown != null)
                {
                    qtyEditHook.KeyDown -= qtyEditKeyDown;
                    qtyEditHook = null;
                    qtyEditKeyDown = null;
                }
                // Only TextBox editors get key hooks; other editor types keep just the wheel
                // handler.
                if (ev.Control is not TextBox tb)
                    return;
                string? ed = dg!.CurrentCell?.OwningColumn?.Name;
                DataGridViewRow? editRow = dg.CurrentRow;
                if (ed == "ProductName" && editRow != null && IsBillOnlyRow(editRow))
                {
                    qtyEditHook = tb;
                    // The row index is captured now, so the lambda can still test the row it was
                    // attached for after the current row has changed.
                    int rowIndex = editRow.Index;
                    qtyEditKeyDown = (s, e) =>
                    {
                        // Together with the check below, Tab or Enter is consumed only while the
                        // current row is bill-only; otherwise the handler returns, before the key
                        // test when the captured row is still bill-only and after it when it
                        // isn't.
                        if ((dg.CurrentRow == null || !IsBillOnlyRow(dg.CurrentRow)) && IsBillOnlyRowAt(rowIndex)) return;
                        if (e.KeyCode != Keys.Tab && e.KeyCode != Keys.Enter)
                            return;
                        if ((dg.CurrentRow == null || !IsBillOnlyRow(dg.CurrentRow)) && !IsBillOnlyRowAt(rowIndex)) return;
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        form!.FocusBillingGridAfterBillOnlyResponse();
                    };
                    // The ??= builds the PreviewKeyDown delegate once and reuses it, so the -=
                    // then += leaves exactly one subscription. That handler marks Tab and Return
                    // as input keys, so they reach KeyDown instead of being used for navigation.
                    tb.PreviewKeyDown -= qtyEditorPreviewKeyDown ??= OnQtyEditorPreviewKeyDown;
                    tb.PreviewKeyDown += qtyEditorPreviewKeyDown;
                    qtyEditHook.KeyDown += qtyEditKeyDown;
                    return;
                }
                // MRP edits on bill-only rows get the same Tab/Enter hook, but this lambda checks
                // only the current row.
                if (ed == SpSelectorMrp && editRow != null && IsBillOnlyRow(editRow))
                {
                    qtyEditHook = tb;
                    qtyEditKeyDown = (s, e) =>
                    {
                        if (dg.CurrentRow == null || !IsBillOnlyRow(dg.CurrentRow)) return;
                        if (e.KeyCode != Keys.Tab && e.KeyCode != Keys.Enter)
                            return;
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                        form!.FocusBillingGridAfterBillOnlyResponse();
                    };
                    tb.PreviewKeyDown -= qtyEditorPreviewKeyDown ??= OnQtyEditorPreviewKeyDown;
                    tb.PreviewKeyDown += qtyEditorPreviewKeyDown;
                    qtyEditHook.KeyDown += qtyEditKeyDown;
                    return;
                }
                // Qty edits get the hook on every row; the lambda itself does nothing unless the
                // current row is bill-only.
                if (ed != "Qty") return;
                qtyEditHook = tb;
                qtyEditKeyDown = (s, e) =>
                {
                    if (dg!.CurrentRow == null || !IsBillOnlyRow(dg.CurrentRow))
                        return;
                    if (e.KeyCode != Keys.Tab && e.KeyCode != Keys.Enter)
                        return;
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    // Unlike the two branches above, the focus move is queued with BeginInvoke, so
                    // it runs after this key event has finished.
                    form!.BeginInvoke(new Action(form.FocusBillingGridAfterBillOnlyResponse));
                };
                tb.PreviewKeyDown -= qtyEditorPreviewKeyDown ??= OnQtyEditorPreviewKeyDown;
                tb.PreviewKeyDown += qtyEditorPreviewKeyDown;
                qtyEditHook.KeyDown += qtyEditKeyDown;
            }
            /// <summary>
            /// async void, so the grid keeps going while repository writes are awaited; the finally
            /// still runs after an early return. Sp and custom columns end without a recalculation,
            /// and any column not named below recalculates the total.
            /// </summary>
            internal async void OnGridCellEndEdit(object? sender, DataGridViewCellEventArgs e)
            {
                if (qtyEditHook != null && qtyEditKeyDown != null)
                {
                    qtyEditHook.KeyDown -= qtyEditKeyDown;
                    qtyEditHook = null;
                    qtyEditKeyDown = null;
                }
                try
                {
                    if (e.RowIndex < 0) return;
                    string col = dg!.Columns[e.ColumnIndex].Name;
                    DataGridViewRow row = dg.Rows[e.RowIndex];
                    if (col == SpSelectorMrp || col == "PurchasePrice")
                    {
                        // Bill-only rows only normalise the MRP cell to a decimal and recalculate;
                        // nothing is saved to the product repository.
                        if (IsBillOnlyRow(row) && col == SpSelectorMrp)
                        {
                            if (TryReadDecimalFromGridCell(dg, row.Cells[SpSelectorMrp], out decimal bmrp))
                                row.Cells[SpSelectorMrp].Value = bmrp;
                            form!.RecalcTabTotal(tab!);
                        }
                        else
                        {
                            // Only an int ProductId above zero is saved; null, other types or 0
                            // skip the save but still recalculate.
                            object v = row.Cells["ProductId"].Value;
                            if (v is int id && id > 0)
                            {
                                if (col == SpSelectorMrp && TryReadDecimalFromGridCell(dg, row.Cells[SpSelectorMrp], out decimal newMrp))
                                {
                                    row.Cells[SpSelectorMrp].Value = newMrp;
                                    // When the row's selling-price key is the MRP key, SpRate
                                    // follows the new MRP, so the line rate matches what was
                                    // typed.
                                    if (form!.GetRowSpKey(row) == SpKeyMrp)
                                        row.Cells["SpRate"].Value = newMrp;
                                    if (dg.Columns.Contains("Sp"))
                                        dg.InvalidateCell(row.Cells["Sp"]);
                                    // The cells are updated before the awaited save, so the grid
                                    // shows the new value while the write is still pending.
                                    await AppServices.ProductRepository.UpdateMRPAsync(id, newMrp);
                                }
                                else if (col == "PurchasePrice" && TryReadDecimalFromGridCell(dg, row.Cells["PurchasePrice"], out decimal pp))
                                {
                                    row.Cells["PurchasePrice"].Value = pp;
                                    await AppServices.ProductRepository.UpdatePurchasePriceAsync(id, pp);
                                }
                            }
                            form!.RecalcTabTotal(tab!);
                        }
                    }
                    else if (col == "Qty")
                    {
                        if (IsBillOnlyRow(row))
                        {
                            // Bill-only quantities are parsed with NumberStyles.Any and the
                            // current culture; text that doesn't parse, and any value of zero or
                            // less, becomes 1. A valid value such as "2.5" is left as typed.
                            if (!decimal.TryParse(row.Cells["Qty"].Value?.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal billOnlyQ) || billOnlyQ <= 0)
                                row.Cells["Qty"].Value = 1m;
                            form!.RecalcTabTotal(tab!);
                        }
                        else
                        {
                            object v = row.Cells["ProductId"].Value;
                            if (v is int id && id > 0)
                            {
                                // Catalog rows use the default decimal parse. Negative or
                                // unparsable input becomes 1, but 0 is accepted here, unlike on
                                // bill-only rows.
                                if (!decimal.TryParse(row.Cells["Qty"].Value?.ToString(), out decimal typed) || typed < 0)
                                {
                                    row.Cells["Qty"].Value = 1m;
                                    form!.RecalcTabTotal(tab!);
                                }
                                else
                                {
                                    // decimal.MaxValue means no stock limit. Example: typed 12
                                    // with max 5 shows the warning and sets Qty to 5; typed 4 is
                                    // kept.
                                    decimal max = await form!.GetMaxSellableQtyForLineAsync(state!, id, e.RowIndex, dg);
                                    if (max < decimal.MaxValue && typed > max)
                                    {
                                        MessageBox.Show($"Maximum quantity for this line is {max} (stock limit).", "Stock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        row.Cells["Qty"].Value = max;
                                    }
                                    form!.RecalcTabTotal(tab!);
                                }
                            }
                        }
                    }
                    else if (col == "Sp")
                    {
                    }
                    else if (BillingCustomColumns.IsCustom(col))
                    {
                    }
                    else
                        form!.RecalcTabTotal(tab!);
                }
                finally
                {
                    // With the search box shown, focus goes back to it only after the grid has
                    // finished its end-edit work, and only when idle. Otherwise the grid's
                    // suggestion popup is hidden.
                    if (form._showBillingSearchBox)
                        form.BeginInvoke(new Action(FocusSearchBoxIfIdle));
                    else if (!form._showBillingSearchBox)
                        form.HideGridProductSuggestions(state!);
                }
            }
            internal void FocusNextEntry()
            {
                form!.FocusNextProductEntry(state!);
            }
            /// <summary>
            /// Keys.Return and Keys.Enter are the same value. For other keys, or rows that aren't
            /// bill-only, IsInputKey is left alone, so Tab keeps its normal navigation.
            /// </summary>
            internal void OnQtyEditorPreviewKeyDown(object? sender, PreviewKeyDownEventArgs pe)
            {
                bool inputKey = dg!.CurrentRow != null && IsBillOnlyRow(dg.CurrentRow) &&
                    pe.KeyCode is Keys.Tab or Keys.Return;
                if (inputKey)
                    pe.IsInputKey = true;
            }
            /// <summary>
            /// Mouse wheel scrolls the grid instead of changing the value.
            /// </summary>
            internal void OnEditorMouseWheel(object? sender, MouseEventArgs e)
            {
                // Handled is set before any early return, so the editor never acts on the wheel
                // even when there is nothing to scroll.
                if (e is HandledMouseEventArgs hme)
                    hme.Handled = true;
                if (dg!.Rows.Count == 0) return;
                int firstRow = dg.FirstDisplayedScrollingRowIndex;
                if (firstRow < 0) return;
                // Example: with 3 scroll lines and firstRow 10, wheel up gives 7 and wheel down
                // gives 13; at firstRow 1, wheel up clamps to 0.
                int lines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
                int delta = e.Delta > 0 ? -lines : lines;
                // The top row can go as far as the last row. With 20 rows and firstRow 18,
                // scrolling down gives min(19, 21) = 19.
                int maxFirst = Math.Max(0, dg.Rows.Count - 1);
                int next = Math.Max(0, Math.Min(maxFirst, firstRow + delta));
                if (next != firstRow)
                    dg.FirstDisplayedScrollingRowIndex = next;
            }
            /// <summary>
            /// Works only when no cell is being edited and the current cell is in Qty. Up adds 1
            /// and Down subtracts 1; the async adjustment is started and not awaited, and the arrow
            /// does not move the selection.
            /// </summary>
            internal void OnGridKeyDown(object? sender, KeyEventArgs e)
            {
                if (dg!.IsCurrentCellInEditMode || dg.CurrentCell == null) return;
                if (dg.Columns[dg.CurrentCell!.ColumnIndex].Name != "Qty")
                    return;
                if (e.KeyCode != Keys.Up && e.KeyCode != Keys.Down)
                    return;
                e.Handled = true;
                _ = form!.AdjustQtyByArrowKeyAsync(state!, dg, tab!, e.KeyCode == Keys.Up ? 1m : -1m);
            }
            internal void OnGridMouseDown(object? sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                DataGridView.HitTestInfo hit = dg!.HitTest(e.X, e.Y);
                // A left click on a real data cell (not the new row) closes an open Sp editor
                // unless the Sp column was clicked, then returns without touching focus.
                if (hit.Type == DataGridViewHitTestType.Cell &&
                    hit.RowIndex >= 0 &&
                    hit.RowIndex < dg.Rows.Count &&
                    !dg.Rows[hit.RowIndex].IsNewRow)
                {
                    if (dg.Columns[hit.ColumnIndex].Name != "Sp" && state!.SpEditor?.Visible == true)
                        form!.HideSpEditor(state, tab!);
                    return;
                }
                // Clicks on headers, empty space or the new row always close the Sp editor and,
                // when the search box is shown, move focus back to it after the click has been
                // processed.
                if (state!.SpEditor?.Visible == true)
                    form!.HideSpEditor(state, tab!);
                if (form._showBillingSearchBox)
                {
                    form.BeginInvoke(new Action(() =>
                    {
                        form.FocusSearchBox();
                    }));
                }
            }
            /// <summary>
            /// Same row-clamped scrolling as the editor wheel handler, except Handled is set only
            /// after scrolling, so with no rows or no displayed row the grid keeps its default
            /// wheel handling.
            /// </summary>
            internal void OnGridMouseWheel(object? sender, MouseEventArgs e)
            {
                if (dg.Rows.Count == 0) return;
                int firstRow = dg.FirstDisplayedScrollingRowIndex;
                if (firstRow < 0) return;
                int lines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
                int delta = e.Delta > 0 ? -lines : lines;
                int maxFirst = Math.Max(0, dg.Rows.Count - 1);
                int next = Math.Max(0, Math.Min(maxFirst, firstRow + delta));
                if (next != firstRow)
                    dg.FirstDisplayedScrollingRowIndex = next;
                if (e is HandledMouseEventArgs hme)
                    hme.Handled = true;
            }
            /// <summary>
            /// Changes made while the Sp editor is visible are ignored here. A selector change on a
            /// catalog row applies the matching rate first; SpRate changes only recalculate.
            /// </summary>
            internal void OnGridCellValueChanged(object? sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0) return;
                if (state!.SpEditor?.Visible == true) return;
                string col = dg!.Columns[e.ColumnIndex].Name;
                if (col != "SpSelector" && col != "SpRate") return;
                DataGridViewRow row = dg.Rows[e.RowIndex];
                if (col == "SpSelector")
                {
                    object v = row.Cells["ProductId"].Value;
                    if (v is int id && id > 0)
                        form!.ApplySpRateFromSelector(row, id);
                }
                form!.RecalcTabTotal(tab!);
            }
            internal void FocusSearchBoxIfIdle()
            {
                // Skipped while a bill-only focus move is pending or the Sp editor is open, so
                // deferred calls from end-edit or mouse-down don't take focus away from those.
                if (form!._billOnlyTabFocusPending || state!.SpEditor?.Visible == true) return;
                form.FocusSearchBox();
            }
            internal void OnSearchHostPaint(object? sender, PaintEventArgs ev)
            {
                using Pen pen = new(BillingScreenTheme.BorderBlue, 1f);
                Rectangle r = txtSearchHost!.ClientRectangle;
                // A 1-pixel DrawRectangle paints its right and bottom edges at X+Width and
                // Y+Height, so shrinking by one keeps the whole border inside the client area.
                r.Width -= 1;
                r.Height -= 1;
                ev.Graphics.DrawRectangle(pen, r);
            }
            internal void OnSearchHostClick(object? sender, EventArgs e)
            {
                txtSearch!.Focus();
                // Clicking anywhere on the host focuses the text box and puts the caret after the
                // existing text.
                txtSearch.SelectionStart = txtSearch.Text.Length;
            }
            internal void OnSuggestionDrawItem(object? sender, DrawItemEventArgs de)
            {
                // Indexes outside the item list are ignored, so the draw call never reads past the
                // items.
                if (de.Index < 0 || de.Index >= lstSuggestions!.Items.Count) return;
                de.DrawBackground();
                bool selected = (de.State & DrawItemState.Selected) == DrawItemState.Selected;
                Color mainColor = selected ? Color.White : BillingScreenTheme.TextDark;
                Color metaColor = selected ? Color.White : Color.FromArgb(55, 75, 105);
                if (lstSuggestions.Items[de.Index] is Product prod)
                {
                    // Products show an optional "[ItemCode]" prefix before the name, with MRP and
                    // SP to two decimals on the right.
                    string name = FormatProductSuggestionDisplayName(prod);
                    if (!string.IsNullOrWhiteSpace(prod.ItemCode))
                        name = $"[{prod.ItemCode.Trim()}]  {name}";
                    string meta = $"MRP {prod.MRP:N2}   SP {prod.SellingPrice:N2}";
                    // Example with a 600-pixel-wide item: the name box starts 10 px in and is 380
                    // px wide, and the price box is 198 px wide starting 206 px from the right;
                    // each has 8 px top and bottom padding. The name box is never narrower than 80
                    // px.
                    Rectangle nameRect = new(de.Bounds.Left + 10, de.Bounds.Top + 8, Math.Max(80, de.Bounds.Width - 220), de.Bounds.Height - 16);
                    Rectangle metaRect = new(de.Bounds.Right - 206, de.Bounds.Top + 8, 198, de.Bounds.Height - 16);
                    TextRenderer.DrawText(de.Graphics, name, suggestionListFont!, nameRect, mainColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    TextRenderer.DrawText(de.Graphics, meta, suggestionListFont!, metaRect, metaColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    string text = lstSuggestions.Items[de.Index]?.ToString() ?? "";
                    Rectangle textRect = new(de.Bounds.Left + 10, de.Bounds.Top + 8, de.Bounds.Width - 20, de.Bounds.Height - 16);
                    TextRenderer.DrawText(de.Graphics, text, suggestionListFont!, textRect, mainColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
                // Every item but the last gets a separator line at its bottom edge, inset 6 px on
                // each side.
                if (de.Index < lstSuggestions.Items.Count - 1)
                {
                    using Pen sep = new(selected ? Color.FromArgb(80, 120, 180) : Color.FromArgb(228, 234, 242));
                    de.Graphics.DrawLine(sep, de.Bounds.Left + 6, de.Bounds.Bottom - 1, de.Bounds.Right - 6, de.Bounds.Bottom - 1);
                }
                de.DrawFocusRectangle();
            }
            internal async void OnAddSearchClick(object? sender, EventArgs e)
            {
                // When bill-only products are allowed, the highlighted suggestion is tried first,
                // and adding it ends the click.
                if (form._allowBillOnlyProducts && form.TryAddSelectedSuggestion(tab!, state!, lstSuggestions!, txtSearch!))
                    return;
                if (!string.IsNullOrWhiteSpace(txtSearch!.Text))
                {
                    // Bumping the token makes any search still in flight drop its results, so the
                    // list doesn't reopen after the text is cleared.
                    form._billingProductSearchToken++;
                    string scanText = txtSearch.Text.Trim();
                    txtSearch.Clear();
                    txtSearch.Focus();
                    lstSuggestions!.Visible = false;
                    // Scanned or typed text goes to product search when bill-only products are
                    // allowed, and is otherwise added as a typed custom product.
                    if (form._allowBillOnlyProducts)
                        form.AddProductBySearch(tab!, scanText, state!);
                    else
                        form.AddTypedCustomProduct(tab!, state!, scanText);
                }
                // Scanner detection is reset after every click that doesn't add a suggestion,
                // including clicks with an empty box.
                form.ResetBillingSearchScannerDetect();
            }
            internal async void OnSearchKeyDown(object? s, KeyEventArgs ev)
            {
                if (ev.KeyCode == Keys.Enter)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    // Enter is always consumed, and the bool result is discarded.
                    _ = await form!.TryEnterAndReturnIgnoreSearchBox();
                    return;
                }
                // Up and Down are consumed only while the list is visible and not empty, so the
                // caret doesn't move; the selection stops at either end without wrapping.
                if (ev.KeyCode == Keys.Down && lstSuggestions!.Visible && lstSuggestions.Items.Count > 0)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    if (lstSuggestions.SelectedIndex < lstSuggestions.Items.Count - 1)
                        lstSuggestions.SelectedIndex++;
                    return;
                }
                if (ev.KeyCode == Keys.Up && lstSuggestions!.Visible && lstSuggestions.Items.Count > 0)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    if (lstSuggestions.SelectedIndex > 0)
                        lstSuggestions.SelectedIndex--;
                    return;
                }
                if (ev.KeyCode == Keys.Escape)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    // Clearing the text raises TextChanged, and that handler also hides the list
                    // because the text is now shorter than two characters.
                    txtSearch!.Clear();
                    lstSuggestions!.Visible = false;
                }
            }
            internal async void OnSearchTextChanged(object? sender, EventArgs e)
            {
                string text = txtSearch!.Text.Trim();
                // Every change takes a new token, so only the latest search can fill the list.
                // Example: typing "ab" then "abc" gives tokens 5 and 6; when the "ab" search
                // finishes the token is 6, so its results are dropped.
                int searchToken = ++form!._billingProductSearchToken;
                if (!form._allowBillOnlyProducts && !form._billingSearchLooksLikeScanner)
                {
                    lstSuggestions!.Visible = false;
                    return;
                }
                if (text.Length < 2)
                {
                    lstSuggestions!.Visible = false;
                    return;
                }
                // Together with the check above, suggestions appear only when bill-only products
                // are allowed and the input doesn't look like scanner input.
                if (form._billingSearchLooksLikeScanner)
                {
                    lstSuggestions!.Visible = false;
                    return;
                }

                // The converted text is used only when the plain-text search finds nothing and the
                // conversion gives different, non-blank text.
                string tamil = ProductTanglishSearch.ConvertTypedTextForNameSearch(text);
                List<Product> products = await AppServices.ProductRepository.SearchAsync(text);
                // After each await the result is dropped if a newer search has started or the box
                // text has changed, so stale results never fill the list.
                if (searchToken != form._billingProductSearchToken)
                    return;
                if (!string.Equals(txtSearch.Text.Trim(), text, StringComparison.Ordinal))
                    return;
                if (products.Count == 0 && !string.Equals(tamil, text, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(tamil))
                {
                    products = await AppServices.ProductRepository.SearchAsync(tamil);
                    if (searchToken != form._billingProductSearchToken)
                        return;
                    if (!string.Equals(txtSearch.Text.Trim(), text, StringComparison.Ordinal))
                        return;
                }
                if (products.Count == 0)
                {
                    lstSuggestions!.Visible = false;
                    return;
                }

                if (form._billingSearchLooksLikeScanner || searchToken != form._billingProductSearchToken)
                {
                    lstSuggestions!.Visible = false;
                    return;
                }

                lstSuggestions!.BeginUpdate();
                // The list is bound to a new copy of the results, and the first item is selected
                // so Enter or a click can add it straight away.
                lstSuggestions.DataSource = new List<Product>(products);
                lstSuggestions.EndUpdate();
                if (lstSuggestions.Items.Count > 0)
                    lstSuggestions.SelectedIndex = 0;

                // Example: 12 results with 8 visible rows and an ItemHeight of 40 give a height of
                // 4 + 320 = 324.
                int visible = Math.Min(products.Count, form._billingSearchSuggestionVisibleRows);
                lstSuggestions.Height = 4 + (visible * lstSuggestions.ItemHeight);
                // Width and position are recalculated before the list is shown, so it lines up
                // under the search host at its current size.
                PositionSearchUi(null, EventArgs.Empty);
                lstSuggestions.BringToFront();
                lstSuggestions.Visible = true;
            }
            internal async void OnSuggestionMouseClick(object? sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // A left click adds the selected suggestion when bill-only products are allowed;
                // otherwise scanner detection is reset.
                if (form!._allowBillOnlyProducts && form.TryAddSelectedSuggestion(tab!, state!, lstSuggestions!, txtSearch!))
                    return;
                form.ResetBillingSearchScannerDetect();
            }
            internal async void OnSuggestionKeyDown(object? sender, KeyEventArgs ev)
            {
                // Enter is always consumed here, whether or not a suggestion gets added.
                if (ev.KeyCode == Keys.Enter)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    if (form!._allowBillOnlyProducts && form.TryAddSelectedSuggestion(tab!, state!, lstSuggestions!, txtSearch!))
                        return;
                    return;
                }
                // Up and Down behave as in the search box: they move the selection within bounds
                // without wrapping.
                if (ev.KeyCode == Keys.Down && lstSuggestions!.Visible && lstSuggestions.Items.Count > 0)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    if (lstSuggestions.SelectedIndex < lstSuggestions.Items.Count - 1)
                        lstSuggestions.SelectedIndex++;
                    return;
                }
                if (ev.KeyCode == Keys.Up && lstSuggestions!.Visible && lstSuggestions.Items.Count > 0)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    if (lstSuggestions.SelectedIndex > 0)
                        lstSuggestions.SelectedIndex--;
                    return;
                }
                if (ev.KeyCode == Keys.Escape)
                {
                    ev.SuppressKeyPress = true;
                    ev.Handled = true;
                    lstSuggestions!.Visible = false;
                    txtSearch!.Clear();
                }
            }
            internal void PositionSearchUi(object? sender, EventArgs e)
            {
                // Does nothing while the search box is hidden.
                if (!form!._showBillingSearchBox) return;
                int th = searchPnl!.ClientSize.Width;
                // Example: panel width 800, button width 90, host left 10 puts the button at
                // max(210, 698) = 698 and makes the host max(220, 668) = 668 wide. The button
                // always stays at least 200 px right of the host's left edge.
                btnAddSearch!.Left = Math.Max(txtSearchHost!.Left + 200, th - btnAddSearch.Width - 12);
                txtSearchHost.Width = Math.Max(220, btnAddSearch.Left - txtSearchHost.Left - 20);
                lstSuggestions!.Width = txtSearchHost.Width;
                // The list is placed in searchPnl's parent coordinates, 2 px below the host and
                // exactly as wide.
                lstSuggestions.Location = new Point(searchPnl.Left + txtSearchHost.Left, searchPnl.Top + txtSearchHost.Bottom + 2);
            }
            internal void FocusGridSearchCell() => form!.FocusBillingGridSearchCell(state!);
        }
    }
}
