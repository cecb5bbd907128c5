/*
 * Draws and edits a per-row choice of priced item and an amount inside one DataGridView column.
 * BillingSpColumn holds three per-row delegates that BillingSpCell calls while painting, so each
 * row shows the chosen item's label and the amount as plain text in an inset white box, with no
 * live controls in the rows. BillingSpEditorOverlay is one Panel holding a ComboBox and a TextBox.
 * Open places it over a row's "Sp" cell and fills it from delegates passed in. Commit hands the
 * chosen key and parsed amount to a callback, repaints the cell, hides the overlay and, when
 * asked, raises RequestQtyFocus later in the message loop. GetHostRect and DrawHostChrome give the
 * painted cell and the overlay the same inset geometry.
 */
using System.ComponentModel;
using System.Globalization;

namespace BillingApp.Forms.Controls;

public sealed class SpComboItem
{
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public decimal Price { get; set; }

    /// <summary>
    /// With DisplayName "Retail" and Price 12.5 the label reads "Retail - 12.50" in a culture that
    /// uses a dot as decimal separator; ToString returns it so the ComboBox shows this text.
    /// </summary>
    public string Label => $"{DisplayName} - {Price:N2}";

    public override string ToString() => Label;
}

/// <summary>Grid column: SP (alias) dropdown + Amount shown inside the cell; overlay only while active.</summary>
public sealed class BillingSpColumn : DataGridViewColumn
{
    /// <summary>
    /// GetItems, GetSelectedKey and GetSelectedRate are evaluated on every paint; any left null
    /// makes the cell draw empty text for that part.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<DataGridViewRow, IReadOnlyList<SpComboItem>>? GetItems { get; set; }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<DataGridViewRow, string?>? GetSelectedKey { get; set; }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<DataGridViewRow, decimal>? GetSelectedRate { get; set; }

    public BillingSpColumn()
        : base(new BillingSpCell())
    {
        SortMode = DataGridViewColumnSortMode.NotSortable;
        // ReadOnly stops the grid from starting its own edit in this column; the values are only
        // shown here.
        ReadOnly = true;
        DefaultCellStyle = new DataGridViewCellStyle
        {
            Padding = new Padding(3, 4, 3, 4),
            Alignment = DataGridViewContentAlignment.MiddleLeft,
            BackColor = Color.White,
            SelectionBackColor = Color.FromArgb(230, 240, 255),
        };
    }

    public override DataGridViewCell? CellTemplate
    {
        get => base.CellTemplate;
        // Any template that is not a BillingSpCell, including null, is replaced with a new
        // BillingSpCell so the column always paints through the custom cell.
        set => base.CellTemplate = value is BillingSpCell ? value : new BillingSpCell();
    }
}

public sealed class BillingSpCell : DataGridViewCell
{
    /// <summary>
    /// Same 58 percent split that the overlay uses in LayoutChildren, so the painted text lines up
    /// with the live controls.
    /// </summary>
    private const int ComboWidthRatio = 58; // percent

    public BillingSpCell()
    {
        Style.Padding = new Padding(3, 4, 3, 4);
    }

    public override Type FormattedValueType => typeof(string);

    protected override void Paint(
        Graphics graphics,
        Rectangle clipBounds,
        Rectangle cellBounds,
        int rowIndex,
        DataGridViewElementStates cellState,
        object? value,
        object? formattedValue,
        string? errorText,
        DataGridViewCellStyle cellStyle,
        DataGridViewAdvancedBorderStyle advancedBorderStyle,
        DataGridViewPaintParts paintParts)
    {
        // Without a grid there is no row or font to resolve, so nothing is painted.
        if (DataGridView == null)
            return;

        // Selected cells use the selection colour; odd rows use the grid's alternating colour when
        // one is set; all others use the cell style's back colour.
        using (var bg = new SolidBrush(cellState.HasFlag(DataGridViewElementStates.Selected)
            ? cellStyle.SelectionBackColor
            : rowIndex % 2 == 1 && DataGridView.AlternatingRowsDefaultCellStyle.BackColor != Color.Empty
                ? DataGridView.AlternatingRowsDefaultCellStyle.BackColor
                : cellStyle.BackColor))
        {
            graphics.FillRectangle(bg, cellBounds);
        }

        if ((paintParts & DataGridViewPaintParts.Border) != 0)
            PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);

        var col = OwningColumn as BillingSpColumn;
        var row = DataGridView.Rows[rowIndex];
        var hostRect = BillingSpEditorOverlay.GetHostRect(cellBounds);
        // Cells too small for the inset box keep only the background and border painted above.
        if (hostRect.Width < 48 || hostRect.Height < 16)
            return;

        // Inset so host shadow clears headers/row lines (same for SP and rate).
        BillingSpEditorOverlay.DrawHostChrome(graphics, hostRect);

        // For a 200-pixel-wide cell the host is 192 wide, so comboW = max(48, 192 * 58 / 100) =
        // 111; the item text gets x + 4 with width 107, and the amount starts at x + 111 with
        // width 192 - 111 - 4 = 77.
        var comboW = Math.Max(48, hostRect.Width * ComboWidthRatio / 100);
        var comboRect = new Rectangle(hostRect.X + 4, hostRect.Y, comboW - 4, hostRect.Height);
        var rateRect = new Rectangle(hostRect.X + comboW, hostRect.Y, hostRect.Right - hostRect.X - comboW - 4, hostRect.Height);

        var fg = cellStyle.ForeColor;
        var font = cellStyle.Font ?? DataGridView.Font;

        var comboText = ResolveComboText(col, row);
        var rateText = ResolveRateText(col, row);

        TextRenderer.DrawText(
            graphics,
            comboText,
            font,
            comboRect,
            fg,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        TextRenderer.DrawText(
            graphics,
            rateText,
            font,
            rateRect,
            fg,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        using var chevronBrush = new SolidBrush(Color.FromArgb(90, 95, 105));
        // A small filled triangle 7 pixels wide and 4 high, placed 14 pixels inside the right edge
        // of the item area, imitates a drop-down arrow.
        var cx = hostRect.X + comboW - 14;
        var cy = hostRect.Y + hostRect.Height / 2;
        graphics.FillPolygon(chevronBrush, new[]
        {
            new Point(cx, cy - 2),
            new Point(cx + 7, cy - 2),
            new Point(cx + 3, cy + 2),
        });
    }

    /// <summary>
    /// Returns empty when either delegate is missing or no key is chosen; otherwise the label of
    /// the item whose Key matches exactly, or the raw key if the list has no such item.
    /// </summary>
    private static string ResolveComboText(BillingSpColumn? col, DataGridViewRow row)
    {
        if (col?.GetItems == null || col.GetSelectedKey == null)
            return "";
        var key = col.GetSelectedKey(row);
        if (string.IsNullOrEmpty(key))
            return "";
        var items = col.GetItems(row);
        return items.FirstOrDefault(i => i.Key == key)?.Label ?? key;
    }

    private static string ResolveRateText(BillingSpColumn? col, DataGridViewRow row)
    {
        if (col?.GetSelectedRate == null)
            return "";
        // The amount uses two decimals in the current culture, matching what Open and the combo
        // selection write into the amount box.
        return col.GetSelectedRate(row).ToString("N2", CultureInfo.CurrentCulture);
    }
}

/// <summary>Overlay covering SP + Amount as one host field (white, inset so headers stay visible).</summary>
public sealed class BillingSpEditorOverlay : Panel
{
    /// <summary>
    /// Shared by DrawHostChrome and OnPaintBackground so the painted cell and the overlay have the
    /// same border.
    /// </summary>
    private static readonly Color BorderColor = Color.FromArgb(198, 203, 212);

    private readonly ComboBox _combo;
    private readonly TextBox _rate;
    /// <summary>
    /// Incremented by Open and HideEditor; deferred focus requests capture it and give up if it has
    /// changed, so focus never jumps into an overlay that was hidden or reopened meanwhile.
    /// </summary>
    private int _focusGeneration;
    private DataGridView? _grid;
    private DataGridViewRow? _row;
    /// <summary>
    /// Set while Open fills the controls and while a selection writes the amount, so the combo
    /// handlers ignore changes the code makes itself.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Delegates supplied by Open for the row being edited; CommitInternal uses _getKey and
    /// _commit.
    /// </summary>
    private Func<DataGridViewRow, IReadOnlyList<SpComboItem>>? _getItems;
    private Func<DataGridViewRow, string?>? _getKey;
    private Func<DataGridViewRow, decimal>? _getRate;
    private Action<DataGridViewRow, string, decimal>? _commit;
    private Func<DataGridViewRow, bool>? _canEditRate;

    /// <summary>
    /// Raised with the row index after a commit that should move on to the Qty field; the handler
    /// runs via the grid's BeginInvoke, after the overlay is hidden.
    /// </summary>
    public event Action<int>? RequestQtyFocus;

    /// <summary>True when the cursor is in the amount box; Tab should move to Qty, not focus SP.</summary>
    public bool IsAmountFocused => _rate.Focused;

    /// <summary>Commit amount and move to Qty (Tab from amount box).</summary>
    public void CommitAmountAndMoveToQty() => CommitAndMoveToQty();

    public BillingSpEditorOverlay()
    {
        Visible = false;
        BackColor = Color.White;
        TabStop = false;

        _combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f),
            IntegralHeight = true,
            MaxDropDownItems = 14,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(40, 44, 52),
        };

        _rate = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 10f),
            BackColor = Color.White,
            ForeColor = Color.FromArgb(40, 44, 52),
            TextAlign = HorizontalAlignment.Right,
        };

        Controls.Add(_rate);
        Controls.Add(_combo);

        // Marking Tab and Enter as input keys lets them reach the KeyDown handlers instead of
        // being consumed as dialog navigation.
        _rate.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Tab or Keys.Enter)
                e.IsInputKey = true;
        };
        _combo.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Tab or Keys.Enter)
                e.IsInputKey = true;
        };

        // Choosing an item replaces the amount with that item's Price in two decimals; during Open
        // the _loading guard keeps the stored row amount instead.
        _combo.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || _row == null)
                return;
            if (_combo.SelectedItem is SpComboItem item)
            {
                _loading = true;
                try
                {
                    _rate.Text = item.Price.ToString("N2", CultureInfo.CurrentCulture);
                }
                finally
                {
                    _loading = false;
                }
            }
        };

        // Closing the drop-down moves to the amount box with its text selected, unless the amount
        // is read-only.
        _combo.DropDownClosed += (_, _) =>
        {
            if (_loading || _row == null)
                return;
            FocusRateBox(selectAll: true);
        };

        // Tab or Enter commits and moves to Qty; Escape hides the overlay without calling the
        // commit callback, dropping the edit.
        _rate.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Tab or Keys.Enter)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                CommitAndMoveToQty();
                return;
            }

            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                HideEditor();
            }
        };

        Resize += (_, _) => LayoutChildren();
    }

    /// <summary>
    /// Tab or Enter without Shift is handled here: from the amount box it commits and moves to Qty,
    /// from the combo it moves to the amount box. Shift combinations and all other keys fall
    /// through to the normal handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (!Visible)
            return base.ProcessCmdKey(ref msg, keyData);

        var key = keyData & Keys.KeyCode;
        if ((keyData & Keys.Shift) != 0)
            return base.ProcessCmdKey(ref msg, keyData);

        if (key is not (Keys.Tab or Keys.Enter))
            return base.ProcessCmdKey(ref msg, keyData);

        if (_rate.Focused)
        {
            CommitAndMoveToQty();
            return true;
        }

        if (_combo.Focused)
        {
            FocusRateBox(selectAll: true);
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Compares against the row's current Index, so it stays right if rows were inserted or removed
    /// above it while open.
    /// </summary>
    public bool IsEditingRow(int rowIndex) => Visible && _row is { Index: var i } && i == rowIndex;

    /// <summary>
    /// Open stores the row and delegates, loads the items, and selects the stored key, or the first
    /// item if the key is absent. It sets the amount and whether it is editable, then shows,
    /// positions and focuses the overlay.
    /// </summary>
    public void Open(
        DataGridView grid,
        int rowIndex,
        Func<DataGridViewRow, IReadOnlyList<SpComboItem>> getItems,
        Func<DataGridViewRow, string?> getKey,
        Func<DataGridViewRow, decimal> getRate,
        Action<DataGridViewRow, string, decimal> commit,
        Func<DataGridViewRow, bool> canEditRate,
        bool focusRate = false,
        bool selectAllRate = false)
    {
        // Out-of-range indexes, the grid's new-row placeholder, and grids without an "Sp" column
        // are ignored and leave the overlay as it was.
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
            return;
        var row = grid.Rows[rowIndex];
        if (row.IsNewRow || !grid.Columns.Contains("Sp"))
            return;

        _grid = grid;
        _row = row;
        _getItems = getItems;
        _getKey = getKey;
        _getRate = getRate;
        _commit = commit;
        _canEditRate = canEditRate;

        _loading = true;
        try
        {
            var items = getItems(row);
            _combo.BeginUpdate();
            _combo.Items.Clear();
            foreach (var item in items)
                _combo.Items.Add(item);

            var key = getKey(row) ?? "";
            var idx = -1;
            for (var i = 0; i < _combo.Items.Count; i++)
            {
                if (_combo.Items[i] is SpComboItem c && c.Key == key)
                {
                    idx = i;
                    break;
                }
            }

            // If the stored key is not in the list (for example "x" against three items), the
            // first item is selected; an empty list leaves nothing selected.
            if (idx < 0 && _combo.Items.Count > 0)
                idx = 0;
            if (idx >= 0)
                _combo.SelectedIndex = idx;

            var rate = getRate(row);
            _rate.Text = rate.ToString("N2", CultureInfo.CurrentCulture);
            var canEdit = canEditRate(row);
            // When the amount may not be edited it is read-only and skipped by Tab, and
            // FocusRateBox refuses to focus it.
            _rate.ReadOnly = !canEdit;
            _rate.TabStop = canEdit;
        }
        finally
        {
            _combo.EndUpdate();
            _loading = false;
        }

        // Bumping the generation cancels focus requests queued for a previous opening.
        _focusGeneration++;
        PositionOverCell(grid, rowIndex);
        Visible = true;
        BringToFront();
        // Called directly because setting the same size again may not raise Resize.
        LayoutChildren();

        // The amount is focused only if asked and editable; otherwise focus starts in the combo.
        if (focusRate && !_rate.ReadOnly)
            FocusAmount(selectAllRate);
        else
            _combo.Focus();
    }

    /// <summary>
    /// When the handle exists, focus is posted with BeginInvoke so it lands after the current event
    /// finishes. The generation, visibility and read-only state are checked again when it runs.
    /// </summary>
    public void FocusAmount(bool selectAll)
    {
        if (!Visible || _rate.ReadOnly)
            return;

        var gen = _focusGeneration;
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(() =>
            {
                if (gen != _focusGeneration || !Visible || _rate.ReadOnly || _rate.IsDisposed)
                    return;
                FocusRateBox(selectAll);
            }));
        }
        else
        {
            if (gen != _focusGeneration || !Visible || _rate.ReadOnly || _rate.IsDisposed)
                return;
            FocusRateBox(selectAll);
        }
    }

    public void Reposition()
    {
        if (!Visible || _grid == null || _row == null)
            return;
        // Re-reads the row's Index so the overlay follows the row after scrolling or layout
        // changes.
        PositionOverCell(_grid, _row.Index);
    }

    /// <summary>Save edits without moving focus (row click, grid leave).</summary>
    public void CommitAndHide() => CommitInternal(moveToQty: false);

    private void CommitAndMoveToQty() => CommitInternal(moveToQty: true);

    private void CommitInternal(bool moveToQty)
    {
        // Row index and grid are captured first because HideEditor in the finally block clears
        // _row and _grid.
        var rowIndex = _row?.Index ?? -1;
        var grid = _grid;
        try
        {
            // Returning here also skips the Qty request below, so a hidden overlay neither commits
            // nor moves focus.
            if (!Visible)
                return;

            if (_row is { DataGridView: not null } && _commit != null)
            {
                // The key comes from the selected item, then from the row's stored key, then an
                // empty string.
                var key = (_combo.SelectedItem as SpComboItem)?.Key ?? (_getKey?.Invoke(_row) ?? "");
                var rate = ParseRate(_rate.Text);
                _commit(_row, key, rate);
                // The cell is repainted only if the captured index is still inside the grid's
                // rows, so the new label and amount appear.
                if (grid != null && rowIndex >= 0 && rowIndex < grid.Rows.Count)
                    grid.InvalidateCell(grid.Rows[rowIndex].Cells["Sp"]);
            }
        }
        finally
        {
            // Runs in finally so the overlay hides even if the commit callback throws.
            HideEditor();
        }

        if (moveToQty && rowIndex >= 0 && grid != null)
        {
            // Posted through the grid so the Qty focus happens after the overlay is hidden and the
            // current key message is done.
            grid.BeginInvoke(new Action(() => RequestQtyFocus?.Invoke(rowIndex)));
        }
    }

    private void FocusRateBox(bool selectAll)
    {
        if (_rate.ReadOnly)
            return;
        _rate.Focus();
        if (selectAll)
            _rate.SelectAll();
    }

    /// <summary>
    /// Hides without committing; bumping the generation drops any pending amount focus, and
    /// clearing _row makes the combo handlers and IsEditingRow inactive.
    /// </summary>
    public void HideEditor()
    {
        _focusGeneration++;
        Visible = false;
        _row = null;
        _grid = null;
    }

    /// <summary>Inset SP+amount host rect within the DataGridView cell (avoids grid/header/shadow overlap).</summary>
    internal static Rectangle GetHostRect(Rectangle cellBounds) =>
        Rectangle.Inflate(cellBounds, -4, -5);

    /// <summary>White border box for the combo+amount host; same geometry for editor and grid paint.</summary>
    internal static void DrawHostChrome(Graphics g, Rectangle hostRect)
    {
        // Width - 1 and Height - 1 keep the one-pixel border's right and bottom lines inside the
        // host rectangle.
        using (var bg = new SolidBrush(Color.White))
            g.FillRectangle(bg, hostRect);

        using var pen = new Pen(BorderColor);
        g.DrawRectangle(pen, hostRect.X, hostRect.Y, hostRect.Width - 1, hostRect.Height - 1);
    }

    private void PositionOverCell(DataGridView grid, int rowIndex)
    {
        var colIndex = grid.Columns["Sp"]!.Index;
        // The rectangle is in the grid's client coordinates, so the bounds line up only when the
        // overlay's parent shares that origin. cutOverflow false gives the full cell even when it
        // is partly scrolled out of view.
        var cellRect = grid.GetCellDisplayRectangle(colIndex, rowIndex, cutOverflow: false);
        // The overlay is never smaller than 120 by 30 pixels, even over a narrower or shorter
        // cell.
        SetBounds(cellRect.X, cellRect.Y, Math.Max(cellRect.Width, 120), Math.Max(cellRect.Height, 30));
    }

    private void LayoutChildren()
    {
        if (Width <= 0 || Height <= 0)
            return;

        // For a 200-pixel-wide overlay, comboW = 116; the combo sits at x 2 with width 116 and the
        // amount at x 117 with width max(36, 200 - 116 - 4) = 80.
        var comboW = Math.Max(72, (int)(Width * 0.58));
        _combo.SetBounds(2, 3, comboW, Math.Max(22, Height - 6));
        _rate.SetBounds(comboW + 1, 5, Math.Max(36, Width - comboW - 4), Math.Max(18, Height - 10));
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Paints the same white fill and border as DrawHostChrome, so showing the overlay does not
        // visibly change the cell.
        e.Graphics.FillRectangle(Brushes.White, ClientRectangle);
        using var pen = new Pen(BorderColor);
        var r = ClientRectangle;
        e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
    }

    private static decimal ParseRate(string? text)
    {
        // Grouping is disallowed in the first two tries, so a lone separator is read as a decimal
        // point. In a culture whose decimal mark is a comma, "1.234" fails the current culture and
        // becomes 1.234 under the invariant culture. Later tries allow grouping, so "1,234.50"
        // becomes 1234.50. Null or unparsable text gives 0.
        const NumberStyles noGroups = NumberStyles.Any & ~NumberStyles.AllowThousands;
        if (decimal.TryParse(text, noGroups, CultureInfo.CurrentCulture, out var v))
            return v;
        if (decimal.TryParse(text, noGroups, CultureInfo.InvariantCulture, out v))
            return v;
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out v))
            return v;
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
            return v;
        return 0m;
    }
}
