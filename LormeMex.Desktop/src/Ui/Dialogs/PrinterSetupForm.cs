/*
 * Lets the user choose the receipt printer, the print mode, whether the paper is cut and how many
 * blank lines end the ticket, then saves that choice through a PrinterSettingsStore. The
 * constructor fills the controls from the current settings and from the list of installed
 * printers. ShowSetup reopens the same modal form until the user cancels or saves with a printer
 * selected, and only then stores and returns the settings. ReadSettings builds a new settings
 * object from whatever is on screen. Both saving and the test-print button use it, so a test print
 * follows the unsaved choices rather than the stored ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using LormeMex.Core.Printing;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Infrastructure.Printing;
using PrinterSettings = LormeMex.Core.Printing.PrinterSettings;

namespace LormeMex.Desktop.Ui.Dialogs;

/// <summary>Pick which printer the receipt goes to and how it is driven (thermal ESC/POS or the Windows driver), then verify with a test print.</summary>
internal sealed class PrinterSetupForm : Form
{
    private readonly ComboBox printerBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
    private readonly RadioButton directMode = new RadioButton { Text = "Directa a impresora térmica (ESC/POS, recomendado)", AutoSize = true };
    private readonly RadioButton driverMode = new RadioButton { Text = "Usar controlador de Windows (cualquier impresora)", AutoSize = true };
    private readonly CheckBox cutPaper = new CheckBox { Text = "Cortar el papel al terminar el ticket", AutoSize = true };
    /// <summary>
    /// The upper bound matches the clamp applied to the stored value in the constructor.
    /// </summary>
    private readonly NumericUpDown feedLines = new NumericUpDown { Minimum = 0, Maximum = PrinterSettings.MaxFeedLines, Width = 60 };

    private PrinterSetupForm(PrinterSettings current)
    {
        Text = "Configurar impresora";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        Font = Theme.Sans(14);

        var installed = TicketPrinter.InstalledPrinters();
        printerBox.Items.AddRange(installed.Cast<object>().ToArray());
        // The alias makes PrinterSettings mean the Core type, so the Windows one is fully
        // qualified here. A fresh System.Drawing.Printing.PrinterSettings names the Windows
        // default printer, which is used when no printer has been saved yet.
        var preferred = current.PrinterName ?? new System.Drawing.Printing.PrinterSettings().PrinterName;
        // The match ignores case. If the preferred printer is not installed, the first installed
        // one is selected instead. With no printers at all, the selection stays null.
        printerBox.SelectedItem = installed.FirstOrDefault(name => string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase))
                                  ?? installed.FirstOrDefault();

        directMode.Checked = current.Mode == PrintMode.Direct;
        driverMode.Checked = current.Mode == PrintMode.Driver;
        cutPaper.Checked = current.CutPaper;
        // NumericUpDown rejects values outside Minimum..Maximum, so the stored count is clamped
        // first; for example, a stored -3 becomes 0.
        feedLines.Value = Math.Max(0, Math.Min(current.FeedLines, PrinterSettings.MaxFeedLines));

        // Cutting can be toggled only while direct mode is checked. The handler fires only on
        // changes, so the next line sets the starting state.
        directMode.CheckedChanged += (_, _) => cutPaper.Enabled = directMode.Checked;
        cutPaper.Enabled = directMode.Checked;

        var testButton = new Button { Text = "Imprimir prueba", AutoSize = true };
        testButton.Click += (_, _) => PrintTest();

        // A button's DialogResult closes the modal form with that result, which the loop in
        // ShowSetup reads.
        var saveButton = new Button { Text = "Guardar", AutoSize = true, DialogResult = DialogResult.OK };
        var cancelButton = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        AcceptButton = saveButton;
        CancelButton = cancelButton;

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 12, 0, 0),
        };
        // RightToLeft flow puts the first control added at the far right, so the order on screen
        // is test, Guardar, Cancelar.
        buttons.Controls.AddRange(new Control[] { cancelButton, saveButton, testButton });

        var feedRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        feedRow.Controls.AddRange(new Control[]
        {
            new Label { Text = "Líneas en blanco al final:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) },
            feedLines,
        });

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(16, 16) };
        layout.Controls.Add(new Label { Text = installed.Count == 0 ? "No hay impresoras instaladas en Windows." : "Impresora del ticket:", AutoSize = true });
        layout.Controls.Add(printerBox);
        layout.Controls.Add(new Label { Text = "Modo de impresión:", AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
        layout.Controls.Add(directMode);
        layout.Controls.Add(driverMode);
        layout.Controls.Add(cutPaper);
        layout.Controls.Add(feedRow);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }

    /// <summary>Modal dialog → saved <see cref="PrinterSettings"/>, or null when cancelled.</summary>
    public static PrinterSettings? ShowSetup(IWin32Window owner, PrinterSettingsStore store, PrinterSettings current)
    {
        using var form = new PrinterSetupForm(current);
        // The form is disposed only when the method returns, so it can be shown again after each
        // invalid Save. Cancel or closing the window ends the loop and returns null.
        while (form.ShowDialog(owner) == DialogResult.OK)
        {
            var chosen = form.ReadSettings();
            if (!chosen.IsConfigured)
            {
                MessageBox.Show(form, "Seleccione una impresora.", "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Reopens the same form, so the selections the user made are still there.
                continue;
            }

            store.Save(chosen);
            return chosen;
        }

        return null;
    }

    /// <summary>
    /// SelectedItem is null when the list is empty, which leaves PrinterName null.
    /// </summary>
    private PrinterSettings ReadSettings() => new()
    {
        PrinterName = printerBox.SelectedItem as string,
        Mode = directMode.Checked ? PrintMode.Direct : PrintMode.Driver,
        CutPaper = cutPaper.Checked,
        FeedLines = (int)feedLines.Value,
    };

    private void PrintTest()
    {
        var chosen = ReadSettings();
        if (!chosen.IsConfigured)
        {
            MessageBox.Show(this, "Seleccione una impresora.", "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The ruler line is exactly 32 digits, so the printout shows whether a full 32-column line
        // fits without wrapping.
        const int width = 32;
        var body = "ELNORA - Prueba de impresion\n"
                   + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + "\n"
                   + "Impresora: " + chosen.PrinterName + "\n"
                   + new string('-', width) + "\n"
                   + "12345678901234567890123456789012\n"
                   + new string('-', width) + "\n";
        try
        {
            // The wait cursor is set inside the try so that the finally block clears it whether
            // the send succeeds or throws. Exception types other than the three filtered ones
            // still propagate.
            UseWaitCursor = true;
            TicketPrinter.Send(chosen, body);
            MessageBox.Show(this, "Prueba enviada a la impresora.", "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or InvalidPrinterException)
        {
            // Missing spooler/printer (Win32Exception) or a USB thermal that disappeared mid-send: say so rather than crash.
            AppLog.Error("Test print failed on " + chosen.PrinterName, ex);
            // The message text from the failing exception is shown to the user as-is.
            MessageBox.Show(this, "No se pudo imprimir: " + ex.Message, "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
}
