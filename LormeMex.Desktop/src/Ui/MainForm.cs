/*
 * Runs the main sales window: it builds a docked layout of header, alert marquee, product bar,
 * raffle list, entry panels, operation views and ticket panel, and sends their events into the
 * ticket, the selection models and three flow objects that share one PrintFlow. Clicking products
 * fills the raffle board, and UpdateSelectionViews then shows the number entry, the animal entry,
 * the empty state or the active operation view. Operations from the action grid or Alt shortcuts
 * run one at a time under isOperationRunning, and they and sale processing block each other. While
 * SaleFlow reports the ticket locked, each edit path stops in TicketLocked, and only a clear or a
 * session refresh resets it. Raffle-closed notifications are moved onto the UI thread with
 * BeginInvoke, while two one-second timers update the clock and check the notification connection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Api;
using LormeMex.Core.Bills;
using LormeMex.Core.Currencies;
using LormeMex.Core.Errors;
using LormeMex.Core.Lotteries;
using LormeMex.Core.Reports;
using LormeMex.Core.Replenish;
using LormeMex.Core.Sales;
using LormeMex.Core.Session;
using LormeMex.Core.Tickets;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Ui.Controls;
using LormeMex.Desktop.Ui.Dialogs;
using LormeMex.Desktop.Ui.Operations;
using LormeMex.Desktop.Ui.Views;

namespace LormeMex.Desktop.Ui
{
    /// <summary>
    /// Window opened after login. It works on the login's session and lottery list. LogoutRequested
    /// is set only by Logout, so after the window closes it tells a logout apart from any other
    /// close.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly AppServices services;
        private readonly UserSession session;
        /// <summary>
        /// Selected products. Selected[0] decides between the animal and the lottery entry panel in
        /// UpdateSelectionViews.
        /// </summary>
        private readonly ProductSelection productSelection = new ProductSelection();
        private readonly RaffleBoard raffleBoard = new RaffleBoard();
        private readonly SalesTicket ticket = new SalesTicket();
        private readonly WildcardPicker wildcardPicker = new WildcardPicker();
        private readonly AnimalPicker animalPicker = new AnimalPicker();
        /// <summary>
        /// Ticks every 1000 ms to rewrite the header clock. It is started in OnShown and disposed
        /// in Dispose.
        /// </summary>
        private readonly System.Windows.Forms.Timer clockTimer = new System.Windows.Forms.Timer { Interval = ClockIntervalMs };
        private readonly HeaderBar header = new HeaderBar { Dock = DockStyle.Top };
        private readonly MarqueeBar marquee = new MarqueeBar { Dock = DockStyle.Top };
        private readonly ProductBar productBar = new ProductBar { Dock = DockStyle.Top };
        private readonly RafflePanel rafflePanel = new RafflePanel { Dock = DockStyle.Left };
        private readonly ActionGrid actionGrid = new ActionGrid { Dock = DockStyle.Top };
        /// <summary>
        /// Gap under the action grid. It is shown and hidden together with the grid.
        /// </summary>
        private readonly Panel actionGridSpacer = new Panel { Dock = DockStyle.Top, Height = ActionGridGapPx, BackColor = Theme.Slate50 };
        private readonly EmptyState emptyState = new EmptyState { Dock = DockStyle.Fill };
        private readonly LotteryEntryPanel lotteryPanel = new LotteryEntryPanel { Dock = DockStyle.Fill, Visible = false };
        private readonly AnimalEntryPanel animalPanel = new AnimalEntryPanel { Dock = DockStyle.Fill, Visible = false };
        /// <summary>
        /// Its width is reset in OnResize to a quarter of the client width.
        /// </summary>
        private readonly TicketPanel ticketPanel = new TicketPanel { Dock = DockStyle.Right };
        private readonly Panel mainArea = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Slate50, Padding = new Padding(MainAreaPaddingPx) };
        private readonly WinnersView winnersView = new WinnersView { Dock = DockStyle.Fill, Visible = false };
        private readonly BillsView billsView = new BillsView { Dock = DockStyle.Fill, Visible = false };
        private readonly ReplenishView replenishView = new ReplenishView { Dock = DockStyle.Fill, Visible = false };
        private readonly PrintFlow printFlow;
        /// <summary>
        /// Each tick asks the notification service to check its connection. It is started in
        /// StartNotifications and stopped in StopNotifications.
        /// </summary>
        private readonly System.Windows.Forms.Timer connectionTimer = new System.Windows.Forms.Timer { Interval = ConnectionCheckMs };
        private readonly SaleFlow saleFlow;
        private readonly TicketOperationsFlow ticketOperations;
        private readonly ReportsFlow reportsFlow;
        /// <summary>
        /// A refresh replaces this list as a whole. RemoveClosedRaffle changes it in place.
        /// RenderProducts and the replenish plan read it.
        /// </summary>
        private List<Lottery> lotteries;
        /// <summary>
        /// Changed by SelectCategory, or by ToggleProduct when a product from another category is
        /// clicked.
        /// </summary>
        private ProductCategory category;
        /// <summary>
        /// While this is null, CurrentMinimums refuses bets and ProcessSaleAsync does nothing.
        /// ApplySession keeps it only while the session still lists a currency with the same Id.
        /// </summary>
        private Currency selectedCurrency;
        /// <summary>
        /// The operation view (winners, bills or replenish) to show when no product is selected.
        /// Null means the empty state shows instead.
        /// </summary>
        private Control activeView;
        /// <summary>
        /// The exact list instance last sent to lotteryPanel. UpdateWildcards compares against it
        /// by reference.
        /// </summary>
        private IReadOnlyList<LotteryNumber> shownWildcards;
        /// <summary>
        /// Set and cleared only by RunExclusiveAsync. RunOperationAsync and ProcessSaleAsync also
        /// check it, so operations and sales never overlap.
        /// </summary>
        private bool isOperationRunning;
        private const int ClockIntervalMs = 1000;
        private const int MainAreaPaddingPx = 8;
        private const int ActionGridGapPx = 16;
        /// <summary>
        /// Example: a 1280-pixel client width gives a 320-pixel ticket panel.
        /// </summary>
        private const int TicketWidthDivisor = 4;
        private const int ConnectionCheckMs = 1000;
        private const int QuickMessageMs = 1500;
        private const int OperationNoticeMs = 1500;
        private const int ReplenishNoticeMs = 2000;

        /// <summary>
        /// The three flows receive the same PrintFlow instance, so it has to be built before them.
        /// The layout is built from the inside out before any handler is wired.
        /// </summary>
        public MainForm(AppServices services, LoginResult login)
        {
            this.services = services;
            session = login.Session;
            lotteries = login.Lotteries;
            printFlow = new PrintFlow(services.Printer);
            saleFlow = new SaleFlow(this, services.Sales, printFlow);
            ticketOperations = new TicketOperationsFlow(this, services, session, printFlow);
            reportsFlow = new ReportsFlow(this, services, session, printFlow);

            Text = "ELNORA Taquilla";
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1024, 640);
            BackColor = Theme.Slate50;
            Font = Theme.Sans(12, FontStyle.Regular);

            // The content area has a thin frame; the empty state, the number entry
            // and the operation views sit inside it.
            Panel contentBox = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Slate50,
                Padding = new Padding(4),
            };
            // Draws a one-pixel frame. Width - 1 and Height - 1 are needed because DrawRectangle
            // covers one pixel more than the given size, which would put the right and bottom
            // edges outside the panel.
            contentBox.Paint += (_, e) =>
            {
                using (Pen pen = new Pen(Theme.Slate200))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, contentBox.Width - 1, contentBox.Height - 1);
                }
            };
            // All six views fill the same area, and only their Visible flags decide which one
            // appears.
            contentBox.Controls.AddRange(new Control[]
            {
                emptyState, lotteryPanel, animalPanel, winnersView, billsView, replenishView,
            });

            // WinForms docks the last control in the collection first. So actionGrid takes the
            // top, the spacer sits below it, and contentBox fills what remains.
            mainArea.Controls.AddRange(new Control[] { contentBox, actionGridSpacer, actionGrid });

            // The grid's height follows the width left after both side paddings. Example: a client
            // width of 1000 asks PreferredHeight(984).
            mainArea.Resize += (_, _) => actionGrid.Height = actionGrid.PreferredHeight(mainArea.ClientSize.Width - 2 * MainAreaPaddingPx);

            // Raffles on the left, sales content beside them.
            Panel body = new Panel { Dock = DockStyle.Fill };
            // rafflePanel is added last, so it docks left first and mainArea fills the rest.
            body.Controls.AddRange(new Control[] { mainArea, rafflePanel });

            // Product bar above the body.
            Panel sales = new Panel { Dock = DockStyle.Fill };
            sales.Controls.AddRange(new Control[] { body, productBar });

            // The ticket sits on the right.
            Panel content = new Panel { Dock = DockStyle.Fill };
            content.Controls.AddRange(new Control[] { sales, ticketPanel });

            // By the same reverse docking order, the header is topmost, the marquee sits under it
            // and content fills the remainder.
            Controls.AddRange(new Control[] { content, marquee, header });

            // The panels read these models. After changing the ticket, the code calls
            // RefreshTicket itself.
            rafflePanel.Bind(raffleBoard);
            ticketPanel.Bind(ticket);

            // A product without a logo passes a null URL to Assets.Build through the ?. operator.
            productBar.SetLogoProvider(product => services.Images.LoadAsync(services.Assets.Build(product.Logo?.Url)));
            // A currency change is refused while the ticket is locked, so a pending sale cannot
            // switch currency.
            header.CurrencySelected += (_, currency) => { if (!TicketLocked()) { SelectCurrency(currency); } };
            header.RefreshRequested += async (_, _) => await RefreshSessionAsync();
            header.LogoutRequested += (_, _) => Logout();
            header.PrinterSettingsRequested += (_, _) => services.Printer.Configure(this);
            productBar.CategorySelected += (_, selected) => SelectCategory(selected);
            productBar.ProductClicked += (_, product) => ToggleProduct(product);
            clockTimer.Tick += (_, _) => UpdateClock();
            WireSales();
            WireOperations();
        }

        /// <summary>
        /// Set only in Logout, just before Close.
        /// </summary>
        public bool LogoutRequested { get; private set; }

        /// <summary>
        /// ApplySession runs first so that the currency and category are set before products
        /// render. Notifications start last, once the UI holds data they can update.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ApplySession();
            RenderProducts();
            UpdateSelectionViews();
            UpdateClock();
            clockTimer.Start();
            StartNotifications();
        }

        /// <summary>
        /// Detaches this form's handlers so the shared notification service stops calling into a
        /// closed window.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            StopNotifications();
            base.OnFormClosed(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ticketPanel.Width = ClientSize.Width / TicketWidthDivisor;
        }

        /// <summary>
        /// Sales shortcuts are tried before operation shortcuts. Returning true consumes the key so
        /// focused controls do not also see it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return HandleSalesShortcut(keyData) || HandleOperationShortcut(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Both timers are owned by this form and are released with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                clockTimer.Dispose();
                connectionTimer.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Keeps the current currency when the new session still has one with its Id. Otherwise
        /// CurrencyOrdering picks a default. Example: with Id 3 selected, a refresh that returns
        /// only Ids 1 and 2 replaces the selection.
        /// </summary>
        private void ApplySession()
        {
            header.SetUser(session.Email);
            if (selectedCurrency == null || session.Currencies.All(currency => currency.Id != selectedCurrency.Id))
            {
                selectedCurrency = CurrencyOrdering.PickDefault(session.Currencies);
            }
            header.SetCurrencies(session.Currencies, selectedCurrency);
            marquee.SetAlerts(session.Alerts);
            productBar.SetCategory(category, session.SalesParley);
        }

        /// <summary>
        /// IsSelected is passed as a predicate so the bar can mark selected products while it draws
        /// them.
        /// </summary>
        private void RenderProducts()
        {
            productBar.SetProducts(ProductCatalog.VisibleProducts(lotteries, category), productSelection.IsSelected);
        }

        /// <summary>
        /// The selection is cleared first, because products of the old category would otherwise
        /// stay selected while hidden.
        /// </summary>
        private void SelectCategory(ProductCategory selected)
        {
            category = selected;
            ClearProductSelection();
            productBar.SetCategory(category, session.SalesParley);
            RenderProducts();
        }

        /// <summary>
        /// Closes any open operation view. If the product belongs to another category, it switches
        /// category and redraws the bar; otherwise it only refreshes the highlights. The raffle
        /// board gets a new list built from the selection. Focus moves to the raffle list only when
        /// something is still selected.
        /// </summary>
        private void ToggleProduct(Product product)
        {
            activeView = null;
            ProductCategory productCategory = ProductCatalog.CategoryOf(product);
            productSelection.Toggle(product);
            if (productCategory != category)
            {
                category = productCategory;
                productBar.SetCategory(category, session.SalesParley);
                RenderProducts();
            }
            else
            {
                productBar.RefreshSelection(productSelection.IsSelected);
            }

            raffleBoard.SetProducts(productSelection.Selected.ToList());
            ResetEntryForProducts();
            UpdateSelectionViews();
            if (!productSelection.IsEmpty)
            {
                rafflePanel.List.Focus();
            }
        }

        /// <summary>
        /// Empties the selection and the raffle board, then resets entry state and visibility in
        /// the same order ToggleProduct uses.
        /// </summary>
        private void ClearProductSelection()
        {
            productSelection.Clear();
            raffleBoard.SetProducts(new List<Product>());
            ResetEntryForProducts();
            UpdateSelectionViews();
        }

        /// <summary>
        /// With a selection: the lottery or animal panel shows, chosen by whether the first
        /// selected product is an animal, and every operation view and the action grid are hidden.
        /// Without one: the grid shows together with either activeView or the empty state.
        /// </summary>
        private void UpdateSelectionViews()
        {
            bool hasSelection = !productSelection.IsEmpty;
            bool animalSelected = hasSelection && productSelection.Selected[0].IsAnimal;
            actionGrid.Visible = !hasSelection;
            actionGridSpacer.Visible = !hasSelection;
            emptyState.Visible = !hasSelection && activeView == null;
            lotteryPanel.Visible = hasSelection && !animalSelected;
            animalPanel.Visible = animalSelected;
            foreach (Control view in new Control[] { winnersView, billsView, replenishView })
            {
                view.Visible = !hasSelection && view == activeView;
            }

            rafflePanel.SetHasProducts(hasSelection);
        }

        /// <summary>
        /// Only the selection and the header change. Lines already on the ticket are left as they
        /// are.
        /// </summary>
        private void SelectCurrency(Currency currency)
        {
            selectedCurrency = currency;
            header.ShowSelectedCurrency(currency);
        }

        /// <summary>
        /// 24-hour time from the injected clock, e.g. "14:05:09".
        /// </summary>
        private void UpdateClock()
        {
            header.SetTime(services.Clock.Now.ToString("HH:mm:ss"));
        }

        private async Task RefreshSessionAsync()
        {
            // While a sale is processing, the refresh is ignored, as a clear is. Only a non-empty
            // ticket needs confirmation. A refresh does not check TicketLocked, because clearing a
            // locked ticket is the documented way out.
            if (saleFlow.IsProcessing)
            {
                return;
            }

            if (!ticket.IsEmpty)
            {
                bool proceed = Alerts.Confirm(
                    this,
                    "¿Refrescar la taquilla?",
                    "Se borrarán las jugadas del ticket actual.",
                    "Sí, refrescar",
                    "Cancelar",
                    Alerts.ConfirmBlue,
                    DialogIcon.Warning);
                if (!proceed)
                {
                    return;
                }
            }

            // The header shows the refresh state before the await. It is restored in finally
            // unless the form was disposed meanwhile, as can happen after the logout below.
            header.SetRefreshing(true);
            try
            {
                // The new list is stored before ApplySession and RenderProducts, which read it.
                // The ticket and selection are then cleared, because they may refer to raffles
                // that no longer exist.
                List<Lottery> refreshed = await services.Workflow.RefreshAsync(session);
                lotteries = refreshed;
                activeView = null;
                ApplySession();
                ClearTicket();
                ClearProductSelection();
                RenderProducts();
            }
            catch (SessionException ex)
            {
                AppLog.Error("Session ended while refreshing", ex);
                Alerts.Message(this, "Error, " + ex.UserMessage, null, DialogIcon.Error);
                Logout();
            }
            catch (Exception ex)
            {
                AppLog.Error("Refresh failed", ex);
                Alerts.Message(this, "No se pudo refrescar", UserErrorMessages.For(ex), DialogIcon.Error);
            }
            finally
            {
                if (!IsDisposed)
                {
                    header.SetRefreshing(false);
                }
            }
        }

        /// <summary>
        /// The workflow logout runs first. The flag is set before Close, so it is already true when
        /// the closed window is inspected.
        /// </summary>
        private void Logout()
        {
            services.Workflow.Logout();
            LogoutRequested = true;
            Close();
        }

        private void WireOperations()
        {
            // Action-grid buttons go through RunOperationAsync, the same path as the Alt
            // shortcuts.
            actionGrid.OperationRequested += async (_, kind) => await RunOperationAsync(kind);
            winnersView.CloseRequested += (_, _) => ShowView(null);
            billsView.CloseRequested += (_, _) => ShowView(null);
            // Bill changes go through RunExclusiveAsync, so they cannot overlap with one another
            // or with an operation.
            billsView.AddRequested += async (_, _) => await RunExclusiveAsync("Add bill", AddBillAsync);
            billsView.RemoveRequested += async (_, bill) => await RunExclusiveAsync("Remove bill", () => RemoveBillAsync(bill));
            replenishView.CancelRequested += (_, _) => ShowView(null);
            replenishView.ProcessRequested += (_, _) => AddReplenishedBets();
        }

        /// <summary>
        /// The pattern `is var _` always matches. So any mapped key returns true and starts the
        /// operation without awaiting it, because ProcessCmdKey must answer at once.
        /// </summary>
        private bool HandleOperationShortcut(Keys keyData)
        {
            return OperationShortcuts.TryGetValue(keyData, out OperationKind kind) && RunOperationAsync(kind) is var _;
        }

        /// <summary>
        /// Does nothing while an operation or a sale is running. It first closes any open view.
        /// Every kind except Delete also clears the product selection. Any kind without its own arm
        /// runs ShowSalesAsync.
        /// </summary>
        private Task RunOperationAsync(OperationKind kind)
        {
            if (isOperationRunning || saleFlow.IsProcessing)
            {
                return Task.CompletedTask;
            }

            ShowView(null);
            if (kind != OperationKind.Delete)
            {
                ClearProductSelection();
            }

            Func<Task> operation = kind switch
            {
                OperationKind.Replenish => () => { OpenReplenish(); return Task.CompletedTask; },
                OperationKind.Delete => ticketOperations.DeleteAsync,
                OperationKind.Winners => OpenWinnersAsync,
                OperationKind.Pay => ticketOperations.PayAsync,
                OperationKind.CloseBox => reportsFlow.CloseBoxAsync,
                OperationKind.LastTicket => ticketOperations.LastTicketAsync,
                OperationKind.Results => reportsFlow.ShowResultsAsync,
                OperationKind.Tickets => ticketOperations.ShowTicketsAsync,
                OperationKind.Bills => OpenBillsAsync,
                _ => reportsFlow.ShowSalesAsync,
            };

            return RunExclusiveAsync(kind.ToString(), operation);
        }

        /// <summary>
        /// The flag is read and written only on the UI thread, where WinForms resumes awaits, so a
        /// plain bool is enough. Failures are logged and shown and are not rethrown, which keeps
        /// the async event handlers that call this from throwing.
        /// </summary>
        private async Task RunExclusiveAsync(string name, Func<Task> operation)
        {
            if (isOperationRunning)
            {
                return;
            }

            isOperationRunning = true;
            try
            {
                await operation();
            }
            catch (Exception ex)
            {
                AppLog.Error("Operation failed: " + name, ex);
                Alerts.Error(this, "No se pudo completar la operación", ex);
            }
            finally
            {
                isOperationRunning = false;
            }
        }

        /// <summary>
        /// Setting the view alone is not enough. UpdateSelectionViews has to run to apply the
        /// visibility.
        /// </summary>
        private void ShowView(Control view)
        {
            activeView = view;
            UpdateSelectionViews();
        }

        /// <summary>
        /// Returns an empty code for an Id the session does not list. Views receive it as a lookup
        /// delegate.
        /// </summary>
        private string CurrencyCode(int currencyId)
        {
            return session.Currencies.FirstOrDefault(currency => currency.Id == currencyId)?.Code ?? string.Empty;
        }

        /// <summary>
        /// A null result opens nothing. The IsDisposed check covers the window closing during the
        /// await.
        /// </summary>
        private async Task OpenWinnersAsync()
        {
            IReadOnlyList<WinnerTicket> tickets = await reportsFlow.FindWinnersAsync();
            if (tickets == null || IsDisposed)
            {
                return;
            }

            winnersView.ShowWinners(tickets, CurrencyCode);
            ShowView(winnersView);
        }

        /// <summary>
        /// The async validator runs the lookup while the prompt is open and stores the lines in the
        /// captured local. Like the synchronous validator, it returns null for success and a
        /// message string for failure. Network API errors get a combined not-found-or-connection
        /// message.
        /// </summary>
        private void OpenReplenish()
        {
            IReadOnlyList<TicketDetailLine> lines = null;

            string[] fields = Alerts.Prompt(
                this,
                "Reponer Ticket",
                new[] { new PromptField("# Ticket", false, 0, "", true) },
                "Buscar",
                values => values[0].Length == 0 ? "Por favor, ingrese un número de ticket válido." : null,
                async values =>
                {
                    try
                    {
                        lines = await services.Tickets.ReplenishLinesAsync(values[0]);
                        return null;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("Replenish lookup failed for ticket " + values[0], ex);
                        return ex is PriroriaApiException api && api.Kind == PriroriaErrorKind.Network
                            ? "Ticket no encontrado o error de conexión."
                            : UserErrorMessages.For(ex);
                    }
                },
                "Ingrese el número del ticket");

            // Null fields means the prompt was cancelled. Null lines means the lookup never
            // succeeded.
            if (fields == null || lines == null)
            {
                return;
            }

            // An empty result is a found but empty ticket, which is reported apart from lookup
            // errors.
            if (lines.Count == 0)
            {
                Alerts.Message(this, "Error", "El ticket está vacío o no existe.", DialogIcon.Error);
                return;
            }

            // The plan matches lines against the products of every lottery, not only the current
            // category.
            replenishView.ShowPlan(new ReplenishPlan(lines, lotteries.SelectMany(lottery => lottery.Products).ToList()));
            ShowView(replenishView);
        }

        /// <summary>
        /// The lock check stops replenished bets from changing a ticket whose sale is unresolved.
        /// </summary>
        private void AddReplenishedBets()
        {
            if (TicketLocked())
            {
                return;
            }

            ReplenishPlan plan = replenishView.Plan;
            if (plan == null)
            {
                return;
            }

            // On error, the dialog uses the title as its heading and the message as its body. An
            // untitled error shows the message alone.
            SalesValidationError error = plan.AddTo(ticket);
            if (error != null)
            {
                Alerts.Message(this, error.Title ?? error.Message, error.Title != null ? error.Message : null, DialogIcon.Error);
                return;
            }

            // The view closes only after the bets were added. A failure leaves it open so the plan
            // can be retried.
            ticketPanel.RefreshTicket();
            ShowView(null);
            AppLog.Info($"Replenished {plan.Lines.Count} bets");
            Alerts.Message(this, "Ticket repuesto al carrito", null, DialogIcon.Success, ReplenishNoticeMs);
        }

        private async Task OpenBillsAsync()
        {
            // Show the list first so it is already open behind the progress dialog.
            billsView.SetBills(new List<Bill>(), CurrencyCode);
            ShowView(billsView);
            await LoadBillsAsync(() => services.Bills.ListAsync(session), "No se pudieron cargar los gastos");
        }

        /// <summary>
        /// A null tuple means the dialog was cancelled. The list shown afterwards is the one
        /// returned by the add request.
        /// </summary>
        private async Task AddBillAsync()
        {
            (string Detail, decimal Amount, Currency Currency)? bill = BillDialog.Ask(this, session.Currencies);
            if (bill == null)
            {
                return;
            }

            bool saved = await LoadBillsAsync(
                () => services.Bills.AddAsync(session, bill.Value.Detail, bill.Value.Amount, bill.Value.Currency.Id),
                "Hubo un problema al agregar el gasto.");
            if (saved)
            {
                Alerts.Message(this, "Registrado", "El gasto ha sido agregado correctamente.", DialogIcon.Success, QuickMessageMs);
            }
        }

        /// <summary>
        /// The list is replaced by the result of the remove request, not edited locally.
        /// </summary>
        private async Task RemoveBillAsync(Bill bill)
        {
            // Confirm first; on cancel nothing else runs.
            bool proceed = Alerts.Confirm(
                this,
                "¿Eliminar Gasto?",
                "Esta acción no se puede deshacer.",
                "Sí, eliminar",
                "Cancelar",
                Alerts.DangerRed,
                DialogIcon.Warning);
            if (!proceed)
            {
                return;
            }

            bool removed = await LoadBillsAsync(
                () => services.Bills.RemoveAsync(session, bill.Id),
                "No se pudo eliminar.");
            if (removed)
            {
                Alerts.Message(this, "¡Eliminado!", "El gasto ha sido borrado.", DialogIcon.Success, QuickMessageMs);
            }
        }

        // Runs a bill request behind a blocking progress dialog, then refreshes
        // the list from the server's response. Returns true on success.
        private async Task<bool> LoadBillsAsync(Func<Task<IReadOnlyList<Bill>>> request, string failureTitle)
        {
            try
            {
                IReadOnlyList<Bill> bills;
                // The busy indicator is disposed when the request finishes or throws, before the
                // list is updated or an error is shown.
                using (BusyIndicator.Show(this, "Espere..."))
                {
                    bills = await request();
                }

                // The window may have closed during the request, and then the view is left
                // untouched.
                if (!IsDisposed)
                {
                    billsView.SetBills(bills, CurrencyCode);
                }

                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error(failureTitle, ex);
                Alerts.Error(this, failureTitle, ex);
                return false;
            }
        }

        /// <summary>
        /// Handlers are attached before Start, so events raised as soon as the service starts are
        /// not lost.
        /// </summary>
        private void StartNotifications()
        {
            services.Notifications.RaffleClosed += OnRaffleClosed;
            services.Notifications.ConnectionChanged += OnNotificationsConnectionChanged;
            connectionTimer.Tick += (_, _) => services.Notifications.CheckConnection();
            services.Notifications.Start();
            connectionTimer.Start();
        }

        private void StopNotifications()
        {
            connectionTimer.Stop();
            services.Notifications.RaffleClosed -= OnRaffleClosed;
            services.Notifications.ConnectionChanged -= OnNotificationsConnectionChanged;
        }

        /// <summary>
        /// May be raised off the UI thread, so the removal is queued with BeginInvoke. The handle
        /// can be destroyed between the check and the call; the resulting InvalidOperationException
        /// is logged and not rethrown.
        /// </summary>
        private void OnRaffleClosed(object sender, int raffleId)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(new Action(() => RemoveClosedRaffle(raffleId)));
            }
            catch (InvalidOperationException ex)
            {
                AppLog.Error($"Raffle {raffleId} closed while the main window was closing", ex);
            }
        }

        /// <summary>
        /// RemoveRaffle returns false when the raffle is not in the list, and then nothing is
        /// redrawn. Otherwise the board, the list layout, the products and the wildcards are
        /// refreshed in that order.
        /// </summary>
        private void RemoveClosedRaffle(int raffleId)
        {
            if (IsDisposed || !LotteryCatalog.RemoveRaffle(lotteries, raffleId))
            {
                return;
            }

            AppLog.Info("Raffle closed by CENTI: " + raffleId);
            raffleBoard.Refresh();
            rafflePanel.List.RebuildLayout();
            RenderProducts();
            UpdateWildcards();
        }

        private static void OnNotificationsConnectionChanged(object sender, bool connected)
        {
            AppLog.Info(connected ? "Raffle notifications connected" : "Raffle notifications disconnected, reconnecting");
        }


        // Play-entry flow: the raffle list of the selected products; the ticket lines and
        // its clear, change-amount and process actions; the number, animal, wildcard and
        // amount entry with the Permuta/Serie/Terminales shortcuts.
        private void WireSales()
        {
            // Wildcards depend on which raffles are selected, so they are recomputed on each
            // change.
            rafflePanel.List.SelectionChanged += (_, _) => UpdateWildcards();
            rafflePanel.List.EscapePressed += (_, _) => FocusEntry();
            lotteryPanel.PlayRequested += (_, _) => PlayLottery();
            lotteryPanel.EscapeToRaffles += (_, _) => rafflePanel.List.Focus();
            lotteryPanel.WildcardClicked += (_, wildcard) =>
            {
                wildcardPicker.Toggle(wildcard);
                lotteryPanel.RefreshWildcards();
            };
            lotteryPanel.PermutationRequested += (_, _) => GeneratePermutation();
            lotteryPanel.SeriesRequested += (_, _) => GenerateSeries();
            lotteryPanel.TerminalRequested += (_, _) => GenerateTerminals();
            animalPanel.PlayRequested += (_, _) => PlayAnimals();
            animalPanel.EscapeToRaffles += (_, _) => rafflePanel.List.Focus();
            animalPanel.SelectionTextChanged += (_, text) =>
            {
                animalPicker.SetText(text);
                animalPanel.ShowSelection(animalPicker.Text);
            };
            animalPanel.AnimalClicked += (_, animal) =>
            {
                animalPicker.Toggle(animal);
                animalPanel.ShowSelection(animalPicker.Text);
            };
            // Marking does not check TicketLocked; only removing a line does.
            ticketPanel.LineClicked += (_, line) =>
            {
                // Toggle marking for this line without removing anything.
                ticket.ToggleMark(line);
                ticketPanel.RefreshTicket();
            };
            ticketPanel.LineRemoved += (_, line) =>
            {
                if (TicketLocked())
                {
                    return;
                }

                ticket.Remove(line);
                ticketPanel.RefreshTicket();
            };
            ticketPanel.ClearRequested += (_, _) => ConfirmClearTicket();
            ticketPanel.ChangeAmountRequested += (_, _) => ChangeMarkedAmount();
            ticketPanel.ProcessRequested += async (_, _) => await ProcessSaleAsync();
        }

        /// <summary>
        /// F4 is not awaited because ProcessCmdKey has to return at once. Alt+P/S/T count only
        /// while the lottery panel is visible; otherwise they fall through to the operation
        /// shortcuts and the base handler.
        /// </summary>
        private bool HandleSalesShortcut(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.F2:
                    ConfirmClearTicket();
                    return true;
                case Keys.F4:
                    _ = ProcessSaleAsync();
                    return true;
                case Keys.P | Keys.Alt when lotteryPanel.Visible:
                    GeneratePermutation();
                    return true;
                case Keys.S | Keys.Alt when lotteryPanel.Visible:
                    GenerateSeries();
                    return true;
                case Keys.T | Keys.Alt when lotteryPanel.Visible:
                    GenerateTerminals();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The first animal product in the selection supplies the animal list. With none, the
        /// picker gets an empty list and the animal panel keeps its old grid, which stays hidden.
        /// </summary>
        private void ResetEntryForProducts()
        {
            wildcardPicker.Clear();
            UpdateWildcards(force: true);

            Product animalProduct = productSelection.Selected.FirstOrDefault(product => product.IsAnimal);
            List<LotteryNumber> animals = animalProduct?.Numbers?.Numbers ?? new List<LotteryNumber>();
            animalPicker.SetAnimals(animals);
            if (animalProduct != null)
            {
                animalPanel.ShowAnimals(
                    animals,
                    animal => services.Images.LoadAsync(services.Assets.ProductImage(animalProduct.Id, animal.Img)),
                    animalPicker.IsSelected);
            }

            animalPanel.ShowSelection(string.Empty);
        }

        // Wildcards apply to games of a wildcard modality (2) among the selected raffles
        // when the selected product carries a wildcard set.
        private void UpdateWildcards(bool force = false)
        {
            // Only a different list instance reloads the wildcard images. force skips this check
            // when the picker was just cleared, so the highlights are redrawn even if the same
            // list stays.
            List<LotteryNumber> wildcards = raffleBoard.SelectedRaffles.Any(raffle => raffle.Modality == (int)ProductKind.StylizedLottery)
                ? productSelection.Selected.FirstOrDefault(product => product.Modality == (int)ProductKind.StylizedLottery)?.Wildcard?.Numbers
                : null;
            if (!force && ReferenceEquals(wildcards, shownWildcards))
            {
                return;
            }

            shownWildcards = wildcards;
            lotteryPanel.ShowWildcards(wildcards, sign => services.Images.LoadAsync(services.Assets.WildcardImage(sign.Img)), wildcardPicker.IsSelected);
        }

        /// <summary>
        /// Focuses whichever entry panel is visible. With neither visible, focus stays where it is.
        /// </summary>
        private void FocusEntry()
        {
            if (lotteryPanel.Visible)
            {
                lotteryPanel.FocusNumber();
            }
            else if (animalPanel.Visible)
            {
                animalPanel.FocusSelection();
            }
        }

        /// <summary>
        /// Shows the missing-currency message itself and returns null, so callers only need to
        /// return.
        /// </summary>
        private BetMinimums CurrentMinimums()
        {
            if (selectedCurrency == null)
            {
                Alerts.Message(this, "No hay monedas disponibles para esta agencia.", null, DialogIcon.Error);
                return null;
            }

            return BetMinimums.For(session, selectedCurrency);
        }

        /// <summary>
        /// On success only the number box is cleared. The amount stays, so the next number reuses
        /// it.
        /// </summary>
        private void PlayLottery()
        {
            if (TicketLocked())
            {
                return;
            }

            BetMinimums minimums = CurrentMinimums();
            if (minimums == null)
            {
                return;
            }

            SalesValidationError error = ticket.AddLotteryBets(
                raffleBoard.SelectedRaffles,
                lotteryPanel.NumberBox.Text,
                AmountText.Parse(lotteryPanel.AmountBox.Text),
                wildcardPicker.Selected,
                minimums);
            if (error != null)
            {
                ShowValidationError(error);
                return;
            }

            lotteryPanel.NumberBox.Clear();
            ticketPanel.RefreshTicket();
            lotteryPanel.FocusNumber();
        }

        /// <summary>
        /// Takes the first selected product as the animal product. This relies on the animal panel
        /// showing only when Selected[0] is an animal.
        /// </summary>
        private void PlayAnimals()
        {
            if (TicketLocked())
            {
                return;
            }

            BetMinimums minimums = CurrentMinimums();
            Product animalProduct = productSelection.Selected.FirstOrDefault();
            if (minimums == null || animalProduct == null)
            {
                return;
            }

            SalesValidationError error = ticket.AddAnimalBets(
                raffleBoard.SelectedRaffles,
                animalProduct.Modality,
                animalPicker.Selected,
                AmountText.Parse(animalPanel.AmountBox.Text),
                minimums);
            if (error != null)
            {
                ShowValidationError(error);
                return;
            }

            animalPicker.Clear();
            animalPanel.ShowSelection(string.Empty);
            ticketPanel.RefreshTicket();
            animalPanel.FocusSelection();
        }

        // Permuta opens as a dialog for the digits and amount, then plays the
        // permutations through the ordinary number flow.
        private void GeneratePermutation()
        {
            if (TicketLocked())
            {
                return;
            }

            // The digit field is limited to 6 characters. The generated numbers replace whatever
            // was in the number box and are then checked by PlayLottery like typed input.
            string[] fields = Alerts.Prompt(
                this,
                "Generar Permuta",
                new[] { new PromptField("3-6 dígitos", true, 6), new PromptField("Monto", true) },
                "Generar",
                values => PlayGenerators.IsValidPermutationInput(values[0]) ? null : "Ingrese de 3 a 6 dígitos.");
            if (fields == null)
            {
                return;
            }

            lotteryPanel.NumberBox.Text = string.Join(".", PlayGenerators.Permutations(fields[0]));
            lotteryPanel.AmountBox.Text = fields[1];
            PlayLottery();
        }

        // Serie opens as a dialog for the digits and amount, then plays the generated
        // series as one dot-separated bet.
        private void GenerateSeries()
        {
            if (TicketLocked())
            {
                return;
            }

            // The generated series overwrites the number and amount boxes, and PlayLottery then
            // checks and adds it exactly as if it had been typed.
            string[] fields = Alerts.Prompt(
                this,
                "Generar Serie",
                new[] { new PromptField("2 dígitos", true, 2), new PromptField("Monto", true) },
                "Generar",
                values => PlayGenerators.IsValidSeriesInput(values[0]) ? null : "Ingrese 2 dígitos.");
            if (fields == null)
            {
                return;
            }

            lotteryPanel.NumberBox.Text = string.Join(".", PlayGenerators.Series(fields[0]));
            lotteryPanel.AmountBox.Text = fields[1];
            PlayLottery();
        }

        // Terminales opens as a dialog for the amount (0 reuses the triple's amount), then
        // adds the terminal bets to the ticket.
        private void GenerateTerminals()
        {
            if (TicketLocked())
            {
                return;
            }

            string[] fields = Alerts.Prompt(
                this,
                "Generar Terminales",
                new[] { new PromptField("Monto (0 = mismo monto del triple)", true, 0, "0") },
                "Generar");
            if (fields == null)
            {
                return;
            }

            // The lookup delegate resolves a raffle Id against the raffles of the selected
            // products, returning null when none match. The ticket is refreshed whether or not an
            // error was shown.
            SalesValidationError error = ticket.AddTerminals(
                AmountText.Parse(fields[0]),
                raffleId => productSelection.Selected
                    .SelectMany(product => product.Raffles)
                    .FirstOrDefault(raffle => raffle.Id == raffleId));
            if (error != null)
            {
                ShowValidationError(error);
            }

            ticketPanel.RefreshTicket();
        }

        /// <summary>
        /// During processing the request is ignored silently. This is checked first, so no lock
        /// warning appears then.
        /// </summary>
        private void ConfirmClearTicket()
        {
            if (!saleFlow.IsProcessing && !TicketLocked())
            {
                bool confirmed = Alerts.Confirm(
                    this,
                    "¿Limpiar Ticket?",
                    "Se borrarán todas las jugadas actuales.",
                    "Sí, borrar",
                    "Cancelar",
                    Alerts.DangerRed,
                    DialogIcon.Warning);
                if (confirmed)
                {
                    ClearTicket();
                }
            }
        }

        // Amount replacement flow; requires at least one marked line.
        private void ChangeMarkedAmount()
        {
            if (TicketLocked())
            {
                return;
            }

            BetMinimums minimums = CurrentMinimums();
            if (minimums == null)
            {
                return;
            }

            if (!ticket.HasMarkedLines)
            {
                Alerts.Message(this, "¡Atención!", "Selecciona al menos una jugada para cambiar el monto.", DialogIcon.Warning);
                return;
            }

            string[] fields = Alerts.Prompt(
                this,
                "Cambiar Monto",
                new[] { new PromptField("Nuevo monto", true) },
                "Aplicar",
                values => AmountText.Parse(values[0]) < 1 ? "El monto es obligatorio" : null);
            if (fields == null)
            {
                return;
            }

            SalesValidationError error = ticket.ChangeMarkedAmount(AmountText.Parse(fields[0]), minimums);
            if (error != null)
            {
                Alerts.Message(this, error.Title ?? error.Message, error.Title != null ? error.Message : null, DialogIcon.Warning);
            }

            ticketPanel.RefreshTicket();
        }

        /// <summary>
        /// The panel is disabled for the duration of the sale. ClearTicket is handed to the flow as
        /// its clear action. finally re-enables and redraws the panel even if the flow throws, and
        /// the exception still reaches the caller.
        /// </summary>
        private async Task ProcessSaleAsync()
        {
            if (selectedCurrency == null || saleFlow.IsProcessing || isOperationRunning)
            {
                return;
            }

            ticketPanel.SetProcessing(true);
            try
            {
                await saleFlow.ProcessAsync(ticket, session, selectedCurrency, ClearTicket);
            }
            finally
            {
                if (!IsDisposed)
                {
                    ticketPanel.SetProcessing(false);
                    ticketPanel.RefreshTicket();
                }
            }
        }

        // The ticket may not be modified while a sale is unresolved, so a processing
        // error can be retried exactly as displayed.
        private bool TicketLocked()
        {
            // Each caller abandons its edit when this returns true, after the warning has been
            // shown.
            if (!saleFlow.IsTicketLocked)
            {
                return false;
            }

            Alerts.Message(
                this,
                "Ticket bloqueado",
                SaleFlow.TicketLockedMessage,
                DialogIcon.Warning);
            return true;
        }

        // Clears the ticket and resets the wildcard, animal and raffle selections.
        private void ClearTicket()
        {
            // Resets the sale flow first, then empties the ticket and every entry selection.
            // Wildcards are reloaded with force because the picker was cleared even when the
            // wildcard list instance is unchanged.
            saleFlow.Reset();
            ticket.Clear();
            wildcardPicker.Clear();
            animalPicker.Clear();
            lotteryPanel.NumberBox.Clear();
            animalPanel.ShowSelection(string.Empty);
            raffleBoard.ClearSelection();
            rafflePanel.List.RebuildLayout();
            UpdateWildcards(force: true);
            ticketPanel.RefreshTicket();
            FocusEntry();
            AppLog.Info("Ticket cleared");
        }

        /// <summary>
        /// An error with a title gets a heading and body. One without a title shows only its
        /// message and passes QuickMessageMs.
        /// </summary>
        private void ShowValidationError(SalesValidationError error)
        {
            if (error.Title != null)
            {
                Alerts.Message(this, error.Title, error.Message, DialogIcon.Error);
            }
            else
            {
                Alerts.Message(this, error.Message, null, DialogIcon.Error, QuickMessageMs);
            }
        }

        /// <summary>
        /// Operation shortcuts for Alt plus a letter. Bills and sales reports have no entry and are
        /// reached only from the action grid. None of these letters overlaps Alt+P/S/T.
        /// </summary>
        private static readonly Dictionary<Keys, OperationKind> OperationShortcuts = new Dictionary<Keys, OperationKind>
        {
            [Keys.R | Keys.Alt] = OperationKind.Replenish,
            [Keys.B | Keys.Alt] = OperationKind.Delete,
            [Keys.G | Keys.Alt] = OperationKind.Winners,
            [Keys.M | Keys.Alt] = OperationKind.Pay,
            [Keys.J | Keys.Alt] = OperationKind.CloseBox,
            [Keys.U | Keys.Alt] = OperationKind.LastTicket,
            [Keys.L | Keys.Alt] = OperationKind.Results,
            [Keys.N | Keys.Alt] = OperationKind.Tickets,
        };
    }
}
