/*
 * Moves keyboard focus inside the selected billing tab, whose Tag holds a BillingTabState with its
 * search box and grid. One method focuses the search text box, or calls FocusBillingGridSearchCell
 * when that box is hidden. The other moves the current cell to a named column and starts editing
 * it.
 */
using System;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using ClosedXML.Excel;
using MySqlConnector;

namespace BillingApp.Forms
{
    public partial class BillingForm : Form
    {
        private void FocusSearchBox()
        {
            var tabState = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (tabState == null) return;

            // When _showBillingSearchBox is false, focus goes to the grid instead and the text box
            // is left alone.
            if (!_showBillingSearchBox)
            {
                FocusBillingGridSearchCell(tabState);
                return;
            }

            tabState.SearchTextBox?.Focus();
            // Placing the caret at Text.Length, e.g. 5 for "12345", lets typing append.
            if (tabState.SearchTextBox != null)
                tabState.SearchTextBox.SelectionStart = tabState.SearchTextBox.Text.Length;
        }

        private void FocusGridColumn(string columnName)
        {
            var tabState = tabsBilling.SelectedTab?.Tag as BillingTabState;
            if (tabState == null) return;

            var grid = tabState.Grid;
            if (grid == null) return;
            // Unknown column names return silently, so the Cells[columnName] lookups below cannot
            // throw.
            if (!grid.Columns.Contains(columnName)) return;

            // Select first row if no current cell
            if (grid.CurrentCell == null && grid.Rows.Count > 0)
            {
                grid.CurrentCell = grid.Rows[0].Cells[columnName];
            }
            else if (grid.CurrentCell != null)
            {
                // Keeps the current row and only changes the column.
                grid.CurrentCell = grid.Rows[grid.CurrentCell.RowIndex].Cells[columnName];
            }

            // Passing true selects the whole cell value, so typing replaces it.
            grid.BeginEdit(true);
        }
    }
}
