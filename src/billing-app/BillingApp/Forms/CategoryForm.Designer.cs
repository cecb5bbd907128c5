namespace BillingApp.Forms
{
    partial class CategoryForm
    {
        private System.Windows.Forms.Panel pnlTop = null!;
        private System.Windows.Forms.FlowLayoutPanel flowShortcuts = null!;
        private System.Windows.Forms.Label lblNewCat = null!;
        private System.Windows.Forms.TextBox txtNewCategory = null!;
        private System.Windows.Forms.Button btnRefresh = null!;
        private System.Windows.Forms.DataGridView dgCategories = null!;

        private void InitializeComponent()
        {
            this.pnlTop = new System.Windows.Forms.Panel();
            this.flowShortcuts = new System.Windows.Forms.FlowLayoutPanel();
            this.lblNewCat = new System.Windows.Forms.Label();
            this.txtNewCategory = new System.Windows.Forms.TextBox();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.dgCategories = new System.Windows.Forms.DataGridView();
            this.pnlTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.dgCategories).BeginInit();
            this.SuspendLayout();
            this.pnlTop.BackColor = System.Drawing.Color.FromArgb(250, 251, 252);
            this.pnlTop.Controls.Add(this.flowShortcuts);
            this.pnlTop.Controls.Add(this.lblNewCat);
            this.pnlTop.Controls.Add(this.txtNewCategory);
            this.pnlTop.Controls.Add(this.btnRefresh);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Padding = new System.Windows.Forms.Padding(12, 10, 12, 10);
            this.pnlTop.Size = new System.Drawing.Size(546, 76);
            this.pnlTop.TabIndex = 0;
            this.pnlTop.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlTop_Paint);
            this.flowShortcuts.AutoSize = true;
            this.flowShortcuts.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowShortcuts.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.flowShortcuts.Location = new System.Drawing.Point(12, 6);
            this.flowShortcuts.WrapContents = false;
            this.flowShortcuts.BackColor = System.Drawing.Color.Transparent;
            this.flowShortcuts.Name = "flowShortcuts";
            this.flowShortcuts.TabIndex = 0;
            this.lblNewCat.AutoSize = true;
            this.lblNewCat.Location = new System.Drawing.Point(12, 40);
            this.lblNewCat.Name = "lblNewCat";
            this.lblNewCat.Text = "Search :";
            this.lblNewCat.TabIndex = 1;
            this.txtNewCategory.Location = new System.Drawing.Point(140, 36);
            this.txtNewCategory.Name = "txtNewCategory";
            this.txtNewCategory.Size = new System.Drawing.Size(220, 31);
            this.txtNewCategory.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.txtNewCategory.TabIndex = 2;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.Size = new System.Drawing.Size(100, 28);
            this.btnRefresh.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnRefresh.UseVisualStyleBackColor = false;
            this.btnRefresh.TabIndex = 3;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            this.dgCategories.AllowUserToAddRows = false;
            this.dgCategories.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.dgCategories.BackgroundColor = System.Drawing.Color.White;
            this.dgCategories.ColumnHeadersHeight = 34;
            this.dgCategories.Location = new System.Drawing.Point(12, 88);
            this.dgCategories.Name = "dgCategories";
            this.dgCategories.ReadOnly = true;
            this.dgCategories.RowHeadersVisible = false;
            this.dgCategories.RowHeadersWidth = 62;
            this.dgCategories.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgCategories.Size = new System.Drawing.Size(522, 280);
            this.dgCategories.TabIndex = 1;
            this.dgCategories.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgCategories_CellClick);
            this.BackColor = System.Drawing.Color.FromArgb(240, 242, 245);
            this.ClientSize = new System.Drawing.Size(546, 380);
            this.Controls.Add(this.pnlTop);
            this.Controls.Add(this.dgCategories);
            this.Name = "CategoryForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Categories";
            this.Load += new System.EventHandler(this.CategoryForm_Load);
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.dgCategories).EndInit();
            this.ResumeLayout(false);
            this.pnlTop.Resize += new System.EventHandler(this.pnlTop_Resize);
            pnlTop_Resize(null!, EventArgs.Empty);
        }

        private void pnlTop_Resize(object? sender, EventArgs e)
        {
            if (btnRefresh == null || txtNewCategory == null) return;
            btnRefresh.Location = new System.Drawing.Point(pnlTop.ClientSize.Width - btnRefresh.Width - 12, 34);
            txtNewCategory.Width = Math.Max(120, btnRefresh.Left - 8 - txtNewCategory.Left);
        }
    }
}
