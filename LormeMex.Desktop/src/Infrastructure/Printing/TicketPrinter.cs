/*
 * Prints receipt text either as raw ESC/POS bytes handed to the Windows spooler or as plain text
 * drawn through the printer driver, chosen by the mode in the current PrinterSettings. The
 * settings are loaded from the store once, in the constructor, and replaced only when the setup
 * dialog returns a saved choice. PrintAsync opens that dialog itself when nothing is configured
 * yet. The actual send runs on a thread-pool task through the static Send, which can also be
 * called with any settings. In the raw path, nested finally blocks end the document and close the
 * printer handle whenever those calls were reached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Printing;
using LormeMex.Desktop.Ui.Dialogs;
using PrinterSettings = LormeMex.Core.Printing.PrinterSettings;

namespace LormeMex.Desktop.Infrastructure.Printing;

/// <summary>
/// Sends receipts to the configured printer: Direct mode as ESC/POS bytes in a RAW spooler job,
/// Driver mode as text drawn through the printer's driver.
/// </summary>
internal sealed class TicketPrinter
{
    private readonly PrinterSettingsStore store;
    /// <summary>
    /// The settings in force for every print; only a non-null result from the setup dialog replaces
    /// them.
    /// </summary>
    private PrinterSettings settings;

    public TicketPrinter(PrinterSettingsStore store)
    {
        this.store = store;
        settings = store.Load();
    }

    /// <summary>Opens the printer settings and keeps what is saved there.</summary>
    public void Configure(IWin32Window owner)
    {
        // A null result, such as a cancelled dialog, keeps the current settings.
        var chosen = PrinterSetupForm.ShowSetup(owner, store, settings);
        if (chosen != null)
        {
            settings = chosen;
        }
    }

    /// <summary>False when no printer is configured and none is chosen; errors reach the caller.</summary>
    public async Task<bool> PrintAsync(IWin32Window owner, string text)
    {
        if (!settings.IsConfigured)
        {
            Configure(owner);
            // Still unconfigured after the dialog means the user chose nothing, so the caller gets
            // false and nothing is printed.
            if (!settings.IsConfigured)
            {
                return false;
            }
        }

        // Captures the settings reference so a Configure during the background send cannot change
        // this job's printer or mode.
        var current = settings;
        // Keeps the UI thread free while the spooler or driver works; exceptions thrown by Send
        // surface at this await.
        await Task.Run(() => Send(current, text));
        return true;
    }

    public static IReadOnlyList<string> InstalledPrinters() =>
        System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    public static void Send(PrinterSettings settings, string text)
    {
        // Any mode other than Direct goes through the driver.
        if (settings.Mode == PrintMode.Direct)
        {
            SendRaw(settings.PrinterName!, EscPosDocument.Build(text, settings));
        }
        else
        {
            PrintWithDriver(settings.PrinterName!, text);
        }
    }

    /// <summary>One RAW job through the spooler; a refusal throws with the spooler's error.</summary>
    private static void SendRaw(string printerName, byte[] bytes)
    {
        // Null defaults open the printer with its own default settings; a false return throws with
        // the Win32 error code.
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "No se encontró la impresora " + printerName);
        }

        try
        {
            // The RAW data type makes the spooler pass the bytes to the device unchanged, so the
            // ESC/POS commands reach the printer. OutputFile is left null so the job goes to the
            // printer, not to a file.
            var document = new DocInfo { DocName = "LormeMex ticket", DataType = "RAW" };
            // Level 1 matches the DocInfo layout. The call returns a job id, with 0 meaning
            // failure.
            if (StartDocPrinter(printer, 1, document) == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "La impresora " + printerName + " no aceptó el trabajo");
            }

            try
            {
                StartPagePrinter(printer);
                // A short write fails even when the call reports success, so the ticket is never
                // silently cut.
                if (!WritePrinter(printer, bytes, bytes.Length, out var written) || written != bytes.Length)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo enviar el ticket a " + printerName);
                }

                EndPagePrinter(printer);
            }
            finally
            {
                // Runs even after a failed write, so the job started above is always ended.
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>The text in a monospace font, line by line, over as many pages as it takes.</summary>
    private static void PrintWithDriver(string printerName, string text)
    {
        // CRLF is folded to LF first so no stray carriage returns are drawn; a trailing newline
        // yields one empty last line.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // Shared by every PrintPage call, so each page resumes at the line where the previous page
        // stopped.
        var next = 0;
        using var font = new Font(FontFamily.GenericMonospace, 9f);
        using var document = new PrintDocument { DocumentName = "LormeMex ticket" };
        document.PrinterSettings.PrinterName = printerName;
        document.PrintPage += (_, e) =>
        {
            var y = (float)e.MarginBounds.Top;
            var lineHeight = font.GetHeight(e.Graphics);
            // A line is drawn only if its whole height fits above the bottom margin. Example:
            // margins 100 to 1000 with a 15-unit line fit 60 lines per page.
            while (next < lines.Length && y + lineHeight <= e.MarginBounds.Bottom)
            {
                e.Graphics.DrawString(lines[next++], font, Brushes.Black, e.MarginBounds.Left, y);
                y += lineHeight;
            }

            // True makes Print raise PrintPage again for the next page.
            e.HasMorePages = next < lines.Length;
        };
        // Blocks until the driver has the job; the font and document are disposed only after it
        // returns.
        document.Print();
    }

    /// <summary>
    /// The field order must stay that of the spooler's DOC_INFO_1 structure (name, output file,
    /// data type), or the job is described wrongly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string DocName;
        public string OutputFile;
        public string DataType;
    }

    /// <summary>
    /// SetLastError on these imports is what lets Marshal.GetLastWin32Error report the spooler's
    /// failure code.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo document);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
}
