/*
 * Builds the billing screen's bottom toolbar and the payment panel's GST controls, and keeps both
 * laid out and in step with each bill tab. Shortcut chips record their key badges in dictionaries
 * that BlinkShortcutKey and ResetShortcutKeyBadges also use, together with one flash timer per
 * badge. SyncBillingFooterLayout sets the footer height to fit the wrapped toolbar rows.
 * ScheduleBillingFooterLayoutSync delays that call through a single 80 ms timer, and all sizes are
 * scaled from a 144 DPI design base. GST mode and the IGST choice pass between the radios, the
 * checkbox and each tab's BillingTabState. CaptureGstIntoTabState reads the UI into state, and
 * ApplyGstUiFromTabState writes state back to the UI under a suppression flag.
 */
using BillingApp.Helpers;
using BillingApp.Models;
using System.Drawing;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Builds a chip with a coloured key badge and a caption, adds it to the toolbar and
        /// records the badge so it can be flashed later. A click on the chip or on either label
        /// runs customClick when one is given. Otherwise it sends hotKey to TryHandleBillingHotKey,
        /// and with neither a custom action nor a key it does nothing.
        /// </summary>
        private Panel AddBillingShortcutChip(Keys hotKey, string keyLabel, string caption, Color keyColor, Action customClick = null)
        {
            // With no toolbar this returns a new empty Panel that is not attached anywhere, so
            // callers never get null.
            if (flpBillingToolbar == null) return new Panel();
            var chip = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(4, 4, 8, 4),
                Padding = new Padding(4, 4, 10, 4),
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            // The border is drawn at Width-1 and Height-1 so the right and bottom edges fall
            // inside the client area and stay visible.
            chip.Paint += (_, e) =>
            {
                using var p = new Pen(BillingScreenTheme.BorderSoft);
                e.Graphics.DrawRectangle(p, 0, 0, chip.Width - 1, chip.Height - 1);
            };
            var keyLbl = new Label
            {
                Text = keyLabel,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = keyColor,
                Padding = new Padding(8, 3, 8, 3),
                Location = new Point(6, 6),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            var capLbl = new Label
            {
                Text = caption,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                ForeColor = BillingScreenTheme.TextDark,
                BackColor = Color.Transparent,
                Location = new Point(keyLbl.PreferredWidth + 16, 8),
                Cursor = Cursors.Hand
            };

            // One local handler serves all three controls, so a click anywhere on the chip behaves
            // the same.
            void HandleChipClick(object _, EventArgs __)
            {
                if (customClick is not null)
                {
                    customClick();
                    return;
                }

                if (hotKey != Keys.None)
                {
                    TryHandleBillingHotKey(hotKey);
                }
            }

            chip.Click += HandleChipClick;
            keyLbl.Click += HandleChipClick;
            capLbl.Click += HandleChipClick;
            // Only the chip's own tooltip adds the hint that the key can also be pressed.
            tt.SetToolTip(chip, $"{keyLabel} — {caption} (click or press key)");
            tt.SetToolTip(keyLbl, $"{keyLabel} — {caption}");
            tt.SetToolTip(capLbl, $"{keyLabel} — {caption}");
            // Chips with Keys.None share a single badge slot, so a later custom chip replaces the
            // earlier reference. A repeated hotKey likewise overwrites its dictionary entry.
            if (hotKey == Keys.None)
                _customShortcutKeyBadge = keyLbl;
            else
                _shortcutKeyBadges[hotKey] = keyLbl;

            chip.Controls.Add(keyLbl);
            chip.Controls.Add(capLbl);
            chip.Width = Math.Max(90, capLbl.Right + 12);
            chip.Height = Math.Max(34, keyLbl.PreferredHeight + 12);
            // Both labels are centred vertically. For example, a 34 px chip with a 24 px badge
            // puts the badge at y = (34 - 24) / 2 = 5.
            keyLbl.Location = new Point(6, (chip.Height - keyLbl.PreferredHeight) / 2);
            capLbl.Location = new Point(keyLbl.Right + 8, (chip.Height - capLbl.PreferredHeight) / 2);
            flpBillingToolbar.Controls.Add(chip);
            return chip;
        }

        /// <summary>
        /// Stops and disposes every running flash timer and forgets all badge references and
        /// remembered colours, ready for the chips to be rebuilt. The labels themselves are neither
        /// removed nor disposed here.
        /// </summary>
        private void ResetShortcutKeyBadges()
        {
            foreach (var timer in _shortcutBlinkTimers.Values)
            {
                timer.Stop();
                timer.Dispose();
            }
            _shortcutBlinkTimers.Clear();
            _shortcutBadgeColors.Clear();
            _shortcutKeyBadges.Clear();
            _customShortcutKeyBadge = null;
        }

        /// <summary>Briefly flashes a shortcut key badge so cashiers see which key is active.</summary>
        private void BlinkShortcutKey(Label badge)
        {
            if (badge == null || badge.IsDisposed) return;
            // When a blink is already running, its timer is dropped and the colours are reset to
            // the stored normal pair. This lets a fast repeat press restart the blink cleanly.
            if (_shortcutBlinkTimers.TryGetValue(badge, out var old))
            {
                old.Stop();
                old.Dispose();
                _shortcutBlinkTimers.Remove(badge);
            }

            // Normal colours are captured only on a badge's first blink and kept until
            // ResetShortcutKeyBadges. A later blink that starts mid-flash therefore never records
            // green as the normal colour.
            if (!_shortcutBadgeColors.TryGetValue(badge, out var normal))
            {
                normal = (badge.BackColor, badge.ForeColor);
                _shortcutBadgeColors[badge] = normal;
            }
            badge.BackColor = normal.Back;
            badge.ForeColor = normal.Fore;

            // Plain locals are captured for the Tick lambda, so it restores the colours that were
            // stored when this blink began.
            var normalBack = normal.Back;
            var normalFore = normal.Fore;
            var flashes = 0;
            // The timer ticks every 110 ms. Odd ticks 1, 3 and 5 show green on white, and even
            // ticks 2 and 4 restore the normal colours. The timer stops on tick 5, about 550 ms
            // in, leaving the highlight colours showing.
            var timer = new System.Windows.Forms.Timer { Interval = 110 };
            _shortcutBlinkTimers[badge] = timer;
            timer.Tick += (_, _) =>
            {
                flashes++;
                // If the badge is disposed mid-blink, the timer stops without touching the label.
                if (badge.IsDisposed) { timer.Stop(); timer.Dispose(); return; }
                if (flashes % 2 == 1)
                {
                    badge.BackColor = BillingScreenTheme.AccentGreen;
                    badge.ForeColor = Color.White;
                }
                else
                {
                    badge.BackColor = normalBack;
                    badge.ForeColor = normalFore;
                }

                if (flashes >= 5)
                {
                    timer.Stop();
                    timer.Dispose();
                    _shortcutBlinkTimers.Remove(badge);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Applies the shared flat style and tooltip, then sets size and colours by kind. Icon is
        /// square at the scaled 50 px. Share and Action are text buttons sized to their caption.
        /// Primary is filled green with a bold 10 pt font and a higher minimum width. Any other
        /// kind keeps the shared settings and its existing size and colours.
        /// </summary>
        private void ConfigureBillingToolbarButton(Button btn, string text, string tooltip, BillingToolbarButtonKind kind)
        {
            // Never use Top/Bottom here — Bottom inside FlowLayoutPanel snaps to the strip's bottom and stacks rows.
            btn.Dock = DockStyle.None;
            btn.AutoSize = false;
            btn.Text = text;
            btn.TextAlign = ContentAlignment.MiddleCenter;
            btn.Margin = new Padding(3, 3, 3, 3);
            btn.Padding = new Padding(4, 2, 4, 2);
            btn.UseVisualStyleBackColor = false;
            btn.Cursor = Cursors.Hand;
            tt.SetToolTip(btn, tooltip);

            // Same border color — PrimaryBlue for every button
            var borderColor = BillingScreenTheme.PrimaryBlue;

            btn.FlatStyle = FlatStyle.Flat;

            // At 144 DPI both values are 50 px. At 96 DPI they become round(50 * 96 / 144) = 33.
            var iconPx = ScaledToolbarPx(50);
            var textBtnH = ScaledToolbarPx(50);
            switch (kind)
            {
                case BillingToolbarButtonKind.Icon:
                    btn.Height = iconPx;
                    btn.Width = iconPx;
                    btn.Font = BillingToolbarFont;
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = borderColor;
                    btn.BackColor = BillingScreenTheme.PrimaryBlueLight;
                    btn.ForeColor = borderColor;
                    btn.ImageAlign = ContentAlignment.MiddleCenter;
                    break;

                case BillingToolbarButtonKind.Share:
                    btn.Height = textBtnH;
                    btn.Width = MeasureToolbarTextButtonWidth(text);
                    btn.Font = BillingToolbarFont;
                    btn.FlatAppearance.BorderSize = 1;
                    btn.FlatAppearance.BorderColor = borderColor;
                    btn.BackColor = BillingScreenTheme.PrimaryBlueLight;
                    btn.ForeColor = borderColor;
                    // Share clears any image, so only the caption shows.
                    btn.Image = null;
                    break;

                case BillingToolbarButtonKind.Action:
                    btn.Height = textBtnH;
                    btn.Width = MeasureToolbarTextButtonWidth(text);
                    btn.Font = BillingToolbarFont;
                    // Action differs from Share by its thicker two-pixel border and white
                    // background.
                    btn.FlatAppearance.BorderSize = 2;
                    btn.FlatAppearance.BorderColor = borderColor;
                    btn.BackColor = Color.White;
                    btn.ForeColor = borderColor;
                    break;

                case BillingToolbarButtonKind.Primary:
                    btn.Height = textBtnH;
                    btn.Width = MeasureToolbarTextButtonWidth(text, ScaledToolbarPx(92));
                    btn.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
                    btn.FlatAppearance.BorderSize = 0;
                    btn.BackColor = BillingScreenTheme.AccentGreen;
                    btn.ForeColor = Color.White;
                    break;
            }
        }

        /// <summary>
        /// Width used by ConfigureBillingToolbarButton: short captions stay at least the scaled minimum width.
        /// </summary>
        private int MeasureToolbarTextButtonWidth(string text, int minWidth = BillingToolbarTextMinWidth)
        {
            // The minimum is passed through ScaledToolbarPx here before it is compared.
            minWidth = ScaledToolbarPx(minWidth);
            if (string.IsNullOrEmpty(text)) return minWidth;
            var hPad = ScaledToolbarPx(BillingToolbarTextHorizontalPad);
            var toolH = ScaledToolbarPx(50);
            // Measures the caption on one line in the toolbar font, with unbounded width and one
            // button's height, then adds the scaled padding. For example, a 70 px caption with a
            // 24 px pad gives 94, which beats an 80 px minimum.
            var extent = TextRenderer.MeasureText(
                text,
                BillingToolbarFont,
                new Size(int.MaxValue, toolH),
                TextFormatFlags.SingleLine);
            return Math.Max(minWidth, extent.Width + hPad);
        }

        /// <summary>
        /// Debounces footer relayout. Each call restarts the single 80 ms timer, so a burst of
        /// calls leads to one SyncBillingFooterLayout after 80 ms of quiet. Nothing is scheduled
        /// before the window handle exists or after disposal.
        /// </summary>
        private void ScheduleBillingFooterLayoutSync()
        {
            if (!IsHandleCreated || IsDisposed)
                return;
            if (_billingFooterLayoutTimer == null)
            {
                _billingFooterLayoutTimer = new System.Windows.Forms.Timer { Interval = 80 };
            }

            // Removing the handler before adding it keeps exactly one subscription, however many
            // times this runs.
            _billingFooterLayoutTimer.Tick -= BillingFooterLayoutTimer_Tick;
            _billingFooterLayoutTimer.Tick += BillingFooterLayoutTimer_Tick;
            // Stop and then Start restarts the countdown rather than letting an earlier one
            // finish.
            _billingFooterLayoutTimer.Stop();
            _billingFooterLayoutTimer.Start();
        }

        private void BillingFooterLayoutTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each schedule fire only once.
            _billingFooterLayoutTimer?.Stop();
            SyncBillingFooterLayout();
        }

        /// <summary>
        /// Converts a length designed at 144 DPI to the form's current scale using its
        /// AutoScaleDimensions width, rounds it and never returns less than 1. For example, 50 at
        /// 120 DPI gives round(41.67) = 42.
        /// </summary>
        private int ScaledToolbarPx(int designPx)
        {
            const int designDpi = 144;
            return Math.Max(1, (int)Math.Round(designPx * CurrentAutoScaleDimensions.Width / designDpi));
        }

        /// <summary>Actual width for the full toolbar strip (ClientSize first, else panel).</summary>
        private int GetBillingFooterInnerWidth()
        {
            // Uses the form's client width minus the footer padding when that leaves more than 120
            // px. Otherwise it falls back to the panel's own client width, floored at 120. For
            // example, a 1000 px client with 8 + 8 padding gives 984.
            if (pnlBillingFooter == null) return 120;
            var p = pnlBillingFooter.Padding;
            if (ClientSize.Width > p.Horizontal + 120)
                return ClientSize.Width - p.Horizontal;
            var panel = pnlBillingFooter.ClientSize.Width - p.Horizontal;
            return Math.Max(120, panel);
        }

        /// <summary>
        /// Sets the footer height to fit however many rows the wrapping toolbar needs.
        /// </summary>
        private void SyncBillingFooterLayout()
        {
            // Changing heights below can raise layout events that lead back here. The flag stops
            // that re-entry while a sync is running.
            if (_syncingFooterLayout || pnlBillingFooter == null || flpBillingToolbar == null)
                return;
            // Does nothing while the form is hidden, smaller than 200 by 150 client pixels, or has
            // no toolbar items.
            if (!IsHandleCreated || !Visible || ClientSize.Height < 150 || ClientSize.Width < 200)
                return;
            if (flpBillingToolbar.Controls.Count == 0)
                return;

            _syncingFooterLayout = true;
            pnlBillingFooter.SuspendLayout();
            flpBillingToolbar.SuspendLayout();
            try
            {
                var innerW = GetBillingFooterInnerWidth();
                // Width is capped at the inner footer width so the FlowLayoutPanel wraps there,
                // and a height of 0 leaves height unlimited. The value is assigned only when it
                // changes, to avoid extra layout passes.
                var toolMax = new Size(innerW, 0);
                if (flpBillingToolbar.MaximumSize != toolMax)
                    flpBillingToolbar.MaximumSize = toolMax;

                // Content height is the largest of three measures: the preferred size, the lowest
                // visible child bottom plus margin and padding, and one scaled button row plus
                // padding. If one measure comes out short, the others still leave room.
                var preferred = flpBillingToolbar.GetPreferredSize(new Size(innerW, 0));
                var maxBottom = flpBillingToolbar.Padding.Top;
                foreach (Control c in flpBillingToolbar.Controls)
                {
                    if (c.Visible)
                        maxBottom = Math.Max(maxBottom, c.Bottom + c.Margin.Bottom);
                }

                var chipH = ScaledToolbarPx(50)
                            + flpBillingToolbar.Padding.Vertical;
                var contentH = Math.Max(preferred.Height, Math.Max(maxBottom + flpBillingToolbar.Padding.Bottom, chipH));
                var chrome = pnlBillingFooter.Padding.Vertical;
                // For example, at 144 DPI with zero padding, two rows of 56 px each (50 plus 3 + 3
                // margins) give contentH 112. targetH is then max(62, 116) = 116.
                var targetH = Math.Max(
                    ScaledToolbarPx(50) + pnlBillingFooter.Padding.Vertical + ScaledToolbarPx(12),
                    contentH + chrome + ScaledToolbarPx(4));
                // A 2 px tolerance avoids resizing for rounding-level differences.
                if (targetH > 0 && Math.Abs(pnlBillingFooter.Height - targetH) > 2)
                    pnlBillingFooter.Height = targetH;
            }
            finally
            {
                // The toolbar resumes without its own layout pass, and the footer resumes with
                // one. The finally block clears the guard even if sizing throws.
                flpBillingToolbar.ResumeLayout(false);
                pnlBillingFooter.ResumeLayout(performLayout: true);
                _syncingFooterLayout = false;
            }
        }

        /// <summary>
        /// Creates the GST mode radios, the CGST, SGST and IGST total label pairs and the IGST
        /// checkbox, then wires their change handlers. Without a payment panel it returns early and
        /// leaves these fields null, so the other GST methods check for null.
        /// </summary>
        private void CreateGstBillingControls()
        {
            if (pnlPayment == null)
                return;

            lblGstCalc = new Label
            {
                AutoSize = false,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                ForeColor = Color.FromArgb(60, 60, 60),
                Text = "GST calc:",
                TextAlign = ContentAlignment.MiddleRight
            };

            pnlGstMode = new Panel { AutoSize = false };
            var flowGst = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = false,
                Padding = new Padding(0)
            };
            // Inclusive starts checked. The CheckedChanged handlers are attached later, so this
            // default raises no handler.
            rbGstInclusive = new RadioButton
            {
                Text = "Inclusive of GST",
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                Checked = true
            };
            rbGstExclusive = new RadioButton
            {
                Text = "Exclusive of GST",
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular)
            };
            rbGstWithout = new RadioButton
            {
                Text = "Without GST",
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular)
            };
            // All three radios share one parent, so checking one unchecks the others.
            foreach (var rb in new[] { rbGstInclusive, rbGstExclusive, rbGstWithout })
            {
                rb.Margin = new Padding(0, 1, 0, 1);
                flowGst.Controls.Add(rb);
            }
            pnlGstMode.Controls.Add(flowGst);

            (_lblCgstTotalLabel, _lblCgstTotal) = MakeLblPair("CGST:");
            (_lblSgstTotalLabel, _lblSgstTotal) = MakeLblPair("SGST:");
            (_lblIgstTotalLabel, _lblIgstTotal) = MakeLblPair("IGST:");

            // Starts hidden. ApplyGstUiFromTabState shows it when both the GST and IGST settings
            // are on.
            chkUseIgstOnBill = new CheckBox
            {
                Text = "IGST on this bill",
                AutoSize = true,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                Visible = false
            };

            pnlPayment.Controls.Add(lblGstCalc);
            pnlPayment.Controls.Add(pnlGstMode);
            pnlPayment.Controls.Add(chkUseIgstOnBill);

            rbGstInclusive.CheckedChanged += OnBillLevelGstModeCheckedChanged;
            rbGstExclusive.CheckedChanged += OnBillLevelGstModeCheckedChanged;
            rbGstWithout.CheckedChanged += OnBillLevelGstModeCheckedChanged;
            // Ignores changes made from code while _suppressGstUiEvents is set. Otherwise it saves
            // the UI into the current tab's state and recalculates the selected tab.
            chkUseIgstOnBill.CheckedChanged += (_, _) =>
            {
                if (_suppressGstUiEvents) return;
                CaptureGstIntoTabState(CurrentTabState);
                if (tabsBilling.SelectedTab is not null)
                    RecalcTabTotal(tabsBilling.SelectedTab);
            };
        }

        /// <summary>
        /// Checks Without, then Exclusive, and otherwise returns Inclusive. Inclusive is also the
        /// result when the radios do not exist or none is checked.
        /// </summary>
        private GstCalculationMode GetSelectedGstMode()
        {
            if (rbGstWithout?.Checked == true) return GstCalculationMode.WithoutGst;
            if (rbGstExclusive?.Checked == true) return GstCalculationMode.Exclusive;
            return GstCalculationMode.Inclusive;
        }

        /// <summary>
        /// IGST applies only when GST calculation and the IGST setting are both on, the checkbox is
        /// ticked, and the mode is not Without.
        /// </summary>
        private bool CurrentBillUsesIgst()
        {
            if (!_gstIncludeInCalculations || !_enableIgstSetting) return false;
            if (chkUseIgstOnBill?.Checked != true) return false;
            return GetSelectedGstMode() != GstCalculationMode.WithoutGst;
        }

        /// <summary>
        /// With a tab state, this uses the stored mode and IGST flag, so a tab's totals do not
        /// depend on which tab is shown. With a null state it reads the live controls.
        /// </summary>
        private GstCalculationHelper.LineResult ComputeLineGstAmounts(BillingTabState state, decimal lineGross, decimal cgstPct, decimal sgstPct)
        {
            var mode = state?.GstMode ?? GetSelectedGstMode();
            var useIgst = state is not null
                ? state.UseIgstOnBill && _gstIncludeInCalculations && _enableIgstSetting && state.GstMode != GstCalculationMode.WithoutGst
                : CurrentBillUsesIgst();
            return GstCalculationHelper.CalculateLine(lineGross, cgstPct, sgstPct, mode, _gstIncludeInCalculations, useIgst);
        }

        private void CaptureGstIntoTabState(BillingTabState state)
        {
            if (state is null) return;
            state.GstMode = GetSelectedGstMode();
            state.UseIgstOnBill = chkUseIgstOnBill?.Checked == true;
        }

        /// <summary>
        /// Sets up a new bill from the settings. The default mode is coerced to an allowed mode,
        /// and IGST defaults on only when GST and IGST are enabled and the mode is not Without.
        /// </summary>
        private void ApplyDefaultGstToTabState(BillingTabState state)
        {
            state.GstMode = GstCalculationHelper.CoerceAllowed(
                _defaultGstMode,
                _gstIncludeInCalculations,
                _allowGstModeInclusive,
                _allowGstModeExclusive,
                _allowGstModeWithout);
            state.UseIgstOnBill = _gstIncludeInCalculations && _enableIgstSetting && _defaultIgstOnBill
                && state.GstMode != GstCalculationMode.WithoutGst;
        }

        private void ApplyGstUiFromTabState(BillingTabState state)
        {
            if (state is null) return;

            // Suppression stops the Checked changes below from running CaptureGstIntoTabState
            // before the UI update finishes. The finally block always clears it.
            _suppressGstUiEvents = true;
            try
            {
                var displayMode = GstCalculationHelper.CoerceAllowed(
                    state.GstMode,
                    _gstIncludeInCalculations,
                    _allowGstModeInclusive,
                    _allowGstModeExclusive,
                    _allowGstModeWithout);
                // The coerced mode is written back so the state matches the radio that is shown.
                state.GstMode = displayMode;

                if (rbGstInclusive != null) rbGstInclusive.Checked = displayMode == GstCalculationMode.Inclusive;
                if (rbGstExclusive != null) rbGstExclusive.Checked = displayMode == GstCalculationMode.Exclusive;
                if (rbGstWithout != null) rbGstWithout.Checked = displayMode == GstCalculationMode.WithoutGst;
                // The checkbox shows whenever both settings are on. It is enabled only for a mode
                // other than Without, and ticked only if the state's flag is also set.
                var igstChecked = _gstIncludeInCalculations
                    && _enableIgstSetting
                    && displayMode != GstCalculationMode.WithoutGst;
                if (chkUseIgstOnBill != null)
                {
                    chkUseIgstOnBill.Visible = _gstIncludeInCalculations && _enableIgstSetting;
                    chkUseIgstOnBill.Enabled = igstChecked;
                    chkUseIgstOnBill.Checked = igstChecked && state.UseIgstOnBill;
                }
                ApplyGstModeEnablement();
            }
            finally
            {
                _suppressGstUiEvents = false;
            }

            // Totals and alignment run after suppression ends.
            UpdateGstTotalsUi(state);
            AlignPaymentPanelContent();
        }

        private bool ShowCgstSgstTotals => _gstIncludeInCalculations;

        private bool ShowIgstTotal => _gstIncludeInCalculations && _enableIgstSetting;

        /// <summary>
        /// visChanged is read before any visibility changes, so the panel realigns only when a
        /// group actually appears or disappears. The CGST and IGST value labels stand in for their
        /// groups. A null state shows 0.00.
        /// </summary>
        private void UpdateGstTotalsUi(BillingTabState state)
        {
            var showCgst = ShowCgstSgstTotals;
            var showIgst = ShowIgstTotal;
            var visChanged =
                (_lblCgstTotal != null && _lblCgstTotal.Visible != showCgst)
                || (_lblIgstTotal != null && _lblIgstTotal.Visible != showIgst);

            foreach (var c in new[] { _lblCgstTotalLabel, _lblCgstTotal, _lblSgstTotalLabel, _lblSgstTotal })
            {
                if (c != null) c.Visible = showCgst;
            }
            foreach (var c in new[] { _lblIgstTotalLabel, _lblIgstTotal })
            {
                if (c != null) c.Visible = showIgst;
            }

            if (_lblCgstTotal != null) _lblCgstTotal.Text = (state?.TotalCgst ?? 0m).ToString("N2");
            if (_lblSgstTotal != null) _lblSgstTotal.Text = (state?.TotalSgst ?? 0m).ToString("N2");
            if (_lblIgstTotal != null) _lblIgstTotal.Text = (state?.TotalIgst ?? 0m).ToString("N2");

            if (visChanged) AlignPaymentPanelContent();
        }

        /// <summary>
        /// Each radio is enabled only if GST calculation is on and settings allow that mode. With
        /// GST calculation off, Without is forced enabled and checked even if settings disallow it.
        /// </summary>
        private void ApplyGstModeEnablement()
        {
            // GST calc radios are configured in Settings; cashier can change displayed mode on Billing.
            bool allowSelect = _gstIncludeInCalculations;
            if (rbGstInclusive != null) rbGstInclusive.Enabled = allowSelect && _allowGstModeInclusive;
            if (rbGstExclusive != null) rbGstExclusive.Enabled = allowSelect && _allowGstModeExclusive;
            if (rbGstWithout != null) rbGstWithout.Enabled = allowSelect && _allowGstModeWithout;
            if (!allowSelect && rbGstWithout != null)
            {
                rbGstWithout.Enabled = true;
                rbGstWithout.Checked = true;
            }
        }

        /// <summary>
        /// Applies changed GST settings to every tab. A tab that is not editing an invoice and has
        /// no product lines takes the fresh defaults. Any other tab keeps its mode, coerced to the
        /// allowed set, and loses IGST if IGST is disabled or the mode is Without. The current
        /// tab's UI is then refreshed and every billing tab is recalculated.
        /// </summary>
        private void ApplyGstSettingsToAllTabs()
        {
            foreach (var state in _tabStates)
            {
                // True with no grid, or when every row is the new row, the search row, or a row
                // that is not bill-only and has a ProductId of 0 or less. A null ProductId counts
                // as 0.
                var hasLines = state.Grid == null || state.Grid.Rows
                    .Cast<DataGridViewRow>()
                    .All(r => r.IsNewRow || IsBillingSearchRow(r) || (!IsBillOnlyRow(r) && Convert.ToInt32(r.Cells["ProductId"].Value ?? 0) <= 0));
                if (!state.EditingInvoiceId.HasValue && hasLines)
                    ApplyDefaultGstToTabState(state);
                else
                {
                    state.GstMode = GstCalculationHelper.CoerceAllowed(
                        state.GstMode,
                        _gstIncludeInCalculations,
                        _allowGstModeInclusive,
                        _allowGstModeExclusive,
                        _allowGstModeWithout);
                    if (!_enableIgstSetting || state.GstMode == GstCalculationMode.WithoutGst)
                        state.UseIgstOnBill = false;
                }
            }

            ApplyGstUiFromTabState(CurrentTabState);
            foreach (TabPage page in tabsBilling.TabPages)
            {
                if (page.Tag is BillingTabState)
                    RecalcTabTotal(page);
            }
        }

        /// <summary>
        /// Removes Save &amp; Print from the footer table and reduces the table to one full-size
        /// cell that the toolbar fills. The toolbar wraps left to right and is not auto-sized, so
        /// SyncBillingFooterLayout sets its height.
        /// </summary>
        private void ConfigureBillingFooterLayout()
        {
            if (tlpBillingFooter == null || flpBillingToolbar == null)
                return;

            // The button is removed only if present, so calling this again is harmless.
            if (btnSavePrint != null && tlpBillingFooter.Controls.Contains(btnSavePrint))
                tlpBillingFooter.Controls.Remove(btnSavePrint);

            tlpBillingFooter.ColumnStyles.Clear();
            tlpBillingFooter.ColumnCount = 1;
            tlpBillingFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            tlpBillingFooter.RowCount = 1;
            tlpBillingFooter.RowStyles.Clear();
            tlpBillingFooter.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            flpBillingToolbar.Dock = DockStyle.Fill;
            flpBillingToolbar.FlowDirection = FlowDirection.LeftToRight;
            flpBillingToolbar.WrapContents = true;
            flpBillingToolbar.AutoSize = false;
            flpBillingToolbar.AutoSizeMode = AutoSizeMode.GrowOnly;
        }
    }
}
