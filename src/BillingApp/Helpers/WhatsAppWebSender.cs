using System.Linq;

namespace BillingApp.Helpers
{
    /// <summary>
    /// Opens `https://web.whatsapp.com/send` in a WebView2-hosted dialog, for each bill.
    ///
    /// The bill is passed via the `text` query-param so WhatsApp pre-fills the
    /// message box with the bill text — the user just clicks Send.
    /// </summary>
    public static class WhatsAppWebSender
    {
        /// <summary>
        /// Open WhatsApp Web with the bill pre-filled for a single phone number.
        /// </summary>
        public static void ShowWhatsAppWeb(IWin32Window owner, string phone, string billText)
        {
            // The user is warned and no dialog opens.
            if (string.IsNullOrWhiteSpace(phone))
            {
                MessageBox.Show(owner,
                    "No phone number found for the selected customer.\n\nPlease select a customer with a valid phone number to send via WhatsApp.",
                    "WhatsApp",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Strip to digits; a 10-digit number gets the Indian country code 91.
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            // Only exactly 10 digits gets the prefix, so "98765 43210" becomes "919876543210".
            // "+91 98765 43210" already has 12 digits and passes through unchanged.
            if (digits.Length == 10) digits = "91" + digits;

            // Percent-encoding keeps spaces, newlines and & inside the single text parameter.
            var billText2 = Uri.EscapeDataString(billText);
            var url = $"https://web.whatsapp.com/send?phone={digits}&text={billText2}";

            // The dialog is disposed once its modal loop returns.
            using var d = new BillingApp.Forms.WhatsAppWebDialog(url, "Send via WhatsApp");
            // Show modal, owned by the form when the owner is one.
            if (owner is Form of)
                d.ShowDialog(of);
            else
                d.ShowDialog();
        }
    }
}
