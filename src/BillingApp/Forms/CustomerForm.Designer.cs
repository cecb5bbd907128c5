using BillingApp.Helpers;

namespace BillingApp.Forms
{
    public partial class CustomerForm
    {
        private Panel pnlTop = null!;
        private FlowLayoutPanel flowShortcuts = null!;
        private DataGridView dgCustomers = null!;
        private TextBox txtSearch = null!;
        private Label lblSearch = null!;
        private Button btnRefresh = null!;

        private void InitializeComponent()
        {
            pnlTop = new Panel();
            flowShortcuts = new FlowLayoutPanel();
            dgCustomers = new DataGridView();
            txtSearch = new TextBox();
            lblSearch = new Label();
            btnRefresh = new Button();
            ((System.ComponentModel.ISupportInitialize)dgCustomers).BeginInit();
            SuspendLayout();

            BackColor = UITheme.FormBackColor;

            pnlTop.Dock = DockStyle.Top;
            pnlTop.Height = 88;
            pnlTop.BackColor = UITheme.PanelBackColor;
            pnlTop.Padding = new Padding(14, 10, 14, 10);

            flowShortcuts.AutoSize = true;
            flowShortcuts.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowShortcuts.FlowDirection = FlowDirection.LeftToRight;
            flowShortcuts.Location = new Point(14, 8);
            flowShortcuts.WrapContents = false;
            flowShortcuts.BackColor = Color.Transparent;

            lblSearch.Text = "Search :";
            lblSearch.Location = new Point(14, 48);
            lblSearch.AutoSize = true;

            txtSearch.Location = new Point(90, 44);
            txtSearch.Size = new Size(360, 25);
            txtSearch.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtSearch.ForeColor = Color.FromArgb(30, 30, 30);
            txtSearch.BackColor = Color.White;
            txtSearch.TextChanged += txtSearch_TextChanged;

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(100, 28);
            btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRefresh.UseVisualStyleBackColor = false;
            btnRefresh.Margin = new Padding(0);
            btnRefresh.TabIndex = 10;
            btnRefresh.Click += btnRefresh_Click;

            pnlTop.Controls.Add(flowShortcuts);
            pnlTop.Controls.Add(lblSearch);
            pnlTop.Controls.Add(txtSearch);
            pnlTop.Controls.Add(btnRefresh);

            dgCustomers.TabIndex = 20;
            dgCustomers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgCustomers.Location = new Point(12, 98);
            dgCustomers.Size = new Size(664, 310);
            dgCustomers.AllowUserToAddRows = false;
            dgCustomers.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgCustomers.MultiSelect = false;
            dgCustomers.BackgroundColor = Color.White;
            dgCustomers.RowHeadersVisible = false;
            dgCustomers.CellClick += dgCustomers_CellClick;

            AutoScaleDimensions = new SizeF(7F, 15F);
            ClientSize = new Size(688, 460);
            Controls.Add(pnlTop);
            Controls.Add(dgCustomers);
            Text = "Customers";
            StartPosition = FormStartPosition.CenterParent;
            Load += CustomerForm_Load;
            ((System.ComponentModel.ISupportInitialize)dgCustomers).EndInit();
            ResumeLayout(false);
            PerformLayout();
            pnlTop.Resize += pnlTop_Resize;
            pnlTop_Resize(null, EventArgs.Empty);
        }

        private void pnlTop_Resize(object? sender, EventArgs e)
        {
            if (btnRefresh == null || txtSearch == null) return;
            int m = 14;
            btnRefresh.Location = new Point(pnlTop.ClientSize.Width - btnRefresh.Width - m, 44);
            int searchRight = btnRefresh.Left - m - 8;
            txtSearch.Width = Math.Max(200, searchRight - txtSearch.Left);
        }
    }
}
