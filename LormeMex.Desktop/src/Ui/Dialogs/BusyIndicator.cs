using System;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Dialogs
{
    /// <summary>
    /// Non-blocking wait indicator shown while the POS waits for Centi.
    /// It is the themed <see cref="DarkDialog"/> with the information icon and the wait cursor, so it
    /// looks like every other POS dialog; because it is shown rather than modal the caller's awaited
    /// request continues on the UI thread, and disposing closes it.
    /// </summary>
    internal sealed class BusyIndicator : IDisposable
    {
        private readonly DarkDialog dialog;

        private BusyIndicator(IWin32Window owner, string message)
        {
            // The message is the dialog title and no buttons are added, so only Dispose closes it.
            dialog = new DarkDialog(message, null, DialogIcon.Info, width: 520) { UseWaitCursor = true };
            // Show is non-modal, so control returns at once and the caller's await can proceed.
            dialog.Show(owner);
            // Paints the dialog now, before the caller starts awaiting the request.
            dialog.Refresh();
        }

        /// <summary>
        /// Opens the indicator; dispose it once the awaited request finishes.
        /// </summary>
        public static BusyIndicator Show(IWin32Window owner, string message)
        {
            return new BusyIndicator(owner, message);
        }

        public void Dispose()
        {
            // Close, then Dispose, releases the window even though it was never shown modally.
            dialog.Close();
            dialog.Dispose();
        }
    }
}
