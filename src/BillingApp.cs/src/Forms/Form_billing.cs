/*
 * Builds the billing window: bill tabs beside a right-docked payment panel, a footer toolbar with
 * the save button, and a hidden full-window loading overlay.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BillingApp.Models;
using BillingApp.Services;
using ClosedXML.Excel;
using MySqlConnector;
using ZXing;
using System.Timers;
using System.Text.Json;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        /// <summary>
        /// Layout is suspended while controls are configured and resumed at the end, so the panels
        /// are arranged once with their final settings.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            tabsBilling = new TabControl();
            loadingOverlay = new Panel();
            loadingLabel = new Label();
            pnlPayment = new Panel();
            pnlRewardPoints = new Panel();
            lblRewardPointsHeader = new Label();
            tlpRewardInner = new TableLayoutPanel();
            lblAvailableRewardPoints = new Label();
            lblEarnThisBill = new Label();
            lblRedeem = new Label();
            numRedeemPoints = new NumericUpDown();
            lblRedeemValue = new Label();
            lblTotalLabel = new Label();
            lblTotal = new Label();
            lblDiscount = new Label();
            pnlDiscHost = new Panel();
            cmbDiscountMode = new ComboBox();
            numDiscountValue = new NumericUpDown();
            lblFinalLabel = new Label();
            lblFinalAmount = new Label();
            lblPaid = new Label();
            lblBalanceLabel = new Label();
            lblBalance = new Label();
            lblRoundOffLabel = new Label();
            lblRoundOffAmt = new Label();
            lblPaymentMode = new Label();
            cmbPaymentMode = new ComboBox();
            lblPaymentFee = new Label();
            chkCredit = new CheckBox();
            lblCustomer = new Label();
            cmbCustomer = new ComboBox();
            pnlRewardPayRow = new Panel();
            btnWhatsApp = new Button();
            btnViewBillIcon = new Button();
            btnPrintIcon = new Button();
            btnSavePrint = new Button();
            btnNewBill = new Button();
            btnAddProduct = new Button();
            btnCloseBill = new Button();
            pnlBillingBody = new Panel();
            pnlBillingFooter = new Panel();
            tlpBillingFooter = new TableLayoutPanel();
            flpBillingToolbar = new FlowLayoutPanel();
            tt = new ToolTip(components);
            numPaidValue = new NumericUpDown();
            pnlPaidHost = new Panel();
            loadingOverlay.SuspendLayout();
            pnlPayment.SuspendLayout();
            pnlRewardPoints.SuspendLayout();
            tlpRewardInner.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numRedeemPoints).BeginInit();
            pnlDiscHost.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numDiscountValue).BeginInit();
            pnlBillingBody.SuspendLayout();
            pnlBillingFooter.SuspendLayout();
            tlpBillingFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numPaidValue).BeginInit();
            pnlPaidHost.SuspendLayout();
            SuspendLayout();
            // 
            // tabsBilling
            // 
            tabsBilling.Dock = DockStyle.Fill;
            tabsBilling.Font = new Font("Segoe UI", 10F);
            tabsBilling.Location = new Point(0, 0);
            tabsBilling.Margin = new Padding(4);
            tabsBilling.Name = "tabsBilling";
            tabsBilling.Padding = new Point(10, 8);
            tabsBilling.Size = new Size(1378, 932);
            tabsBilling.TabIndex = 0;
            tabsBilling.SelectedIndexChanged += tabsBilling_SelectedIndexChanged;
            // 
            // loadingOverlay
            // 
            loadingOverlay.BackColor = Color.FromArgb(80, 255, 255, 255);
            loadingOverlay.Controls.Add(loadingLabel);
            loadingOverlay.Dock = DockStyle.Fill;
            loadingOverlay.Location = new Point(0, 0);
            loadingOverlay.Margin = new Padding(4);
            loadingOverlay.Name = "loadingOverlay";
            loadingOverlay.Size = new Size(1778, 1050);
            loadingOverlay.TabIndex = 3;
            loadingOverlay.Visible = false;
            // 
            // loadingLabel
            // 
            loadingLabel.Anchor = AnchorStyles.None;
            loadingLabel.AutoSize = true;
            loadingLabel.BackColor = Color.Transparent;
            loadingLabel.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            loadingLabel.ForeColor = Color.FromArgb(0, 120, 215);
            loadingLabel.Location = new Point(1156, 816);
            loadingLabel.Margin = new Padding(4, 0, 4, 0);
            loadingLabel.Name = "loadingLabel";
            loadingLabel.Size = new Size(364, 30);
            loadingLabel.TabIndex = 0;
            loadingLabel.Text = "Saving and printing, please wait...";
            // 
            // pnlPayment
            // 
            pnlPayment.AutoScroll = true;
            pnlPayment.BackColor = Color.FromArgb(250, 251, 252);
            pnlPayment.Controls.Add(pnlRewardPoints);
            pnlPayment.Controls.Add(lblTotalLabel);
            pnlPayment.Controls.Add(lblTotal);
            pnlPayment.Controls.Add(lblDiscount);
            pnlPayment.Controls.Add(pnlDiscHost);
            pnlPayment.Controls.Add(lblFinalLabel);
            pnlPayment.Controls.Add(lblFinalAmount);
            pnlPayment.Controls.Add(lblPaid);
            pnlPayment.Controls.Add(pnlPaidHost);
            pnlPayment.Controls.Add(lblBalanceLabel);
            pnlPayment.Controls.Add(lblBalance);
            pnlPayment.Controls.Add(lblRoundOffLabel);
            pnlPayment.Controls.Add(lblRoundOffAmt);
            pnlPayment.Controls.Add(lblPaymentMode);
            pnlPayment.Controls.Add(cmbPaymentMode);
            pnlPayment.Controls.Add(lblPaymentFee);
            pnlPayment.Controls.Add(chkCredit);
            pnlPayment.Controls.Add(lblCustomer);
            pnlPayment.Controls.Add(cmbCustomer);
            pnlPayment.Controls.Add(pnlRewardPayRow);
            pnlPayment.Dock = DockStyle.Right;
            pnlPayment.Location = new Point(1378, 0);
            pnlPayment.Margin = new Padding(0);
            pnlPayment.Name = "pnlPayment";
            pnlPayment.Padding = new Padding(14, 14, 14, 16);
            pnlPayment.Size = new Size(400, 932);
            pnlPayment.TabIndex = 1;
            // 
            // pnlRewardPoints
            // 
            pnlRewardPoints.BackColor = Color.White;
            pnlRewardPoints.Controls.Add(lblRewardPointsHeader);
            pnlRewardPoints.Controls.Add(tlpRewardInner);
            pnlRewardPoints.Location = new Point(12, 183);
            pnlRewardPoints.Margin = new Padding(4);
            pnlRewardPoints.Name = "pnlRewardPoints";
            pnlRewardPoints.Padding = new Padding(10, 8, 10, 12);
            pnlRewardPoints.Size = new Size(360, 240);
            pnlRewardPoints.TabIndex = 0;
            // 
            // lblRewardPointsHeader
            // 
            lblRewardPointsHeader.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblRewardPointsHeader.ForeColor = Color.FromArgb(40, 55, 75);
            lblRewardPointsHeader.Location = new Point(10, 6);
            lblRewardPointsHeader.Name = "lblRewardPointsHeader";
            lblRewardPointsHeader.Size = new Size(340, 22);
            lblRewardPointsHeader.TabIndex = 0;
            lblRewardPointsHeader.Text = "Reward points";
            // 
            // tlpRewardInner
            // 
            tlpRewardInner.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tlpRewardInner.ColumnCount = 2;
            tlpRewardInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            tlpRewardInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpRewardInner.Controls.Add(lblAvailableRewardPoints, 0, 0);
            tlpRewardInner.Controls.Add(lblEarnThisBill, 0, 1);
            tlpRewardInner.Controls.Add(lblRedeem, 0, 2);
            tlpRewardInner.Controls.Add(numRedeemPoints, 1, 2);
            tlpRewardInner.Controls.Add(lblRedeemValue, 0, 3);
            tlpRewardInner.Location = new Point(10, 32);
            tlpRewardInner.Margin = new Padding(0);
            tlpRewardInner.Name = "tlpRewardInner";
            tlpRewardInner.Padding = new Padding(2, 4, 2, 4);
            tlpRewardInner.RowCount = 4;
            tlpRewardInner.RowStyles.Add(new RowStyle());
            tlpRewardInner.RowStyles.Add(new RowStyle());
            tlpRewardInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            tlpRewardInner.RowStyles.Add(new RowStyle());
            tlpRewardInner.Size = new Size(340, 188);
            tlpRewardInner.TabIndex = 0;
            // 
            // lblAvailableRewardPoints
            // 
            lblAvailableRewardPoints.AutoSize = true;
            lblAvailableRewardPoints.BackColor = Color.Transparent;
            tlpRewardInner.SetColumnSpan(lblAvailableRewardPoints, 2);
            lblAvailableRewardPoints.Font = new Font("Segoe UI", 10F);
            lblAvailableRewardPoints.ForeColor = Color.FromArgb(45, 55, 70);
            lblAvailableRewardPoints.Location = new Point(2, 4);
            lblAvailableRewardPoints.Margin = new Padding(0, 0, 0, 6);
            lblAvailableRewardPoints.Name = "lblAvailableRewardPoints";
            lblAvailableRewardPoints.Size = new Size(144, 28);
            lblAvailableRewardPoints.TabIndex = 0;
            lblAvailableRewardPoints.Text = "Available: 0 pts";
            lblAvailableRewardPoints.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblEarnThisBill
            // 
            lblEarnThisBill.AutoSize = true;
            lblEarnThisBill.BackColor = Color.Transparent;
            tlpRewardInner.SetColumnSpan(lblEarnThisBill, 2);
            lblEarnThisBill.Font = new Font("Segoe UI", 9.5F, FontStyle.Italic);
            lblEarnThisBill.ForeColor = Color.FromArgb(0, 110, 75);
            lblEarnThisBill.Location = new Point(2, 38);
            lblEarnThisBill.Margin = new Padding(0, 0, 0, 8);
            lblEarnThisBill.Name = "lblEarnThisBill";
            lblEarnThisBill.Size = new Size(154, 25);
            lblEarnThisBill.TabIndex = 1;
            lblEarnThisBill.Text = "This bill earns: —";
            lblEarnThisBill.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblRedeem
            // 
            lblRedeem.Anchor = AnchorStyles.Left;
            lblRedeem.AutoSize = true;
            lblRedeem.Font = new Font("Segoe UI", 10F);
            lblRedeem.ForeColor = Color.FromArgb(45, 55, 70);
            lblRedeem.Location = new Point(2, 77);
            lblRedeem.Margin = new Padding(0, 6, 4, 0);
            lblRedeem.Name = "lblRedeem";
            lblRedeem.Size = new Size(87, 36);
            lblRedeem.TabIndex = 2;
            lblRedeem.Text = "Redeem pts:";
            lblRedeem.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // numRedeemPoints
            // 
            numRedeemPoints.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            numRedeemPoints.Font = new Font("Segoe UI", 10F);
            numRedeemPoints.Location = new Point(120, 75);
            numRedeemPoints.Margin = new Padding(0, 4, 0, 0);
            numRedeemPoints.Maximum = new decimal(new int[] { 0, 0, 0, 0 });
            numRedeemPoints.Name = "numRedeemPoints";
            numRedeemPoints.Size = new Size(218, 34);
            numRedeemPoints.TabIndex = 3;
            numRedeemPoints.ThousandsSeparator = true;
            numRedeemPoints.ValueChanged += numRedeemPoints_ValueChanged;
            // 
            // lblRedeemValue
            // 
            lblRedeemValue.AutoSize = true;
            lblRedeemValue.BackColor = Color.Transparent;
            tlpRewardInner.SetColumnSpan(lblRedeemValue, 2);
            lblRedeemValue.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblRedeemValue.ForeColor = Color.FromArgb(0, 105, 175);
            lblRedeemValue.Location = new Point(2, 121);
            lblRedeemValue.Margin = new Padding(0, 8, 0, 0);
            lblRedeemValue.Name = "lblRedeemValue";
            lblRedeemValue.Size = new Size(160, 28);
            lblRedeemValue.TabIndex = 4;
            lblRedeemValue.Text = "Discount: ₹0.00";
            lblRedeemValue.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblTotalLabel
            // 
            lblTotalLabel.AutoSize = true;
            lblTotalLabel.Font = new Font("Segoe UI", 10F);
            lblTotalLabel.ForeColor = Color.FromArgb(60, 60, 60);
            lblTotalLabel.Location = new Point(21, 24);
            lblTotalLabel.Margin = new Padding(4, 0, 4, 0);
            lblTotalLabel.Name = "lblTotalLabel";
            lblTotalLabel.Size = new Size(58, 28);
            lblTotalLabel.TabIndex = 0;
            lblTotalLabel.Text = "Total:";
            lblTotalLabel.TextAlign = ContentAlignment.MiddleRight;
            // 
            // lblTotal
            // 
            lblTotal.AutoSize = true;
            lblTotal.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblTotal.ForeColor = Color.FromArgb(0, 120, 215);
            lblTotal.Location = new Point(108, 21);
            lblTotal.Margin = new Padding(4, 0, 4, 0);
            lblTotal.Name = "lblTotal";
            lblTotal.Size = new Size(53, 28);
            lblTotal.TabIndex = 1;
            lblTotal.Text = "0.00";
            // 
            // lblDiscount
            // 
            lblDiscount.AutoSize = true;
            lblDiscount.Font = new Font("Segoe UI", 10F);
            lblDiscount.ForeColor = Color.FromArgb(60, 60, 60);
            lblDiscount.Location = new Point(21, 78);
            lblDiscount.Margin = new Padding(4, 0, 4, 0);
            lblDiscount.Name = "lblDiscount";
            lblDiscount.Size = new Size(48, 28);
            lblDiscount.TabIndex = 2;
            lblDiscount.Text = "Disc";
            lblDiscount.TextAlign = ContentAlignment.MiddleRight;
            // 
            // pnlDiscHost
            // 
            pnlDiscHost.BackColor = Color.White;
            pnlDiscHost.Controls.Add(cmbDiscountMode);
            pnlDiscHost.Controls.Add(numDiscountValue);
            pnlDiscHost.Location = new Point(112, 66);
            pnlDiscHost.Margin = new Padding(4);
            pnlDiscHost.Name = "pnlDiscHost";
            pnlDiscHost.Size = new Size(281, 41);
            pnlDiscHost.TabIndex = 3;
            // 
            // cmbDiscountMode
            // 
            cmbDiscountMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDiscountMode.FlatStyle = FlatStyle.Flat;
            cmbDiscountMode.Font = new Font("Segoe UI", 10F);
            cmbDiscountMode.Items.AddRange(new object[] { "%", "Amount" });
            cmbDiscountMode.Location = new Point(2, 4);
            cmbDiscountMode.Margin = new Padding(4);
            cmbDiscountMode.Name = "cmbDiscountMode";
            cmbDiscountMode.Size = new Size(106, 36);
            cmbDiscountMode.TabIndex = 0;
            // 
            // numDiscountValue
            // 
            numDiscountValue.DecimalPlaces = 2;
            numDiscountValue.Font = new Font("Segoe UI", 10F);
            numDiscountValue.Location = new Point(111, 5);
            numDiscountValue.Margin = new Padding(4);
            numDiscountValue.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            numDiscountValue.Name = "numDiscountValue";
            numDiscountValue.Size = new Size(165, 34);
            numDiscountValue.TabIndex = 1;
            numDiscountValue.ThousandsSeparator = true;
            // 
            // lblFinalLabel
            // 
            lblFinalLabel.AutoSize = true;
            lblFinalLabel.Font = new Font("Segoe UI", 10F);
            lblFinalLabel.ForeColor = Color.FromArgb(60, 60, 60);
            lblFinalLabel.Location = new Point(412, 79);
            lblFinalLabel.Margin = new Padding(4, 0, 4, 0);
            lblFinalLabel.Name = "lblFinalLabel";
            lblFinalLabel.Size = new Size(57, 28);
            lblFinalLabel.TabIndex = 4;
            lblFinalLabel.Text = "Final:";
            lblFinalLabel.TextAlign = ContentAlignment.MiddleRight;
            // 
            // lblFinalAmount
            // 
            lblFinalAmount.AutoSize = true;
            lblFinalAmount.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblFinalAmount.ForeColor = Color.FromArgb(0, 120, 215);
            lblFinalAmount.Location = new Point(502, 79);
            lblFinalAmount.Margin = new Padding(4, 0, 4, 0);
            lblFinalAmount.Name = "lblFinalAmount";
            lblFinalAmount.Size = new Size(53, 28);
            lblFinalAmount.TabIndex = 5;
            lblFinalAmount.Text = "0.00";
            // 
            // lblPaid
            // 
            lblPaid.AutoSize = true;
            lblPaid.Font = new Font("Segoe UI", 10F);
            lblPaid.ForeColor = Color.FromArgb(60, 60, 60);
            lblPaid.Location = new Point(21, 124);
            lblPaid.Margin = new Padding(4, 0, 4, 0);
            lblPaid.Name = "lblPaid";
            lblPaid.Size = new Size(53, 28);
            lblPaid.TabIndex = 6;
            lblPaid.Text = "Paid:";
            lblPaid.TextAlign = ContentAlignment.MiddleRight;
            // 
            // lblBalanceLabel
            // 
            lblBalanceLabel.AutoSize = true;
            lblBalanceLabel.Font = new Font("Segoe UI", 10F);
            lblBalanceLabel.ForeColor = Color.FromArgb(60, 60, 60);
            lblBalanceLabel.Location = new Point(412, 138);
            lblBalanceLabel.Margin = new Padding(4, 0, 4, 0);
            lblBalanceLabel.Name = "lblBalanceLabel";
            lblBalanceLabel.Size = new Size(82, 28);
            lblBalanceLabel.TabIndex = 8;
            lblBalanceLabel.Text = "Balance:";
            lblBalanceLabel.TextAlign = ContentAlignment.MiddleRight;
            // 
            // lblBalance
            // 
            lblBalance.AutoSize = true;
            lblBalance.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblBalance.ForeColor = Color.FromArgb(0, 120, 215);
            lblBalance.Location = new Point(502, 138);
            lblBalance.Margin = new Padding(4, 0, 4, 0);
            lblBalance.Name = "lblBalance";
            lblBalance.Size = new Size(53, 28);
            lblBalance.TabIndex = 9;
            lblBalance.Text = "0.00";
            // 
            // lblRoundOffLabel
            // 
            lblRoundOffLabel.AutoSize = true;
            lblRoundOffLabel.Font = new Font("Segoe UI", 10F);
            lblRoundOffLabel.ForeColor = Color.FromArgb(120, 80, 0);
            lblRoundOffLabel.Location = new Point(585, 147);
            lblRoundOffLabel.Margin = new Padding(4, 0, 4, 0);
            lblRoundOffLabel.Name = "lblRoundOffLabel";
            lblRoundOffLabel.Size = new Size(105, 28);
            lblRoundOffLabel.TabIndex = 10;
            lblRoundOffLabel.Text = "Round Off:";
            lblRoundOffLabel.TextAlign = ContentAlignment.MiddleRight;
            lblRoundOffLabel.Visible = false;
            // 
            // lblRoundOffAmt
            // 
            lblRoundOffAmt.AutoSize = true;
            lblRoundOffAmt.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblRoundOffAmt.ForeColor = Color.FromArgb(120, 80, 0);
            lblRoundOffAmt.Location = new Point(698, 147);
            lblRoundOffAmt.Margin = new Padding(4, 0, 4, 0);
            lblRoundOffAmt.Name = "lblRoundOffAmt";
            lblRoundOffAmt.Size = new Size(53, 28);
            lblRoundOffAmt.TabIndex = 11;
            lblRoundOffAmt.Text = "0.00";
            lblRoundOffAmt.Visible = false;
            // 
            // lblPaymentMode
            // 
            lblPaymentMode.AutoSize = true;
            lblPaymentMode.Font = new Font("Segoe UI", 10F);
            lblPaymentMode.ForeColor = Color.FromArgb(60, 60, 60);
            lblPaymentMode.Location = new Point(924, 115);
            lblPaymentMode.Margin = new Padding(4, 0, 4, 0);
            lblPaymentMode.Name = "lblPaymentMode";
            lblPaymentMode.Size = new Size(102, 28);
            lblPaymentMode.TabIndex = 12;
            lblPaymentMode.Text = "Pay mode:";
            lblPaymentMode.TextAlign = ContentAlignment.MiddleRight;
            // 
            // cmbPaymentMode
            // 
            cmbPaymentMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPaymentMode.Font = new Font("Segoe UI", 10F);
            cmbPaymentMode.FormattingEnabled = true;
            cmbPaymentMode.Location = new Point(924, 156);
            cmbPaymentMode.Margin = new Padding(4);
            cmbPaymentMode.Name = "cmbPaymentMode";
            cmbPaymentMode.Size = new Size(331, 36);
            cmbPaymentMode.TabIndex = 13;
            // 
            // lblPaymentFee
            // 
            lblPaymentFee.AutoSize = true;
            lblPaymentFee.Font = new Font("Segoe UI", 8.5F);
            lblPaymentFee.ForeColor = Color.FromArgb(120, 70, 0);
            lblPaymentFee.Location = new Point(525, 158);
            lblPaymentFee.Margin = new Padding(4, 0, 4, 0);
            lblPaymentFee.Name = "lblPaymentFee";
            lblPaymentFee.Size = new Size(0, 23);
            lblPaymentFee.TabIndex = 14;
            lblPaymentFee.Visible = false;
            // 
            // chkCredit
            // 
            chkCredit.Font = new Font("Segoe UI", 10F);
            chkCredit.Location = new Point(924, 62);
            chkCredit.Margin = new Padding(4);
            chkCredit.Name = "chkCredit";
            chkCredit.Size = new Size(225, 36);
            chkCredit.TabIndex = 15;
            chkCredit.Text = "Credit (Pay later)";
            chkCredit.UseVisualStyleBackColor = false;
            chkCredit.CheckedChanged += chkCredit_CheckedChanged;
            // 
            // lblCustomer
            // 
            lblCustomer.AutoSize = true;
            lblCustomer.Font = new Font("Segoe UI", 10F);
            lblCustomer.ForeColor = Color.FromArgb(60, 60, 60);
            lblCustomer.Location = new Point(922, 257);
            lblCustomer.Margin = new Padding(4, 0, 4, 0);
            lblCustomer.Name = "lblCustomer";
            lblCustomer.Size = new Size(100, 28);
            lblCustomer.TabIndex = 16;
            lblCustomer.Text = "Customer:";
            lblCustomer.TextAlign = ContentAlignment.MiddleRight;
            // 
            // cmbCustomer
            // 
            cmbCustomer.Font = new Font("Segoe UI", 10F);
            cmbCustomer.FormattingEnabled = true;
            cmbCustomer.Location = new Point(922, 294);
            cmbCustomer.Margin = new Padding(4);
            cmbCustomer.Name = "cmbCustomer";
            cmbCustomer.Size = new Size(333, 36);
            cmbCustomer.TabIndex = 17;
            // 
            // pnlRewardPayRow
            // 
            pnlRewardPayRow.BackColor = Color.Transparent;
            pnlRewardPayRow.Location = new Point(12, 62);
            pnlRewardPayRow.Margin = new Padding(4);
            pnlRewardPayRow.Name = "pnlRewardPayRow";
            pnlRewardPayRow.Size = new Size(360, 80);
            pnlRewardPayRow.TabIndex = 19;
            // 
            // btnWhatsApp
            // 
            btnWhatsApp.BackColor = Color.FromArgb(250, 251, 252);
            btnWhatsApp.Cursor = Cursors.Hand;
            btnWhatsApp.FlatAppearance.BorderSize = 0;
            btnWhatsApp.FlatStyle = FlatStyle.Flat;
            btnWhatsApp.Image = CreateWhatsAppIconBitmap();
            btnWhatsApp.Location = new Point(1494, 65);
            btnWhatsApp.Margin = new Padding(4);
            btnWhatsApp.Name = "btnWhatsApp";
            btnWhatsApp.Size = new Size(51, 45);
            btnWhatsApp.TabIndex = 4;
            btnWhatsApp.TabStop = false;
            tt.SetToolTip(btnWhatsApp, "Send bill to customer via WhatsApp");
            btnWhatsApp.UseVisualStyleBackColor = false;
            btnWhatsApp.Visible = false;
            btnWhatsApp.Click += btnWhatsApp_Click;
            // 
            // btnViewBillIcon
            // 
            btnViewBillIcon.FlatAppearance.BorderSize = 0;
            btnViewBillIcon.FlatStyle = FlatStyle.Flat;
            btnViewBillIcon.Image = CreateViewBillIconBitmap();
            btnViewBillIcon.Location = new Point(1503, 213);
            btnViewBillIcon.Margin = new Padding(4);
            btnViewBillIcon.Name = "btnViewBillIcon";
            btnViewBillIcon.Size = new Size(32, 37);
            btnViewBillIcon.TabIndex = 2;
            btnViewBillIcon.TabStop = false;
            tt.SetToolTip(btnViewBillIcon, "View saved bills");
            btnViewBillIcon.UseVisualStyleBackColor = true;
            btnViewBillIcon.Click += btnViewBillIcon_Click;
            // 
            // btnPrintIcon
            // 
            btnPrintIcon.FlatAppearance.BorderSize = 0;
            btnPrintIcon.FlatStyle = FlatStyle.Flat;
            btnPrintIcon.Image = CreatePrinterIconBitmap();
            btnPrintIcon.Location = new Point(1499, 138);
            btnPrintIcon.Margin = new Padding(4);
            btnPrintIcon.Name = "btnPrintIcon";
            btnPrintIcon.Size = new Size(41, 41);
            btnPrintIcon.TabIndex = 0;
            btnPrintIcon.TabStop = false;
            tt.SetToolTip(btnPrintIcon, "Save & Print bill");
            btnPrintIcon.UseVisualStyleBackColor = true;
            btnPrintIcon.Click += btnPrintIcon_Click;
            // 
            // btnSavePrint
            // 
            btnSavePrint.Font = new Font("Segoe UI", 10F);
            btnSavePrint.Location = new Point(1566, 4);
            btnSavePrint.Margin = new Padding(4);
            btnSavePrint.Name = "btnSavePrint";
            btnSavePrint.Size = new Size(186, 54);
            btnSavePrint.TabIndex = 1;
            btnSavePrint.Text = "Save";
            btnSavePrint.UseVisualStyleBackColor = true;
            btnSavePrint.Click += btnSavePrint_Click;
            // 
            // btnNewBill
            // 
            btnNewBill.Font = new Font("Segoe UI", 10F);
            btnNewBill.Location = new Point(1278, 138);
            btnNewBill.Margin = new Padding(4);
            btnNewBill.Name = "btnNewBill";
            btnNewBill.Size = new Size(186, 54);
            btnNewBill.TabIndex = 3;
            btnNewBill.Text = "New Bill Tab";
            btnNewBill.UseVisualStyleBackColor = true;
            btnNewBill.Click += btnNewBill_Click;
            // 
            // btnAddProduct
            // 
            btnAddProduct.Font = new Font("Segoe UI", 10F);
            btnAddProduct.Location = new Point(1278, 279);
            btnAddProduct.Margin = new Padding(4);
            btnAddProduct.Name = "btnAddProduct";
            btnAddProduct.Size = new Size(186, 54);
            btnAddProduct.TabIndex = 6;
            btnAddProduct.Text = "Add Product";
            btnAddProduct.UseVisualStyleBackColor = true;
            btnAddProduct.Click += btnAddProduct_Click;
            // 
            // btnCloseBill
            // 
            btnCloseBill.Font = new Font("Segoe UI", 10F);
            btnCloseBill.Location = new Point(1278, 200);
            btnCloseBill.Margin = new Padding(4);
            btnCloseBill.Name = "btnCloseBill";
            btnCloseBill.Size = new Size(186, 54);
            btnCloseBill.TabIndex = 5;
            btnCloseBill.Text = "Close Bill Tab";
            btnCloseBill.UseVisualStyleBackColor = true;
            btnCloseBill.Click += btnCloseBill_Click;
            // 
            // pnlBillingBody
            // 
            pnlBillingBody.BackColor = Color.FromArgb(228, 241, 252);
            pnlBillingBody.Controls.Add(tabsBilling);
            pnlBillingBody.Controls.Add(pnlPayment);
            pnlBillingBody.Dock = DockStyle.Fill;
            pnlBillingBody.Location = new Point(0, 0);
            pnlBillingBody.Margin = new Padding(0);
            pnlBillingBody.Name = "pnlBillingBody";
            pnlBillingBody.Size = new Size(1778, 932);
            pnlBillingBody.TabIndex = 4;
            // 
            // pnlBillingFooter
            // 
            pnlBillingFooter.BackColor = Color.FromArgb(220, 236, 248);
            pnlBillingFooter.Controls.Add(tlpBillingFooter);
            pnlBillingFooter.Dock = DockStyle.Bottom;
            pnlBillingFooter.Location = new Point(0, 932);
            pnlBillingFooter.Margin = new Padding(0);
            pnlBillingFooter.Name = "pnlBillingFooter";
            pnlBillingFooter.Padding = new Padding(10, 8, 12, 10);
            pnlBillingFooter.Size = new Size(1778, 118);
            pnlBillingFooter.TabIndex = 5;
            // 
            // tlpBillingFooter
            // 
            tlpBillingFooter.ColumnCount = 2;
            tlpBillingFooter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpBillingFooter.ColumnStyles.Add(new ColumnStyle());
            tlpBillingFooter.Controls.Add(flpBillingToolbar, 0, 0);
            tlpBillingFooter.Controls.Add(btnSavePrint, 1, 0);
            tlpBillingFooter.Dock = DockStyle.Fill;
            tlpBillingFooter.Location = new Point(10, 8);
            tlpBillingFooter.Margin = new Padding(0);
            tlpBillingFooter.Name = "tlpBillingFooter";
            tlpBillingFooter.RowCount = 1;
            tlpBillingFooter.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpBillingFooter.Size = new Size(1756, 100);
            tlpBillingFooter.TabIndex = 0;
            // 
            // flpBillingToolbar
            // 
            flpBillingToolbar.Dock = DockStyle.Fill;
            flpBillingToolbar.Location = new Point(0, 0);
            flpBillingToolbar.Margin = new Padding(0);
            flpBillingToolbar.Name = "flpBillingToolbar";
            flpBillingToolbar.Padding = new Padding(4, 6, 4, 6);
            flpBillingToolbar.Size = new Size(1562, 100);
            flpBillingToolbar.TabIndex = 0;
            flpBillingToolbar.WrapContents = true;
            // 
            // numPaidValue
            // 
            numPaidValue.DecimalPlaces = 2;
            numPaidValue.Font = new Font("Segoe UI", 10F);
            numPaidValue.Location = new Point(3, 3);
            numPaidValue.Margin = new Padding(4);
            numPaidValue.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            numPaidValue.Name = "numPaidValue";
            numPaidValue.Size = new Size(272, 34);
            numPaidValue.TabIndex = 0;
            numPaidValue.ThousandsSeparator = true;
            // 
            // pnlPaidHost
            // 
            pnlPaidHost.BackColor = Color.White;
            pnlPaidHost.Controls.Add(numPaidValue);
            pnlPaidHost.Location = new Point(112, 124);
            pnlPaidHost.Margin = new Padding(4);
            pnlPaidHost.Name = "pnlPaidHost";
            pnlPaidHost.Size = new Size(281, 42);
            pnlPaidHost.TabIndex = 7;
            // 
            // BillingForm
            // 
            AutoScaleDimensions = new SizeF(144F, 144F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackgroundImageLayout = ImageLayout.None;
            ClientSize = new Size(1778, 1050);
            Controls.Add(pnlBillingBody);
            Controls.Add(pnlBillingFooter);
            Controls.Add(loadingOverlay);
            KeyPreview = true;
            Margin = new Padding(4);
            MinimumSize = new Size(900, 550);
            Name = "BillingForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Billing";
            Activated += BillingForm_Activated;
            Enter += (_, _) => ReloadSettingsOnReturn();
            Load += BillingForm_Load;
            KeyDown += BillingForm_KeyDown;
            loadingOverlay.ResumeLayout(false);
            loadingOverlay.PerformLayout();
            pnlPayment.ResumeLayout(false);
            pnlPayment.PerformLayout();
            pnlRewardPoints.ResumeLayout(false);
            tlpRewardInner.ResumeLayout(false);
            tlpRewardInner.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numRedeemPoints).EndInit();
            pnlDiscHost.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)numDiscountValue).EndInit();
            pnlBillingBody.ResumeLayout(false);
            pnlBillingFooter.ResumeLayout(false);
            tlpBillingFooter.ResumeLayout(false);
            tlpBillingFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numPaidValue).EndInit();
            pnlPaidHost.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
