/*
 * Collects email and password, passes them to the session workflow and stays open until a login
 * succeeds. On success it stores Result, remembers the email on this machine and closes with OK.
 * Any failure keeps the form open, shows a message in the banner and returns focus to the
 * password. Program reads Result only after OK.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Errors;
using LormeMex.Core.Session;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Ui.Controls;

namespace LormeMex.Desktop.Ui;

/// <summary>
/// The login window: email (the last one used on this machine) and password; refusals show in
/// the red banner, a success hands its <see cref="LoginResult"/> to the start.
/// </summary>
internal sealed class LoginForm : Form
{
    private const int FieldWidth = 360;
    private readonly AppServices services;
    private readonly TextBox email;
    private readonly TextBox password;
    private readonly Button enter;
    private readonly Label banner;

    public LoginForm(AppServices services)
    {
        this.services = services;
        Text = "LormeMex - Iniciar sesión";
        BackColor = Theme.LoginBackground;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Theme.Sans(16f);

        // Starts filled with the last email saved after a successful login.
        email = Field(services.LastLogin.Load());
        password = Field(string.Empty);
        password.UseSystemPasswordChar = true;
        CueBanner.Set(email, "Correo");
        CueBanner.Set(password, "Clave");
        enter = new Button
        {
            Text = "Ingresar",
            BackColor = Theme.ButtonDark,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Sans(16f, FontStyle.Bold),
            Size = new Size(FieldWidth, 44),
            Margin = new Padding(0, 12, 0, 0),
        };
        enter.FlatAppearance.BorderSize = 0;
        // The handler awaits LoginAsync, which catches every exception itself; the button stays
        // disabled while a call runs, so repeated clicks start nothing.
        enter.Click += async (_, _) => await LoginAsync();
        // Pressing Enter in either field clicks Ingresar.
        AcceptButton = enter;
        banner = new Label
        {
            Size = new Size(FieldWidth, 64),
            Padding = new Padding(8),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Theme.AlertDangerBack,
            ForeColor = Theme.AlertDangerText,
            BorderStyle = BorderStyle.FixedSingle,
            Font = Theme.Sans(14f),
            Visible = false,
        };

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(40),
        };
        layout.Controls.Add(new BrandMark(48f) { Margin = new Padding(0, 0, 0, 16) });
        layout.Controls.Add(Caption("Correo"));
        layout.Controls.Add(email);
        layout.Controls.Add(Caption("Clave"));
        layout.Controls.Add(password);
        layout.Controls.Add(enter);
        layout.Controls.Add(banner);
        Controls.Add(layout);
        // The width adds 40 of layout padding on each side; the height follows the layout's
        // preferred height.
        ClientSize = new Size(FieldWidth + 80, layout.GetPreferredSize(Size.Empty).Height + 90);
        // With the email already filled, the cursor goes straight to the password.
        Shown += (_, _) => (email.Text.Length == 0 ? email : password).Focus();
    }

    /// <summary>The session and its lotteries once the login succeeded.</summary>
    public LoginResult? Result { get; private set; }

    private async Task LoginAsync()
    {
        var address = email.Text.Trim();
        // The email is trimmed, but the password is sent exactly as typed, spaces included.
        if (address.Length == 0 || password.Text.Length == 0)
        {
            ShowBanner("Ingrese su correo y su clave.");
            return;
        }

        enter.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // Without ConfigureAwait the continuation comes back to the UI thread, so the controls
            // below can be touched safely.
            Result = await services.Workflow.LoginAsync(address, password.Text);
            // The email is remembered only after the workflow accepts the login.
            services.LastLogin.Save(address);
            AppLog.Info("Logged in as " + address);
            // Setting DialogResult closes the modal form and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
        }
        catch (SessionException ex)
        {
            AppLog.Error("Login refused for " + address, ex);
            // Session refusals carry their own user-facing text; any other error is mapped by
            // UserErrorMessages below.
            ShowBanner(ex.UserMessage);
        }
        catch (Exception ex)
        {
            AppLog.Error("Login failed for " + address, ex);
            ShowBanner(UserErrorMessages.For(ex));
        }
        finally
        {
            // Also runs after success, while the form is closing.
            enter.Enabled = true;
            UseWaitCursor = false;
        }
    }

    private void ShowBanner(string message)
    {
        banner.Text = message;
        banner.Visible = true;
        // Selects the password so the next attempt replaces it instead of appending to it.
        password.SelectAll();
        password.Focus();
    }

    private static TextBox Field(string text) => new()
    {
        Text = text,
        Width = FieldWidth,
        Font = Theme.Sans(18f),
        Margin = new Padding(0, 0, 0, 8),
    };

    private static Label Caption(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Color.White,
        Font = Theme.Sans(15f, FontStyle.Bold),
    };
}
