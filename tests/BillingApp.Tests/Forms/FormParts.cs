using System.Reflection;

namespace BillingApp.Tests.Forms;

/// <summary>Reaches a screen's own controls (by private field, name, type or caption) and clicks, types and presses keys as a user does.</summary>
internal static class FormParts
{
    /// <summary>
    /// NonPublic is included so that private fields and protected On* methods can be reached.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Every control under <paramref name="root"/>, nested ones included.</summary>
    public static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    public static IEnumerable<T> All<T>(Control root) where T : Control => Descendants(root).OfType<T>();

    /// <summary>
    /// Throws MissingFieldException, naming the form type and the field, when a field is renamed,
    /// rather than failing later on null. The cast fails if the field holds some other type.
    /// </summary>
    public static T Get<T>(object form, string field) =>
        (T)(form.GetType().GetField(field, Any) ?? throw new MissingFieldException(form.GetType().Name, field)).GetValue(form)!;

    /// <summary>The control named <paramref name="name"/>.</summary>
    public static T Find<T>(Control root, string name) where T : Control => All<T>(root).First(c => c.Name == name);

    /// <summary>
    /// Matches Text or AccessibleName, so a button whose caption differs can still be found. On
    /// failure the message lists every button caption on the screen.
    /// </summary>
    public static Button Button(Control root, string text) =>
        All<Button>(root).FirstOrDefault(b => b.Text == text || b.AccessibleName == text)
        ?? throw new InvalidOperationException($"No button \"{text}\" on {root.Text}: " + string.Join(", ", All<Button>(root).Select(b => b.Text)));

    /// <summary>The input placed right after the caption label <paramref name="caption"/> in the same panel.</summary>
    public static T Field<T>(Control root, string caption) where T : Control
    {
        // The caption must match exactly, colon included. Throws if no label has it.
        var label = All<Label>(root).First(l => l.Text == caption);
        var siblings = label.Parent!.Controls;
        // A TableLayoutPanel's Controls order does not follow its cells. The input is taken from
        // the cell to the right, or from the cell below when that one is empty.
        if (label.Parent is TableLayoutPanel table)
        {
            var cell = table.GetPositionFromControl(label);
            return (T)(table.GetControlFromPosition(cell.Column + 1, cell.Row) ?? table.GetControlFromPosition(cell.Column, cell.Row + 1))!;
        }
        // Otherwise this relies on the input being added to the panel straight after its label. A
        // label added last throws out of range.
        return (T)siblings[siblings.IndexOf(label) + 1];
    }

    /// <summary>Picks the item whose text is <paramref name="text"/>.</summary>
    public static void Select(ComboBox box, string text) => box.SelectedItem = box.Items.Cast<object>().First(i => box.GetItemText(i) == text);

    /// <summary>
    /// Visible stays false until the form and its tab page are shown, so call this only after Show.
    /// </summary>
    public static DataGridView Grid(Control root) => All<DataGridView>(root).First(g => g.Visible);

    /// <summary>Rows of a grid bound to a DataTable (the trade screens).</summary>
    public static IEnumerable<System.Data.DataRow> Rows(DataGridView grid) =>
        grid.DataSource is System.Data.DataTable table ? table.Rows.Cast<System.Data.DataRow>() : Enumerable.Empty<System.Data.DataRow>();

    /// <summary>Index of the first grid row whose <paramref name="column"/> shows <paramref name="text"/>, or -1.</summary>
    public static int RowOf(DataGridView grid, string column, string text) =>
        grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Equals(r.Cells[column].Value?.ToString(), text))?.Index ?? -1;

    /// <summary>A mouse click on a control that is no button (a card, a menu entry, a link).</summary>
    public static void Click(Control control)
    {
        // A LinkLabel raises LinkClicked, not Click, and the event carries its first link, so a
        // LinkLabel with no links throws here.
        if (control is LinkLabel link)
            typeof(LinkLabel).GetMethod("OnLinkClicked", Any)!.Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
        else
            typeof(Control).GetMethod("OnClick", Any)!.Invoke(control, [EventArgs.Empty]);
    }

    /// <summary>Clicks a cell: raises the grid's CellClick the way a mouse click does.</summary>
    public static void ClickCell(DataGridView grid, string column, int row) =>
        typeof(DataGridView).GetMethod("OnCellClick", Any)!
            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns[column].Index, row) });

    /// <summary>A key press as the form receives it (KeyPreview: the form's key handler sees it first).</summary>
    public static void Press(Control control, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", Any)!.Invoke(control, [new KeyEventArgs(key)]);
}
