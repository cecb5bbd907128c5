/*
 * Lays out and themes the right-hand payment panel of the billing form and loads optional toolbar
 * icons. ApplyProfessionalPaymentLayout stacks fixed-height label/value rows from top to bottom
 * with one running y, shifted by the panel's current scroll offset. It then sets AutoScrollMinSize
 * from the final bottom so the panel can scroll to every row. ApplyBillingProfessionalTheme sets
 * colors and fonts on the form, on grids inside the tab pages and, recursively, on payment and
 * footer children. It also hooks PnlPayment_DrawBillingOuterBoxes, which paints rounded outlines
 * around chosen inputs at their current positions. Icon files come from an Images folder beside
 * the executable and are redrawn at 32x32.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BillingApp.Forms
{
    partial class BillingForm
    {
        /// <summary>
        /// Right-side Payment/Credit/Items-qty panel: aligned left labels / right values with
        /// fixed row heights so nothing stacks or slips behind combos.
        /// </summary>
        private void ApplyProfessionalPaymentLayout(int innerWidth)
        {
            // Returns before the flag is raised, so with no payment panel nothing is moved and the
            // flag is never touched.
            if (pnlPayment == null) return;

            // The flag is true only while this pass runs; the finally block clears it even if a
            // SetBounds call throws partway.
            _applyingProfessionalLayout = true;
            try
            {
                // Labels sit at x = pad (12) in a 100 px column, and values start at x = 112 and
                // fill the rest of contentW.
                const int pad = 12;
                const int labelW = 100;
                const int rowGap = 8;
                const int smallRowH = 28;
                const int bigRowH = 40;

                // Example: innerWidth 400 gives 400 - 24 = 376. innerWidth 150 would give 126, so
                // it is raised to the 200 floor and the value columns still get at least 100 px.
                var contentW = Math.Max(200, innerWidth - pad * 2);

                var y = 14;
                // AutoScrollPosition.Y is zero or negative, and SetBounds works in scrolled client
                // coordinates. Scrolled down by 50, it is -50, so the first row is placed at 14 -
                // 50 = -36 and re-running the layout keeps the user's scroll position.
                var autoScrollY = pnlPayment.AutoScrollPosition.Y;
                var drawTop = y + autoScrollY;

                EnsureItemsQtyLabels();

                // Items qty
                if (_lblItemsQtyLabel != null)
                    _lblItemsQtyLabel.SetBounds(pad, drawTop + 2, labelW, 24);
                if (_lblItemsQty != null)
                    _lblItemsQty.SetBounds(pad + labelW, drawTop, contentW - labelW, 28);
                // Each small row advances 28 + 8 + 4 = 40 px. The label sits 2 px lower than its
                // 28 px value, which centres the 24 px label against it.
                drawTop += smallRowH + rowGap + 4;

                if (lblTotalLabel != null) lblTotalLabel.SetBounds(pad, drawTop + 2, labelW, 24);
                if (lblTotal != null) lblTotal.SetBounds(pad + labelW, drawTop, contentW - labelW, 28);
                drawTop += smallRowH + rowGap + 4;

                // The three GST rows share one state passed by ref. Each LayoutLblRow call reads
                // and advances its y, and copying y back afterwards keeps drawTop in step with
                // however far those rows went.
                var gstRows = new BillLayoutState { y = drawTop, contentW = contentW };
                LayoutLblRow(_lblCgstTotalLabel, _lblCgstTotal, ref gstRows);
                LayoutLblRow(_lblSgstTotalLabel, _lblSgstTotal, ref gstRows);
                LayoutLblRow(_lblIgstTotalLabel, _lblIgstTotal, ref gstRows);
                drawTop = gstRows.y;

                // Discount
                if (lblDiscount != null) lblDiscount.SetBounds(pad, drawTop + 4, labelW, 24);
                // Width of the value column, also used for the discount and paid host panels.
                var rightW = contentW - labelW;
                if (pnlDiscHost != null) pnlDiscHost.SetBounds(pad + labelW, drawTop, rightW, 40);
                // Host rows are 40 px tall, so the pitch is 40 + 8 + 2 = 50 px.
                drawTop += bigRowH + rowGap + 2;

                // Final
                if (lblFinalLabel != null) lblFinalLabel.SetBounds(pad, drawTop + 2, labelW, 24);
                if (lblFinalAmount != null) lblFinalAmount.SetBounds(pad + labelW, drawTop, contentW - labelW, 32);
                // The final amount uses a taller 32 px value, so its pitch is 32 + 8 + 4 = 44 px.
                drawTop += 32 + rowGap + 4;

                // Paid
                if (lblPaid != null) lblPaid.SetBounds(pad, drawTop + 4, labelW, 24);
                if (pnlPaidHost != null) pnlPaidHost.SetBounds(pad + labelW, drawTop, rightW, 40);
                drawTop += bigRowH + rowGap + 2;

                // Balance
                if (lblBalanceLabel != null) lblBalanceLabel.SetBounds(pad, drawTop + 2, labelW, 24);
                if (lblBalance != null) lblBalance.SetBounds(pad + labelW, drawTop, contentW - labelW, 28);
                // Balance and round-off use a flat 38 px pitch, tighter than the 40 px rows above.
                drawTop += 38;

                // Round-off: left label / right value, aligned with Balance.
                if (lblRoundOffLabel != null) lblRoundOffLabel.SetBounds(pad, drawTop + 2, labelW, 24);
                if (lblRoundOffAmt != null) lblRoundOffAmt.SetBounds(pad + labelW, drawTop, contentW - labelW, 28);
                drawTop += 38;

                // The label text is reset on every layout pass, not only when the control is
                // created.
                if (lblRoundOffLabel != null) lblRoundOffLabel.Text = "R/O:";

                // Credit (full width)
                if (chkCredit != null) chkCredit.SetBounds(pad, drawTop, contentW, 32);
                drawTop += 42;

                if (pnlGstMode != null)
                {
                    // The height is the sum of each present radio's preferred height plus its top
                    // and bottom margin, on a 4 px base. Example: three radios 19 px tall with 3
                    // px margins give 4 + 3 × 25 = 79. A null radio adds nothing.
                    var gstModeH = 4;
                    foreach (var r in new[] { rbGstInclusive, rbGstExclusive, rbGstWithout })
                    {
                        if (r == null) continue;
                        gstModeH += r.PreferredSize.Height + r.Margin.Vertical;
                    }
                    lblGstCalc?.SetBounds(pad, drawTop + 2, labelW, 24);
                    pnlGstMode.SetBounds(pad + labelW, drawTop, contentW - labelW, gstModeH);
                    drawTop += gstModeH + 6;
                }

                // Hidden compatibility controls (logic-only)
                if (chkUseIgstOnBill != null && chkUseIgstOnBill.Visible)
                {
                    chkUseIgstOnBill.SetBounds(pad, drawTop, contentW, 28);
                    drawTop += 38;
                }

                if (lblPaymentMode != null) lblPaymentMode.SetBounds(pad, drawTop + 2, labelW, 24);
                // The payment combo sits under its label at full content width, 26 px below the
                // row top, rather than in the value column.
                if (cmbPaymentMode != null) cmbPaymentMode.SetBounds(pad, drawTop + 26, contentW, 36);
                if (btnAddProduct != null)
                {
                    // With the button present, drawTop becomes drawTop + 76 + 44 + 6 = drawTop +
                    // 126, read from the button's Bottom. Without it, the else branch adds only
                    // 70.
                    var addTop = drawTop + 26 + 50; // 50px below Payment Mode
                    btnAddProduct.SetBounds(pad, addTop, 44, 44);
                    drawTop = btnAddProduct.Bottom + 6;
                }
                else
                {
                    drawTop += 70; // combo + 34px spacing when + is off-panel
                }
                if (lblPaymentFee != null) lblPaymentFee.SetBounds(pad, drawTop, contentW, 22);
                drawTop += 30;

                if (lblCustomer != null) lblCustomer.SetBounds(pad, drawTop + 2, labelW, 24);
                if (cmbCustomer != null) cmbCustomer.SetBounds(pad, drawTop + 28, contentW, 36);
                // 74 px covers the label, the combo placed 28 px down and 36 px tall (64 px), plus
                // a 10 px gap.
                drawTop += 74;

                // Reward points + Pay by points (own block below Customer row)
                if (pnlRewardPoints != null)
                {
                    // 240 px is the reward block height used only when there is no inner table to
                    // measure.
                    var rewardOuterH = 240;
                    if (lblRewardPointsHeader != null)
                    {
                        lblRewardPointsHeader.AutoSize = false;
                        lblRewardPointsHeader.SetBounds(
                            pnlRewardPoints.Padding.Left,
                            Math.Max(6, pnlRewardPoints.Padding.Top - 2),
                            contentW - pnlRewardPoints.Padding.Horizontal,
                            26);
                    }

                    if (tlpRewardInner != null)
                    {
                        // The inner table starts 4 px under the header but never above 34. With no
                        // header, the fallback 28 + 4 = 32 is raised to 34.
                        var innerTop = Math.Max((lblRewardPointsHeader?.Bottom ?? 28) + 4, 34);
                        var innerW = contentW - pnlRewardPoints.Padding.Horizontal;
                        // A zero height in the proposed size asks the table for the height it
                        // needs at this width, so the grid is never clipped vertically.
                        var gridH = tlpRewardInner.GetPreferredSize(new Size(innerW, 0)).Height;
                        tlpRewardInner.SetBounds(pnlRewardPoints.Padding.Left, innerTop, innerW, gridH);
                        // The outer height wraps the table exactly. Example: innerTop 34, grid 150
                        // and bottom padding 8 give 192 instead of the 240 default.
                        rewardOuterH = innerTop + gridH + pnlRewardPoints.Padding.Bottom;
                    }

                    pnlRewardPoints.SetBounds(pad, drawTop, contentW, rewardOuterH);
                    drawTop += rewardOuterH + 6;
                }

                if (pnlRewardPayRow != null)
                {
                    // Keeps the pay row's own height but clamps it to 40–100 px. A 120 px row
                    // becomes 100 and a 30 px row becomes 40.
                    var payRowH = Math.Min(100, Math.Max(40, pnlRewardPayRow.Height));
                    pnlRewardPayRow.SetBounds(pad, drawTop, contentW, payRowH);
                    drawTop += payRowH + 6;
                }

                // Subtracting the non-positive scroll offset turns the scrolled position back into
                // a content height. Example: drawTop 600 at autoScrollY -50 gives 650, so the
                // minimum size is 670 with 20 px of slack. Width 0 adds no horizontal scroll
                // demand.
                var totalBottom = drawTop - autoScrollY;
                pnlPayment.AutoScrollMinSize = new Size(0, totalBottom + 20);
                // Repaints so the outline boxes drawn by the Paint handler follow the controls to
                // their new bounds.
                pnlPayment.Invalidate();
            }
            finally
            {
                _applyingProfessionalLayout = false;
            }
        }

        /// <summary>
        /// Any exception inside the try below ends theming at that step without a message; the
        /// steps already done stay applied.
        /// </summary>
        private void ApplyBillingProfessionalTheme()
        {
            var body = BillingScreenTheme.TextDark;
            var bordBlue = BillingScreenTheme.BorderBlue;

            // Local recursive walk, depth first, over every descendant of the given parent,
            // capturing body and bordBlue from the enclosing method.
            void StylePaymentChildren(Control parent)
            {
                foreach (Control c in parent.Controls)
                {
                    // Buttons placed directly in the toolbar strip or footer table keep their own
                    // skin. The continue also skips the panel, label and recursion steps for them.
                    if (c is Button && (c.Parent == flpBillingToolbar || c.Parent == tlpBillingFooter))
                    {
                        continue;
                    }
                    // Every other button except Save & Print gets the white, blue-bordered flat
                    // skin and a new bold 10 pt font on each call.
                    if (c is Button btn && btn != btnSavePrint)
                    {
                        btn.FlatStyle = FlatStyle.Flat;
                        btn.FlatAppearance.BorderSize = 2;
                        btn.FlatAppearance.BorderColor = bordBlue;
                        btn.BackColor = Color.White;
                        btn.ForeColor = BillingScreenTheme.PrimaryBlue;
                        btn.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                    }
                    else if (c is TextBox tx)
                    {
                        tx.BorderStyle = BorderStyle.FixedSingle;
                        tx.BackColor = Color.White;
                        tx.ForeColor = body;
                    }
                    else if (c is ComboBox cb)
                    {
                        cb.FlatStyle = FlatStyle.Flat;
                        cb.BackColor = Color.White;
                        cb.ForeColor = body;
                    }
                    else if (c is NumericUpDown nu)
                    {
                        // These three numerics are left borderless, matching the explicit settings
                        // later in this method. The Paint handler draws rings around the discount
                        // and paid hosts and around numRedeemPoints instead.
                        if (nu == numDiscountValue || nu == numPaidValue || nu == numRedeemPoints)
                            nu.BorderStyle = BorderStyle.None;
                        else
                            nu.BorderStyle = BorderStyle.FixedSingle;
                        nu.BackColor = Color.White;
                        nu.ForeColor = body;
                    }
                    else if (c is GroupBox gb)
                    {
                        gb.ForeColor = body;
                    }
                    else if (c is CheckBox ck)
                    {
                        ck.ForeColor = body;
                        ck.BackColor = Color.Transparent;
                    }

                    // Only four known panels are recolored here; transparent panels, the loading
                    // overlay, the body panel and any other panel keep their colors.
                    if (c is Panel p && !(c is GroupBox) && p != loadingOverlay && p != pnlBillingBody && p.BackColor != Color.Transparent)
                    {
                        if (p == pnlPayment || p == pnlBillingFooter)
                            p.BackColor = BillingScreenTheme.PaymentPanelBack;
                        else if (p == pnlDiscHost || p == pnlPaidHost)
                            p.BackColor = Color.White;
                    }
                    // Runs after the type branches, so every label except the loading label gets
                    // the body color.
                    if (c is Label lc && lc != loadingLabel)
                        lc.ForeColor = body;

                    // Recurses into each child, including the ones just styled, so controls nested
                    // at any depth are reached.
                    StylePaymentChildren(c);
                }
            }

            try
            {
                BackColor = BillingScreenTheme.ContentBack;
                if (pnlPayment != null)
                    pnlPayment.BackColor = BillingScreenTheme.PaymentPanelBack;
                if (tabsBilling != null)
                    tabsBilling.BackColor = BillingScreenTheme.ContentBack;
                if (pnlRewardPoints != null)
                    pnlRewardPoints.BackColor = BillingScreenTheme.PanelCard;
                if (lblRewardPointsHeader != null)
                    lblRewardPointsHeader.ForeColor = body;

                // Billing tab: lighter “cards” + grid fonts — theme only; search, cart, layout unchanged
                foreach (TabPage page in tabsBilling.TabPages)
                {
                    foreach (Control c in page.Controls)
                    {
                        if (!(c is Panel panel)) continue;
                        if (panel.BackColor != Color.Transparent && panel.Dock == DockStyle.Top)
                            panel.BackColor = BillingScreenTheme.PanelCard;

                        foreach (Control bare in panel.Controls)
                        {
                            if (!(bare is DataGridView g)) continue;
                            // Header visual styles must be off, or the header back and fore colors
                            // set below are ignored and the system header look is drawn.
                            g.EnableHeadersVisualStyles = false;
                            g.BackgroundColor = Color.White;
                            g.GridColor = BillingScreenTheme.GridLine;
                            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
                            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
                            g.ColumnHeadersDefaultCellStyle.BackColor = BillingScreenTheme.GridHeaderBack;
                            g.ColumnHeadersDefaultCellStyle.ForeColor = BillingScreenTheme.GridHeaderFore;
                            // Header selection colors equal the normal ones, so headers don't
                            // change color when cells are selected.
                            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridHeaderBack;
                            g.ColumnHeadersDefaultCellStyle.SelectionForeColor = BillingScreenTheme.GridHeaderFore;
                            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                            g.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
                            g.DefaultCellStyle.ForeColor = body;
                            g.DefaultCellStyle.SelectionBackColor = BillingScreenTheme.GridSelectionBack;
                            g.DefaultCellStyle.SelectionForeColor = body;
                            g.AlternatingRowsDefaultCellStyle.BackColor = BillingScreenTheme.GridAltRow;
                        }
                    }
                }

                // The recursive pass runs before the explicit settings below, so later lines such
                // as the discount, final amount and balance colors override the blanket label
                // color.
                StylePaymentChildren(pnlPayment);
                if (pnlBillingFooter != null)
                    StylePaymentChildren(pnlBillingFooter);

                if (pnlBillingBody != null)
                    pnlBillingBody.BackColor = BillingScreenTheme.ContentBack;
                if (pnlBillingFooter != null)
                    pnlBillingFooter.BackColor = BillingScreenTheme.PaymentPanelBack;
                if (flpBillingToolbar != null)
                    flpBillingToolbar.BackColor = Color.Transparent;

                if (btnAddProduct != null)
                {
                    btnAddProduct.FlatStyle = FlatStyle.Flat;
                    btnAddProduct.FlatAppearance.BorderSize = 1;
                    btnAddProduct.FlatAppearance.BorderColor = BillingScreenTheme.BorderBlue;
                    btnAddProduct.BackColor = BillingScreenTheme.PrimaryBlueLight;
                    btnAddProduct.ForeColor = BillingScreenTheme.PrimaryBlue;
                    btnAddProduct.Text = "";
                    // An image already on the button, such as one loaded from file by
                    // ApplyButtonIconFromFile, is kept; the generated icon is used only when none
                    // is set.
                    if (btnAddProduct.Image == null)
                        btnAddProduct.Image = CreateAddProductIconBitmap();
                    btnAddProduct.ImageAlign = ContentAlignment.MiddleCenter;
                    // ApplyProfessionalPaymentLayout later sets this button to 44x44 with
                    // SetBounds, so whichever of the two runs last decides its size.
                    btnAddProduct.Size = new Size(ScaledToolbarPx(50), ScaledToolbarPx(50));
                    btnAddProduct.TabStop = true;
                    tt.SetToolTip(btnAddProduct, "Add product");
                }

                if (pnlDiscHost != null)
                {
                    pnlDiscHost.BackColor = Color.White;
                    pnlDiscHost.BorderStyle = BorderStyle.None;
                }
                if (pnlPaidHost != null)
                {
                    pnlPaidHost.BackColor = Color.White;
                    pnlPaidHost.BorderStyle = BorderStyle.None;
                }
                if (cmbDiscountMode != null)
                {
                    cmbDiscountMode.FlatStyle = FlatStyle.Flat;
                }
                if (cmbPaymentMode != null)
                {
                    cmbPaymentMode.FlatStyle = FlatStyle.Flat;
                }

                if (pnlPayment != null)
                {
                    pnlPayment.BorderStyle = BorderStyle.None;
                    pnlPayment.ForeColor = body;
                    // Removing first and then adding leaves exactly one subscription, however
                    // often the theme is applied; removing a handler that isn't attached does
                    // nothing.
                    pnlPayment.Paint -= PnlPayment_DrawBillingOuterBoxes;
                    pnlPayment.Paint += PnlPayment_DrawBillingOuterBoxes;
                    pnlPayment.Invalidate();
                }

                if (tabsBilling != null)
                {
                    tabsBilling.ForeColor = body;
                    // TabControl.Padding is a Point: 12 px horizontal and 8 px vertical space
                    // around each tab caption.
                    tabsBilling.Padding = new Point(12, 8);
                }
                if (cmbCustomer != null)
                {
                    cmbCustomer.FlatStyle = FlatStyle.Flat;
                    cmbCustomer.BackColor = Color.White;
                    cmbCustomer.ForeColor = body;
                }
                if (chkCredit != null)
                {
                    // With visual-style back color turned off and a flat style, the white
                    // BackColor actually shows on the checkbox.
                    chkCredit.FlatStyle = FlatStyle.Flat;
                    chkCredit.FlatAppearance.BorderSize = 0;
                    chkCredit.BackColor = Color.White;
                    chkCredit.ForeColor = body;
                    chkCredit.UseVisualStyleBackColor = false;
                }
                if (numRedeemPoints != null)
                {
                    numRedeemPoints.BorderStyle = BorderStyle.None;
                    numRedeemPoints.BackColor = Color.White;
                    numRedeemPoints.ForeColor = body;
                }
                if (numDiscountValue != null)
                {
                    numDiscountValue.BorderStyle = BorderStyle.None;
                    numDiscountValue.BackColor = Color.White;
                    numDiscountValue.ForeColor = body;
                }
                if (numPaidValue != null)
                {
                    numPaidValue.BorderStyle = BorderStyle.None;
                    numPaidValue.BackColor = Color.White;
                    numPaidValue.ForeColor = body;
                }

                if (lblDiscount != null)
                    lblDiscount.ForeColor = BillingScreenTheme.DiscountFore;

                if (lblFinalAmount != null)
                {
                    lblFinalAmount.ForeColor = BillingScreenTheme.PrimaryBlue;
                    lblFinalAmount.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
                }
                if (lblBalance != null)
                    lblBalance.ForeColor = BillingScreenTheme.BalancePositiveFore;

                // Theme only: unified toolbar labels / button skins / modes. No billing logic.
                NormalizeBillingActionStrip();
            }
            catch
            {
                /* Cosmetic only */
            }
        }

        private void BillingTabCloseCapture_MouseDown(object sender, MouseEventArgs e)
        {
            // Stores the tab index that was selected when the mouse button went down in
            // _billingTabCloseCaptureIndex.
            _billingTabCloseCaptureIndex = tabsBilling.SelectedIndex;
        }

        /// <summary>
        /// Paint handler for the payment panel: one 1.5 px pen, disposed after painting, is shared
        /// through the outline state by all rings. Each ring uses 6 px padding and 5 px corner
        /// rounding, except the reward block, which uses 6 px rounding.
        /// </summary>
        private void PnlPayment_DrawBillingOuterBoxes(object sender, PaintEventArgs e)
        {
            // Draws on whatever panel raised the event, so the rings are positioned relative to
            // that panel.
            if (!(sender is Panel panel)) return;
            using (var pen = new Pen(BillingScreenTheme.BorderSoft, 1.5f))
            {
                const int pad = 6;
                const int round = 5;
                var outline = new PanelOutlinePaintState { panel = panel, pen = pen };
                PaintPanelFocusRing(e, pnlDiscHost, outline, pad, round);
                PaintPanelFocusRing(e, pnlPaidHost, outline, pad, round);
                // Themed box around Pay by points only (not full reward header + redeem grid).
                PaintScreenFocusRing(e, numRedeemPoints, outline, pad, round);
                PaintPanelFocusRing(e, chkCredit, outline, pad, round);
                PaintPanelFocusRing(e, cmbPaymentMode, outline, pad, round);
                PaintPanelFocusRing(e, cmbCustomer, outline, pad, round);
                PaintPanelFocusRing(e, pnlRewardPoints, outline, pad, 6);
            }
        }

        /// <summary>
        /// Print / View show image-only icons; WhatsApp, SMS and Delivery get their text styling.
        /// </summary>
        private void ConfigureShareToolbarButtons()
        {
            // Print and View keep only their image, centred, with no caption.
            if (btnPrintIcon != null)
            {
                btnPrintIcon.Text = "";
                btnPrintIcon.ImageAlign = ContentAlignment.MiddleCenter;
            }
            if (btnViewBillIcon != null)
            {
                btnViewBillIcon.Text = "";
                btnViewBillIcon.ImageAlign = ContentAlignment.MiddleCenter;
            }
            ApplyBillingToolbarStyle(btnWhatsApp, "WhatsApp");
            ApplyBillingToolbarStyle(btnSmsIcon, "SMS");
            ApplyBillingToolbarStyle(btnDeliveryVanIcon, "Delivery");
        }

        private void StyleShareToolbarButton(Button b, bool imageOnly)
        {
            // A null button is ignored. Image-only mode clears the caption, while text mode drops
            // any image so only the centred text remains.
            if (b == null) return;
            var blue = BillingScreenTheme.PrimaryBlue;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = blue;
            b.BackColor = BillingScreenTheme.PrimaryBlueLight;
            b.ForeColor = blue;
            if (imageOnly)
            {
                b.Text = "";
                b.ImageAlign = ContentAlignment.MiddleCenter;
            }
            else
            {
                b.Image = null;
                b.TextAlign = ContentAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// Each button is handed to ApplyButtonIconFromFile only when its PNG exists; a missing
        /// file leaves that button's current image unchanged.
        /// </summary>
        private void ApplyCustomIconsFromFiles()
        {
            try
            {
                var imagesPath = Path.Combine(AppPaths.ExecutableDirectory, "Images");
                var printPath = Path.Combine(imagesPath, "printericon.png");
                var viewPath = Path.Combine(imagesPath, "viewicon.png");
                var addProdPath = Path.Combine(imagesPath, "add_product_icon.png");

                if (File.Exists(printPath))
                {
                    ApplyButtonIconFromFile(btnPrintIcon, "printericon.png");
                }

                if (File.Exists(viewPath))
                {
                    ApplyButtonIconFromFile(btnViewBillIcon, "viewicon.png");
                }

                if (File.Exists(addProdPath))
                {
                    ApplyButtonIconFromFile(btnAddProduct, "add_product_icon.png");
                }
            }
            catch
            {
                // ignore custom icon load errors
            }
        }

        private void ApplyButtonIconFromFile(Button button, string fileName)
        {
            try
            {
                var imagesPath = Path.Combine(AppPaths.ExecutableDirectory, "Images");
                var iconPath = Path.Combine(imagesPath, fileName);
                // The path is rebuilt and checked again here, and a null button also returns
                // silently without logging.
                if (!File.Exists(iconPath) || button == null) return;
                // Disposing the source image releases the file handle that Image.FromFile holds
                // open, so the PNG is not left locked.
                using (var src = Image.FromFile(iconPath))
                using (var scaled = new Bitmap(32, 32))
                {
                    using (var gfx = Graphics.FromImage(scaled))
                    {
                        gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        // The source is redrawn into the full 32x32 square with high-quality
                        // bicubic sampling, whatever its original size or aspect ratio.
                        gfx.DrawImage(src, new Rectangle(0, 0, 32, 32));
                    }
                    // The copy outlives the using block; the scaled bitmap itself is disposed when
                    // the block ends.
                    button.Image = new Bitmap(scaled);
                    button.ImageAlign = ContentAlignment.MiddleCenter;
                }
            }
            catch (Exception ex)
            {
                // Load or decode failures are logged as warnings and not rethrown, so the button
                // keeps whatever image it had.
                Logger.Warning("Could not load icon from Images/" + fileName + ". " + ex.Message);
            }
        }
    }
}
