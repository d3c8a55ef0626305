/*
 * A drop-down list whose items are either selectable options carrying an int value or bold,
 * non-selectable group headers. SetOptions rebuilds the list from a leading "no selection" row
 * plus grouped options, then selects by value. OnSelectedIndexChanged bounces any header selection
 * back to the last valid row, so listeners only see option rows. Rows are owner-drawn, and wheel
 * scrolling is swallowed while the list is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>
/// Owner-drawn drop-down list with non-selectable group headers. While the list is
/// closed, the mouse wheel is marked handled so it never changes the selection.
/// </summary>
internal sealed class GroupedComboBox : ComboBox
{
    public GroupedComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        BackColor = Color.White;
        ForeColor = Theme.Blue800;
        Font = Theme.Sans(13, FontStyle.Regular);
        // This fixed row height applies to every row because DrawMode is OwnerDrawFixed.
        ItemHeight = 22;
    }

    /// <summary>
    /// Returns 0 when nothing is selected, when a header is selected, or for the leading row, whose
    /// value is 0. Callers cannot tell these cases apart by value alone.
    /// </summary>
    public int SelectedOptionValue => SelectedItem is Entry entry && !entry.IsHeader ? entry.Value : 0;

    /// <summary>
    /// The leading row always has value 0. A selectedValue of 0, or any value that matches no
    /// option, therefore ends on that row.
    /// </summary>
    public void SetOptions(string firstText, IEnumerable<(string Header, IEnumerable<(string Text, int Value)> Options)> groups, int selectedValue)
    {
        // BeginUpdate/EndUpdate stop redraws while the items are rebuilt. Items.Clear resets the
        // selection, which sets lastValidIndex to -1.
        BeginUpdate();
        Items.Clear();
        Items.Add(new Entry(firstText, 0, false));
        foreach (var group in groups)
        {
            Items.Add(new Entry(group.Header, 0, true));
            foreach (var option in group.Options)
            {
                Items.Add(new Entry(option.Text, option.Value, false));
            }
        }

        EndUpdate();
        SelectValue(selectedValue);
    }

    public void SelectValue(int value)
    {
        // Headers are excluded, and they also carry value 0. With duplicate option values, the
        // first match wins.
        var index = Items.Cast<Entry>().ToList().FindIndex(entry => !entry.IsHeader && entry.Value == value);
        SelectedIndex = index >= 0 ? index : 0;
    }

    // Header rows are non-selectable labels: snap back to the last valid row
    // whenever one gets selected.
    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        // Setting SelectedIndex here raises this method again for the restored row. That second
        // pass stores the index and calls base, while the header pass returns without notifying
        // listeners.
        if (SelectedItem is Entry entry && entry.IsHeader)
        {
            SelectedIndex = lastValidIndex >= 0 && lastValidIndex < Items.Count ? lastValidIndex : 0;
            return;
        }

        lastValidIndex = SelectedIndex;
        base.OnSelectedIndexChanged(e);
    }

    /// <summary>
    /// This is the index of the last non-header row that was selected, or -1 after the list is
    /// cleared.
    /// </summary>
    private int lastValidIndex = -1;

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Marking the wheel event handled stops the closed box from stepping through items. While
        // the list is open, the wheel scrolls the list as usual.
        if (!DroppedDown && e is HandledMouseEventArgs hme)
        {
            hme.Handled = true;
            return;
        }

        base.OnMouseWheel(e);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The index is -1 when the box draws with no item, for example an empty list. There is
        // nothing to paint then.
        if (e.Index < 0)
        {
            return;
        }

        var entry = (Entry)Items[e.Index];
        // Headers never show the selection highlight, even while the mouse hovers over them in the
        // open list.
        var highlighted = !entry.IsHeader && (e.State & DrawItemState.Selected) != 0;
        var back = entry.IsHeader ? Theme.Blue50 : highlighted ? Theme.Blue600 : Color.White;
        var fore = entry.IsHeader ? Theme.Blue600 : highlighted ? Color.White : Theme.Blue700;
        using (var brush = new SolidBrush(back))
        {
            e.Graphics.FillRectangle(brush, e.Bounds);
        }

        // Only headers switch to the bold font. Options and the leading row use the control's
        // Font.
        var font = entry.IsHeader ? Theme.Sans(13, FontStyle.Bold) : Font;
        // Headers and the first row sit near the left edge; options are indented further.
        var indent = entry.IsHeader || e.Index == 0 ? 4 : 16;
        // The text rectangle shrinks by the indent so end ellipsis still cuts at the row's right
        // edge.
        var bounds = new Rectangle(e.Bounds.Left + indent, e.Bounds.Top, e.Bounds.Width - indent, e.Bounds.Height);
        TextRenderer.DrawText(
            e.Graphics,
            entry.Text,
            font,
            bounds,
            fore,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private sealed class Entry
    {
        public Entry(string text, int value, bool isHeader)
        {
            Text = text;
            Value = value;
            IsHeader = isHeader;
        }

        public string Text { get; }

        public int Value { get; }

        public bool IsHeader { get; }

        public override string ToString() => Text;
    }
}
