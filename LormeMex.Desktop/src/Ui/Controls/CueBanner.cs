/*
 * Sets a text box's grey placeholder (cue banner) by sending the native cue-banner message to the
 * box's window handle. Set can be called before the handle exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

internal static class CueBanner
{
    private const int SetCueBannerMessage = 0x1501;

    /// Shows <paramref name="text"/> until the box holds input.
    public static void Set(TextBox textBox, string text)
    {
        // If there is no handle yet, the message cannot be sent, so the call is deferred to
        // HandleCreated. That event also runs if the handle is later recreated, which keeps the
        // cue.
        if (textBox.IsHandleCreated)
        {
            Apply(textBox, text);
            return;
        }

        textBox.HandleCreated += (_, _) => Apply(textBox, text);
    }

    /// <summary>
    /// A wParam of 1 asks the edit control to keep showing the cue while it has focus.
    /// </summary>
    private static void Apply(TextBox textBox, string text) =>
        SendMessage(textBox.Handle, SetCueBannerMessage, (IntPtr)1, text);

    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
}
