/*
 * Provides two modal dialogs. AskQuery collects a modality, a list-or-columns choice and a date,
 * and returns null on cancel. Show displays a date's DrawResults as coloured blocks, one per
 * product. They appear either in one list or in two columns split by IsAnimal, and Show reports
 * whether Imprimir was pressed. Every block width comes from the dialog's content width minus the
 * scrollbar width. That width is passed through BuildList or BuildColumns into Stack and
 * AddProduct, so the number labels wrap inside the scroll area instead of widening it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LormeMex.Core.Reports;
using LormeMex.Core.Text;

namespace LormeMex.Desktop.Ui.Dialogs;

/// <summary>The "Seleccione fecha" and "Resultados" dialogs.</summary>
internal static class ResultsDialog
{
    /// <summary>
    /// Also the results dialog's width, which bounds every block width derived below.
    /// </summary>
    private const int DialogWidth = 860;
    /// <summary>
    /// Subtracted from each half of the width so that blocks in neighbouring columns do not touch.
    /// </summary>
    private const int BlockGapPx = 6;

    /// <summary>Background colours of the result blocks, cycled per product.</summary>
    private static readonly Color[] BlockColors =
    {
        ColorTranslator.FromHtml("#ffcccb"),
        ColorTranslator.FromHtml("#d1e7dd"),
        ColorTranslator.FromHtml("#cfe2ff"),
        ColorTranslator.FromHtml("#f8d7da"),
        ColorTranslator.FromHtml("#fff3cd"),
    };

    /// <summary>Prompt for date + modality + layout. **null** = cancel.</summary>
    public static (ModalityFilter Modality, bool InColumns, DateTime Date)? AskQuery(IWin32Window? owner, DateTime today)
    {
        using var dialog = new DarkDialog("Seleccione fecha", width: 520);
        // Animalitos is preselected.
        var modality = new ChoiceGroup<ModalityFilter>(new[]
        {
            ("Animalitos", ModalityFilter.Animals), ("Loterías", ModalityFilter.Lotteries), ("Todos", ModalityFilter.All),
        }, ModalityFilter.Animals);
        var columns = DialogInputs.Check("Mostrar en columnas");
        var picker = DialogInputs.Date(today, dialog.ContentWidth);

        dialog.AddBody(modality);
        dialog.AddBody(columns);
        dialog.AddInput(picker);
        Alerts.AddConfirmButtons(dialog, "Consultar", "Cancelar", Alerts.ConfirmGreen, cancelFirst: false);
        // Keyboard focus starts on the date picker once the dialog is visible.
        dialog.Shown += (_, _) => picker.Focus();

        // Only the date part of the picked value is returned; the time of day is dropped.
        return dialog.ShowDialog(owner) == DialogResult.OK
            ? (modality.Selected, columns.Checked, picker.Value.Date)
            : null;
    }

    /// <summary>Modal results window. **true** = Imprimir was chosen, **false** = just closed.</summary>
    public static bool Show(IWin32Window? owner, DrawResults results, DateTime date, bool showInColumns)
    {
        using var dialog = new DarkDialog("Resultados", width: DialogWidth);
        dialog.AddBody(DialogInputs.Caption(SpanishDate.Long(date), size: 18, style: FontStyle.Bold));

        // With no data there is only an OK button that returns Cancel, so this path always returns
        // false.
        if (results.Data.Count == 0)
        {
            dialog.AddBody(DialogInputs.Caption("No hay resultados para esta fecha", size: 16, style: FontStyle.Bold));
            dialog.AddButton("OK", DialogResult.Cancel, Alerts.ConfirmBlue, isDefault: true, isCancel: true);
            dialog.ShowDialog(owner);
            return false;
        }

        // dialog.ContentWidth minus the scrollbar gutter — the bound the blocks wrap against before we know content size.
        var contentWidth = dialog.ContentWidth - SystemInformation.VerticalScrollBarWidth;
        Control content = showInColumns ? BuildColumns(results.Data, contentWidth) : BuildList(results.Data, contentWidth);

        // The scroll area gets the full content width, while the blocks inside use the narrower
        // width computed above.
        dialog.AddBody(DialogInputs.ScrollArea(content, dialog.ContentWidth));
        dialog.AddButton("Imprimir", DialogResult.OK, Alerts.ConfirmBlue);
        // This OK button is both default and cancel, so Enter and Escape close the dialog without
        // printing.
        dialog.AddButton("OK", DialogResult.Cancel, Alerts.CancelGray, isDefault: true, isCancel: true);

        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>One titled block per product, in order.</summary>
    private static Control BuildList(IReadOnlyList<ResultProduct> products, int width)
    {
        var stack = Stack(width);
        for (var i = 0; i < products.Count; i++)
        {
            // Colours cycle through the five entries by index; for example, the sixth product (i =
            // 5) gets the first colour again.
            AddProduct(stack, products[i], BlockColors[i % BlockColors.Length], width);
        }

        return stack;
    }

    /// <summary>Two columns: products without animals first, products with animals second, each in its original order.</summary>
    private static Control BuildColumns(IReadOnlyList<ResultProduct> products, int totalWidth)
    {
        // For example, a total width of 800 gives two 400-pixel cells, and the blocks in each cell
        // are 394 pixels wide.
        var columnWidth = totalWidth / 2 - BlockGapPx;

        // With two columns, the first control added (Loterías) fills the left cell and the second
        // (Animalitos) fills the right.
        return new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            BackColor = Theme.Slate900,
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Absolute, totalWidth / 2),
                new ColumnStyle(SizeType.Absolute, totalWidth / 2),
            },
            Controls =
            {
                Column("Loterías", products.Where(product => !product.IsAnimal).ToList(), columnWidth),
                Column("Animalitos", products.Where(product => product.IsAnimal).ToList(), columnWidth),
            },
        };
    }

    private static Control Column(string title, IReadOnlyList<ResultProduct> products, int width)
    {
        var stack = Stack(width);
        stack.Controls.Add(DialogInputs.Caption(title, size: 18, style: FontStyle.Bold));
        for (var i = 0; i < products.Count; i++)
        {
            // The index restarts in each column, so the first block of each column uses the first
            // colour.
            AddProduct(stack, products[i], BlockColors[i % BlockColors.Length], width);
        }

        return stack;
    }

    /// <summary>Product title + one 100%-width WrapContents badge with its numbers.</summary>
    private static void AddProduct(FlowLayoutPanel parent, ResultProduct product, Color color, int width)
    {
        parent.Controls.Add(DialogInputs.Caption(product.Name, size: 16, style: FontStyle.Bold));

        // An equal minimum and maximum width fixes the block at exactly that width. A maximum
        // height of 0 means no height limit, so the labels wrap onto new rows and the block grows
        // downward.
        var block = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            MinimumSize = new Size(width, 0),
            MaximumSize = new Size(width, 0),
            BackColor = color,
            Padding = new Padding(4),
            Margin = new Padding(0, 0, 0, 6),
        };
        // Adds one black bold label per raffle, showing its name followed by its label in
        // parentheses.
        foreach (var raffle in product.Raffles)
        {
            block.Controls.Add(new Label
            {
                Text = raffle.Name + "  (" + raffle.Label + ")",
                AutoSize = true,
                Font = Theme.Sans(14, FontStyle.Bold),
                ForeColor = Color.Black,
                Margin = new Padding(4, 2, 12, 2),
            });
        }

        parent.Controls.Add(block);
    }

    /// <summary>
    /// TopDown flow with wrapping off stacks children in a single column. The maximum width stops
    /// the stack from growing sideways, and a height of 0 leaves its height unlimited.
    /// </summary>
    private static FlowLayoutPanel Stack(int width) => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MaximumSize = new Size(width, 0),
        BackColor = Theme.Slate900,
        Margin = Padding.Empty,
    };
}
