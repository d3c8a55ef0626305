/*
 * Turns the server's sign-in and device-check answers into either a result or a SessionException
 * that carries a reason and a Spanish user message, and runs the login sequence on top of them.
 * LoginWorkflow clears the shared client's access token, signs in through AuthService and stores
 * the returned token on the client. It then builds a UserSession, validates the device and loads
 * the lotteries, and clears the token again if anything after sign-in fails. RefreshAsync can be
 * called later with the same session to reapply device settings and reload lotteries.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LormeMex.Core.Api;
using LormeMex.Core.Currencies;
using LormeMex.Core.Device;
using LormeMex.Core.Lotteries;
using LormeMex.Core.Text;
using Newtonsoft.Json;

namespace LormeMex.Core.Session
{
    /// <summary>Sign-in and device validation against the server.</summary>
    public sealed class AuthService
    {
        // Server message for a disabled user.
        private const string InactiveUserServerMessage = "Inactive User.";

        private readonly PriroriaApiClient client;

        public AuthService(PriroriaApiClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Interprets <c>users/sign_in</c>: 401 means bad credentials or an inactive user,
        /// and a successful body carries the access token.
        /// </summary>
        public async Task<SignInResponse> SignInAsync(string email, string password, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                var response = await client.PostAsync<SignInResponse>(
                    "users/sign_in",
                    new { user = new { email = email, password = password } },
                    cancellationToken).ConfigureAwait(false);

                // A successful HTTP answer still counts as bad credentials when Success is false
                // or no token came back. This SessionException is not a PriroriaApiException, so
                // the catch below does not rewrap it.
                if (!response.Success || string.IsNullOrEmpty(response.AccessToken))
                {
                    throw new SessionException(SessionFailureReason.InvalidCredentials, "Correo o clave incorrectos.");
                }
                return response;
            }
            catch (PriroriaApiException ex) when (ex.Kind == PriroriaErrorKind.Unauthorized)
            {
                // Only Unauthorized API errors are caught; other error kinds and other exceptions
                // reach the caller unchanged. A 401 whose server message is "Inactive User." in
                // any letter case means a disabled account, and any other 401 is reported as bad
                // credentials.
                throw IsInactiveUser(ex)
                    ? new SessionException(SessionFailureReason.InactiveUser, "El usuario está inactivo. Comuníquese con el administrador.", ex)
                    : new SessionException(SessionFailureReason.InvalidCredentials, "Correo o clave incorrectos.", ex);
            }
        }

        /// <summary>
        /// Sends the device identity for the session.  An explicit refusal and a 401 both
        /// end as an unauthorized-device failure.
        /// </summary>
        public async Task<DeviceValidationResponse> ValidateDeviceAsync(string deviceId, UserSession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            var payload = new
            {
                uuid = deviceId,
                userId = session.StructureId,
                stationId = session.UserId
            };

            try
            {
                var response = await client.PostAsync<DeviceValidationResponse>(
                    "api/v1/validate_uuid",
                    payload,
                    cancellationToken).ConfigureAwait(false);

                // A refusal inside a successful body has no inner exception, while a 401 below
                // keeps the API exception as inner; both give the same reason and message.
                if (!response.Authorized)
                {
                    throw DeviceNotAuthorized(null);
                }
                return response;
            }
            catch (PriroriaApiException ex) when (ex.Kind == PriroriaErrorKind.Unauthorized)
            {
                throw DeviceNotAuthorized(ex);
            }
        }

        private static bool IsInactiveUser(PriroriaApiException exception)
        {
            return string.Equals(exception.ServerMessage, InactiveUserServerMessage, StringComparison.OrdinalIgnoreCase);
        }

        private static SessionException DeviceNotAuthorized(Exception innerException)
        {
            return new SessionException(
                SessionFailureReason.DeviceNotAuthorized,
                "Está utilizando un dispositivo no autorizado.",
                innerException);
        }
    }

    /// <summary>Response of the device validation endpoint.</summary>
    public sealed class DeviceValidationResponse
    {
        public bool Authorized { get; set; }
        /// <summary>
        /// May hold HTML; UserSession.ApplyDeviceValidation reduces each entry to plain text.
        /// </summary>
        public List<string> Messages { get; set; }

        public bool? SalesParley { get; set; }

        public string PrintMode { get; set; }

        /// <summary>
        /// The server spells the field "currencys"; CurrencyListConverter reads it into Currency
        /// objects.
        /// </summary>
        [JsonProperty("currencys")]
        [JsonConverter(typeof(CurrencyListConverter))]
        public List<Currency> Currencies { get; set; }

        public List<MinimumTicket> StructureMinTickets { get; set; }
        public List<MinimumBet> StructureMinBets { get; set; }
    }

    /// <summary>
    /// Pairs the session with the lottery list loaded during the same login.
    /// </summary>
    public sealed class LoginResult
    {
        public LoginResult(UserSession session, List<Lottery> lotteries)
        {
            Session = session;
            Lotteries = lotteries;
        }

        public UserSession Session { get; }
        public List<Lottery> Lotteries { get; }
    }

    /// <summary>
    /// The whole login turn: sign-in, device validation and the lottery list.  The token
    /// is cleared again when anything after sign-in fails.
    /// </summary>
    public sealed class LoginWorkflow
    {
        private readonly PriroriaApiClient client;
        private readonly AuthService authService;
        private readonly LotteryService lotteryService;
        private readonly DeviceIdProvider deviceIdProvider;

        public LoginWorkflow(
            PriroriaApiClient client,
            AuthService authService,
            LotteryService lotteryService,
            DeviceIdProvider deviceIdProvider)
        {
            this.client = client;
            this.authService = authService;
            this.lotteryService = lotteryService;
            this.deviceIdProvider = deviceIdProvider;
        }

        public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Cleared first so no token from an earlier session stays on the shared client during
            // sign-in; if sign-in throws, no token is left set.
            client.SetAccessToken(null);

            var signIn = await authService.SignInAsync(email, password, cancellationToken).ConfigureAwait(false);
            // Set before RefreshAsync so its device and lottery requests go through the client
            // that now holds this token.
            client.SetAccessToken(signIn.AccessToken);

            var session = UserSession.FromSignIn(email, signIn);
            try
            {
                var lotteries = await RefreshAsync(session, cancellationToken).ConfigureAwait(false);
                return new LoginResult(session, lotteries);
            }
            catch
            {
                // Any failure after sign-in, cancellation included, leaves the client without a
                // token; the original exception is then rethrown.
                client.SetAccessToken(null);
                throw;
            }
        }

        /// <summary>Validates the device and reloads the lotteries.</summary>
        public async Task<List<Lottery>> RefreshAsync(UserSession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            // GetOrCreate supplies this terminal's identifier, sent as uuid.
            var validation = await authService
                .ValidateDeviceAsync(deviceIdProvider.GetOrCreate(), session, cancellationToken)
                .ConfigureAwait(false);
            // The session is updated before lotteries load, so if GetLotteriesAsync throws, the
            // session already holds the new device settings.
            session.ApplyDeviceValidation(validation);
            return await lotteryService.GetLotteriesAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Logout()
        {
            client.SetAccessToken(null);
        }
    }
}
