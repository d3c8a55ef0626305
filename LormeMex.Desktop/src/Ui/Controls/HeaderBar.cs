/*
 * Paints the application's top bar and hosts four pill buttons: currency, printer, refresh and
 * logout. OnLayout places the buttons from the right edge leftwards. OnPaint then draws the
 * wordmark pill, a divider, the user pill and the clock, with the clock positioned left of the
 * currency button. Button clicks are re-raised as events; the currency click opens a menu whose
 * items raise CurrencySelected. SetUser, SetTime and SetCurrencies store state that later paints
 * read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

using LormeMex.Core.Currencies;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>
/// Top bar: a border-rimmed wordmark pill and the user pill at the left, the clock,
/// toolbar buttons and pills at the right.
/// </summary>
internal sealed class HeaderBar : Control
{
    /// <summary>
    /// BarHeight is the control's fixed height. The vertical centring of every pill and text below
    /// assumes it, for example (40 - 24) / 2 = 8 for the buttons.
    /// </summary>
    private const int BarHeight = 40;
    private const int SideMargin = 16;
    private const int Gap = 8;
    private const int PillHeight = 24;

    private static readonly Color UserPillFill = ColorTranslator.FromHtml("#323f52");
    private static readonly Color LogoutFill = ColorTranslator.FromHtml("#585365");
    private static readonly Color LogoutBorder = ColorTranslator.FromHtml("#695262");

    private readonly PillButton currencyButton;
    private readonly PillButton printerButton;
    private readonly PillButton refreshButton;
    private readonly PillButton logoutButton;
    /// <summary>
    /// These fonts are created once and reused on every paint instead of being built per frame.
    /// </summary>
    private readonly Font brandFont = Theme.Sans(18, FontStyle.Bold);
    private readonly Font userLabelFont = Theme.Sans(10, FontStyle.Bold);
    private readonly Font userFont = Theme.Sans(12, FontStyle.Bold);
    private readonly Font clockFont = Theme.Mono(12, FontStyle.Bold);
    private readonly ContextMenuStrip currencyMenu = new()
    {
        ShowImageMargin = true,
        Font = Theme.Sans(14, FontStyle.Bold),
    };

    private readonly ToolTip toolTip = new();
    /// <summary>
    /// These placeholders show until SetUser and SetTime are first called.
    /// </summary>
    private string email = "Cargando...";
    private string time = "--:--:--";

    public HeaderBar()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true);
        BackColor = Theme.Slate600;

        currencyButton = new PillButton
        {
            Height = PillHeight,
            Width = 84,
            IconSize = 16,
        };
        // The menu opens 4 px below the button. Its left edge is 160 px left of the button's right
        // edge; with the 84 px button that is x = -76.
        currencyButton.Click += (_, _) => currencyMenu.Show(currencyButton, new Point(currencyButton.Width - 160, currencyButton.Height + 4));

        printerButton = new PillButton
        {
            Text = "Impresora",
            Height = PillHeight,
            Width = 84,
            Font = Theme.Sans(12, FontStyle.Regular),
            HoverFillColor = Theme.Slate800,
            HoverTextColor = Theme.Emerald400,
        };
        printerButton.Click += (_, _) => PrinterSettingsRequested?.Invoke(this, EventArgs.Empty);
        toolTip.SetToolTip(printerButton, "Configurar la impresora de tickets");

        refreshButton = new PillButton
        {
            Text = "↻",
            Height = PillHeight,
            Width = 30,
            Font = Theme.Sans(16, FontStyle.Regular),
            HoverFillColor = Theme.Slate800,
            HoverTextColor = Theme.Emerald400,
        };
        refreshButton.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);
        toolTip.SetToolTip(refreshButton, "Refrescar");

        logoutButton = new PillButton
        {
            Text = "Salir",
            Height = PillHeight,
            Width = 56,
            Font = Theme.Sans(12, FontStyle.Regular),
            FillColor = LogoutFill,
            BorderColor = LogoutBorder,
            TextColor = Theme.Red100,
            HoverFillColor = Color.White,
            HoverTextColor = Theme.Red600,
        };
        logoutButton.Click += (_, _) => LogoutRequested?.Invoke(this, EventArgs.Empty);

        Controls.AddRange(new Control[] { currencyButton, printerButton, refreshButton, logoutButton });
        Height = BarHeight;
    }

    public event EventHandler<Currency>? CurrencySelected;

    public event EventHandler? RefreshRequested;

    public event EventHandler? LogoutRequested;

    public event EventHandler? PrinterSettingsRequested;

    /// <summary>
    /// The whole bar is invalidated because the user pill's width depends on the email text.
    /// </summary>
    public void SetUser(string userEmail)
    {
        email = userEmail;
        Invalidate();
    }

    public void SetTime(string currentTime)
    {
        time = currentTime;
        // Only the clock rectangle is repainted. This works because the clock's size comes from a
        // fixed template, so a new time never changes its bounds.
        Invalidate(ClockBounds());
    }

    /// The manual refresh disables while a refresh is in flight.
    public void SetRefreshing(bool refreshing) => refreshButton.Enabled = !refreshing;

    /// <summary>
    /// The menu is rebuilt each time. Each item's handler captures its own loop currency, because
    /// C# gives every foreach iteration a fresh variable.
    /// </summary>
    public void SetCurrencies(IReadOnlyList<Currency> currencies, Currency selected)
    {
        currencyMenu.Items.Clear();
        foreach (var currency in currencies)
        {
            var item = new ToolStripMenuItem(currency.Code, EmbeddedImages.Flag(currency.Code));
            item.Click += (_, _) => CurrencySelected?.Invoke(this, currency);
            currencyMenu.Items.Add(item);
        }

        ShowSelectedCurrency(selected);
    }

    /// <summary>
    /// A null currency is tolerated: the button then shows only " ▾" with no flag.
    /// </summary>
    public void ShowSelectedCurrency(Currency currency)
    {
        currencyButton.Text = (currency?.Code ?? string.Empty) + " ▾";
        currencyButton.Icon = currency?.Code is { } code ? EmbeddedImages.Flag(code) : null;
        currencyButton.Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // The buttons are placed right to left with Gap between them. At Width 800, right starts
        // at 784, so logout sits at 728, refresh at 690, printer at 598 and currency at 506.
        // ClockBounds reads currencyButton.Left, so the clock's position depends on this layout
        // having run.
        var top = (Height - PillHeight) / 2;
        var right = Width - SideMargin;
        foreach (var button in new[] { logoutButton, refreshButton, printerButton, currencyButton })
        {
            right -= button.Width;
            button.Location = new Point(right, top);
            right -= Gap;
        }

        base.OnLayout(levent);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var line = new Pen(Theme.Slate800))
        {
            // The bottom border sits at Height - 1, the last row of pixels inside the control.
            g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }

        var cursor = SideMargin;
        // The layout runs left to right: the brand pill, 12 px, a divider, 12 px, then the user
        // pill. The clock is positioned independently from the right side.
        cursor = PaintBrand(g, cursor) + 12;
        using (var divider = new Pen(Theme.Slate700))
        {
            g.DrawLine(divider, cursor, 10, cursor, Height - 10);
        }

        PaintUser(g, cursor + 12);
        PaintClock(g);
    }

    /// <summary>
    /// The menu and tooltip are not child controls, so base disposal does not reach them. They are
    /// released explicitly here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            currencyMenu.Dispose();
            toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    /// Draws the colored wordmark inside a rounded pill. Returns the right edge of the pill.
    private int PaintBrand(Graphics graphics, int left)
    {
        (string Text, Color Color)[] parts =
        {
            ("BE", Theme.Green500), ("T", Theme.Yellow500), ("F4", Theme.Blue500),
        };

        // Each part is measured once, and the sizes drive both the pill width and the x advance.
        // That keeps the pill snug around the drawn text.
        var sizes = parts
            .Select(part => TextRenderer.MeasureText(graphics, part.Text, brandFont, Size.Empty, TextFormatFlags.NoPadding))
            .ToList();

        // The extra 16 px gives 8 px of padding on each side. The 28 px pill is centred
        // vertically; in a 40 px bar its top is at 6.
        var width = sizes.Sum(size => size.Width) + 16;
        Drawing.FillRounded(graphics, new RectangleF(left, (Height - 28) / 2f, width, 28), 12, Theme.Slate800, Theme.Slate700);

        var x = left + 8;
        for (var i = 0; i < parts.Length; i++)
        {
            TextRenderer.DrawText(
                graphics,
                parts[i].Text,
                brandFont,
                new Point(x, (Height - sizes[i].Height) / 2),
                parts[i].Color,
                TextFormatFlags.NoPadding);
            x += sizes[i].Width;
        }

        // The value returned is the pill's right edge, where OnPaint places the divider after a 12
        // px gap.
        return left + width;
    }

    private void PaintUser(Graphics graphics, int left)
    {
        var label = TextRenderer.MeasureText(graphics, "USUARIO", userLabelFont, Size.Empty, TextFormatFlags.NoPadding);
        var value = TextRenderer.MeasureText(graphics, email, userFont, Size.Empty, TextFormatFlags.NoPadding);
        // The 24 px is split into 8 px before the label, 8 px between label and email, and 8 px
        // after the email. The 22 px height with an 11 px radius gives fully rounded ends.
        var width = label.Width + value.Width + 24;
        Drawing.FillRounded(graphics, new RectangleF(left, (Height - 22) / 2f, width, 22), 11, UserPillFill, Theme.Slate700);

        TextRenderer.DrawText(graphics, "USUARIO", userLabelFont, new Point(left + 8, (Height - label.Height) / 2), Theme.Slate400, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(graphics, email, userFont, new Point(left + 16 + label.Width, (Height - value.Height) / 2), Theme.Emerald400, TextFormatFlags.NoPadding);
    }

    private void PaintClock(Graphics graphics)
    {
        var bounds = ClockBounds();
        // The clock pill shares its rectangle with the invalidation area SetTime uses, so both
        // stay aligned.
        Drawing.FillRounded(graphics, bounds, 4, Theme.Slate400, Theme.Slate700);
        TextRenderer.DrawText(
            graphics,
            time,
            clockFont,
            Rectangle.Round(bounds),
            Color.Black,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private Rectangle ClockBounds()
    {
        // The width is measured from an "00:00:00" template rather than the current time, so the
        // pill keeps a constant width. The extra 12 px gives 6 px of padding on each side.
        var width = TextRenderer.MeasureText("00:00:00", clockFont, Size.Empty, TextFormatFlags.NoPadding).Width + 12;
        // The clock sits one Gap left of the currency button. Its height is 20, so its top is (40
        // - 20) / 2 = 10 in the standard bar.
        return new Rectangle(currencyButton.Left - Gap - width, (Height - 20) / 2, width, 20);
    }
}
