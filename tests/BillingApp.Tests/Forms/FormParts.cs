using System.Reflection;

namespace BillingApp.Tests.Forms;

/// <summary>Reaches a screen's own controls (its private fields) and clicks grid cells as a user does.</summary>
internal static class FormParts
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Every control under <paramref name="root"/>, nested ones included.</summary>
    public static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    public static T Get<T>(object form, string field) =>
        (T)(form.GetType().GetField(field, Any) ?? throw new MissingFieldException(form.GetType().Name, field)).GetValue(form)!;

    /// <summary>Clicks a cell: raises the grid's CellClick the way a mouse click does.</summary>
    public static void ClickCell(DataGridView grid, string column, int row) =>
        typeof(DataGridView).GetMethod("OnCellClick", Any)!
            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns[column].Index, row) });

    /// <summary>Index of the first grid row whose <paramref name="column"/> shows <paramref name="text"/>, or -1.</summary>
    public static int RowOf(DataGridView grid, string column, string text) =>
        grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Equals(r.Cells[column].Value?.ToString(), text))?.Index ?? -1;
}
