/*
 * Runs the application's lifetime. It loads settings and builds one set of services shared by
 * every session. A positive update check ends the run, otherwise it loops login and main window so
 * that a logout returns to the login with the same services. The run ends on a configuration
 * error, when the login is cancelled, or when the main window closes without a logout.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using LormeMex.Core.Session;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Ui;

namespace LormeMex.Desktop;

/// <summary>
/// The start: settings, services and the update check, then login and the main window, again
/// after each logout.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        AppSettings settings;
        try
        {
            settings = AppSettings.Load();
        }
        catch (ConfigurationErrorsException ex)
        {
            // A bad configuration is shown and ends the run before any service is built.
            AppLog.Error("Invalid configuration", ex);
            MessageBox.Show(ex.Message, "LormeMex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Disposed only when Main returns, so every login in the loop below reuses these services.
        using var services = AppServices.Create(settings);
        // A true answer ends the program before any login is shown.
        if (UpdatePrompt.RunAtStartup(services.Updater))
        {
            return;
        }

        while (true)
        {
            LoginResult login;
            using (var loginForm = new LoginForm(services))
            {
                // Closing or cancelling the login ends the application.
                if (loginForm.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                login = loginForm.Result!;
            }

            // Disposed at the end of each pass, so a logout leaves no old main window behind.
            using var mainForm = new MainForm(services, login);
            Application.Run(mainForm);
            // Only a logout loops back to the login; any other way of closing the window exits.
            if (!mainForm.LogoutRequested)
            {
                return;
            }
        }
    }
}
