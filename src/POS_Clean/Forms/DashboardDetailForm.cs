/*
 * Shows a DataTable in a read-only grid with a title header, a row count and a Close button. The
 * grid binds directly to the table, and columns with money names get two-decimal, right-aligned
 * formatting. Resize handlers stretch the header labels and keep the button pinned to the footer's
 * right edge.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using BillingApp.Helpers;
namespace BillingApp.Forms {
    public sealed class DashboardDetailForm:Form {
        public DashboardDetailForm(string title,DataTable table) {
            Text=title;StartPosition=FormStartPosition.CenterParent;MinimizeBox=false;ShowInTaskbar=false;AutoScaleMode=AutoScaleMode.Dpi;
            ClientSize=new Size(980,640);MinimumSize=new Size(720,420);
            UITheme.ApplyForm(this);
            BackColor=BillingScreenTheme.ContentBack;ForeColor=BillingScreenTheme.TextDark;
            var header=new Panel{Dock=DockStyle.Top,Height=72,BackColor=BillingScreenTheme.PanelCard};
            var lblTitle=new Label{Text=title,AutoSize=false,Font=new Font("Segoe UI",14F,FontStyle.Bold),ForeColor=BillingScreenTheme.TextDark,TextAlign=ContentAlignment.MiddleLeft,Location=new Point(20,10),Height=30};
            // Zero rows shows "No rows"; otherwise N0 adds group separators, so 1234 rows shows
            // "1,234 rows".
            var lblCount=new Label{Text=table.Rows.Count==0?"No rows":$"{table.Rows.Count:N0} rows",AutoSize=false,Font=new Font("Segoe UI",9.5F),ForeColor=BillingScreenTheme.PrimaryBlue,TextAlign=ContentAlignment.MiddleLeft,Location=new Point(20,40),Height=22};
            header.Controls.Add(lblTitle);header.Controls.Add(lblCount);
            // Leaves a 20 px margin on each side with a 120 px floor; a 980 px header gives 940 px
            // labels.
            header.Resize+=(_,_)=>{int w=Math.Max(120,header.ClientSize.Width-40);lblTitle.Width=w;lblCount.Width=w;};
            var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing,DataSource=table};
            ManagementScreenTheme.StyleGrid(grid);
            foreach(DataGridViewColumn c in grid.Columns) if(IsAmount(c.Name)){c.DefaultCellStyle.Format="N2";c.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;}
            var wrap=new Panel{Dock=DockStyle.Fill,BackColor=BillingScreenTheme.ContentBack,Padding=new Padding(16,12,16,8)};wrap.Controls.Add(grid);
            var footer=new Panel{Dock=DockStyle.Bottom,Height=64,BackColor=BillingScreenTheme.PanelCard};
            var close=new Button{Text="Close",DialogResult=DialogResult.Cancel,Size=new Size(110,40)};
            ManagementScreenTheme.StyleSecondaryButton(close);
            footer.Controls.Add(close);
            // Keeps the button 20 px from the right, so a 980 px footer puts it at x = 850.
            footer.Resize+=(_,_)=>close.Location=new Point(footer.ClientSize.Width-close.Width-20,12);
            // The fill panel is added before the docked bars, so the header and footer claim their
            // edges first. CancelButton lets Escape close the dialog.
            CancelButton=close;Controls.Add(wrap);Controls.Add(footer);Controls.Add(header);
        }
        /// <summary>
        /// Matches whole column names exactly and is case-sensitive.
        /// </summary>
        static bool IsAmount(string name)=>name is "Amount" or "Profit" or "Paid" or "Cost" or "Due" or "Value" or "SellingPrice" or "PurchasePrice" or "Revenue";
    }
}
