/*
 * Modal dialog asking how much of a customer's outstanding balance is paid now. The caller reads
 * RepaymentAmount after ShowDialog returns OK. "Pay later" sets it to 0, OK takes the entered
 * value clamped between 0 and the balance, and Cancel leaves it at its default of 0.
 */
using BillingApp.Helpers;

namespace BillingApp.Forms
{
    public class CustomerPriorBalanceForm : Form
    {
        /// <summary>
        /// Set only by the two buttons that return OK; stays 0 when the dialog is cancelled.
        /// </summary>
        public decimal RepaymentAmount { get; private set; }

        public CustomerPriorBalanceForm(decimal amountDue)
        {
            // A negative balance is treated as zero, which gives the spinner a range of 0 to 0.
            if (amountDue < 0) amountDue = 0;

            Text = "Customer outstanding balance";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 10f);
            BackColor = UITheme.FormBackColor;
            ClientSize = new Size(440, 260);

            var lbl = new Label
            {
                Text = $"This customer has a previous balance of ₹{amountDue:N2}.\n\n" +
                       "Enter how much they pay toward that balance now, or leave 0 if they will pay later.",
                Location = new Point(16, 12),
                Size = new Size(408, 70),
            };

            var lblAmt = new Label { Text = "Repayment amount:", Location = new Point(16, 92), AutoSize = true };
            // The spinner's upper bound is the balance, capped at 9,999,999. Example: a balance of
            // 250.50 lets the user enter at most 250.50.
            var maxDec = Math.Min(amountDue, 9999999M);
            var num = new NumericUpDown
            {
                Location = new Point(16, 116),
                Size = new Size(160, 28),
                DecimalPlaces = 2,
                Minimum = 0,
                Maximum = maxDec,
                Increment = 1,
                ThousandsSeparator = true
            };

            // DialogResult.None stops the button from closing the form by itself, so the click
            // handler can set RepaymentAmount before it sets the result and closes.
            var btnZero = new Button { Text = "Pay later (0)", Location = new Point(16, 168), Size = new Size(130, 36), DialogResult = DialogResult.None };
            UITheme.ApplyStandardButton(btnZero);
            btnZero.Click += (_, _) =>
            {
                RepaymentAmount = 0;
                DialogResult = DialogResult.OK;
                Close();
            };

            var btnOk = new Button { Text = "OK", Location = new Point(160, 168), Size = new Size(100, 36), DialogResult = DialogResult.None };
            UITheme.ApplyPrimaryButton(btnOk);
            btnOk.Click += (_, _) =>
            {
                RepaymentAmount = num.Value;
                // Clamps to the balance and to zero again, on top of the spinner's own limits.
                if (RepaymentAmount > amountDue) RepaymentAmount = amountDue;
                if (RepaymentAmount < 0) RepaymentAmount = 0;
                DialogResult = DialogResult.OK;
                Close();
            };

            var btnCancel = new Button { Text = "Cancel", Location = new Point(272, 168), Size = new Size(100, 36), DialogResult = DialogResult.Cancel };
            UITheme.ApplyStandardButton(btnCancel);

            Controls.Add(lbl);
            Controls.Add(lblAmt);
            Controls.Add(num);
            Controls.Add(btnZero);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            // Escape maps to Cancel, and Enter runs OK's click handler.
            CancelButton = btnCancel;
            AcceptButton = btnOk;
        }
    }
}
