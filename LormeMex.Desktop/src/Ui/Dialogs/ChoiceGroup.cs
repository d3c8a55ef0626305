/*
 * Lays out one themed radio button per option in a row that never wraps, and keeps each button
 * paired with its value so the checked button can be mapped back to a T.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Dialogs;

/// <summary>One radio button per option, in a row; <see cref="Selected"/> is the checked option's value.</summary>
internal sealed class ChoiceGroup<T> : FlowLayoutPanel
{
    private readonly List<(RadioButton Button, T Value)> choices = new();

    public ChoiceGroup(IEnumerable<(string Text, T Value)> options, T selected)
    {
        AutoSize = true;
        WrapContents = false;
        foreach (var (text, value) in options)
        {
            var button = new RadioButton
            {
                Text = text,
                AutoSize = true,
                Font = Theme.Sans(16f),
                ForeColor = Color.White,
                Checked = EqualityComparer<T>.Default.Equals(value, selected),
            };
            choices.Add((button, value));
            Controls.Add(button);
        }
    }

    /// <summary>
    /// With no button checked, FirstOrDefault yields a default pair, so Selected is default(T), for
    /// an enum its zero member.
    /// </summary>
    public T Selected => choices.FirstOrDefault(choice => choice.Button.Checked).Value;
}
