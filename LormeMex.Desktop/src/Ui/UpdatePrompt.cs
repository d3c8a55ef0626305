/*
 * Runs the startup update check inside a modal status window and reports whether the app must
 * close. The window's Shown handler awaits OfferAsync and then closes the window. OfferAsync
 * checks for an update, asks the user, downloads the installer and launches it. The result is true
 * when an installer was started or when a required update was declined or failed.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Infrastructure.Updates;
using LormeMex.Desktop.Ui.Dialogs;

namespace LormeMex.Desktop.Ui;

/// <summary>
/// Checks for a newer release when the app starts, before login. Any new
/// version is offered; a required one must be installed or the app exits.
/// </summary>
internal static class UpdatePrompt
{
    public static bool RunAtStartup(AppUpdater updater)
    {
        // With updates disabled, no window is shown and startup continues.
        if (!updater.IsEnabled)
            return false;

        using var window = new DarkDialog("Buscando actualizaciones...",
            "Versión instalada: " + AppUpdater.DisplayVersion, DialogIcon.Info, 520)
        {
            ShowInTaskbar = true,
            StartPosition = FormStartPosition.CenterScreen,
            UseWaitCursor = true
        };

        var finished = false;
        var mustExit = false;

        // Blocks closing by the user until OfferAsync has finished. The handler's own Close gets
        // through because finished is set first.
        window.FormClosing += (_, e) =>
            e.Cancel = !finished && e.CloseReason == CloseReason.UserClosing;

        // Starting from Shown lets the window paint before the await. ShowDialog keeps the message
        // loop running until Close, after which mustExit holds the answer.
        window.Shown += async (_, _) =>
        {
            mustExit = await OfferAsync(window, updater);
            finished = true;
            window.Close();
        };

        window.ShowDialog();
        return mustExit;
    }

    private static async Task<bool> OfferAsync(Form owner, AppUpdater updater)
    {
        var decision = await updater.CheckAsync();
        if (decision.Kind == Core.Updates.UpdateKind.UpToDate)
            return false;

        // Brings the status window forward before the choice dialog appears.
        owner.Activate();

        var required = decision.Kind == Core.Updates.UpdateKind.Required;
        var summary = (required
                ? "Esta versión ya no puede vender. Debe actualizar para continuar."
                : "La taquilla se cerrará unos segundos mientras se actualiza.")
            + (string.IsNullOrWhiteSpace(decision.Notes) ? string.Empty : Environment.NewLine + Environment.NewLine + decision.Notes);

        var accepted = Alerts.Confirm(
            owner,
            (required ? "Actualización obligatoria " : "Nueva versión ") + decision.Version,
            summary,
            "Actualizar ahora",
            required ? "Salir" : "Más tarde",
            Alerts.ConfirmGreen,
            DialogIcon.Info,
            cancelFirst: false);

        if (!accepted)
            return required; // skipping a required update exits the app

        try
        {
            string installer;
            using (BusyIndicator.Show(owner, "Descargando actualización..."))
            {
                installer = await updater.DownloadAsync(decision);
            }

            // A started installer always ends this run, whether the update was required or
            // optional.
            AppUpdater.StartSetup(installer);
            return true;
        }
        catch (Exception exception)
        {
            AppLog.Error("Update failed", exception);
            Alerts.Message(owner, "No se pudo actualizar",
                "Revise la conexión a internet e intente de nuevo."
                + (required ? " La taquilla se cerrará." : string.Empty),
                DialogIcon.Error);
            // A failed optional update lets the app carry on; a failed required one closes it.
            return required;
        }
    }
}
