/*
 * Records milk packet deliveries made against a customer's issued coupons, and lists, edits and
 * deletes them. The customer combo drives the coupon combo: picking a customer reloads that
 * customer's coupons, and picking a coupon looks up its type and product to fill the price and the
 * product label. Clicking a grid row loads that delivery back into the entry controls and, through
 * _editingDeliveryId, turns Save into an update. Save, Clear and Delete reset the editor, and Save
 * and Delete also reload the grid. The shared _suppressHandlers flag, together with detaching the
 * coupon handler, keeps these reactions from firing while the code itself repopulates selections.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Forms
{
    /// <summary>Milk packets delivered against an issued MilkCoupon; price auto-filled from the coupon type.</summary>
    public class MilkCouponDeliveryForm : Form
    {
        /// <summary>
        /// Entry controls on the top panel; price and product are refilled from the coupon's type,
        /// and a clicked grid row loads into all of them for editing.
        /// </summary>
        private readonly ComboBox _cmbCustomer;
        private readonly ComboBox _cmbCoupon;
        private readonly DateTimePicker _dtDelivery;
        private readonly NumericUpDown _numPrice;
        private readonly Label _lblProduct;
        private readonly Button _btnSave;
        /// <summary>
        /// Filter inputs for LoadGridAsync's date range and free-text search; the selected customer
        /// in the entry panel also filters the grid.
        /// </summary>
        private readonly DateTimePicker _dtFilterFrom;
        private readonly DateTimePicker _dtFilterTo;
        private readonly TextBox _txtSearch;
        private readonly DataGridView _dg;

        /// <summary>
        /// Null means Save creates a new delivery; a clicked grid row sets it so SaveAsync updates
        /// that delivery instead, and ClearEntry resets it.
        /// </summary>
        private int? _editingDeliveryId;
        /// <summary>
        /// Coupons of the currently selected customer, rebuilt by ReloadCouponsForCustomerAsync;
        /// the coupon combo binds to CouponVm wrappers around these objects.
        /// </summary>
        private List<MilkCoupon> _couponsForCustomer = new();
        /// <summary>Suppresses the combo change handlers while selections are being repopulated.</summary>
        private bool _suppressHandlers;

        public MilkCouponDeliveryForm()
        {
            Text = "Coupon deliveries";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 1120;
            Height = 760;
            UITheme.ApplyForm(this);

            // Three rows: a fixed 210-pixel entry panel, a 52-pixel filter strip, and the grid
            // taking all remaining height.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 210F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var entry = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 4,
                Padding = new Padding(14, 10, 14, 8),
                BackColor = UITheme.PanelBackColor
            };
            // Caption columns have fixed widths and input columns split the rest 45:55; four
            // 42-pixel rows take 168 pixels, plus 18 of vertical padding makes 186, inside the
            // 210-pixel root row.
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168F));
            entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            for (var i = 0; i < 4; i++)
            {
                entry.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            }

            var lblCust = Lbl("Customer:");
            var lblCoup = Lbl("Issued coupon:");
            _cmbCustomer = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(4, 4, 12, 4)
            };
            // Changing customer rebuilds the coupon list and then applies the first coupon's
            // defaults; this is skipped while code sets the customer itself, as when a grid row is
            // loaded.
            _cmbCustomer.SelectedIndexChanged += async (_, __) =>
            {
                if (_suppressHandlers)
                {
                    return;
                }

                await ReloadCouponsForCustomerAsync();
            };

            _cmbCoupon = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(4, 4, 8, 4)
            };
            // Attached as a named method rather than a lambda so it can be detached and reattached
            // around programmatic coupon selection.
            _cmbCoupon.SelectedIndexChanged += CouponCombo_SelectedIndexChanged;

            entry.Controls.Add(lblCust, 0, 0);
            entry.Controls.Add(_cmbCustomer, 1, 0);
            entry.Controls.Add(lblCoup, 2, 0);
            entry.Controls.Add(_cmbCoupon, 3, 0);

            var lblDate = Lbl("Delivery date:");
            var lblPrice = Lbl("Price charged:");
            _dtDelivery = new DateTimePicker
            {
                Dock = DockStyle.Fill,
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Today,
                Margin = new Padding(4, 4, 24, 4)
            };
            // The range is 0 to 999999 with two decimals; assigning a value outside that range
            // throws, so both type prices and stored prices must fit it.
            _numPrice = new NumericUpDown
            {
                Dock = DockStyle.Left,
                Width = 140,
                DecimalPlaces = 2,
                Minimum = 0,
                Maximum = 999999,
                ThousandsSeparator = true,
                Margin = new Padding(4, 4, 8, 4)
            };

            entry.Controls.Add(lblDate, 0, 1);
            entry.Controls.Add(_dtDelivery, 1, 1);
            entry.Controls.Add(lblPrice, 2, 1);
            entry.Controls.Add(_numPrice, 3, 1);

            var lblProdHead = Lbl("Product (from type):");
            // Display only; SaveAsync takes the product from the coupon type, not from this label.
            _lblProduct = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Segoe UI", 10F),
                Text = "—",
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(4, 8, 8, 4)
            };
            entry.Controls.Add(lblProdHead, 0, 2);
            entry.Controls.Add(_lblProduct, 1, 2);
            // Spans the remaining three columns so long product names are not cut at the first
            // input column.
            entry.SetColumnSpan(_lblProduct, 3);

            var btnRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                Dock = DockStyle.Fill,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };

            _btnSave = new Button { Text = "Save delivery", Width = 160, Height = 36 };
            var btnClear = new Button { Text = "Clear", Width = 120, Height = 36 };
            var btnDelete = new Button { Text = "Delete selected", Width = 160, Height = 36 };
            var btnRefresh = new Button { Text = "Refresh grid", Width = 140, Height = 36 };
            UITheme.ApplyPrimaryButton(_btnSave);
            UITheme.ApplyStandardButton(btnClear);
            UITheme.ApplyDangerButton(btnDelete);
            UITheme.ApplyStandardButton(btnRefresh);

            _btnSave.Click += async (_, __) => await SaveAsync();
            // Clear keeps the chosen customer and coupon; it only leaves edit mode, resets the
            // date and reapplies the coupon's price.
            btnClear.Click += (_, __) => ClearEntry();
            btnDelete.Click += async (_, __) => await DeleteSelectedAsync();
            btnRefresh.Click += async (_, __) => await LoadGridAsync();

            btnRow.Controls.AddRange(new Control[] { _btnSave, btnClear, btnDelete, btnRefresh });
            entry.Controls.Add(btnRow, 0, 3);
            entry.SetColumnSpan(btnRow, 4);

            root.Controls.Add(entry, 0, 0);

            var filterPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 7,
                RowCount = 1,
                Padding = new Padding(8, 6, 8, 6),
                BackColor = UITheme.FormBackColor
            };
            // The fixed columns add up to 842 pixels (56+192+48+192+118+236); the search button
            // column takes whatever width is left.
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 192F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 192F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 236F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            filterPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));

            var fromL = Lbl("From:");
            var toL = Lbl("To:");
            var searchL = Lbl("Search:");
            _dtFilterFrom = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Margin = new Padding(4, 4, 12, 4) };
            _dtFilterTo = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Margin = new Padding(4, 4, 12, 4) };
            _txtSearch = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(4, 4, 8, 4) };
            var searchBtn = new Button { Text = "Search", Width = 100, Height = 32, Margin = new Padding(4, 2, 0, 0) };
            UITheme.ApplyPrimaryButton(searchBtn);
            // Search just reloads the grid with the current filters and customer; there is no
            // separate query state.
            searchBtn.Click += async (_, __) => await LoadGridAsync();

            filterPanel.Controls.Add(fromL, 0, 0);
            filterPanel.Controls.Add(_dtFilterFrom, 1, 0);
            filterPanel.Controls.Add(toL, 2, 0);
            filterPanel.Controls.Add(_dtFilterTo, 3, 0);
            filterPanel.Controls.Add(searchL, 4, 0);
            filterPanel.Controls.Add(_txtSearch, 5, 0);
            filterPanel.Controls.Add(searchBtn, 6, 0);
            root.Controls.Add(filterPanel, 0, 1);

            // Read-only with single full-row selection; columns are defined by hand, so only the
            // listed MilkCouponDeliveryListRow properties appear.
            _dg = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White
            };
            SetupDeliveryGridColumns();
            // Selecting a row loads it into the editor; LoadGridAsync suppresses this while it
            // rebinds.
            _dg.SelectionChanged += async (_, __) => await OnGridSelectionChangedAsync();

            root.Controls.Add(_dg, 0, 2);
            Controls.Add(root);

            // Filters default to the last month up to today. Customers must be bound with
            // ValueMember set before coupons reload, because ReloadCouponsForCustomerAsync reads
            // the customer id from SelectedValue. The grid loads last so its customer filter sees
            // that selection.
            Load += async (_, __) =>
            {
                WindowState = FormWindowState.Maximized;
                _dtFilterFrom.Value = DateTime.Today.AddMonths(-1);
                _dtFilterTo.Value = DateTime.Today;

                var customers = await AppServices.CustomerRepository.GetAllAsync();
                _cmbCustomer.DataSource = customers;
                _cmbCustomer.DisplayMember = nameof(Customer.DisplayName);
                _cmbCustomer.ValueMember = nameof(Customer.CustomerId);

                await ReloadCouponsForCustomerAsync();
                await LoadGridAsync();
            };

            ManagementScreenTheme.Apply(this);
        }

        /// <summary>
        /// Builds a bold, right-aligned caption that fills its cell, so each caption sits flush
        /// against the input to its right.
        /// </summary>
        private static Label Lbl(string text)
        {
            return new Label
            {
                Text = text,
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(55, 55, 55),
                Margin = new Padding(0, 6, 8, 0)
            };
        }

        /// <summary>
        /// Returns a fresh style on each call; N2 shows two decimals with group separators,
        /// matching _numPrice.
        /// </summary>
        private static DataGridViewCellStyle MoneyStyle()
        {
            return new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N2" };
        }

        /// <summary>
        /// nameof ties each DataPropertyName to a MilkCouponDeliveryListRow property, so renaming
        /// one is caught at compile time. FillWeight values share the width in proportion, with
        /// MinimumWidth as a floor.
        /// </summary>
        private void SetupDeliveryGridColumns()
        {
            _dg.Columns.Clear();
            _dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Delivery #",
                DataPropertyName = nameof(MilkCouponDeliveryListRow.DeliveryId),
                FillWeight = 70,
                MinimumWidth = 60
            });
            _dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Customer",
                DataPropertyName = nameof(MilkCouponDeliveryListRow.CustomerName),
                FillWeight = 120,
                MinimumWidth = 100
            });
            _dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Coupon scheme",
                DataPropertyName = nameof(MilkCouponDeliveryListRow.CouponTypeName),
                FillWeight = 110,
                MinimumWidth = 90
            });
            _dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Coupon #",
                DataPropertyName = nameof(MilkCouponDeliveryListRow.CouponId),
                FillWeight = 65,
                MinimumWidth = 55
            });
            // "d" shows the short date only; the Recorded on column uses "g", the date plus short
            // time.
            _dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Delivery date",
                DataPropertyName = nameof(MilkCouponDeliveryListRow.DeliveryDate),
                FillWeight = 95,
                MinimumWidth = 85,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "d" }
            });
            _dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Product",
                DataPropertyName = nameof(MilkCouponDeliveryListRow.ProductName),
                FillWeight = 130,
                MinimumWidth = 100
            });
            _dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Price charged",
                DataPropertyName = nameof(MilkCouponDeliveryListRow.PriceCharged),
                FillWeight = 85,
                MinimumWidth = 75,
                DefaultCellStyle = MoneyStyle()
            });
            _dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Recorded on",
                DataPropertyName = nameof(MilkCouponDeliveryListRow.CreatedDate),
                FillWeight = 100,
                MinimumWidth = 90,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "g" }
            });
        }

        /// <summary>
        /// Rebuilds the coupon combo for the selected customer and, unless told not to, fills price
        /// and product from the first coupon's type. The combo and list are emptied first, so with
        /// no customer the combo stays empty and the method returns without touching price or
        /// product.
        /// </summary>
        private async Task ReloadCouponsForCustomerAsync(bool applyDefaultsAfter = true)
        {
            _cmbCoupon.DataSource = null;
            _couponsForCustomer.Clear();
            // SelectedValue is not an int when no customer is selected, or before ValueMember is
            // set.
            if (_cmbCustomer.SelectedValue is not int customerId)
            {
                return;
            }

            _couponsForCustomer = await AppServices.MilkCouponRepository.GetAllByCustomerIdAsync(customerId);
            // Binding the list and selecting index 0 can raise the coupon handler, each time doing
            // its own type and product lookups; the flag and the detached handler leave that work
            // to the one explicit call below.
            _suppressHandlers = true;
            try
            {
                _cmbCoupon.SelectedIndexChanged -= CouponCombo_SelectedIndexChanged;
                _cmbCoupon.DisplayMember = nameof(CouponVm.Display);
                _cmbCoupon.DataSource = _couponsForCustomer.Select(c => new CouponVm(c)).ToList();
                if (_cmbCoupon.Items.Count > 0)
                {
                    _cmbCoupon.SelectedIndex = 0;
                }
            }
            finally
            {
                // Runs even if binding throws, so the handler is never left detached and the flag
                // never stuck on; it also sets the flag back to false for a caller that had set
                // it.
                _cmbCoupon.SelectedIndexChanged += CouponCombo_SelectedIndexChanged;
                _suppressHandlers = false;
            }

            // OnGridSelectionChangedAsync passes false so the price stored on the row is not
            // replaced by the type's current price.
            if (applyDefaultsAfter)
            {
                await ApplyCouponDefaultsAsync();
            }
        }

        /// <summary>
        /// async void is required by the event signature; this handler just reruns the defaults for
        /// the newly picked coupon.
        /// </summary>
        private async void CouponCombo_SelectedIndexChanged(object? sender, EventArgs e)
        {
            await ApplyCouponDefaultsAsync();
        }

        /// <summary>
        /// Looks up the selected coupon's type and then that type's milk product, and shows the
        /// type's per-packet price and the product. It returns at once while handlers are
        /// suppressed.
        /// </summary>
        private async Task ApplyCouponDefaultsAsync()
        {
            if (_suppressHandlers)
            {
                return;
            }

            // With no coupon selected only the label resets; the price keeps its last value.
            if (_cmbCoupon.SelectedItem is not CouponVm vm)
            {
                _lblProduct.Text = "—";
                return;
            }

            var type = await AppServices.MilkCouponTypeRepository.GetByIdAsync(vm.Coupon.CouponTypeId);
            // The product is looked up only when the type exists.
            var product = type == null ? null : await AppServices.ProductRepository.GetByIdAsync(type.MilkProductId);

            // A missing type sets the price to 0. The label shows the product name followed by
            // "(ID n)"; if the product is missing it shows "Product ID n", and with no type
            // "Product ID 0".
            _numPrice.Value = type?.MilkPricePerPacket ?? 0m;
            _lblProduct.Text = product == null ? $"Product ID {type?.MilkProductId ?? 0}" : $"{product.ProductName} (ID {product.ProductId})";
        }

        /// <summary>
        /// Leaves edit mode and resets the date but keeps customer and coupon selected, so several
        /// deliveries for one coupon need only a date change. The returned task is discarded, so
        /// this returns before the lookups finish.
        /// </summary>
        private void ClearEntry()
        {
            _editingDeliveryId = null;
            _dtDelivery.Value = DateTime.Today;
            _btnSave.Text = "Save delivery";
            _ = ApplyCouponDefaultsAsync();
        }

        private async Task OnGridSelectionChangedAsync()
        {
            // Ignores selection changes raised while the grid rebinds, and cases with no current
            // bound row.
            if (_suppressHandlers || _dg.CurrentRow?.DataBoundItem is not MilkCouponDeliveryListRow row)
            {
                return;
            }

            // Set first so the editor is in update mode for this delivery, whatever the later
            // steps do.
            _editingDeliveryId = row.DeliveryId;
            _suppressHandlers = true;
            try
            {
                // With the flag set the customer handler skips, so the coupon list is rebuilt
                // once, explicitly, without the type defaults.
                _cmbCustomer.SelectedValue = row.CustomerId;
                await ReloadCouponsForCustomerAsync(applyDefaultsAfter: false);
                // Detached again because selecting the matching coupon would otherwise rerun the
                // defaults; if the coupon is not in the customer's list, the first coupon from the
                // reload stays selected.
                _cmbCoupon.SelectedIndexChanged -= CouponCombo_SelectedIndexChanged;
                try
                {
                    for (var i = 0; i < _cmbCoupon.Items.Count; i++)
                    {
                        if (_cmbCoupon.Items[i] is CouponVm vm && vm.Coupon.CouponId == row.CouponId)
                        {
                            _cmbCoupon.SelectedIndex = i;
                            break;
                        }
                    }
                }
                finally
                {
                    _cmbCoupon.SelectedIndexChanged += CouponCombo_SelectedIndexChanged;
                }

                // These values come from the grid row, so price and product show what was stored,
                // not the type's current values.
                _dtDelivery.Value = row.DeliveryDate;
                _numPrice.Value = row.PriceCharged;
                _lblProduct.Text = string.IsNullOrWhiteSpace(row.ProductName) ? "—" : row.ProductName;
                _btnSave.Text = "Update delivery";
            }
            finally
            {
                _suppressHandlers = false;
            }
        }

        /// <summary>
        /// Inserts a new delivery or updates the one loaded from the grid, depending on
        /// _editingDeliveryId. The product comes from the coupon's type at save time. Failed checks
        /// show a warning and leave the entry as it is.
        /// </summary>
        private async Task SaveAsync()
        {
            if (!PermissionService.EnsureCanWrite("Coupons", this))
            {
                return;
            }

            if (_cmbCoupon.SelectedItem is not CouponVm vm)
            {
                MessageBox.Show("Select an issued coupon.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Fetched again rather than read from the label, so the stored product id comes from
            // the type.
            var type = await AppServices.MilkCouponTypeRepository.GetByIdAsync(vm.Coupon.CouponTypeId);
            if (type == null)
            {
                MessageBox.Show("Coupon type not found.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The date is cut to midnight, and the duplicate check uses that value; CreatedDate is
            // stamped with the current time on updates too.
            var delivery = new MilkCouponDelivery
            {
                DeliveryId = _editingDeliveryId ?? 0,
                CouponId = vm.Coupon.CouponId,
                DeliveryDate = _dtDelivery.Value.Date,
                MilkProductId = type.MilkProductId,
                PriceCharged = _numPrice.Value,
                CreatedDate = DateTime.Now
            };

            // Only new deliveries are checked, allowing one delivery per coupon per date; an
            // update that moves a delivery onto a date already used is not checked here.
            if (_editingDeliveryId == null)
            {
                if (await AppServices.MilkCouponDeliveryRepository.DeliveryExistsAsync(delivery.CouponId, delivery.DeliveryDate))
                {
                    MessageBox.Show("A delivery for this coupon on that date already exists.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                await AppServices.MilkCouponDeliveryRepository.InsertDeliveryAsync(delivery);
                MessageBox.Show("Delivery saved.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                delivery.DeliveryId = _editingDeliveryId.Value;
                await AppServices.MilkCouponDeliveryRepository.UpdateDeliveryAsync(delivery);
                MessageBox.Show("Delivery updated.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            ClearEntry();
            await LoadGridAsync();
        }

        /// <summary>
        /// Deletes the row currently selected in the grid after a Yes/No confirmation, then clears
        /// the editor so it no longer holds the deleted delivery's id in edit mode.
        /// </summary>
        private async Task DeleteSelectedAsync()
        {
            if (!PermissionService.EnsureCanWrite("Coupons", this))
            {
                return;
            }

            if (_dg.CurrentRow?.DataBoundItem is not MilkCouponDeliveryListRow row)
            {
                MessageBox.Show("Select a delivery row.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The prompt shows the date as dd-MM-yyyy, whatever short date format the grid uses.
            var ok = MessageBox.Show(
                $"Delete delivery #{row.DeliveryId} ({row.CustomerName}, {row.DeliveryDate:dd-MM-yyyy})?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (ok != DialogResult.Yes)
            {
                return;
            }

            await AppServices.MilkCouponDeliveryRepository.DeleteDeliveryAsync(row.DeliveryId);
            ClearEntry();
            await LoadGridAsync();
        }

        /// <summary>
        /// Queries deliveries between the filter dates, restricted by the selected customer and the
        /// search text, and binds them to the grid.
        /// </summary>
        private async Task LoadGridAsync()
        {
            // Null when no customer is selected or the value is not an int.
            var customerId = _cmbCustomer.SelectedValue as int?;
            // Both filter dates are cut to midnight before the query.
            var rows = await AppServices.MilkCouponDeliveryRepository.SearchDeliveriesAsync(
                _dtFilterFrom.Value.Date,
                _dtFilterTo.Value.Date,
                customerId,
                null,
                _txtSearch.Text);
            // Rebinding raises SelectionChanged; the flag stops that from loading the first row
            // into the editor, and ClearSelection leaves no row highlighted after binding.
            _suppressHandlers = true;
            _dg.DataSource = rows;
            _dg.ClearSelection();
            _suppressHandlers = false;
            UITheme.ApplyDataGridViewBoldHeaders(_dg);
        }

        /// <summary>
        /// Wraps a coupon for the combo: DisplayMember points at Display, and selection code reads
        /// Coupon back to get its ids.
        /// </summary>
        private sealed class CouponVm
        {
            public CouponVm(MilkCoupon c)
            {
                Coupon = c;
                // Shows the coupon id, the start and end dates as dd-MM-yyyy joined by an arrow,
                // and the status in parentheses.
                Display = $"#{c.CouponId}  {c.StartDate:dd-MM-yyyy} → {c.EndDate:dd-MM-yyyy}  ({c.Status})";
            }

            public MilkCoupon Coupon { get; }
            public string Display { get; }
        }
    }
}
