/*
 * Handles keyboard and mouse input for billing product search. That input comes from two places: a
 * search text box with a suggestion list, and a search row in the bill grid whose ProductName cell
 * also takes search input. Small nested scope classes hold the form, grid, tab, state and list
 * references that their handlers need, so those handlers can be attached as plain delegates. Enter
 * in the search box tries several paths in order: an exact barcode match when the Enter looks
 * scanner-driven, then a typed custom product, then the selected suggestion, then a search add.
 * Focus moves and editor openings are posted with BeginInvoke, so they run after the current key
 * or edit handler has returned.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using BillingApp.Models;
using BillingApp.Services;
using BillingApp.Reports;
using ClosedXML.Excel;
using QRCoder;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        private sealed partial class BillTabScope
        {
            internal async void SearchBox_KeyDown(object sender, KeyEventArgs ev)
            {
                bool isNavigationKey;
                // Editing, navigation and modifier keys are listed here. Any other key counts as
                // content and is passed to TrackBillingSearchScannerKey. For example, typing '5'
                // is tracked, while Left or Shift is not.
                switch (ev.KeyCode)
                {
                    case Keys.Back:
                    case Keys.Tab:
                    case Keys.Return:
                    case Keys.ShiftKey:
                    case Keys.ControlKey:
                    case Keys.Menu:
                    case Keys.Escape:
                    case Keys.End:
                    case Keys.Home:
                    case Keys.Left:
                    case Keys.Up:
                    case Keys.Right:
                    case Keys.Down:
                    case Keys.Delete:
                        isNavigationKey = true;
                        break;
                    default:
                        isNavigationKey = false;
                        break;
                }

                if (!isNavigationKey)
                {
                    form.TrackBillingSearchScannerKey();
                }

                // Enter with blank text matches neither branch, so nothing happens and the key
                // press is not suppressed.
                if (ev.KeyCode == Keys.Return && !string.IsNullOrWhiteSpace(txtSearch.Text))
                {
                    ev.SuppressKeyPress = true;
                    bool isScannerEnter = form.IsLikelyBillingBarcodeScannerEnter();
                    // Short-circuit evaluation means the exact barcode lookup is awaited only when
                    // the Enter looks scanner-driven. Otherwise added is false and no lookup is
                    // made.
                    bool added = isScannerEnter && await form.TryAddExactBarcodeMatchAsync(tab, state, lstSuggestions, txtSearch);
                    if (added)
                    {
                        form.ResetBillingSearchScannerDetect();
                        return;
                    }

                    // This is a scanner Enter with no exact match. The text is copied into code
                    // before the box is cleared, because AddProductBySearch runs after Clear.
                    if (isScannerEnter)
                    {
                        form._billingProductSearchToken++;
                        lstSuggestions.Visible = false;
                        string code = txtSearch.Text.Trim();
                        txtSearch.Clear();
                        form.AddProductBySearch(tab, code, state);
                        form.ResetBillingSearchScannerDetect();
                        return;
                    }

                    // With _allowBillOnlyProducts false, typed text is added straight away through
                    // AddTypedCustomProduct, and the suggestion list is never consulted.
                    if (!form._allowBillOnlyProducts)
                    {
                        form._billingProductSearchToken++;
                        string text = txtSearch.Text.Trim();
                        txtSearch.Clear();
                        lstSuggestions.Visible = false;
                        form.AddTypedCustomProduct(tab, state, text);
                        form.ResetBillingSearchScannerDetect();
                        return;
                    }

                    // A selected suggestion takes priority over the raw typed text.
                    if (form.TryAddSelectedSuggestion(tab, state, lstSuggestions, txtSearch))
                    {
                        form.ResetBillingSearchScannerDetect();
                        return;
                    }

                    // This is the last fallback. Here the text is read before the box is cleared,
                    // unlike the scanner path, which copies it first.
                    form._billingProductSearchToken++;
                    form.AddProductBySearch(tab, txtSearch.Text.Trim(), state);
                    txtSearch.Clear();
                    lstSuggestions.Visible = false;
                    form.ResetBillingSearchScannerDetect();
                }
                else if ((ev.KeyCode == Keys.Down || ev.KeyCode == Keys.Up) && lstSuggestions.Visible && lstSuggestions.Items.Count > 0)
                {
                    ev.SuppressKeyPress = true;
                    lstSuggestions.Focus();
                    if (lstSuggestions.SelectedIndex < 0)
                    {
                        lstSuggestions.SelectedIndex = ((ev.KeyCode == Keys.Down) ? 0 : (lstSuggestions.Items.Count - 1));
                    }
                }
            }

            internal async void Suggestions_MouseClick(object _, MouseEventArgs e)
            {
                int index = lstSuggestions.IndexFromPoint(e.Location);
                // IndexFromPoint returns a negative index for points outside any item, such as the
                // blank area below the last entry. Such clicks are ignored.
                if (index < 0 || index >= lstSuggestions.Items.Count)
                {
                    return;
                }

                // Items that are not a Product are ignored, so only real products reach
                // AddProductToGridAsync.
                if (!(lstSuggestions.Items[index] is Product item))
                {
                    return;
                }

                form._billingProductSearchToken++;
                await form.AddProductToGridAsync(tab, state, item);
                lstSuggestions.Visible = false;
                // After adding, focus returns to whichever search input is in use: the text box
                // when _showBillingSearchBox is set, otherwise the grid search cell.
                if (form._showBillingSearchBox)
                {
                    txtSearch.Clear();
                    txtSearch.Focus();
                }
                else
                {
                    form.FocusBillingGridSearchCell(state);
                }
            }

            /// <summary>
            /// Enter on a selected Product follows the same path as a mouse click. Escape closes
            /// the list without adding anything. Any other key keeps the list's default handling.
            /// </summary>
            internal async void Suggestions_KeyDown(object _, KeyEventArgs ev)
            {
                if (ev.KeyCode == Keys.Return && lstSuggestions.SelectedItem is Product item)
                {
                    ev.SuppressKeyPress = true;
                    form._billingProductSearchToken++;
                    await form.AddProductToGridAsync(tab, state, item);
                    lstSuggestions.Visible = false;
                    if (form._showBillingSearchBox)
                    {
                        txtSearch.Clear();
                        txtSearch.Focus();
                    }
                    else
                    {
                        form.FocusBillingGridSearchCell(state);
                    }
                }
                else if (ev.KeyCode == Keys.Escape)
                {
                    ev.SuppressKeyPress = true;
                    form._billingProductSearchToken++;
                    lstSuggestions.Visible = false;
                    if (form._showBillingSearchBox)
                    {
                        txtSearch.Focus();
                    }
                    else
                    {
                        form.FocusBillingGridSearchCell(state);
                    }
                }
            }
        }

        /// <summary>
        /// Holds a cell click's event arguments, the target column name and the owning tab scope,
        /// so BeginEditClickedCell can run later as a delegate.
        /// </summary>
        private sealed class ClickedCellEditScope
        {
            public DataGridViewCellEventArgs e;

            public string clicked;

            public BillTabScope owner;

            public ClickedCellEditScope()
            {
            }

            internal void BeginEditClickedCell()
            {
                // The grid may be disposed, or hold fewer rows than the stored index, by the time
                // this runs, so both are checked first.
                if (!owner.dg.IsDisposed && e.RowIndex < owner.dg.Rows.Count)
                {
                    try
                    {
                        // The cell is made current before it is unlocked and edited. BeginEdit
                        // with selectAll means typing replaces the old value. If the grid refuses
                        // the cell change and throws InvalidOperationException, the edit is
                        // skipped.
                        owner.dg.CurrentCell = owner.dg.Rows[e.RowIndex].Cells[clicked];
                        owner.dg.Rows[e.RowIndex].Cells[clicked].ReadOnly = false;
                        if (!owner.dg.IsCurrentCellInEditMode)
                        {
                            owner.dg.BeginEdit(selectAll: true);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Links the editing TextBox and the row being edited to the owning tab scope for the key
        /// handlers below.
        /// </summary>
        private sealed class EditBoxScope
        {
            public TextBox tb;

            public DataGridViewRow editRow;

            public BillTabScope owner;

            public EditBoxScope()
            {
            }

            internal void SpTrigger_KeyDown(object _, KeyEventArgs ke)
            {
                Keys keyCode = ke.KeyCode;
                // Tab or Enter ends the edit first. ShowSpEditor is then posted, so it opens after
                // the cell has left edit mode.
                if (keyCode == Keys.Tab || keyCode == Keys.Return)
                {
                    ke.Handled = true;
                    ke.SuppressKeyPress = true;
                    owner.dg.EndEdit();
                    owner.form.BeginInvoke(new Action(OpenSpEditor));
                }
            }

            internal void OpenSpEditor()
            {
                // The row comes from the current cell. If there is no current cell, it falls back
                // to the row captured when editing started.
                owner.form.ShowSpEditor(owner.state, owner.tab, owner.dg, owner.dg.CurrentCell?.RowIndex ?? editRow.Index, focusRate: true, selectAllRate: true);
            }

            internal void QtyBox_KeyDown(object _, KeyEventArgs ke)
            {
                // The bill-only handling applies only when the current row is bill-only and the
                // key is Tab or Enter. Other keys on such a row fall through to the arrow-key
                // branch.
                bool billOnlyEnter = owner.dg.CurrentRow != null && BillingForm.IsBillOnlyRow(owner.dg.CurrentRow);
                if (billOnlyEnter)
                {
                    Keys keyCode = ke.KeyCode;
                    billOnlyEnter = keyCode == Keys.Tab || keyCode == Keys.Return;
                }

                if (billOnlyEnter)
                {
                    ke.Handled = true;
                    ke.SuppressKeyPress = true;
                    // CurrentRow cannot be null here, because billOnlyEnter already required it.
                    int rowIndex = owner.dg.CurrentCell?.RowIndex ?? owner.dg.CurrentRow.Index;
                    // Only a positive number parsed in the current culture is written to Qty. For
                    // example, "2.5" in an English culture stores 2.5, while "0" or "-1" leaves
                    // the cell as it was.
                    if (decimal.TryParse(tb.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var qty) && qty > 0m)
                    {
                        owner.dg.Rows[rowIndex].Cells["Qty"].Value = qty;
                    }

                    owner.dg.EndEdit();
                    // The move to the next entry field is posted, so it runs once EndEdit has
                    // finished.
                    owner.form.BeginInvoke(new Action(owner.FocusNextEntryAfterBillOnlyQty));
                }

                else if (ke.KeyCode == Keys.Up || ke.KeyCode == Keys.Down)
                {
                    ke.Handled = true;
                    ke.SuppressKeyPress = true;
                    // Up and Down step the quantity on any row, with a floor of 1. Unparsable text
                    // counts as 1. For example, "2.5" plus Up gives 3.5, "1" plus Down gives
                    // max(1, 0) = 1, and "abc" plus Up gives 2.
                    if (!decimal.TryParse(tb.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var qty))
                    {
                        qty = 1m;
                    }

                    decimal step = ke.KeyCode == Keys.Up ? 1m : -1m;
                    decimal d = Math.Max(1m, qty + step);
                    tb.Text = d.ToString("0.##", CultureInfo.CurrentCulture);
                    tb.SelectAll();
                }
            }
        }

        /// <summary>
        /// Pairs the grid row index with the edit scope whose TextBox holds a bill-only product
        /// name.
        /// </summary>
        private sealed class BillOnlyNameScope
        {
            public int rowIndex;

            public EditBoxScope editScope;

            public BillOnlyNameScope()
            {
            }

            internal void NameBox_KeyDown(object _, KeyEventArgs ke)
            {
                Keys keyCode = ke.KeyCode;
                if (keyCode != Keys.Tab && keyCode != Keys.Return)
                {
                    return;
                }

                ke.Handled = true;
                ke.SuppressKeyPress = true;
                // The trimmed name goes into both ProductName and BaseProductName before EndEdit.
                // Blank input is stored as an empty string.
                string name = editScope.tb.Text.Trim();
                editScope.owner.dg.Rows[rowIndex].Cells["ProductName"].Value = name;
                editScope.owner.dg.Rows[rowIndex].Cells["BaseProductName"].Value = name;
                editScope.owner.dg.EndEdit();
                editScope.owner.form.BeginInvoke(new Action(FocusAfterName));
            }

            /// <summary>
            /// Posted from NameBox_KeyDown, so FocusAfterBillOnlyName runs after the name edit has
            /// been committed.
            /// </summary>
            internal void FocusAfterName()
            {
                editScope.owner.form.FocusAfterBillOnlyName(editScope.owner.state, editScope.owner.dg, rowIndex);
            }
        }

        /// <summary>
        /// Bundles the grid, form, state, tab, suggestion list and host panel used by the grid
        /// event handlers and by GridSearchEditContext.
        /// </summary>
        private sealed class GridEventScope
        {
            public DataGridView dg;

            public BillingForm form;

            public BillingTabState state;

            public TabPage tab;

            public ListBox lstSuggestions;

            public Panel hostPanel;

            public GridEventScope()
            {
            }

            internal void Grid_CellBeginEdit(object _, DataGridViewCellCancelEventArgs e)
            {
                // The double negation means the column name equals "ProductName". That cell can be
                // edited only on the search row or a bill-only row. For example, ProductName on a
                // normal item row is cancelled, while Qty on any row is allowed.
                if (e.RowIndex >= 0 && !(dg.Columns[e.ColumnIndex]?.Name != "ProductName") && !IsBillingSearchRow(dg.Rows[e.RowIndex]) && !IsBillOnlyRow(dg.Rows[e.RowIndex]))
                {
                    e.Cancel = true;
                }
            }

            internal void Grid_EditingControlShowing(object _, DataGridViewEditingControlShowingEventArgs e)
            {
                if (!(e.Control is TextBox textBox))
                {
                    return;
                }

                // DataGridView reuses its editing TextBox across cells. Every handler is therefore
                // detached and Tag cleared first, so handlers never stack up and a non-search cell
                // never keeps the search handlers.
                textBox.TextChanged -= form.GridSearchEdit_TextChanged;
                textBox.KeyDown -= form.GridSearchEdit_KeyDown;
                textBox.KeyUp -= form.GridSearchEdit_KeyUp;
                textBox.PreviewKeyDown -= GridSearchEdit_PreviewKeyDown;
                textBox.Tag = null;
                // Any cell other than the search row's ProductName cell turns off grid search
                // mode, removes the key filter and hides the suggestions.
                if (dg.CurrentCell?.OwningColumn?.Name != "ProductName" || dg.CurrentRow == null || !IsBillingSearchRow(dg.CurrentRow))
                {
                    form._gridSearchEditActive = false;
                    form.UnregisterGridSuggestionKeyFilter();
                    form.HideGridProductSuggestions(state);
                }

                else
                {
                    // The Tag carries this tab's grid, list and panel, so the form-level handlers
                    // know which tab the TextBox belongs to.
                    textBox.Tag = new GridSearchEditContext
                    {
                        Tab = tab,
                        State = state,
                        Suggestions = lstSuggestions,
                        HostPanel = hostPanel,
                        Grid = dg
                    };
                    textBox.PreviewKeyDown += GridSearchEdit_PreviewKeyDown;
                    textBox.TextChanged += form.GridSearchEdit_TextChanged;
                    textBox.KeyDown += form.GridSearchEdit_KeyDown;
                    textBox.KeyUp += form.GridSearchEdit_KeyUp;
                    form._gridSearchEditActive = true;
                    form.RegisterGridSuggestionKeyFilter();
                }
            }

            internal async void Grid_CellEndEdit(object _, DataGridViewCellEventArgs e)
            {
                // Only ProductName edits change search state; edits to other columns return
                // without touching it.
                if (e.ColumnIndex < 0 || dg.Columns[e.ColumnIndex].Name != "ProductName")
                {
                    return;
                }

                form._gridSearchEditActive = false;
                form.UnregisterGridSuggestionKeyFilter();
                // Typed text is committed only when no picking, committing or suppress flag is
                // set, the search box is hidden, and the row is a valid search row.
                if (!(form._gridSuggestionPicking || form._gridSearchCommitting || form._suppressSearchCommit || form._showBillingSearchBox || e.RowIndex < 0 || e.RowIndex >= dg.Rows.Count || !IsBillingSearchRow(dg.Rows[e.RowIndex])))
                {
                    string text = dg.Rows[e.RowIndex].Cells["ProductName"].Value?.ToString()?.Trim() ?? "";
                    if (text.Length > 0)
                    {
                        // The search cell is cleared before the awaits, so the search row is
                        // already empty when the product is added.
                        dg.Rows[e.RowIndex].Cells["ProductName"].Value = "";
                        // Without bill-only products, an exact barcode lookup runs first. A hit
                        // adds that product; a miss adds the text as a typed custom product.
                        if (!form._allowBillOnlyProducts)
                        {
                            Product product = await AppServices.ProductRepository.GetByBarcodeAsync(text);
                            if (product != null)
                            {
                                await form.AddProductToGridAsync(tab, state, product);
                            }
                            else
                            {
                                form.AddTypedCustomProduct(tab, state, text);
                            }
                        }
                        else
                        {
                            await form.AddProductBySearchAwaitable(tab, text, state);
                        }

                        // This path returns early and schedules a refocus of the search cell, so
                        // the hide step below is skipped.
                        form.ScheduleFocusBillingGridSearchCell(state);
                        return;
                    }
                }

                // Hiding is posted, and HideSuggestionsIfIdle checks the flags and the mouse
                // position again when it runs.
                form.BeginInvoke(new Action(HideSuggestionsIfIdle));
            }

            internal void HideSuggestionsIfIdle()
            {
                // The list stays open while a pick or commit is under way, or while the mouse is
                // over the visible list's screen area, so a click on a suggestion is not lost.
                if (form._gridSuggestionPicking || form._gridSearchCommitting || (state.GridSuggestionList is ListBox listBox && listBox.Visible && listBox.RectangleToScreen(listBox.ClientRectangle).Contains(Control.MousePosition)))
                {
                    return;
                }

                form.HideGridProductSuggestions(state);
            }

            /// <summary>
            /// After the user deletes a row, EnsureBillingSearchRow is called on the grid. When the
            /// search box is hidden, focus is then scheduled back to the grid search cell.
            /// </summary>
            internal void Grid_UserDeletedRow(object _, DataGridViewRowEventArgs a)
            {
                form.EnsureBillingSearchRow(dg);
                if (!form._showBillingSearchBox)
                {
                    form.ScheduleFocusBillingGridSearchCell(state);
                }
            }
        }

        /// <summary>
        /// Holds the grid and row index for a deferred focus on the search row's ProductName cell.
        /// </summary>
        private sealed class SearchCellFocusScope
        {
            public DataGridView grid;

            public int rowIndex;

            public SearchCellFocusScope()
            {
            }

            internal void FocusProductNameCell()
            {
                // The steps run in order: focus the grid, unlock the cell, make it current, start
                // editing with all text selected, then select and focus the editing TextBox. Any
                // exception, such as a row index that is no longer in range, stops the sequence
                // quietly.
                try
                {
                    grid.Focus();
                    DataGridViewCell cell = grid.Rows[rowIndex].Cells["ProductName"];
                    cell.ReadOnly = false;
                    grid.CurrentCell = cell;
                    grid.BeginEdit(selectAll: true);
                    if (grid.EditingControl is TextBox textBox)
                    {
                        textBox.SelectAll();
                        textBox.Focus();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
