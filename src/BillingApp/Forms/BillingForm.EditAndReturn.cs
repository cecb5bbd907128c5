/*
 * Builds the SMS and delivery-van icon buttons from code-drawn bitmaps, fits the share buttons
 * with small green checkmark indicators, and loads a stored invoice into the selected billing tab,
 * either for editing or for a partial return. The two extra constructors only record the invoice
 * id and the return flag in pending fields; the loading itself is done by the two async loaders.
 * Each loader clears the other mode's fields on the tab's BillingTabState, then rebuilds the grid
 * from the invoice lines and current product records. It restores totals, payment and customer UI,
 * and finally calls RefreshShareIconDots so the checkmarks match the state flags.
 */
using BillingApp.Models;
using BillingApp.Services;
using BillingApp.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySqlConnector;
using ClosedXML.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;
using System.Net.Http;
using System.Net.NetworkInformation;
using QRCoder;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Each button is created only while its field is null, so calling this again neither adds
        /// duplicate buttons nor hooks the Click handlers a second time; AttachSelectionDots still
        /// runs on every call but skips any button that already has a checkmark.
        /// </summary>
        private void CreateSmsAndDeliveryIconButtons()
        {
            if (btnSmsIcon == null)
            {
                btnSmsIcon = new Button
                {
                    BackColor = Color.FromArgb(250, 251, 252),
                    Cursor = Cursors.Hand,
                    FlatAppearance = { BorderSize = 0 },
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(41, 41),
                    TabStop = false,
                    UseVisualStyleBackColor = false,
                    Text = "",
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = BillingScreenTheme.PrimaryBlue,
                    // Draw the blue outline icon in code (matches Print/WhatsApp style).
                    Image = CreateSmsIconBitmap(),
                    ImageAlign = ContentAlignment.MiddleCenter
                };
                tt.SetToolTip(btnSmsIcon, "Select to send bill via SMS");
                btnSmsIcon.Click += btnSmsIcon_Click;
                // The button goes straight into the form's own Controls collection; no location is
                // assigned in this method.
                Controls.Add(btnSmsIcon);
            }

            if (btnDeliveryVanIcon == null)
            {
                btnDeliveryVanIcon = new Button
                {
                    BackColor = Color.FromArgb(250, 251, 252),
                    Cursor = Cursors.Hand,
                    FlatAppearance = { BorderSize = 0 },
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(41, 41),
                    TabStop = false,
                    UseVisualStyleBackColor = false,
                    Text = "",
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                    ForeColor = BillingScreenTheme.PrimaryBlue,
                    // Draw the blue outline delivery icon in code (matches Print/WhatsApp/SMS style).
                    Image = CreateDeliveryVanIconBitmap(),
                    ImageAlign = ContentAlignment.MiddleCenter
                };
                tt.SetToolTip(btnDeliveryVanIcon, "Select to mark bill as delivery van");
                btnDeliveryVanIcon.Click += btnDeliveryVanIcon_Click;
                Controls.Add(btnDeliveryVanIcon);
            }

            // Small green checkboxes at top-right as selection indicators (same as Print/WhatsApp).
            AttachSelectionDots();
        }

        private void CreateHoldRecallButtons()
        {
            // Only btnBillHold is checked, because both buttons are always created together here;
            // unlike the SMS and van buttons, these two are not added to any control collection in
            // this method.
            if (btnBillHold != null) return;
            btnBillHold = new Button
            {
                Text = "Hold",
                Visible = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = BillingScreenTheme.PrimaryBlue
            };
            btnRecallBills = new Button
            {
                Text = "Recall",
                Visible = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = BillingScreenTheme.PrimaryBlue
            };
            btnBillHold.Click += btnBillHold_Click;
            btnRecallBills.Click += btnRecallBills_Click;
        }

        // ===== Helper: SMS icon (blue outline speech bubble, like Printer/WhatsApp links) =====
        private static Bitmap CreateSmsIconBitmap()
        {
            // A 32-bit ARGB surface is used so the transparent clear below keeps a real alpha
            // channel and the icon blends with the button's back colour.
            var bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            var outline = BillingScreenTheme.PrimaryBlue;
            using var penOutline = new Pen(outline, 2.2f);
            // Speech bubble body with tail at bottom-left.
            using var body = RoundedRect(new RectangleF(6, 8, 20, 16), 6);
            // The bubble spans x 6–26 and y 8–24, with 6 px corner arcs from RoundedRect.
            g.DrawPath(penOutline, body);
            // Tail line pointing to bottom-left (outline only, no fill).
            g.DrawLine(penOutline, 12, 22, 9, 26);
            // The two tail strokes meet at (9,26) below the bubble; both start at y 22, inside the
            // bubble's bottom edge at y 24, so the tail joins the outline without a gap.
            g.DrawLine(penOutline, 9, 26, 6, 22);

            using var textPen = new Pen(outline, 2.1f);
            // Two short horizontal strokes stand for text inside the bubble; the second ends at x
            // 17 instead of 19, so the lines look like uneven text.
            g.DrawLine(textPen, 11, 14, 19, 14);
            g.DrawLine(textPen, 11, 18, 17, 18);
            // The caller owns the returned bitmap; the Graphics and pens are disposed by their
            // using declarations, but the bitmap is not.
            return bmp;
        }

        // ===== Helper: Delivery Van icon (blue outline van with wheels) =====
        private static Bitmap CreateDeliveryVanIconBitmap()
        {
            var bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            var outline = BillingScreenTheme.PrimaryBlue;
            using var penOutline = new Pen(outline, 2.2f);
            // Pale fill for the van body, so the outline reads as a filled shape rather than just
            // a frame.
            using var bodyBrush = new SolidBrush(Color.FromArgb(235, 245, 255));
            // Van body
            using var body = RoundedRect(new RectangleF(6, 10, 20, 12), 4);
            // Fill is drawn before the outline so the blue stroke stays on top of the pale body.
            g.FillPath(bodyBrush, body);
            g.DrawPath(penOutline, body);
            // Window splits
            g.DrawLine(penOutline, 11, 12.5f, 18, 12.5f);
            g.DrawLine(penOutline, 11, 15.5f, 18, 15.5f);
            // With the two horizontals at y 12.5 and 15.5, this vertical at x 14.2 splits the
            // window band between x 11 and 18.
            g.DrawLine(penOutline, 14.2f, 12.5f, 14.2f, 15.5f);
            // Wheels
            using var wheelPen = new Pen(outline, 2.1f);
            // The body ends at y 22 (10 + 12), and each 4 px wheel has its top at y 22, so the
            // wheels, centred at (12,24) and (20,24), hang just below the body.
            g.DrawEllipse(wheelPen, 10, 22, 4, 4);
            g.DrawEllipse(wheelPen, 18, 22, 4, 4);
            // Small bumper
            g.DrawLine(penOutline, 23, 14, 25, 14);
            return bmp;
        }

        // ===== Helper: draw Add icon (+) for Add Item buttons =====
        private static Bitmap CreateAddProductIconBitmap()
        {
            // The two-argument Bitmap constructor gives a 32bpp ARGB surface, so the transparent
            // clear works as in the 32 px icons.
            var bmp = new Bitmap(30, 30);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            using var pen = new Pen(Color.FromArgb(0, 110, 195), 3); // blue
            // Round caps keep the ends of the thick plus strokes soft rather than square.
            pen.StartCap = pen.EndCap = LineCap.Round;

            // Both strokes are 18 px long and cross at the centre (15,15) of the 30 px bitmap.
            g.DrawLine(pen, 15, 6, 15, 24);
            g.DrawLine(pen, 6, 15, 24, 15);
            return bmp;
        }

        // ===== Helper: Save & Print button icon (save-disk, fits ~72px button) =====
        private static Bitmap CreateSaveIconBitmap()
        {
            var bmp = new Bitmap(30, 30);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            // The disk body and border are white, so the icon only stands out on a non-white
            // button background.
            using var bodyBrush = new SolidBrush(Color.White);
            using var pen = new Pen(Color.White, 1.8f);
            using var labelBrush = new SolidBrush(Color.FromArgb(0, 145, 95)); // teal

            g.FillRectangle(bodyBrush, 5, 4, 20, 22);
            g.DrawRectangle(pen, 5, 4, 20, 22);
            // Teal blocks mark the disk's label area at the top and its plate at the bottom.
            g.FillRectangle(labelBrush, 9, 7, 12, 6);
            g.FillRectangle(labelBrush, 10, 17, 10, 6);
            return bmp;
        }

        // Helper: build a rounded rect path
        private static GraphicsPath RoundedRect(RectangleF r, float radius)
        {
            var path = new GraphicsPath();
            // The radius argument is used as the arc's width and height, so it is really the
            // corner diameter; for (6,8,20,16) with 6, the arcs sit at (6,8), (20,8), (20,18) and
            // (6,18), each 6×6 px.
            path.AddArc(r.Left, r.Top, radius, radius, 180, 90);
            path.AddArc(r.Right - radius, r.Top, radius, radius, 270, 90);
            path.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(r.Left, r.Bottom - radius, radius, radius, 90, 90);
            // CloseFigure joins the last arc to the first; the straight edges come from the lines
            // GraphicsPath adds between consecutive arcs.
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Safe to call repeatedly: each attach is skipped while its button is null or its checkbox
        /// field is already set, so a button created later gets its checkmark on a later call.
        /// </summary>
        private void AttachSelectionDots()
        {
            // Print/WhatsApp/SMS/Delivery: same green checkbox inside the icon button.
            AttachSelectionCheckmark(btnPrintIcon, ref _chkPrint);
            AttachSelectionCheckmark(btnWhatsApp, ref _chkWhatsApp);
            AttachSelectionCheckmark(btnSmsIcon, ref _chkSms);
            AttachSelectionCheckmark(btnDeliveryVanIcon, ref _chkDeliveryVan);
        }

        private static void AttachSelectionCheckmark(Button button, ref CheckBox checkField)
        {
            // A null button means that icon has not been created yet; an existing field means the
            // checkmark is already attached, which stops duplicate checkboxes and duplicate resize
            // handlers.
            if (button == null || checkField != null) return;
            Color green = Color.FromArgb(190, 240, 200);      // pale green fill
            Color border = Color.FromArgb(120, 200, 140);     // green border
            // The checkbox always stays checked and disabled, so the user cannot toggle it;
            // selection is shown only through Visible, which SetShareCheckmark switches.
            var chk = new CheckBox
            {
                AutoSize = false,
                Size = new Size(16, 16),
                FlatStyle = FlatStyle.Flat,
                BackColor = green,
                ForeColor = Color.FromArgb(40, 120, 60),
                Checked = true,
                Visible = false,
                Enabled = false,
                TabStop = false
            };
            chk.FlatAppearance.CheckedBackColor = green;
            chk.FlatAppearance.BorderColor = border;
            chk.FlatAppearance.BorderSize = 1;
            // Making the checkbox a child of the button puts its coordinates in the button's
            // client area and lets it move with the button.
            button.Controls.Add(chk);
            chk.BringToFront();
            void Place()
            {
                // On a 41 px-wide button this gives x = 41 − 16 − 4 = 21, y = 4, the top-right
                // corner; Math.Max keeps x at least 3 when the button is narrower than 23 px.
                chk.Location = new Point(Math.Max(3, button.Width - chk.Width - 4), 4);
                chk.BringToFront();
            }
            // Re-placing on both size events keeps the checkmark in the corner when the button is
            // resized after creation.
            button.ClientSizeChanged += (s, e) => Place();
            button.SizeChanged += (s, e) => Place();
            Place();
            // Assigning through ref sets the form's field itself, and that field is what the guard
            // above checks on the next call.
            checkField = chk;
        }

        private void RefreshShareIconDots(BillingTabState state)
        {
            // Maps each tab-state flag to its checkmark; checkboxes that were never attached are
            // null and are skipped by SetShareCheckmark.
            SetShareCheckmark(_chkPrint, state.SendPrint);
            SetShareCheckmark(_chkWhatsApp, state.SendWhatsApp);
            SetShareCheckmark(_chkSms, state.SendSms);
            SetShareCheckmark(_chkDeliveryVan, state.DeliveryVanSelected);
        }

        private static void SetShareCheckmark(CheckBox chk, bool selected)
        {
            if (chk == null) return;
            // Visibility is the real indicator; Checked is kept in step so the box always shows a
            // tick when it is visible.
            chk.Visible = selected;
            chk.Checked = selected;
        }

        /// <summary>
        /// Returns the current tab as a BillingTabState, or null if no tab is selected.
        /// </summary>
        private BillingTabState CurrentTabState =>
            tabsBilling.SelectedTab?.Tag as BillingTabState;

        /// <summary>
        /// Runs the standard constructor first, then only records the id; the invoice is loaded
        /// later from _pendingInvoiceIdToLoad.
        /// </summary>
        public BillingForm(User currentUser, int invoiceIdToEdit) : this(currentUser)
        {
            _pendingInvoiceIdToLoad = invoiceIdToEdit;
        }

        public BillingForm(User currentUser, int invoiceIdForPartialReturn, bool partialReturn) : this(currentUser)
        {
            _pendingInvoiceIdToLoad = invoiceIdForPartialReturn;
            // With partialReturn false, _pendingPartialReturn is left as the base constructor set
            // it, so this behaves like the edit constructor as far as this code shows.
            if (partialReturn)
                _pendingPartialReturn = true;
        }

        /// <summary>
        /// Turns the selected tab into a return against the given invoice: the grid lists only
        /// lines that still have returnable quantity, the Qty on each line starts at that remaining
        /// amount, and the money fields start at zero.
        /// </summary>
        private async Task LoadPartialReturnIntoCurrentTabAsync(int invoiceId)
        {
            var state = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (state == null) return;

            var invoice = await AppServices.InvoiceRepository.GetByIdAsync(invoiceId);
            if (invoice == null) return;

            // Bills in these three statuses are refused before any tab state changes.
            if (invoice.Status == "Cancelled" || invoice.Status == "Edited" || invoice.Status == "Returned")
            {
                MessageBox.Show(this, $"Bill {invoice.InvoiceNumber} cannot be returned (status: {invoice.Status}).",
                    "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Clearing the edit fields means the tab cannot hold edit and return ids at the same
            // time.
            state.EditingInvoiceId = null;
            state.EditingParentBillNumber = null;
            state.EditingReleasedQtyByProductId = null;
            state.ReturningInvoiceId = invoiceId;
            state.ReturningBillNumber = invoice.InvoiceNumber;
            // Filled in the loop below, keyed by invoice line id, with the most that each line may
            // still return.
            state.ReturnMaxQtyByInvoiceItemId = new Dictionary<int, decimal>();
            state.SelectedCustomerId = invoice.CustomerId;
            // Share options are all switched off for a return, whatever the saved share mode is.
            state.SendPrint = false;
            state.SendSms = false;
            state.SendWhatsApp = false;
            state.DeliveryVanSelected = false;
            // The invoice's saved GST mode is parsed, then coerced to a mode the current settings
            // allow.
            state.GstMode = GstCalculationHelper.CoerceAllowed(
                GstCalculationHelper.Parse(invoice.GstCalculationMode),
                _gstIncludeInCalculations,
                _allowGstModeInclusive,
                _allowGstModeExclusive,
                _allowGstModeWithout);
            // IGST stays on only when the invoice used it and the IGST setting is enabled now.
            state.UseIgstOnBill = invoice.UseIgstOnBill && _enableIgstSetting;
            ApplyGstUiFromTabState(state);

            var grid = state.Grid;
            if (grid == null) return;
            grid.Rows.Clear();

            var items = await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(invoiceId);
            foreach (var it in items)
            {
                // Only lines with quantity still left to return are shown.
                decimal remaining = Math.Max(0m, it.Quantity - it.ReturnedQuantity);
                // For example, quantity 5 with 2 already returned leaves 3, and the line is shown;
                // with 5 returned the line is skipped. Math.Max keeps an over-returned line at 0
                // instead of negative.
                if (remaining <= 0m) continue;
                state.ReturnMaxQtyByInvoiceItemId[it.InvoiceItemId] = remaining;

                // Only catalog lines (ProductId above 0) look up the current product; custom lines
                // keep their stored values.
                var p = it.ProductId > 0
                    ? await AppServices.ProductRepository.GetByIdAsync(it.ProductId)
                    : null;
                // The list rate comes from the current catalog price and falls back to the
                // invoice's selling price when there is no product.
                decimal listRate = p?.SellingPrice ?? it.SellingPrice;
                string unit = string.IsNullOrWhiteSpace(it.ProductUnit) ? (p?.Unit ?? "") : it.ProductUnit;
                decimal cgst = it.CgstPercent;
                decimal sgst = it.SgstPercent;
                // Stored GST percentages are replaced by the product's only when both are zero and
                // GST is included in calculations.
                if (cgst == 0 && sgst == 0 && p != null && _gstIncludeInCalculations)
                {
                    cgst = p.CgstPercent;
                    sgst = p.SgstPercent;
                }
                var hsnOut = it.HsnCode ?? "";
                if (string.IsNullOrWhiteSpace(hsnOut) && p != null)
                    hsnOut = p.HsnCode ?? "";

                string lineName = p == null
                    ? (it.ProductName ?? "")
                    : FormatBillingLineProductName(p);
                string refreshedEnglish = p != null ? FormatProductEnglishName(p) : lineName;

                // Values must follow the grid's column order; NetAmount is the original unit price
                // times the returnable quantity, for example 40 × 3 = 120.
                int newIdx = grid.Rows.Add(
                    it.ProductId,                  // ProductID (internal)
                    it.BarcodeId ?? "",            // Barcode (internal)
                    refreshedEnglish,              // ProductName English
                    lineName,                      // ProductName — bill line
                    FormatProductStockDisplay(p),  // Stock (live)
                    lineName,                      // ProductDisplay
                    unit,                          // Unit
                    it.PurchasePrice,              // PurchasePrice (stored)
                    it.MRP,                        // MRP (stored)
                    listRate,                      // SellingPrice
                    cgst,                          // CGST%
                    sgst,                          // SGST%
                    hsnOut,                        // HSN
                    null,                          // TaxableValue
                    null,                          // CGST
                    null,                          // SGST
                    remaining,                     // Qty – quantity still returnable
                    it.SellingPrice * remaining,   // NetAmount
                    null                           // DeleteBtn
                );

                var row = grid.Rows[newIdx];
                row.Cells["BaseListPrice"].Value = listRate;
                row.Cells["ItemCode"].Value = p?.ItemCode ?? "";
                // Remember the original invoice line so the returned qty can be checked against it.
                row.Cells["ProductId"].Tag = it.InvoiceItemId;
                BillingCustomColumns.WriteRow(row, it.ExtraFields);

                // Custom lines have no product, so they keep the stored name and rate under the
                // custom selling-price key.
                if (it.ProductId <= 0)
                {
                    row.Cells["ProductName"].Value = lineName;
                    row.Cells["BaseProductName"].Value = lineName;
                    row.Cells["SpSelector"].Value = SpKeyCustom;
                    row.Cells["SpRate"].Value = it.SellingPrice;
                    MarkRowAsBillOnly(row, blink: false, highlight: true);
                }
                else
                {
                    await SetSpRowFromHistoricalRateAsync(row, it.ProductId, it.SellingPrice, it.MRP);
                }
            }

            // When every line is fully returned, the grid stays empty, the return ids stay set on
            // the state, and nothing below runs.
            if (state.ReturnMaxQtyByInvoiceItemId.Count == 0)
            {
                MessageBox.Show(this, "Bill " + invoice.InvoiceNumber + " has nothing left to return.",
                    "Partial return", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A return starts with all money fields at zero; only the payment mode is carried over
            // from the invoice.
            state.TotalAmount = 0m;
            state.DiscountAmount = 0m;
            state.DiscountPercent = 0m;
            state.SelectedPaymentModeId = invoice.PaymentModeId;
            state.PaymentFeePercent = 0m;
            state.PriorBalanceRepayment = 0m;
            state.RedeemedPoints = 0m;
            state.RewardDiscountAmount = 0m;

            // The chrome is locked before the payment modes are filled.
            ApplyPartialReturnChrome(state);
            await PopulatePaymentModesAsync();

            ApplyFinalAmountToUi(state);
            state.PaidInputValue = 0m;
            // The flag stays raised while the paid control is adjusted and is lowered in finally
            // even if a step throws.
            _updatingPaidInputs = true;
            try
            {
                AdjustPaidNumericForAmountOnly();
                numPaidValue.Value = 0m;
            }
            finally
            {
                _updatingPaidInputs = false;
            }
            // The balance label starts at zero because nothing has been paid on the return yet.
            lblBalance.Text = "0.00";
            state.IsCredit = false;
            chkCredit.Checked = false;
            await SyncCustomerPriorBalanceUiAsync(state, false);

            UpdateBillingTabCaption();
            RefreshShareIconDots(state);
            if (tabsBilling.SelectedTab != null)
                RecalcTabTotal(tabsBilling.SelectedTab);

            // The window caption and the save button text show that this tab saves a return, not a
            // sale.
            Text = "Partial return — bill " + invoice.InvoiceNumber;
            if (btnSavePrint != null)
                btnSavePrint.Text = "Save return";
        }

        /// <summary>
        /// Disables the customer picker, new-bill and add-product buttons and the tab's search box
        /// and panel, then turns the billing search box off on every open tab through
        /// ApplyBillingSearchModeToOpenTabs.
        /// </summary>
        private void ApplyPartialReturnChrome(BillingTabState state)
        {
            // A partial return only edits quantities of the original lines.
            if (cmbCustomer != null) cmbCustomer.Enabled = false;
            if (btnNewBill != null) btnNewBill.Enabled = false;
            if (btnAddProduct != null) btnAddProduct.Enabled = false;
            if (state.SearchTextBox != null) state.SearchTextBox.Enabled = false;
            if (state.SearchPanel != null) state.SearchPanel.Enabled = false;
            // The search flag is form-wide, so the call below applies it to all open tabs, not
            // only this one.
            _showBillingSearchBox = false;
            ApplyBillingSearchModeToOpenTabs();
        }

        /// <summary>
        /// Loads a stored invoice into the selected tab for editing: rows show the full original
        /// quantities and stored totals, and the discount, paid amount, credit flag, customer and
        /// reward points are restored from the invoice.
        /// </summary>
        private async Task LoadInvoiceIntoCurrentTabAsync(int invoiceIdToEdit)
        {
            var tab = tabsBilling.SelectedTab;
            var state = tab?.Tag as BillingTabState;
            if (state == null) return;

            var oldInvoice = await AppServices.InvoiceRepository.GetByIdAsync(invoiceIdToEdit);
            if (oldInvoice == null) return;

            // Clearing the return fields stops a tab that was in return mode from keeping the old
            // limits.
            state.ReturningInvoiceId = null;
            state.ReturningBillNumber = null;
            state.ReturnMaxQtyByInvoiceItemId = null;
            state.EditingInvoiceId = invoiceIdToEdit;
            state.EditingParentBillNumber = oldInvoice.InvoiceNumber;
            state.SelectedCustomerId = oldInvoice.CustomerId;
            // Share flags come from the current share-mode setting, not from the invoice; for
            // example "Print_SMS" sets print and SMS but not WhatsApp.
            state.SendPrint =
                   _billShareMode == "Print"
                || _billShareMode == "Print_WhatsApp"
                || _billShareMode == "Print_SMS"
                || _billShareMode == "Print_SMS_WhatsApp";
            state.SendSms =
                   _billShareMode == "SMS"
                || _billShareMode == "SMS_WhatsApp"
                || _billShareMode == "Print_SMS"
                || _billShareMode == "Print_SMS_WhatsApp";
            // WhatsApp also needs _showWhatsAppButton, so it stays off when that button is hidden
            // even if the mode names it.
            state.SendWhatsApp = (
                   _billShareMode == "WhatsApp"
                || _billShareMode == "SMS_WhatsApp"
                || _billShareMode == "Print_WhatsApp"
                || _billShareMode == "Print_SMS_WhatsApp") && _showWhatsAppButton;
            // Unlike the other share flags, the delivery-van choice comes from the saved invoice.
            state.DeliveryVanSelected = oldInvoice.DeliveryVanSelected;
            state.GstMode = GstCalculationHelper.CoerceAllowed(
                GstCalculationHelper.Parse(oldInvoice.GstCalculationMode),
                _gstIncludeInCalculations,
                _allowGstModeInclusive,
                _allowGstModeExclusive,
                _allowGstModeWithout);
            state.UseIgstOnBill = oldInvoice.UseIgstOnBill && _enableIgstSetting;
            ApplyGstUiFromTabState(state);

            var grid = state.Grid;
            if (grid == null) return;
            grid.Rows.Clear();

            // Sums, per product, the quantity this bill still holds after returns; for example,
            // lines of 3 (1 returned) and 2 of the same product give 2 + 2 = 4.
            var releasedByProduct = new Dictionary<int, decimal>();

            var items = await AppServices.InvoiceRepository.GetItemsByInvoiceIdAsync(oldInvoice.InvoiceId);
            foreach (var it in items)
            {
                if (it.ProductId > 0)
                {
                    // Lines without a catalog product are left out, since there is no product id
                    // to key them by.
                    releasedByProduct[it.ProductId] = releasedByProduct.GetValueOrDefault(it.ProductId, 0m) + Math.Max(0m, it.Quantity - it.ReturnedQuantity);
                }
            }
            state.EditingReleasedQtyByProductId = releasedByProduct;

            // Second pass over the same lines builds the grid rows; the first pass only gathers
            // the per-product totals.
            foreach (var it in items)
            {
                var p = it.ProductId > 0
                    ? await AppServices.ProductRepository.GetByIdAsync(it.ProductId)
                    : null;
                decimal listRate = p?.SellingPrice ?? it.SellingPrice;
                string unit = string.IsNullOrWhiteSpace(it.ProductUnit) ? (p?.Unit ?? "") : it.ProductUnit;
                decimal cgst = it.CgstPercent;
                decimal sgst = it.SgstPercent;
                if (cgst == 0 && sgst == 0 && p != null && _gstIncludeInCalculations)
                {
                    cgst = p.CgstPercent;
                    sgst = p.SgstPercent;
                }
                var hsnOut = it.HsnCode ?? "";
                if (string.IsNullOrWhiteSpace(hsnOut) && p != null)
                    hsnOut = p.HsnCode ?? "";

                string lineName = p == null
                    ? (it.ProductName ?? "")
                    : FormatBillingLineProductName(p);
                string refreshedEnglish = p != null ? FormatProductEnglishName(p) : lineName;

                // Unlike the return loader, Qty is the full original quantity and NetAmount is the
                // line's stored total.
                int newIdx = grid.Rows.Add(
                    it.ProductId,          // ProductID (internal)
                    it.BarcodeId ?? "",    // Barcode (internal)
                    refreshedEnglish,      // ProductName English (reprinted bills)
                    lineName,              // ProductName — bill line (English + Tamil + unit)
                    FormatProductStockDisplay(p), // Stock (live)
                    lineName,              // ProductDisplay (shown in box)
                    unit,                  // Unit
                    it.PurchasePrice,      // PurchasePrice (stored)
                    it.MRP,                // MRP – use stored MRP so it doesn't jump
                    listRate,              // SellingPrice – latest product price after edits

                    cgst,                  // CGST%
                    sgst,                  // SGST%
                    hsnOut,                // HSN
                    null,                  // TaxableValue
                    null,                  // CGST
                    null,                  // SGST
                    it.Quantity,           // Qty
                    it.TotalAmount,        // NetAmount
                    null                   // DeleteBtn
                );

                var row = grid.Rows[newIdx];
                row.Cells["BaseListPrice"].Value = listRate;
                // ItemCode column carries the live product ItemCode for the tabular print row.
                row.Cells["ItemCode"].Value = p?.ItemCode ?? "";
                // Load the admin-editable config columns back from the invoice row,
                // so re-opening shows the saved custom values instead of blanks.
                BillingCustomColumns.WriteRow(row, it.ExtraFields);

                if (it.ProductId <= 0)
                {
                    // Quick/custom sale line — no catalog product. Keep the line as typed and use
                    // the "Custom Rate" option so qty/rate edits don't fight the product SP combo.
                    row.Cells["ProductName"].Value = lineName;
                    row.Cells["BaseProductName"].Value = lineName;
                    row.Cells["SpSelector"].Value = SpKeyCustom;
                    row.Cells["SpRate"].Value = it.SellingPrice;
                    MarkRowAsBillOnly(row, blink: false, highlight: true);
                }
                else
                {
                    await SetSpRowFromHistoricalRateAsync(row, it.ProductId, it.SellingPrice, it.MRP);
                }
            }

            // Totals from stored invoice values
            state.TotalAmount = oldInvoice.TotalAmount;
            state.DiscountAmount = oldInvoice.DiscountAmount;
            // The percent is derived from the stored amounts; for example, 25 off 500 gives 5%. A
            // zero total gives 0 instead of dividing by zero.
            state.DiscountPercent = oldInvoice.TotalAmount > 0
                ? (oldInvoice.DiscountAmount / oldInvoice.TotalAmount) * 100m
                : 0m;

            // Restore saved payment-mode selection; cached fee %.
            state.SelectedPaymentModeId = oldInvoice.PaymentModeId;
            // The fee percent is the one saved on the invoice, not recomputed from the current
            // payment mode.
            state.PaymentFeePercent = oldInvoice.PaymentFeePercent;

            // The total label shows the stored amount before RecalcTabTotal runs at the end.
            lblTotal.Text = state.TotalAmount.ToString("N2");

            // Restore discount UI (ensure event doesn't overwrite DiscountAmount)
            _updatingDiscount = true;
            // The discount flag is raised while the mode and value are restored, and lowered in
            // finally even if a step throws.
            try
            {
                // Detect if the discount was a percentage or a flat amount ----
                // If the value stored as % of total, round back to that %.
                // Otherwise good to default to flat amount.
                if (oldInvoice.TotalAmount > 0.001m && oldInvoice.DiscountAmount > 0.001m)
                {
                    // Percent mode is chosen only if the rounded percent gives back the stored
                    // amount within 0.02; for example, 50 off 1234 gives 4.05%, 1234 × 0.0405
                    // rounds to 49.98, which is 0.02 off, so flat mode is chosen.
                    var pctBack = Math.Round(state.DiscountPercent, 2, MidpointRounding.AwayFromZero);
                    var candidate = Math.Round(oldInvoice.TotalAmount * (pctBack / 100m), 2, MidpointRounding.AwayFromZero);
                    state.DiscountIsPercent = Math.Abs(candidate - oldInvoice.DiscountAmount) < 0.02m;
                }
                else
                {
                    state.DiscountIsPercent = false;
                }

                // Index 0 is the percent mode and index 1 the flat amount, matching the flag.
                cmbDiscountMode.SelectedIndex = state.DiscountIsPercent ? 0 : 1;
                AdjustDiscountNumericForMode();
                // Values are clamped before they are written: percent to 0–100 and flat amount to
                // the control's Maximum, so out-of-range stored values do not throw.
                if (state.DiscountIsPercent)
                    numDiscountValue.Value = Math.Min(100m, Math.Max(0m, state.DiscountPercent));
                else
                    numDiscountValue.Value = Math.Min(numDiscountValue.Maximum, state.DiscountAmount);
            }
            finally
            {
                _updatingDiscount = false;
            }

            // Restore customer selection by ID.
            if (oldInvoice.CustomerId.HasValue)
                await RefreshCustomerComboAsync(null, null, oldInvoice.CustomerId.Value, false);
            else
                await RefreshCustomerComboAsync(null, null, (int?)null, false);

            // Refresh cached payment modes
            await PopulatePaymentModesAsync();

            // Reward points redeem applies to edit too — load the customer's balance
            // so the bill maintains their points and final amount.
            await LoadRewardPointsForSelectedCustomerAsync(true);

            // Restore paid amount + credit
            ApplyFinalAmountToUi(state);
            // Set from the invoice first, then replaced below with the clamped value the control
            // accepted.
            state.PaidInputValue = oldInvoice.ActualPaid;
            _updatingPaidInputs = true;
            try
            {
                AdjustPaidNumericForAmountOnly();
                // Clamp the bill's actual Paid to the (possibly rounded) final amount -
                // partly paid bills still load properly.
                numPaidValue.Value = Math.Min(numPaidValue.Maximum, oldInvoice.ActualPaid);
                // If ActualPaid is 500 but the control's Maximum is 480, the state keeps 480,
                // matching what is shown.
                state.PaidInputValue = numPaidValue.Value;
            }
            finally
            {
                _updatingPaidInputs = false;
            }
            // Balance is the final amount minus the effective cash paid, computed after the paid
            // control is restored.
            lblBalance.Text = (state.FinalAmount - GetEffectiveCashPaidRupees(state)).ToString("N2");
            state.IsCredit = oldInvoice.IsCredit;
            chkCredit.Checked = oldInvoice.IsCredit;
            // Edit: bill loads the customer's FULL balance only (no partial-pay
            // slider, no stale repayment from a previously-approved sale).
            state.PriorBalanceRepayment = 0m;
            // The stored prior balance and the last customer id are reset too, so the sync below
            // reads the customer's balance fresh.
            state.PriorBalanceAtSelection = 0m;
            state.PriorBalanceLastCustomerId = null;
            await SyncCustomerPriorBalanceUiAsync(state, false);

            // Caption, checkmarks and totals are refreshed last, after every state field has been
            // restored.
            UpdateBillingTabCaption();
            RefreshShareIconDots(state);
            if (tabsBilling.SelectedTab != null)
                RecalcTabTotal(tabsBilling.SelectedTab);
        }
    }
}
