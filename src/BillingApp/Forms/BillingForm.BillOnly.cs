/*
 * Manages bill-only (custom) product lines in a billing grid, and the blank search row at the
 * bottom of the grid that is used when the separate search box is hidden. A custom line goes into
 * a newly added row, or into the trailing search row when search happens inside the grid.
 * FillCustomProductRow blanks its catalog fields, MarkRowAsBillOnly tags it, styles it and unlocks
 * its editable cells, and focus then moves to the MRP cell or the S.P editor.
 * EnsureBillingSearchRow keeps a single tagged search row last. While that row is being edited,
 * arrow keys and Escape drive the suggestion list, and Enter commits asynchronously: by barcode
 * match, by chosen suggestion or by typed text. _showBillingSearchBox picks the mode throughout,
 * and flags and timers held on the form guard re-entry and retry focus.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms;

public partial class BillingForm : Form
{
    /// <summary>
    /// Adds a custom line from a name that has already been typed. It has no blink or highlight,
    /// and the tab total is recalculated. The commit path calls it when bill-only products are
    /// disabled and the typed text matches no barcode.
    /// </summary>
    private void AddTypedCustomProduct(TabPage tab, BillingTabState state, string name)
    {
        // Trimming first means a whitespace-only name adds nothing.
        name = name.Trim();
        if (name.Length == 0) { return; }

        var grid = state.Grid;
        if (grid == null) { return; }

        // An open S.P editor is closed before any row is added or converted.
        if (state.SpEditor?.Visible == true)
        {
            HideSpEditor(state, tab);
        }

        DataGridViewRow row;
        // With a separate search box the grid has no search row, so a new row is appended.
        // Otherwise the trailing search row itself becomes the product line.
        if (_showBillingSearchBox)
        {
            var idx = grid.Rows.Add();
            row = grid.Rows[idx];
        }
        else
        {
            EnsureBillingSearchRow(grid);
            // The bottom-most tagged row is used. If EnsureBillingSearchRow still leaves none,
            // nothing is added.
            var searchRow = grid.Rows.Cast<DataGridViewRow>().LastOrDefault(IsBillingSearchRow);
            if (searchRow == null) { return; }
            row = searchRow;
        }

        FillCustomProductRow(grid, row, name);
        // highlight: false tags the row with BillOnlyPlainTag and resets it to a white background,
        // so the row does not flash.
        MarkRowAsBillOnly(row, blink: false, highlight: false);
        // MarkRowAsBillOnly replaced the search tag, so the converted row no longer counts as a
        // search row. This call then appends a fresh search row below it.
        if (!_showBillingSearchBox) { EnsureBillingSearchRow(grid); }
        RecalcTabTotal(tab);
        // The new row's index is passed, which after the search row was re-added still points at
        // the product line.
        FocusAfterBillOnlyName(state, grid, row.Index);
    }

    /// <summary>
    /// Prefers BaseProductName and falls back to the first line of ProductName. For example,
    /// "Soap\nbar" gives "Soap". When the newline is at index 0 the whole text is kept, because nl
    /// &gt; 0 fails.
    /// </summary>
    private static string BillOnlyDisplayName(DataGridViewRow row)
    {
        var baseName = row.Cells["BaseProductName"]?.Value?.ToString()?.Trim() ?? "";
        if (baseName.Length == 0)
        {
            baseName = row.Cells["ProductName"]?.Value?.ToString()?.Trim() ?? "";
            var nl = baseName.IndexOf('\n');
            if (nl > 0) { baseName = baseName.Substring(0, nl).Trim(); }
        }
        return baseName;
    }

    /// <summary>Starts a custom product line: name, MRP and quantity typed in; GST/HSN columns stay blank.</summary>
    private void BeginBillOnlyProductOnCurrentRow()
    {
        // Does nothing unless bill-only products are enabled and the selected tab carries a
        // BillingTabState with a grid.
        if (!_allowBillOnlyProducts) { return; }
        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state) { return; }
        var grid = state.Grid;
        if (grid == null) { return; }

        BlinkShortcutKey(_customShortcutKeyBadge);

        if (state.SpEditor?.Visible == true)
        {
            HideSpEditor(state, tabsBilling.SelectedTab);
        }

        // Text being typed in the search row's editor becomes the custom name. It must be read
        // before CancelEdit below discards the editor's text.
        var typedName = "";
        if (grid.IsCurrentCellInEditMode
            && grid.EditingControl is TextBox tb
            && grid.CurrentRow != null
            && IsBillingSearchRow(grid.CurrentRow))
        {
            typedName = tb.Text.Trim();
        }

        // The flag is true only while the suggestions are hidden and the edit is cancelled. The
        // finally block clears it even if one of those calls throws.
        _suppressSearchCommit = true;
        try
        {
            HideGridProductSuggestions(state);
            if (grid.IsCurrentCellInEditMode) { grid.CancelEdit(); }
        }
        finally
        {
            _suppressSearchCommit = false;
        }

        DataGridViewRow row;
        if (_showBillingSearchBox)
        {
            var idx = grid.Rows.Add();
            row = grid.Rows[idx];
        }
        else
        {
            EnsureBillingSearchRow(grid);
            var searchRow = grid.Rows.Cast<DataGridViewRow>().LastOrDefault(IsBillingSearchRow);
            if (searchRow == null) { return; }
            row = searchRow;
        }

        // Unlike AddTypedCustomProduct, an empty name is allowed here; the user types it in the
        // name cell afterwards.
        FillCustomProductRow(grid, row, typedName);
        // The highlight defaults to true, so this row gets the bill-only colours and flashes.
        MarkRowAsBillOnly(row, blink: true);
        if (!_showBillingSearchBox) { EnsureBillingSearchRow(grid); }

        // When a name was captured, the name step is skipped. Otherwise the caret goes into the
        // row's name cell.
        if (typedName.Length > 0)
        {
            FocusAfterBillOnlyName(state, grid, row.Index);
            return;
        }

        FocusBillOnlyNameCell(grid, row.Index);
    }

    /// <summary>Custom/MRP line has no SP code, barcode, or stock — only display name, MRP, and qty.</summary>
    private static void FillCustomProductRow(DataGridView grid, DataGridViewRow row, string name)
    {
        // ProductId 0 marks a line with no catalog product. MRP is DBNull, so it shows empty until
        // typed, and the line starts with Qty 1 and SpRate 0. Optional columns are written only
        // when the grid has them.
        row.Cells["ProductId"].Value = 0;
        row.Cells["Barcode"].Value = "";
        row.Cells["ProductName"].Value = name;
        row.Cells["BaseProductName"].Value = name;
        if (grid.Columns.Contains("ProductNameEnglish")) { row.Cells["ProductNameEnglish"].Value = name; }
        if (grid.Columns.Contains("Stock")) { row.Cells["Stock"].Value = ""; }
        if (grid.Columns.Contains("Unit")) { row.Cells["Unit"].Value = ""; }
        if (grid.Columns.Contains("ItemCode")) { row.Cells["ItemCode"].Value = ""; }

        row.Cells["PurchasePrice"].Value = 0m;
        row.Cells[SpSelectorMrp].Value = DBNull.Value;
        row.Cells["Qty"].Value = 1m;
        row.Cells["SpRate"].Value = 0m;

        if (grid.Columns.Contains("GstCgstPct")) { row.Cells["GstCgstPct"].Value = 0m; }
        if (grid.Columns.Contains("GstSgstPct")) { row.Cells["GstSgstPct"].Value = 0m; }
        if (grid.Columns.Contains("GstIgstPct")) { row.Cells["GstIgstPct"].Value = 0m; }
        if (grid.Columns.Contains("HsnCode")) { row.Cells["HsnCode"].Value = ""; }
    }

    /// <summary>
    /// The Tag records whether the row is highlighted or plain. SpSelector, SpRate and Qty are
    /// defaulted only when empty, so values already set by FillCustomProductRow or the user are
    /// kept.
    /// </summary>
    private void MarkRowAsBillOnly(DataGridViewRow row, bool blink, bool highlight = true)
    {
        var grid = row.DataGridView;
        row.Tag = highlight ? BillOnlyRowTag : BillOnlyPlainTag;
        row.Cells["ProductId"].Value = 0;
        row.ReadOnly = false;

        if (row.Cells["SpSelector"].Value == null || string.IsNullOrWhiteSpace(row.Cells["SpSelector"].Value?.ToString()))
        {
            row.Cells["SpSelector"].Value = SpKeyCustom;
        }

        if (row.Cells["SpRate"].Value == null || row.Cells["SpRate"].Value is DBNull)
        {
            row.Cells["SpRate"].Value = 0m;
        }
        if (row.Cells["Qty"].Value == null || row.Cells["Qty"].Value is DBNull)
        {
            row.Cells["Qty"].Value = 1m;
        }

        // A row not attached to a grid keeps its values but gets no per-cell locking or styling.
        if (grid == null) { return; }

        // Name, Qty and MRP are editable; other columns only when they are custom columns.
        if (grid.Columns["ProductName"] != null)
        {
            // Both the column flag and the cell flag are cleared so the name cell accepts edits.
            grid.Columns["ProductName"]!.ReadOnly = false;
            row.Cells["ProductName"].ReadOnly = false;
        }
        if (grid.Columns.Contains("Qty"))
        {
            row.Cells["Qty"].ReadOnly = false;
        }
        if (grid.Columns.Contains(SpSelectorMrp))
        {
            grid.Columns[SpSelectorMrp]!.ReadOnly = false;
            row.Cells[SpSelectorMrp].ReadOnly = false;
        }
        // Every column except name, Qty, MRP and Sp is locked unless BillingCustomColumns.IsCustom
        // accepts its name. The "Sp" cells keep whatever read-only state they had.
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (col.Name is "ProductName" or "Qty" or SpSelectorMrp or "Sp") { continue; }
            row.Cells[col.Index].ReadOnly = !BillingCustomColumns.IsCustom(col.Name);
        }
        if (highlight) { ApplyBillOnlyRowStyle(row); }
        else { ClearBillOnlyHighlight(row); }
        // Only highlighted rows flash; plain rows never blink.
        if (blink && highlight) { BlinkBillOnlyRow(grid, row.Index); }
    }

    /// <summary>
    /// Restores a plain white row with the theme's selection colours.
    /// </summary>
    private static void ClearBillOnlyHighlight(DataGridViewRow row)
    {
        row.DefaultCellStyle.BackColor = System.Drawing.Color.White;
        row.DefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridSelectionBack;
        row.DefaultCellStyle.SelectionForeColor = BillingScreenTheme.TextDark;
    }

    private static void ApplyBillOnlyRowStyle(DataGridViewRow row)
    {
        row.DefaultCellStyle.BackColor = BillOnlyRowBack;
        row.DefaultCellStyle.SelectionBackColor = BillOnlyRowSel;
        row.DefaultCellStyle.SelectionForeColor = BillingScreenTheme.TextDark;
    }

    /// <summary>
    /// Uses a 140 ms timer for six ticks, about 840 ms. Even ticks (0, 2, 4) show the bright
    /// colours and odd ticks show the normal bill-only colours, giving three flashes.
    /// _billOnlyBlinkRow holds the index while blinking and -1 once it is done.
    /// </summary>
    private void BlinkBillOnlyRow(DataGridView grid, int rowIndex)
    {
        _billOnlyBlinkRow = rowIndex;
        var flashes = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 140 };
        timer.Tick += (_, _) =>
        {
            // Stops early if the grid is disposed, the index is out of range or the row at that
            // index is no longer bill-only, for example after rows were removed. The timer
            // disposes itself on this exit as well.
            if (grid.IsDisposed || rowIndex < 0 || rowIndex >= grid.Rows.Count
                || !IsBillOnlyRow(grid.Rows[rowIndex]))
            {
                _billOnlyBlinkRow = -1;
                timer.Stop();
                timer.Dispose();
                return;
            }
            var row = grid.Rows[rowIndex];
            var lit = flashes % 2 == 0;
            row.DefaultCellStyle.BackColor = lit
                ? System.Drawing.Color.FromArgb(255, 248, 214)
                : BillOnlyRowBack;
            row.DefaultCellStyle.SelectionBackColor = lit
                ? System.Drawing.Color.FromArgb(255, 220, 130)
                : BillOnlyRowSel;
            grid.InvalidateRow(rowIndex);
            flashes++;
            // After the sixth tick (flashes = 6) the final bill-only style is applied and the
            // timer is released.
            if (flashes >= 6)
            {
                ApplyBillOnlyRowStyle(row);
                grid.InvalidateRow(rowIndex);
                _billOnlyBlinkRow = -1;
                timer.Stop();
                timer.Dispose();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// When the grid has a handle, focusing is posted with BeginInvoke so it runs after the current
    /// event finishes; otherwise it runs at once. The index is checked again inside because rows
    /// can change before the posted call runs.
    /// </summary>
    private static void FocusBillOnlyNameCell(DataGridView grid, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count) { return; }
        if (!grid.Columns.Contains("ProductName")) { return; }

        void ApplyFocus()
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count) { return; }
            grid.Focus();
            grid.ClearSelection();
            grid.CurrentCell = grid.Rows[rowIndex].Cells["ProductName"];
            grid.Rows[rowIndex].Cells["ProductName"].Selected = true;
            // BeginEdit(true) opens the editor with its text selected.
            grid.BeginEdit(true);
            if (grid.EditingControl is TextBox firstTb)
            {
                firstTb.Focus();
                firstTb.SelectAll();
                // A second posted pass re-applies focus and select-all, but only if the editor is
                // still a TextBox on the ProductName column.
                grid.BeginInvoke(new System.Action(() =>
                {
                    if (grid.IsDisposed) { return; }
                    if (grid.EditingControl is not TextBox tb) { return; }
                    if (grid.CurrentCell?.OwningColumn?.Name != "ProductName") { return; }
                    tb.Focus();
                    tb.SelectAll();
                }));
            }
        }

        if (grid.IsHandleCreated)
        {
            grid.BeginInvoke(new System.Action(ApplyFocus));
            return;
        }

        ApplyFocus();
    }

    /// <summary>Name Enter / Tab → MRP cell when enabled, otherwise open the S.P editor on the row.</summary>
    private void FocusAfterBillOnlyName(BillingTabState state, DataGridView grid, int rowIndex)
    {
        // When the option is on and the grid has an MRP column, focus goes to the inline MRP cell.
        // Otherwise the S.P editor opens.
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count) { return; }
        if (_billOnlyNameTabToMrp && grid.Columns.Contains(SpSelectorMrp))
        {
            FocusBillOnlyMrpCell(grid, rowIndex);
            return;
        }
        FocusBillOnlySpAmount(state, grid, rowIndex);
    }

    /// <summary>Opens the S.P editor in MRP mode for custom (SP=custom) products.</summary>
    private void FocusBillOnlySpAmount(BillingTabState state, DataGridView grid, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count) { return; }
        // The S.P editor needs the selected tab page, so nothing happens without one.
        if (tabsBilling.SelectedTab is not { } tab) { return; }

        var row = grid.Rows[rowIndex];
        // The selector is forced to the custom key even if it held another value. SpRate is
        // defaulted to 0 so the editor opens on a number.
        row.Cells["SpSelector"].Value = SpKeyCustom;
        if (row.Cells["SpRate"].Value == null || row.Cells["SpRate"].Value is DBNull)
        {
            row.Cells["SpRate"].Value = 0m;
        }

        ShowSpEditor(state, tab, grid, rowIndex, focusRate: true, selectAllRate: true);
    }

    /// <summary>Jump cursor to the inline-editable MRP cell (made visible and editable first).</summary>
    private static void FocusBillOnlyMrpCell(DataGridView grid, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count) { return; }
        if (!grid.Columns.Contains(SpSelectorMrp)) { return; }
        // The MRP column is made visible and editable before the cell becomes current. Any failure
        // is swallowed, leaving focus where it was.
        try
        {
            grid.Columns[SpSelectorMrp]!.Visible = true;
            grid.Columns[SpSelectorMrp]!.ReadOnly = false;
            var mrpCell = grid.Rows[rowIndex].Cells[SpSelectorMrp];
            mrpCell.ReadOnly = false;
            grid.Focus();
            grid.CurrentCell = mrpCell;
            grid.BeginEdit(true);
            if (grid.EditingControl is TextBox tb)
            {
                tb.Focus();
                tb.SelectAll();
                // As with the name cell, a posted pass re-selects the text only if the MRP cell is
                // still being edited.
                grid.BeginInvoke(new System.Action(() =>
                {
                    if (grid.IsDisposed) { return; }
                    if (grid.EditingControl is not TextBox t) { return; }
                    if (grid.CurrentCell?.OwningColumn?.Name != SpSelectorMrp) { return; }
                    t.Focus(); t.SelectAll();
                }));
            }
        }
        catch { }
    }

    /// <summary>
    /// Unhides Qty and unlocks this row's Qty cell, then hands off to FocusGridQtyCell with the
    /// value selected.
    /// </summary>
    private static void FocusAfterBillOnlySp(DataGridView grid, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count) { return; }
        if (!grid.Columns.Contains("Qty")) { return; }

        grid.Columns["Qty"]!.Visible = true;
        grid.Rows[rowIndex].Cells["Qty"].ReadOnly = false;
        FocusGridQtyCell(grid, rowIndex, selectAll: true);
    }

    /// <summary>
    /// Sends the next entry to the separate search box, or to the grid's search row when that box
    /// is hidden.
    /// </summary>
    private void FocusNextProductEntry(BillingTabState state)
    {
        if (_showBillingSearchBox)
        {
            FocusSearchBox();
            return;
        }
        ScheduleFocusBillingGridSearchCell(state);
    }

    /// <summary>
    /// A tag counts whether it is the same instance or an equal string compared ordinally. The
    /// grid's new-row placeholder never counts.
    /// </summary>
    private static bool IsBillingSearchRow(DataGridViewRow? row)
    {
        return row != null
               && !row.IsNewRow
               && (row.Tag == BillingSearchRowTag
                   || string.Equals(row.Tag as string, BillingSearchRowTag, StringComparison.Ordinal));
    }
    /// <summary>
    /// Iterating from the bottom means each removal does not shift the indices still to be visited.
    /// </summary>
    private static void RemoveBillingSearchRows(DataGridView grid)
    {
        for (var i = grid.Rows.Count - 1; i >= 0; i--)
        {
            if (IsBillingSearchRow(grid.Rows[i]))
            {
                grid.Rows.RemoveAt(i);
            }
        }
    }
    private void EnsureBillingSearchRow(DataGridView grid)
    {
        // The blank entry row must always be at the bottom: keep a single search row, re-blank it when it is
        // already last, otherwise remove it and add a fresh one at the end.
        DataGridViewRow? preservedSearchRow = null;
        // Walking upward keeps the lowest search row and removes any above it. For example, with 6
        // rows and search rows at 2 and 5, row 5 is kept and row 2 removed, leaving the kept row
        // at index 4, which equals Count - 1.
        for (var i = grid.Rows.Count - 1; i >= 0; i--)
        {
            if (IsBillingSearchRow(grid.Rows[i]))
            {
                if (preservedSearchRow == null) { preservedSearchRow = grid.Rows[i]; }
                else { grid.Rows.RemoveAt(i); }
            }
        }

        // In the re-blank path only the name, ProductId, Qty, Total and English name are cleared.
        // Barcode, stock and unit keep their values.
        if (preservedSearchRow != null && preservedSearchRow.Index == grid.Rows.Count - 1)
        {
            preservedSearchRow.Cells["ProductName"].Value = "";
            preservedSearchRow.Cells["ProductId"].Value = 0;
            if (grid.Columns.Contains("Qty")) { preservedSearchRow.Cells["Qty"].Value = DBNull.Value; }
            if (grid.Columns.Contains("Total")) { preservedSearchRow.Cells["Total"].Value = DBNull.Value; }
            preservedSearchRow.ReadOnly = false;
            if (grid.Columns["ProductName"] != null) { preservedSearchRow.Cells["ProductName"].ReadOnly = false; }
            if (grid.Columns.Contains("ProductNameEnglish")) { preservedSearchRow.Cells["ProductNameEnglish"].Value = ""; }
            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (col.Name == "ProductName") { continue; }
                // Cells in columns that are already read-only are skipped, because the column flag
                // already locks them.
                if (col.ReadOnly) { continue; }
                preservedSearchRow.Cells[col.Index].ReadOnly = true;
            }
            return;
        }

        // A kept row that is no longer last is removed and replaced by a new row at the end with
        // every field freshly blanked.
        if (preservedSearchRow != null)
        {
            grid.Rows.Remove(preservedSearchRow);
        }
        var rowIndex = grid.Rows.Add();
        var newSearchRow = grid.Rows[rowIndex];
        newSearchRow.Tag = BillingSearchRowTag;
        newSearchRow.Cells["ProductId"].Value = 0;
        newSearchRow.Cells["Barcode"].Value = "";
        if (grid.Columns.Contains("ProductNameEnglish")) { newSearchRow.Cells["ProductNameEnglish"].Value = ""; }
        newSearchRow.Cells["ProductName"].Value = "";
        newSearchRow.Cells["BaseProductName"].Value = "";
        if (grid.Columns.Contains("Stock")) { newSearchRow.Cells["Stock"].Value = ""; }
        if (grid.Columns.Contains("Unit")) { newSearchRow.Cells["Unit"].Value = ""; }
        if (grid.Columns.Contains("Qty")) { newSearchRow.Cells["Qty"].Value = DBNull.Value; }
        if (grid.Columns.Contains("Total")) { newSearchRow.Cells["Total"].Value = DBNull.Value; }

        newSearchRow.ReadOnly = false;
        if (grid.Columns["ProductName"] != null) { newSearchRow.Cells["ProductName"].ReadOnly = false; }
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (col.Name == "ProductName") { continue; }
            // Every cell except the name is locked, so only a search term can be typed into this
            // row.
            newSearchRow.Cells[col.Index].ReadOnly = true;
        }
    }

    /// <summary>English name (ProductNameEnglish) when set, otherwise the original product name.</summary>
    private static string FormatProductEnglishName(Product product)
    {
        // A blank or whitespace-only English name falls back to ProductName. If both are null the
        // result is "".
        var eng = (product.ProductNameEnglish ?? "").Trim();
        return eng.Length > 0 ? eng : (product.ProductName ?? "").Trim();
    }

    /// <summary>Name shown for a bill line. Prefers the original product name and falls back to
    /// the English name; see <see cref="FormatProductEnglishName"/>.</summary>
    private static string FormatBillingLineProductName(Product product)
    {
        var pt = (product.ProductName ?? "").Trim();
        if (pt.Length > 0) { return pt; }
        return (product.ProductNameEnglish ?? "").Trim();
    }

    /// <summary>
    /// Returns true when the key is consumed. This applies only in in-grid search mode while the
    /// name cell of the search row is being edited with a TextBox.
    /// </summary>
    private bool TryProcessGridProductSuggestionKey(Keys keyData)
    {
        if (_showBillingSearchBox || !_gridSearchEditActive) { return false; }
        var key = keyData & Keys.KeyCode;
        if (key is not (Keys.Down or Keys.Up or Keys.Enter or Keys.Escape)) { return false; }

        if (tabsBilling.SelectedTab?.Tag is not BillingTabState state) { return false; }
        var grid = state.Grid;
        if (grid == null) { return false; }
        if (!grid.IsCurrentCellInEditMode) { return false; }
        if (grid.CurrentCell?.OwningColumn?.Name != "ProductName") { return false; }
        if (grid.CurrentRow == null || !IsBillingSearchRow(grid.CurrentRow))
        {
            return false;
        }

        if (grid.EditingControl is not TextBox editTb) { return false; }

        // The context is built on first use and cached on the editor's Tag, so later keys on the
        // same editor reuse it. It cannot be built without a suggestion list.
        if (editTb.Tag is not GridSearchEditContext ctx)
        {
            if (state.GridSuggestionList == null) { return false; }
            ctx = new GridSearchEditContext
            {
                Tab = tabsBilling.SelectedTab!,
                State = state,
                Suggestions = state.GridSuggestionList,
                HostPanel = state.SearchPanel?.Parent as Panel ?? pnlBillingBody,
                Grid = grid
            };
            editTb.Tag = ctx;
        }

        var suggestions = ctx.Suggestions;

        if (key is Keys.Down or Keys.Up)
        {
            // When the list is closed or empty, arrow keys are not consumed and pass on to the
            // grid.
            if (!_gridSuggestionsOpen || suggestions.Items.Count == 0) { return false; }
            // The selection wraps around. Up from 0 gives -1, which becomes the last item, and
            // Down from the last item gives 0. With no selection (-1), Down gives 0 and Up gives
            // -2, which becomes the last item.
            var next = suggestions.SelectedIndex + (key == Keys.Down ? 1 : -1);
            if (next < 0) { next = suggestions.Items.Count - 1; }
            if (next >= suggestions.Items.Count) { next = 0; }
            suggestions.SelectedIndex = next;
            suggestions.Invalidate();
            return true;
        }

        // Escape is consumed even when the list is already closed.
        if (key == Keys.Escape)
        {
            if (_gridSuggestionsOpen) { HideGridProductSuggestions(state); }
            return true;
        }

        // Enter is consumed at once while the commit runs asynchronously; the returned task is not
        // awaited.
        _ = CommitGridProductSuggestionFromEditorAsync(editTb, ctx);
        return true;
    }

    private async Task CommitGridProductSuggestionFromEditorAsync(TextBox editTb, GridSearchEditContext ctx)
    {
        // The flag stops a second Enter from starting another commit while lookups are being
        // awaited. The finally block clears it on every exit.
        if (_gridSearchCommitting) { return; }
        _gridSearchCommitting = true;
        try
        {
            var suggestions = ctx.Suggestions;
            var usingDropdown = _gridSuggestionsOpen && suggestions.Items.Count > 0;
            var typed = editTb.Text?.Trim() ?? "";
            Product? chosen = null;
            // The highlighted suggestion is used, or the first item if the list is open but
            // nothing is highlighted.
            if (usingDropdown && suggestions.SelectedItem is Product sel) { chosen = sel; }
            else if (usingDropdown && suggestions.Items[0] is Product first) { chosen = first; }

            // An exact barcode match wins over the highlighted suggestion.
            if (typed.Length > 0)
            {
                // A failed lookup is ignored, so the suggestion chosen from the list stands.
                try
                {
                    var exact = await AppServices.ProductRepository.GetByBarcodeAsync(typed);
                    if (exact != null) { chosen = exact; }
                }
                catch { }
            }

            // A chosen product is applied only when bill-only products are allowed. When they are
            // not, the branch below handles any typed text instead.
            if (chosen != null && _allowBillOnlyProducts)
            {
                await ApplyGridSuggestionProductAsync(ctx.Tab, ctx.State, chosen);
                return;
            }

            if (!_allowBillOnlyProducts && typed.Length > 0)
            {
                // If the name is an exact barcode match, add that product.
                Product? byBarcode = null;
                try
                {
                    // The typed text is looked up by barcode. A hit adds that catalog product;
                    // otherwise the text becomes a custom line.
                    byBarcode = await AppServices.ProductRepository.GetByBarcodeAsync(typed);
                }
                catch { }

                // The editor is emptied and the edit ended before rows are added, so the typed
                // text is not left behind in the search cell.
                HideGridProductSuggestions(ctx.State);
                editTb.Text = "";
                if (ctx.Grid.IsCurrentCellInEditMode) { ctx.Grid.EndEdit(); }
                if (byBarcode != null)
                {
                    await AddProductToGridAsync(ctx.Tab, ctx.State, byBarcode);
                }
                else
                {
                    AddTypedCustomProduct(ctx.Tab, ctx.State, typed);
                }

                ScheduleFocusBillingGridSearchCell(ctx.State);
                return;
            }

            // Reached when bill-only products are allowed but nothing was chosen, or when they are
            // disallowed and nothing was typed. In the second case this only hides the list and
            // refocuses.
            HideGridProductSuggestions(ctx.State);
            editTb.Text = "";
            if (ctx.Grid.IsCurrentCellInEditMode) { ctx.Grid.EndEdit(); }
            if (typed.Length > 0)
            {
                await AddProductBySearchAwaitable(ctx.Tab, typed, ctx.State);
            }

            ScheduleFocusBillingGridSearchCell(ctx.State);
        }
        finally
        {
            _gridSearchCommitting = false;
            ResetBillingSearchScannerDetect();
        }
    }

    /// <summary>
    /// Replaces any pending focus timer and retries every 80 ms for at most 5 ticks, about 400 ms.
    /// It stops early once the name cell of the search row is being edited, or when the form or
    /// grid is disposed.
    /// </summary>
    private void ScheduleFocusBillingGridSearchCell(BillingTabState state)
    {
        if (_showBillingSearchBox || IsDisposed) { return; }

        _focusSearchCellTimer?.Stop();
        _focusSearchCellTimer?.Dispose();
        _focusSearchCellTimer = new System.Windows.Forms.Timer { Interval = 80 };
        var attempts = 0;
        _focusSearchCellTimer.Tick += (_, _) =>
        {
            attempts++;
            if (IsDisposed || state.Grid == null || state.Grid.IsDisposed)
            {
                _focusSearchCellTimer?.Stop();
                _focusSearchCellTimer?.Dispose();
                _focusSearchCellTimer = null;
                return;
            }

            FocusBillingGridSearchCell(state);
            // && binds tighter than ||, so the timer stops either when the search cell is in edit
            // mode or once 5 attempts have run.
            if (state.Grid.IsCurrentCellInEditMode
                && state.Grid.CurrentCell?.OwningColumn?.Name == "ProductName"
                && IsBillingSearchRow(state.Grid.CurrentRow)
                || attempts >= 5)
            {
                _focusSearchCellTimer?.Stop();
                _focusSearchCellTimer?.Dispose();
                _focusSearchCellTimer = null;
            }
        };
        _focusSearchCellTimer.Start();
    }

    private void FocusBillingGridSearchCell(BillingTabState state)
    {
        var grid = state.Grid;
        if (grid == null || !grid.Columns.Contains("ProductName")) { return; }
        if (_showBillingSearchBox || grid.IsDisposed) { return; }
        // Makes sure a search row exists and is last before it is targeted.
        EnsureBillingSearchRow(grid);

        var row = grid.Rows.Cast<DataGridViewRow>().LastOrDefault(IsBillingSearchRow);
        if (row == null) { return; }

        try
        {
            HideGridProductSuggestions(state);
            // An MDI child that is not the active child is activated first so that focus can land
            // in it.
            if (MdiParent != null && MdiParent.ActiveMdiChild != this) { Activate(); }
            if (grid.IsCurrentCellInEditMode) { grid.CancelEdit(); }
            grid.Focus();
            grid.ClearSelection();
            var cell = row.Cells["ProductName"];
            // Clearing CurrentCell first makes the assignment a real change even when the cell was
            // already current.
            grid.CurrentCell = null;
            grid.CurrentCell = cell;
            row.Cells["ProductName"].Selected = true;

            // Keep the search row in view.
            try
            {
                // Scrolls so the search row sits near the bottom of the view. With 10 visible rows
                // and the search row at 30, the first visible row becomes 22. With 1 or fewer
                // visible rows, 2 is used, so the search row scrolls to the top.
                var displayed = Math.Max(2, grid.DisplayedRowCount(false));
                grid.FirstDisplayedScrollingRowIndex = Math.Max(0, row.Index - displayed + 2);
            }
            catch { }

            // If opening the editor with the text selected fails, it retries without selecting.
            if (!grid.BeginEdit(true))
            {
                grid.BeginEdit(false);
            }

            if (grid.EditingControl is TextBox tb)
            {
                // The editor starts empty with the caret at 0, and it becomes the form's active
                // control.
                tb.Clear();
                tb.SelectionStart = 0;
                tb.Focus();
                ActiveControl = tb;
            }
        }
        catch { }
    }
}
