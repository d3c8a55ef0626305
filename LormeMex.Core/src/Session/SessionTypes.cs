/*
 * Holds the signed-in user's identity, the settings the server sends at sign-in and at device
 * validation, and the failure type the session code throws. A UserSession is only created from a
 * SignInResponse. Each later device validation overlays print mode, currencies and minimums,
 * replaces the alerts and sets the parley flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeMex.Core.Currencies;
using LormeMex.Core.Text;
using Newtonsoft.Json;

namespace LormeMex.Core.Session
{
    /// <summary>One logged-in user on one terminal.</summary>
    public sealed class UserSession
    {
        /// <summary>
        /// Print mode used until the server sends a non-blank one.
        /// </summary>
        public const string DefaultPrintMode = "modulo_impresion";

        private UserSession(string email, int userId, int structureId, string structureName, string fatherName)
        {
            Email = email;
            UserId = userId;
            StructureId = structureId;
            StructureName = structureName;
            FatherName = fatherName;
        }

        public string Email { get; }
        public int UserId { get; }
        public int StructureId { get; }
        public string StructureName { get; }
        public string FatherName { get; }

        public string PrintMode { get; private set; } = DefaultPrintMode;
        public bool SalesParley { get; private set; }
        /// <summary>
        /// The lists start empty rather than null, so callers can enumerate them before any server
        /// data is applied.
        /// </summary>
        public IReadOnlyList<Currency> Currencies { get; private set; } = new List<Currency>();
        public IReadOnlyList<MinimumTicket> MinimumTickets { get; private set; } = new List<MinimumTicket>();
        public IReadOnlyList<MinimumBet> MinimumBets { get; private set; } = new List<MinimumBet>();
        public IReadOnlyList<string> Alerts { get; private set; } = new List<string>();

        public static UserSession FromSignIn(string email, SignInResponse signIn)
        {
            // The server's email wins; the address typed at login is used only when the response
            // omits it.
            var session = new UserSession(signIn.Email ?? email, signIn.Id, signIn.StructureId, signIn.Name, signIn.FatherName);
            session.ApplySettings(signIn.PrintMode, signIn.Currencies, signIn.StructureMinTickets, signIn.StructureMinBets);
            return session;
        }

        public void ApplyDeviceValidation(DeviceValidationResponse validation)
        {
            ApplySettings(validation.PrintMode, validation.Currencies, validation.StructureMinTickets, validation.StructureMinBets);
            // Unlike the settings above, this flag is always overwritten, so a missing value turns
            // it off instead of keeping the earlier value.
            SalesParley = validation.SalesParley ?? false;
            // Only the plain text of each non-empty message is kept.
            Alerts = (validation.Messages ?? new List<string>())
                .Select(HtmlText.ToPlainText)
                .Where(alert => alert.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Each setting is replaced only when the server sent something. A blank print mode or a
        /// null or empty list leaves the sign-in or default value in place, so a device validation
        /// without currencies keeps the ones from sign-in.
        /// </summary>
        private void ApplySettings(
            string printMode,
            List<Currency> currencies,
            List<MinimumTicket> minimumTickets,
            List<MinimumBet> minimumBets)
        {
            if (!string.IsNullOrWhiteSpace(printMode))
            {
                PrintMode = printMode;
            }
            if (currencies != null && currencies.Count > 0)
            {
                // Currencies are stored in CurrencyOrdering order, not in the order the server
                // sent them.
                Currencies = CurrencyOrdering.Sort(currencies);
            }
            if (minimumTickets != null && minimumTickets.Count > 0)
            {
                MinimumTickets = minimumTickets;
            }
            if (minimumBets != null && minimumBets.Count > 0)
            {
                MinimumBets = minimumBets;
            }
        }
    }

    public enum SessionFailureReason
    {
        InvalidCredentials,
        InactiveUser,
        DeviceNotAuthorized,
        SessionExpired
    }

    /// <summary>
    /// Message holds the reason name for logs, for example "Session failure: InactiveUser", while
    /// UserMessage holds the Spanish text meant for the user.
    /// </summary>
    public sealed class SessionException : Exception
    {
        public SessionException(
            SessionFailureReason reason,
            string userMessage,
            Exception innerException = null)
            : base(string.Format("Session failure: {0}", reason), innerException)
        {
            Reason = reason;
            UserMessage = userMessage;
        }

        public SessionFailureReason Reason { get; }
        public string UserMessage { get; }
    }

    /// <summary>Body of a successful <c>users/sign_in</c>.</summary>
    public sealed class SignInResponse
    {
        public bool Success { get; set; }
        public string AccessToken { get; set; }
        public string Email { get; set; }
        public int Id { get; set; }
        public int StructureId { get; set; }
        public string FatherName { get; set; }
        public string Name { get; set; }
        public string PrintMode { get; set; }

        [JsonProperty("currencys")]
        [JsonConverter(typeof(CurrencyListConverter))]
        public List<Currency> Currencies { get; set; }

        public List<MinimumTicket> StructureMinTickets { get; set; }
        public List<MinimumBet> StructureMinBets { get; set; }
    }
}
