/*
 * Builds and lays out the payment panel's caption and value labels, draws focus rectangles on
 * panels, styles toolbar buttons, and defines the small nested helper types the billing form uses.
 * Two message filters see key messages before any control does, and route them to the form's
 * hotkey, Alt, Tab and product suggestion handlers only while this form is the active one. The
 * Deferred* classes hold the state for work posted with BeginInvoke, and each ignores any
 * exception thrown when it runs. The snapshot classes hold a bill's lines and settings.
 * BillTabScope keeps one tab's grid and search controls, and its handlers send grid painting,
 * clicks, scrolling and column resizing back to the form.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Reports;
using BillingApp.Security;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        private static readonly Font BillingToolbarFont = new("Segoe UI", 9.5f, FontStyle.Bold);

        /// <summary>
        /// Static colours are shared by every form instance; the two bill-only colours are for the
        /// normal and the selected state of the same row kind.
        /// </summary>
        private static readonly Color BillOnlyRowBack = Color.FromArgb(255, 236, 179);
        private static readonly Color BillOnlyRowSel = Color.FromArgb(255, 214, 120);
        private static readonly Color InvalidPriceRowBack = Color.FromArgb(255, 220, 220);

        /// <summary>
        /// Creates a right-aligned caption and a bold value label that starts at "0.00", adds both
        /// to pnlPayment and returns them as a pair. Both start hidden, so LayoutLblRow gives the
        /// row no space until the value label is made visible.
        /// </summary>
        private (Label cap, Label val) MakeLblPair(string text)
        {
            var caption = new Label
            {
                AutoSize  = false,
                Font      = new Font("Segoe UI", 10f),
                ForeColor = Color.FromArgb(60, 60, 60),
                Text      = text,
                TextAlign = ContentAlignment.MiddleRight,
                Visible   = false
            };
            var value = new Label
            {
                AutoSize  = false,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = BillingScreenTheme.TextDark,
                Text      = "0.00",
                TextAlign = ContentAlignment.MiddleLeft,
                Visible   = false
            };
            pnlPayment.Controls.Add(caption);
            pnlPayment.Controls.Add(value);
            return (caption, value);
        }

        /// <summary>
        /// RadioButton raises CheckedChanged twice when the choice moves, once for the button being
        /// cleared and once for the one being set. Only the set one gets past the second check, so
        /// the work runs once per switch.
        /// </summary>
        private void OnBillLevelGstModeCheckedChanged(object? sender, EventArgs e)
        {
            // Set while code changes the GST controls itself, so those changes do not feed back
            // into the tab state.
            if (_suppressGstUiEvents)
                return;
            if (sender is RadioButton rb && !rb.Checked)
                return;
            // The choice is stored in the current tab's state before the total is recalculated, so
            // the recalculation runs after the state holds the new mode.
            CaptureGstIntoTabState(CurrentTabState);
            if (tabsBilling.SelectedTab != null)
                RecalcTabTotal(tabsBilling.SelectedTab);
        }

        /// <summary>
        /// Places one caption/value row at a.y and moves a.y down by 32, which is the 24-pixel row
        /// plus an 8-pixel gap. For example, y = 40 and contentW = 300 put the caption at (12, 40,
        /// 100, 24) and the value at (112, 40, 200, 24), and y becomes 72. A hidden value skips the
        /// whole row, caption included.
        /// </summary>
        private static void LayoutLblRow(Label? caption, Label? value, ref BillLayoutState a)
        {
            if (value == null || !value.Visible)
                return;
            caption?.SetBounds(12, a.y, 100, 24);
            value.SetBounds(112, a.y, a.contentW - 100, 24);
            a.y += 32;
        }

        /// <summary>
        /// Only draws for a visible control whose direct parent is a.panel. The rectangle grows by
        /// padX and padY on each side, its left and top stop at 0, and its size is capped by the
        /// panel's client size. For example, Left = 3, Width = 50 and padX = 6 give x = 0 and width
        /// = min(clientWidth, 62). Anything 2 pixels or less across is not drawn.
        /// </summary>
        private static void PaintPanelFocusRing(PaintEventArgs e, Control ctrl, PanelOutlinePaintState a, int padX = 6, int padY = 4)
        {
            if (ctrl == null || !ctrl.Visible || ctrl.Parent != a.panel)
                return;
            var r = new Rectangle(
                Math.Max(0, ctrl.Left - padX),
                Math.Max(0, ctrl.Top - padY),
                Math.Min(a.panel.ClientSize.Width - Math.Max(0, ctrl.Left - padX), ctrl.Width + padX * 2),
                Math.Min(a.panel.ClientSize.Height - Math.Max(0, ctrl.Top - padY), ctrl.Height + padY * 2));
            if (r.Width > 2 && r.Height > 2)
                e.Graphics.DrawRectangle(a.pen, r);
        }

        /// <summary>
        /// Unlike PaintPanelFocusRing, this works for a control nested at any depth under a.panel,
        /// because it walks up the parent chain. When a.panel is not an ancestor, nothing is drawn.
        /// </summary>
        private static void PaintScreenFocusRing(PaintEventArgs e, Control ctrl, PanelOutlinePaintState a, int padX = 6, int padY = 5)
        {
            if (ctrl == null || !ctrl.Visible)
                return;
            for (Control? walk = ctrl.Parent; walk != null; walk = walk.Parent)
            {
                if (walk != a.panel)
                    continue;
                // Going through screen coordinates gives the control's bounds in a.panel's client
                // space no matter how many containers lie between them.
                var screen = ctrl.RectangleToScreen(new Rectangle(0, 0, ctrl.Width, ctrl.Height));
                var rect = a.panel.RectangleToClient(screen);
                var expanded = new Rectangle(rect.Left - padX, rect.Top - padY, rect.Width + padX * 2, rect.Height + padY * 2);
                var clip = new Rectangle(0, 0, a.panel.ClientSize.Width, a.panel.ClientSize.Height);
                // Intersect clips the padded rectangle to the panel, so a ring near an edge is cut
                // short instead of being drawn outside.
                expanded.Intersect(clip);
                if (expanded.Width > 2 && expanded.Height > 2)
                    e.Graphics.DrawRectangle(a.pen, expanded);
                return;
            }
        }

        /// <summary>
        /// Turns a button into a text-only toolbar button. A null button is ignored.
        /// UseVisualStyleBackColor is turned off so that a BackColor set on the button is shown
        /// instead of the system style.
        /// </summary>
        internal static void ApplyBillingToolbarStyle(Button? b, string text)
        {
            if (b == null)
                return;
            b.Image = null;
            b.Text = text;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.ForeColor = BillingScreenTheme.PrimaryBlue;
            b.UseVisualStyleBackColor = false;
        }

        /// <summary>Customer dropdown sentinel.</summary>
        private sealed class NoCustomerItem
        {
            private NoCustomerItem()
            {
            }

            /// <summary>
            /// The constructor is private, so this is the only instance, and a list item can be
            /// recognised by reference comparison with it.
            /// </summary>
            public static readonly NoCustomerItem Instance = new();
        }

        /// <summary>Payment mode sentinel.</summary>
        private sealed class NoPaymentModeItem
        {
            private NoPaymentModeItem()
            {
            }

            /// <summary>
            /// The only instance, for the same reason as NoCustomerItem.Instance.
            /// </summary>
            public static readonly NoPaymentModeItem Instance = new();
        }

        /// <summary>
        /// Plain data for one special price choice. The strings default to empty rather than null,
        /// and TypeId may be null.
        /// </summary>
        private class SpecialPriceOption
        {
            public string Key { get; set; } = "";
            public int? TypeId { get; set; }
            public string DisplayName { get; set; } = "";
            public decimal Price { get; set; }
        }

        /// <summary>
        /// While the grid search editor is active, key-down messages go to the billing hotkeys
        /// first and then to the product suggestion list.
        /// </summary>
        private sealed class GridSuggestionKeyMessageFilter : IMessageFilter
        {
            private readonly BillingForm _form;

            public GridSuggestionKeyMessageFilter(BillingForm form) => _form = form;

            /// <summary>
            /// Returning true swallows the message before the focused control sees it. Only
            /// key-down messages are taken, including WM_SYSKEYDOWN, which is sent while Alt is
            /// held. They are taken only while the grid search editor is active and this form is
            /// the active MDI child, or the active form when it has no MDI parent.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                const int WM_KEYDOWN = 0x0100;
                const int WM_SYSKEYDOWN = 0x0104;
                if (m.Msg is not (WM_KEYDOWN or WM_SYSKEYDOWN))
                    return false;
                if (!_form._gridSearchEditActive || _form.IsDisposed)
                    return false;
                if (_form.MdiParent != null)
                {
                    if (_form.MdiParent.ActiveMdiChild != _form)
                        return false;
                }
                else if (!ReferenceEquals(Form.ActiveForm, _form))
                    return false;

                // The virtual-key code is in the low 16 bits of WParam, so the resulting Keys
                // value has no modifier flags.
                var key = (Keys)((int)m.WParam & 0xFFFF);
                // Billing hotkeys are tried before the suggestion list, so a hotkey wins when both
                // would take the same key.
                if (_form.TryHandleBillingHotKey(key))
                    return true;
                return _form.TryProcessGridProductSuggestionKey(key);
            }
        }

        /// <summary>
        /// Application-wide hook for billing shortcuts. Runs while this form is the active
        /// MDI child or active form, or while a dialog it owns is active, regardless of which
        /// control has focus. Alt presses, Tab and the other hotkeys go to the form's handlers.
        /// </summary>
        private sealed class BillingHotKeyMessageFilter : IMessageFilter
        {
            private readonly BillingForm _form;

            public BillingHotKeyMessageFilter(BillingForm form) => _form = form;

            /// <summary>
            /// Key-up messages are taken as well as key-down, because the Alt handling needs both
            /// edges. Without an MDI parent, the form counts as active when it, or a form it owns,
            /// is Form.ActiveForm.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                const int WM_KEYDOWN = 0x0100;
                const int WM_SYSKEYDOWN = 0x0104;
                const int WM_KEYUP = 0x0101;
                const int WM_SYSKEYUP = 0x0105;
                if (m.Msg is not (WM_KEYDOWN or WM_SYSKEYDOWN or WM_KEYUP or WM_SYSKEYUP))
                    return false;
                if (_form.IsDisposed)
                    return false;
                if (_form.MdiParent != null)
                {
                    if (_form.MdiParent.ActiveMdiChild != _form)
                        return false;
                }
                else if (!ReferenceEquals(Form.ActiveForm, _form))
                {
                    // An owned dialog that has focus still counts as this form.
                    if (!ReferenceEquals(Form.ActiveForm?.Owner, _form) &&
                        !ReferenceEquals(Form.ActiveForm, _form))
                        return false;
                }

                var key = (Keys)((int)m.WParam & 0xFFFF);

                bool isKeyUp = m.Msg is WM_KEYUP or WM_SYSKEYUP;
                // Bit 30 of LParam is set on a key-down when the key was already down, which marks
                // an auto-repeat. Every Alt message goes only to the double-Alt handler, and its
                // result decides whether the message is swallowed.
                if (key is Keys.Menu or Keys.LMenu or Keys.RMenu)
                {
                    bool isRepeat = !isKeyUp
                        && (m.LParam.ToInt64() & (1L << 30)) != 0;
                    return _form.TryConsumeDoubleAltForBillOnlyProduct(isKeyUp, isRepeat);
                }

                // Only a key-down of plain Tab is handled here. Shift is read from the live
                // Control.ModifierKeys, because the key code has no modifier bits. The special
                // price amount handler is tried before the bill-only grid handler. If neither
                // takes the key, Tab goes on to the general hotkey handler.
                if (!isKeyUp && key == Keys.Tab && (ModifierKeys & Keys.Shift) == 0)
                {
                    bool repeat = (m.LParam.ToInt64() & (1L << 30)) != 0;
                    if (_form.TryHandleSpAmountTab(repeat))
                        return true;
                    if (_form.TryHandleBillOnlyGridTab(repeat))
                        return true;
                }

                if (!isKeyUp)
                    return _form.TryHandleBillingHotKey(key);

                // Key-ups of keys other than Alt are never swallowed.
                return false;
            }
        }

        /// <summary>
        /// Tab, state, suggestion list, host panel and grid of one billing grid search editor.
        /// </summary>
        private sealed class GridSearchEditContext
        {
            /// <summary>
            /// Init-only, and declared non-null with null!, so every property is expected to be set
            /// in the object initializer.
            /// </summary>
            public TabPage Tab { get; init; } = null!;
            public BillingTabState State { get; init; } = null!;
            public ListBox Suggestions { get; init; } = null!;
            public Panel HostPanel { get; init; } = null!;
            public DataGridView Grid { get; init; } = null!;
        }

        private sealed class HoldBillSnapshot
        {
            /// <summary>
            /// Starts as an empty list, never null. The nullable ids below are null when nothing is
            /// selected.
            /// </summary>
            public List<HoldBillLineSnapshot> Lines { get; set; } = new List<HoldBillLineSnapshot>();
            public int? SelectedCustomerId { get; set; }
            public int? SelectedPaymentModeId { get; set; }
            public bool DiscountIsPercent { get; set; }
            public decimal DiscountPercent { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal PaidInputValue { get; set; }
            public bool IsCredit { get; set; }
            public bool SendPrint { get; set; }
            public bool SendSms { get; set; }
            public bool SendWhatsApp { get; set; }
            public bool DeliveryVanSelected { get; set; }
            public decimal RedeemedPoints { get; set; }
            public decimal RewardDiscountAmount { get; set; }
            public decimal PriorBalanceAtSelection { get; set; }
            public decimal PriorBalanceRepayment { get; set; }
            public int? PriorBalanceLastCustomerId { get; set; }
            public string? GstMode { get; set; }
            public bool UseIgstOnBill { get; set; }
        }

        private sealed class HoldBillLineSnapshot
        {
            /// <summary>
            /// The price fields are nullable so a line can record that no value was set, as
            /// distinct from zero.
            /// </summary>
            public int ProductId { get; set; }
            public decimal Qty { get; set; }
            public decimal? MRP { get; set; }
            public decimal? PurchasePrice { get; set; }
            public string? SpSelector { get; set; }
            public decimal? SpRate { get; set; }
            public string? SpecialPrice { get; set; }
            public bool IsBillOnly { get; set; }
            public string? ProductName { get; set; }
        }

        /// <summary>Makes Tab and Enter reach the control as input keys.</summary>
        private sealed class InputKeyPreview
        {
            /// <summary>
            /// The handlers keep no state, so one shared instance can serve any number of controls.
            /// Setting IsInputKey makes Tab and Enter raise KeyDown on the control instead of
            /// moving focus or pressing the default button.
            /// </summary>
            public static readonly InputKeyPreview Instance = new();

            internal void SearchPreviewKeyDown(object? sender, PreviewKeyDownEventArgs pe)
            {
                if (pe.KeyCode is Keys.Tab or Keys.Enter)
                    pe.IsInputKey = true;
            }

            internal void EditorPreviewKeyDown(object? sender, PreviewKeyDownEventArgs pe)
            {
                if (pe.KeyCode is Keys.Tab or Keys.Enter)
                    pe.IsInputKey = true;
            }
        }

        /// <summary>
        /// BeginInvoke needs a window handle, so the action waits for HandleCreated. The handler
        /// unsubscribes itself first, so it runs at most once, and it posts nothing if the form is
        /// already disposed.
        /// </summary>
        private sealed class BeginInvokeOnHandleCreated
        {
            public BillingForm form = null!;
            public Action action = null!;

            internal void OnHandleCreated(object? sender, EventArgs e)
            {
                form.HandleCreated -= OnHandleCreated;
                if (!form.IsDisposed)
                    form.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Turns off column auto-sizing, either at once through Apply or once the grid's handle
        /// exists. The handler unsubscribes itself, so it runs once.
        /// </summary>
        private sealed class GridAutoSizeReset
        {
            public DataGridView grid = null!;

            internal void Apply()
            {
                if (grid.IsDisposed)
                    return;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            }

            internal void OnHandleCreated(object? sender, EventArgs e)
            {
                grid.HandleCreated -= OnHandleCreated;
                Apply();
            }
        }

        /// <summary>
        /// Focuses the control, then opens any combo box's dropdown except the one named
        /// "cmbCustomer". For a TextBox or NumericUpDown it selects all the text only when
        /// selectAll is set.
        /// </summary>
        private sealed class DeferredControlFocus
        {
            public Control control = null!;
            public bool selectAll;

            internal void Run()
            {
                try
                {
                    control.Focus();
                    switch (control)
                    {
                        case ComboBox combo:
                            if (combo.Name != "cmbCustomer")
                                combo.DroppedDown = true;
                            break;
                        case TextBox textBox:
                            if (selectAll)
                                textBox.SelectAll();
                            break;
                        case NumericUpDown upDown:
                            if (selectAll)
                                upDown.Select(0, upDown.Text.Length);
                            break;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The grid gets focus before the editor opens. The tab passed in is whichever tab is
        /// selected when this runs, not one stored with the request.
        /// </summary>
        private sealed class DeferredSpEditorOpen
        {
            public DataGridView grid = null!;
            public BillingForm form = null!;
            public BillingTabState state = null!;
            public int rowIndex;

            internal void Open()
            {
                try
                {
                    grid.Focus();
                    form.ShowSpEditor(state, form.tabsBilling.SelectedTab, grid, rowIndex, true, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Clears ReadOnly on the row's Qty cell, makes it the current cell and starts editing
        /// unless an edit is already open. With selectAll, the text is selected now and again in a
        /// second posted call. That second call first checks that the grid is alive and that a Qty
        /// cell is still being edited. A row index out of range throws and is ignored.
        /// </summary>
        private sealed class DeferredQtyCellEdit
        {
            public DataGridView grid = null!;
            public int rowIndex;
            public bool selectAll;

            internal void Run()
            {
                try
                {
                    grid.Focus();
                    var qtyCell = grid.Rows[rowIndex].Cells["Qty"];
                    qtyCell.ReadOnly = false;
                    grid.CurrentCell = qtyCell;
                    if (!grid.IsCurrentCellInEditMode)
                        grid.BeginEdit(true);
                    if (selectAll && grid.EditingControl is TextBox editor)
                    {
                        editor.Focus();
                        editor.SelectAll();
                        grid.BeginInvoke(new Action(() =>
                        {
                            if (grid.IsDisposed || grid.EditingControl is not TextBox current)
                                return;
                            if (grid.CurrentCell?.OwningColumn?.Name != "Qty")
                                return;
                            current.Focus();
                            current.SelectAll();
                        }));
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Scrolls down at most one row, so it only reveals a row just below the visible window.
        /// For example, with 8 rows shown from index 10, the last shown is 17; row 18 sets the
        /// first shown row to min(11, Rows.Count - 8). The row is then selected, and the current
        /// cell becomes the ProductName cell, or column 0 when that column is missing.
        /// </summary>
        private sealed class DeferredRowReveal
        {
            public DataGridView grid = null!;
            public int rowIndex;

            internal void Run()
            {
                try
                {
                    int firstShown = grid.FirstDisplayedScrollingRowIndex;
                    if (firstShown < 0)
                        firstShown = 0;
                    // Passing true counts a partly visible row, and the count is kept at least 1
                    // so lastShown is never before firstShown.
                    int shownCount = grid.DisplayedRowCount(true);
                    if (shownCount <= 0)
                        shownCount = 1;
                    int lastShown = firstShown + shownCount - 1;
                    if (rowIndex > lastShown)
                    {
                        int maxFirst = Math.Max(0, grid.Rows.Count - shownCount);
                        grid.FirstDisplayedScrollingRowIndex = Math.Min(firstShown + 1, maxFirst);
                    }
                    grid.ClearSelection();
                    grid.Rows[rowIndex].Selected = true;
                    int nameCol = grid.Columns["ProductName"]?.Index ?? 0;
                    if (nameCol >= 0 && nameCol < grid.Columns.Count)
                        grid.CurrentCell = grid.Rows[rowIndex].Cells[nameCol];
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The outline is a rounded rectangle with radius 8, drawn one pixel inside the right and
        /// bottom edges so it is not clipped. A click runs customClick when one is set; otherwise
        /// it sends hotKey through the same path as a real key press.
        /// </summary>
        private sealed class ShortcutChip
        {
            public Panel chip = null!;
            public Action? customClick;
            public BillingForm form = null!;
            public Keys hotKey;

            internal void OnChipPaint(object? sender, PaintEventArgs e)
            {
                using var path = RoundedRect(new RectangleF(0f, 0f, Math.Max(1, chip.Width - 1), Math.Max(1, chip.Height - 1)), 8f);
                using var pen = new Pen(Color.FromArgb(200, 218, 235), 1.2f);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.DrawPath(pen, path);
            }

            internal void OnChipClick(object? sender, EventArgs e)
            {
                if (customClick != null)
                {
                    customClick();
                    return;
                }
                form.TryHandleBillingHotKey(hotKey);
            }
        }

        /// <summary>
        /// Tick parity picks the colours. Starting from 0, the badge is lit on counts 0, 2 and 4
        /// and normal on 1, 3 and 5, which gives three flashes. At 6 the colours are restored, the
        /// timer is stopped and disposed, and the badge is removed from the form's timer map. A
        /// disposed badge ends the cycle early in the same way.
        /// </summary>
        private sealed class ShortcutBadgeBlink
        {
            public Label badge = null!;
            public System.Windows.Forms.Timer timer = null!;
            public BillingForm form = null!;
            public int flashes;
            public Color normalBack;
            public Color normalFore;

            internal void OnTick(object? sender, EventArgs e)
            {
                if (badge.IsDisposed)
                {
                    timer.Stop();
                    timer.Dispose();
                    form._shortcutBlinkTimers.Remove(badge);
                    return;
                }
                bool lit = flashes % 2 == 0;
                badge.BackColor = lit ? Color.FromArgb(255, 230, 70) : normalBack;
                badge.ForeColor = lit ? Color.FromArgb(40, 30, 0) : normalFore;
                flashes++;
                if (flashes >= 6)
                {
                    badge.BackColor = normalBack;
                    badge.ForeColor = normalFore;
                    timer.Stop();
                    timer.Dispose();
                    form._shortcutBlinkTimers.Remove(badge);
                }
            }
        }

        /// <summary>
        /// Puts the checkbox in the button's top-right corner with a 3-pixel margin. For example,
        /// client width 120 and checkbox width 16 give Left = 101. Left stops at 0 on a narrow
        /// button. The position is recomputed on layout of either control.
        /// </summary>
        private sealed class CornerCheckBoxPlacement
        {
            public CheckBox chk = null!;
            public Button button = null!;

            internal void Place()
            {
                chk.Left = Math.Max(0, button.ClientSize.Width - chk.Width - 3);
                chk.Top = 3;
            }

            internal void OnButtonLayout(object? sender, EventArgs e) => Place();

            internal void OnCheckBoxLayout(object? sender, EventArgs e) => Place();
        }

        /// <summary>
        /// Width changes are ignored while the form applies a column layout, or within 800 ms of
        /// the last time one was applied (timed with UtcNow). Later changes are captured from the
        /// grid before a save is scheduled.
        /// </summary>
        private sealed class GridColumnWidthCapture
        {
            public BillingForm form = null!;
            public DataGridView grid = null!;

            internal void CaptureWidths()
            {
                if (form._applyingBillingGridColumnLayout || grid.IsDisposed)
                    return;
                if ((DateTime.UtcNow - form._billingColLayoutAppliedUtc).TotalMilliseconds < 800d)
                    return;
                form.CaptureBillingGridColumnWidthsFromGrid(grid);
                form.ScheduleBillingGridColumnWidthsSave();
            }
        }

        private sealed partial class BillTabScope
        {
            /// <summary>
            /// One billing tab's grid, state and search controls; the creator assigns the fields,
            /// and the handlers below read them.
            /// </summary>
            public DataGridView dg = null!;
            public BillingForm form = null!;
            public BillingTabState state = null!;
            public TabPage tab = null!;
            public TextBox? qtyEditHook;
            public KeyEventHandler? qtyEditKeyDown;
            public Panel txtSearchHost = null!;
            public TextBox txtSearch = null!;
            public ListBox lstSuggestions = null!;
            public Font suggestionListFont = null!;
            public Panel searchPnl = null!;
            public Button btnAddSearch = null!;

            /// <summary>
            /// Skips the row-header column. In data rows, ProductName and Act cells are painted by
            /// custom code. For the last visible column, header row included, the cell is painted
            /// normally if nobody handled it. A right border is then drawn in the grid-line colour
            /// on top of it.
            /// </summary>
            internal void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.ColumnIndex < 0 || e.Graphics == null)
                    return;
                if (e.RowIndex >= 0)
                {
                    string columnName = dg.Columns[e.ColumnIndex].Name;
                    if (columnName == "ProductName")
                        form.PaintProductNameCell(dg, e);
                    else if (columnName == "Act")
                        PaintBillingActCell(dg, e);
                }
                var lastColumn = LastVisibleBillingColumn(dg);
                if (lastColumn == null || lastColumn.Index != e.ColumnIndex)
                    return;
                if (!e.Handled)
                {
                    e.Paint(e.CellBounds, DataGridViewPaintParts.All);
                    e.Handled = true;
                }
                var bounds = e.CellBounds;
                using var pen = new Pen(BillingScreenTheme.GridLine);
                e.Graphics.DrawLine(pen, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom - 1);
            }

            /// <summary>
            /// The bill-only test checks bounds, so an out-of-range index takes the Qty path.
            /// Ending the edit first commits the typed value before focus moves.
            /// _billOnlyTabFocusPending is set before the posted move and cleared in a further
            /// posted call, so it stays set until messages queued by the move have been handled.
            /// </summary>
            internal void FocusAfterTab(int rowIndex)
            {
                bool billOnly = rowIndex >= 0 && rowIndex < dg.Rows.Count && IsBillOnlyRow(dg.Rows[rowIndex]);
                if (billOnly)
                    form._billOnlyTabFocusPending = true;
                try
                {
                    if (dg.IsCurrentCellInEditMode)
                        dg.EndEdit();
                }
                catch
                {
                }
                dg.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (billOnly)
                        {
                            FocusAfterBillOnlySp(dg, rowIndex);
                            return;
                        }
                        FocusGridQtyCell(dg, rowIndex, false);
                    }
                    finally
                    {
                        if (billOnly)
                            dg.BeginInvoke(new Action(() => form._billOnlyTabFocusPending = false));
                    }
                }));
            }

            /// <summary>
            /// A click in the Sp column opens the special price editor. A click in a custom column
            /// opens that cell for editing, except in the search row. The posted call checks again
            /// that the grid and row still exist, because the rows may change before it runs. Only
            /// InvalidOperationException is ignored there.
            /// </summary>
            internal void OnCellClick(object? sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                    return;
                string clicked = dg.Columns[e.ColumnIndex].Name;
                if (clicked == "Sp")
                {
                    form.ShowSpEditor(state, tab, dg, e.RowIndex, false, false);
                    return;
                }
                if (!BillingCustomColumns.IsCustom(clicked) || IsBillingSearchRow(dg.Rows[e.RowIndex]))
                    return;
                dg.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly = false;
                dg.BeginInvoke(new Action(() =>
                {
                    if (dg.IsDisposed || e.RowIndex >= dg.Rows.Count)
                        return;
                    try
                    {
                        dg.CurrentCell = dg.Rows[e.RowIndex].Cells[clicked];
                        dg.Rows[e.RowIndex].Cells[clicked].ReadOnly = false;
                        if (!dg.IsCurrentCellInEditMode)
                            dg.BeginEdit(true);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }));
            }

            /// <summary>
            /// On scroll the special price editor is hidden rather than moved. A layout change or
            /// column resize repositions it, and a resize is also passed on to the form's width
            /// handling.
            /// </summary>
            internal void OnGridScroll(object? sender, ScrollEventArgs e)
            {
                if (state.SpEditor?.Visible ?? false)
                    form.HideSpEditor(state, tab);
            }

            internal void OnGridLayoutChanged(object? sender, EventArgs e)
            {
                state.SpEditor?.Reposition();
            }

            internal void OnColumnWidthChanged(object? sender, DataGridViewColumnEventArgs e)
            {
                state.SpEditor?.Reposition();
                form.OnBillingGridColumnResizedByUser(dg);
            }
        }
    }
}
