/*
 * Shows modal dialogs that ask for a sales query and then display its results. AskQuery collects a
 * date range and a detail flag, rejects a start date after the end date, and hands the query to
 * fetch as the dialog's asynchronous accept step. ShowSummary and ShowDetail build a top-down
 * stack of currency captions and three-column tables. They pass that stack, together with
 * printable text from SalesReportText, to Show. Show's result tells the caller whether Imprimir
 * was pressed.
 */
using LormeMex.Core.Reports;
using LormeMex.Core.Sales;
using LormeMex.Desktop.Ui.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Dialogs;

internal static class SalesReportDialog
{
    private const int DialogWidth = 640;

    public static bool AskQuery(IWin32Window owner, DateTime today,
        Func<DateTime, DateTime, bool, Task<string>> fetch)
    {
        using var dialog = new DarkDialog("Consultar Ventas", width: 520);
        var start = DialogInputs.Date(today, dialog.ContentWidth);
        var end = DialogInputs.Date(today, dialog.ContentWidth);
        var detailed = DialogInputs.Check("Consulta detallada");
        dialog.AddBody(DialogInputs.Caption("Fecha inicio:"));
        dialog.AddInput(start);
        dialog.AddBody(DialogInputs.Caption("Fecha fin:"));
        dialog.AddInput(end);
        dialog.AddBody(detailed);
        // Comparing .Date ignores the time of day. Equal dates are allowed, which queries a single
        // day. The check returns a message when start is later than end, and null otherwise.
        dialog.ValidateAccept = () => start.Value.Date > end.Value.Date
            ? "La fecha inicio no puede ser mayor que la fecha fin" : null;
        // The same normalized dates and the checkbox state go to fetch.
        dialog.ValidateAcceptAsync = () => fetch(start.Value.Date, end.Value.Date, detailed.Checked);
        Alerts.AddConfirmButtons(dialog, "Consultar", "Cerrar", Alerts.ConfirmGreen, false);
        dialog.Shown += (_, _) => start.Focus();
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    public static bool ShowSummary(IWin32Window owner, SalesSummaryReport report)
    {
        var content = Stack();
        // Each currency produces either a single "no sales" caption, or a bold currency heading
        // followed by one table: a bold header row, three product-type rows, and a bold totals
        // row.
        foreach (var summary in report.Data)
        {
            if (!summary.Data.HasSales)
            {
                content.Controls.Add(DialogInputs.Caption("No hay ventas para " + summary.Currency));
                continue;
            }
            var data = summary.Data;
            content.Controls.Add(DialogInputs.Caption(summary.Currency, null, 16f, FontStyle.Bold));
            content.Controls.Add(Table(new[]
            {
                ("Tipo", "Ventas", "Comisión", true),
                ("Termimales", data.SalesTm.Fixed2(), data.ComiTm.Fixed2(), false),
                ("Triples", data.SalesTp.Fixed2(), data.ComiTp.Fixed2(), false),
                ("Animalitos", data.SalesAni.Fixed2(), data.ComiAni.Fixed2(), false),
                ("Totales", data.TotalSales.Fixed2(), data.TotalCommission.Fixed2(), true),
            }));
        }
        return Show(owner, content, SalesReportText.Summary(report.Data));
    }

    public static bool ShowDetail(IWin32Window owner, SalesDetailReport report)
    {
        var content = Stack();
        foreach (var sales in report.Data)
        {
            if (sales.Data.Count == 0)
            {
                content.Controls.Add(DialogInputs.Caption("No hay ventas para " + sales.Currency));
                continue;
            }
            content.Controls.Add(DialogInputs.Caption(sales.Currency, null, 16f, FontStyle.Bold));
            foreach (var product in sales.Data)
            {
                content.Controls.Add(DialogInputs.Caption(product.Name, Theme.Slate300, 16f, FontStyle.Bold));
                // Animal products get a single row labelled Animalitos, filled from their SalesTm
                // and ComiTm values. Other products are labelled Terminales and also get Triples
                // and Totales rows.
                var rows = new List<(string, string, string, bool)>
                {
                    ("Tipo", "Ventas", "Comisión", true),
                    (product.IsAnimal ? "Animalitos" : "Terminales",
                        product.SalesTm.Plain(), product.ComiTm.Plain(), false),
                };
                if (!product.IsAnimal)
                {
                    rows.Add(("Triples", product.SalesTp.Plain(), product.ComiTp.Plain(), false));
                    rows.Add(("Totales", product.TotalSales.Plain(), product.TotalCommission.Plain(), true));
                }
                content.Controls.Add(Table(rows));
            }
            // After the per-product tables, a closing table gives the currency's overall sales and
            // commission, with an empty left cell under the header.
            content.Controls.Add(Table(new[]
            {
                ("Total " + sales.Currency, "Ventas", "Comisión", true),
                (string.Empty, sales.TotalSales.Plain(), sales.TotalCommission.Plain(), false),
            }));
        }
        return Show(owner, content, SalesReportText.Detailed(report.Data));
    }

    /// <summary>
    /// Both report views share this dialog and its title. Imprimir is the only OK button, and it is
    /// added only when there is print text. With empty text only Cerrar exists, so the result is
    /// false.
    /// </summary>
    private static bool Show(IWin32Window owner, Control content, string printText)
    {
        using var dialog = new DarkDialog("Ventas Detalladas", width: DialogWidth);
        dialog.AddBody(DialogInputs.ScrollArea(content, dialog.ContentWidth));
        if (printText.Length > 0)
            dialog.AddButton("Imprimir", DialogResult.OK, Alerts.ConfirmGreen, true, false);
        dialog.AddButton("Cerrar", DialogResult.Cancel, Alerts.CancelGray, false, true);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// Three fixed 180 px columns. Because ColumnCount is 3, the labels fill cells left to right,
    /// so each tuple becomes exactly one row. The Bold flag applies to all three cells of its row.
    /// </summary>
    private static TableLayoutPanel Table(IEnumerable<(string Left, string Sales, string Commission, bool Bold)> rows)
    {
        const int width = 180;
        var table = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, BackColor = Theme.Slate900, Margin = new Padding(0, 0, 0, 8) };
        for (var i = 0; i < 3; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        foreach (var (left, sales, commission, bold) in rows)
        {
            var font = Theme.Sans(15f, bold ? FontStyle.Bold : FontStyle.Regular);
            foreach (var text in new[] { left, sales, commission })
                table.Controls.Add(new Label
                {
                    Text = text,
                    AutoSize = true,
                    Font = font,
                    ForeColor = Color.White,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(2),
                });
        }
        return table;
    }

    private static FlowLayoutPanel Stack() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        BackColor = Theme.Slate900,
    };
}
