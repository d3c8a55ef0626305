using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Errors;

namespace LormeMex.Desktop.Ui.Dialogs
{
    /// <summary>
    /// Design of one <see cref="PromptField"/>'s input: whether it only takes digits, how many
    /// characters it may hold, and an optional starting value.
    /// </summary>
    internal sealed class PromptField
    {
        /// <summary>
        /// Numeric and DigitsOnly are separate flags: BillDialog sets Numeric for an amount, and
        /// the ticket prompt sets DigitsOnly for a ticket number.
        /// </summary>
        public PromptField(string placeholder, bool numeric = false, int maxLength = 0,
            string initialValue = "", bool digitsOnly = false)
        {
            Placeholder = placeholder;
            Numeric = numeric;
            MaxLength = maxLength;
            InitialValue = initialValue;
            DigitsOnly = digitsOnly;
        }

        public string Placeholder { get; }

        public bool Numeric { get; }

        public int MaxLength { get; }

        public string InitialValue { get; }

        public bool DigitsOnly { get; }
    }

    /// <summary>
    /// Shows the dark, card-themed dialog used for desktop confirmations and data prompts,
    /// following the POS color conventions: green to confirm, red for danger, blue accent,
    /// and gray for cancel. Take over <see cref="MessageBox"/> for these cases.
    /// </summary>
    internal static class Alerts
    {
        public static readonly Color ConfirmGreen = Theme.Emerald600;
        public static readonly Color ConfirmBlue = Theme.Blue600;
        public static readonly Color DangerRed = Theme.Red500;
        public static readonly Color CancelGray = Theme.Slate700;

        /// <summary>
        /// Shows a message with a single "Aceptar" (OK) button. <c>autoCloseMs</c> closes it
        /// by itself after that many milliseconds.
        /// </summary>
        public static void Message(IWin32Window owner, string title, string text = null,
            DialogIcon icon = DialogIcon.Error, int autoCloseMs = 0)
        {
            using (var dialog = new DarkDialog(title, text, icon, width: 520))
            {
                // The one button is both the Enter and the Escape default, so either key closes
                // the message with OK.
                dialog.AddButton("Aceptar", DialogResult.OK, ConfirmBlue, isDefault: true, isCancel: true);
                // Zero or a negative value leaves the message open until the cashier closes it.
                if (autoCloseMs > 0)
                {
                    dialog.CloseAfter(autoCloseMs);
                }

                dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Shows an error as a themed dialog, taking the message from
        /// <see cref="UserErrorMessages.For"/> so the cashier sees why the call failed instead of
        /// a bare "No se pudo" title.
        /// </summary>
        public static void Error(IWin32Window owner, string title, Exception exception)
        {
            // The caller's title is kept and the mapped exception message becomes the body.
            Message(owner, title, UserErrorMessages.For(exception));
        }

        /// <summary>
        /// Shows a confirm / cancel question. Returns true when the cashier picks the confirm
        /// button. <paramref name="confirmColor"/> tints the confirm button — green to confirm,
        /// red for danger, amber for a warning — following the POS color ideology.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string text,
            string confirmText, string cancelText,
            Color confirmColor, DialogIcon icon = DialogIcon.Warning, bool cancelFirst = false)
        {
            using (var dialog = new DarkDialog(title, text, icon, width: 520))
            {
                AddConfirmButtons(dialog, confirmText, cancelText, confirmColor, cancelFirst);
                // Only the confirm button counts. Escape, the cancel button or closing the window
                // all return false.
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Adds the confirm / cancel button pair the POS uses, with the confirm button tinted
        /// <paramref name="confirmColor"/>. The confirm button is the Enter default and the cancel
        /// button the Escape default; <paramref name="cancelFirst"/> only puts cancel first.
        /// </summary>
        public static void AddConfirmButtons(DarkDialog dialog, string confirmText, string cancelText,
            Color confirmColor, bool cancelFirst = false)
        {
            // Only the order changes: confirm stays the Enter default and cancel the Escape
            // default either way.
            if (cancelFirst)
            {
                dialog.AddButton(cancelText, DialogResult.Cancel, CancelGray, isCancel: true);
                dialog.AddButton(confirmText, DialogResult.OK, confirmColor, isDefault: true);
            }
            else
            {
                dialog.AddButton(confirmText, DialogResult.OK, confirmColor, isDefault: true);
                dialog.AddButton(cancelText, DialogResult.Cancel, CancelGray, isCancel: true);
            }
        }

        /// <summary>
        /// Shows a themed prompt asking for one or more values — each described by its own
        /// <see cref="PromptField"/> — with a confirm / cancel button pair. Returns the trimmed
        /// values in <paramref name="fields"/> order, or null when cancelled. The first input is
        /// focused and Enter submits.
        /// <para>
        /// <paramref name="validate"/> checks all values before the dialog closes: it returns an
        /// error message, which is shown inside the dialog so the cashier can fix the
        /// values, or null to accept and close. <paramref name="validateAsync"/>, when given,
        /// runs the same kind of check asynchronously.
        /// </para>
        /// <para>
        /// <paramref name="text"/> renders an informational message above the inputs; it stays
        /// null unless a prompt explains what the values are for.
        /// </para>
        /// </summary>
        public static string[] Prompt(IWin32Window owner, string title,
            IReadOnlyList<PromptField> fields, string confirmText,
            Func<string[], string> validate = null, Func<string[], Task<string>> validateAsync = null,
            string text = null)
        {
            const int ContentWidth = 520;
            using (var dialog = new DarkDialog(title, text, DialogIcon.None, width: ContentWidth))
            {
                // Inputs follow the order of fields, so values[i] always belongs to fields[i].
                var inputs = new List<TextBox>(fields.Count);
                foreach (var field in fields)
                {
                    inputs.Add(DialogInputs.Text(field, dialog.ContentWidth));
                }

                foreach (var input in inputs)
                {
                    dialog.AddInput(input);
                }

                // Values are rebuilt from the current text on every accept attempt, trimmed the
                // same way as the returned results.
                dialog.ValidateAccept = () =>
                {
                    var values = new string[inputs.Count];
                    for (var i = 0; i < inputs.Count; i++)
                    {
                        values[i] = inputs[i].Text.Trim();
                    }

                    // With no validate, this returns null and the values are accepted.
                    return validate?.Invoke(values);
                };
                // Left unset when no async check is given, so only the synchronous check applies.
                if (validateAsync != null)
                {
                    dialog.ValidateAcceptAsync = () =>
                    {
                        var values = new string[inputs.Count];
                        for (var i = 0; i < inputs.Count; i++)
                        {
                            values[i] = inputs[i].Text.Trim();
                        }

                        return validateAsync(values);
                    };
                }

                AddConfirmButtons(dialog, confirmText, "Cancelar", ConfirmGreen, false);

                // fields must hold at least one entry: inputs[0] throws
                // ArgumentOutOfRangeException on an empty list when the dialog is shown.
                dialog.Shown += (_, _) =>
                {
                    inputs[0].Focus();
                    inputs[0].SelectAll();
                };

                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return null;
                }

                // Read again after the dialog closes so the result matches the validated, trimmed
                // text.
                var results = new string[inputs.Count];
                for (var i = 0; i < inputs.Count; i++)
                {
                    results[i] = inputs[i].Text.Trim();
                }

                return results;
            }
        }
    }
    /// <summary>The mark at the top of a <see cref="DarkDialog"/>.</summary>
    internal enum DialogIcon
    {
        None,
        Info,
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// The dark themed dialog of the POS: icon, title and text, then the body and inputs that the
    /// caller adds, a line for a refusal, and the buttons. The OK button runs
    /// <see cref="ValidateAccept"/> and then <see cref="ValidateAcceptAsync"/>; a message keeps the
    /// dialog open and is shown inside it, null closes it with OK.
    /// </summary>
    internal class DarkDialog : Form
    {
        private const int Pad = 24;
        private readonly FlowLayoutPanel layout;
        private readonly FlowLayoutPanel content;
        private readonly Label refusal;
        private readonly FlowLayoutPanel buttons;
        private Button cancelButton;

        public DarkDialog(string title, string text = null, DialogIcon icon = DialogIcon.None, int width = 520)
        {
            ContentWidth = width - 2 * Pad;
            Text = title;
            BackColor = Theme.Slate800;
            ForeColor = Color.White;
            Font = Theme.Sans(15f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            layout = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(Pad),
                Location = Point.Empty,
            };
            if (icon != DialogIcon.None)
            {
                layout.Controls.Add(Mark(icon));
            }

            layout.Controls.Add(Line(title, Theme.Sans(22f, FontStyle.Bold), Color.White));
            if (!string.IsNullOrEmpty(text))
            {
                layout.Controls.Add(Line(text, Theme.Sans(15f), Theme.Slate300));
            }

            content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
            refusal = Line(string.Empty, Theme.Sans(14f, FontStyle.Bold), Theme.Red400);
            refusal.Visible = false;
            buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
            layout.Controls.Add(content);
            layout.Controls.Add(refusal);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
        }

        /// <summary>The width that body and inputs may take.</summary>
        public int ContentWidth { get; }

        /// <summary>Checked first when OK is pressed: a message keeps the dialog open.</summary>
        public Func<string> ValidateAccept { get; set; }

        /// <summary>Checked after <see cref="ValidateAccept"/>; the buttons wait while it runs.</summary>
        public Func<Task<string>> ValidateAcceptAsync { get; set; }

        public void AddBody(Control control)
        {
            control.Margin = new Padding(0, 4, 0, 4);
            content.Controls.Add(control);
        }

        public void AddInput(Control control)
        {
            control.Margin = new Padding(0, 6, 0, 6);
            content.Controls.Add(control);
        }

        public Button AddButton(string text, DialogResult result, Color color, bool isDefault = false, bool isCancel = false)
        {
            var button = new Button
            {
                Text = text,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.Sans(15f, FontStyle.Bold),
                AutoSize = true,
                MinimumSize = new Size(120, 42),
                Margin = new Padding(0, 0, 10, 0),
            };
            button.FlatAppearance.BorderSize = 0;
            if (result == DialogResult.OK)
            {
                button.Click += async (_, _) => await AcceptAsync();
            }
            else
            {
                button.DialogResult = result;
            }

            if (isDefault)
            {
                AcceptButton = button;
            }

            if (isCancel)
            {
                cancelButton = button;
            }

            buttons.Controls.Add(button);
            return button;
        }

        /// <summary>Closes the dialog by itself once it has been shown for that long.</summary>
        public void CloseAfter(int ms)
        {
            var timer = new System.Windows.Forms.Timer { Interval = ms };
            timer.Tick += (_, _) =>
            {
                timer.Dispose();
                Close();
            };
            Shown += (_, _) => timer.Start();
        }

        protected override void OnLoad(EventArgs e)
        {
            ClientSize = new Size(ContentWidth + 2 * Pad, layout.GetPreferredSize(Size.Empty).Height);
            base.OnLoad(e);
        }

        /// <summary>The default button starts with the focus, so Enter presses it; callers may focus an input on Shown.</summary>
        protected override void OnShown(EventArgs e)
        {
            (AcceptButton as Control)?.Focus();
            base.OnShown(e);
        }

        /// <summary>Escape presses the cancel button, whatever its result.</summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape && cancelButton != null)
            {
                if (cancelButton.Enabled)
                {
                    cancelButton.PerformClick();
                }

                return true;
            }

            return base.ProcessDialogKey(keyData);
        }

        private async Task AcceptAsync()
        {
            var message = ValidateAccept?.Invoke();
            if (message == null && ValidateAcceptAsync != null)
            {
                SetButtonsEnabled(false);
                try
                {
                    message = await ValidateAcceptAsync();
                }
                finally
                {
                    SetButtonsEnabled(true);
                }
            }

            if (message != null)
            {
                refusal.Text = message;
                refusal.Visible = true;
                ClientSize = new Size(ClientSize.Width, layout.GetPreferredSize(Size.Empty).Height);
                return;
            }

            DialogResult = DialogResult.OK;
        }

        private void SetButtonsEnabled(bool enabled)
        {
            UseWaitCursor = !enabled;
            foreach (Control button in buttons.Controls)
            {
                button.Enabled = enabled;
            }
        }

        private Label Line(string text, Font font, Color color) => new()
        {
            Text = text,
            Font = font,
            ForeColor = color,
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            Margin = new Padding(0, 0, 0, 8),
        };

        private static Label Mark(DialogIcon icon)
        {
            var (symbol, color) = icon switch
            {
                DialogIcon.Info => ("i", Theme.Blue400),
                DialogIcon.Success => ("\u2713", Theme.Emerald400),
                DialogIcon.Warning => ("!", Theme.Amber400),
                _ => ("\u2715", Theme.Red400),
            };
            return new Label
            {
                Text = symbol,
                Font = Theme.Sans(40f, FontStyle.Bold),
                ForeColor = color,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4),
            };
        }
    }
}
