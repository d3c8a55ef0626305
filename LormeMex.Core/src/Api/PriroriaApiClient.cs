/*
 * Wraps one HttpClient for JSON calls to the back office. GetAsync and both PostAsync overloads go
 * through SendAsync, which serializes the body, adds the Bearer token from the shared accessToken
 * field and sends the request. SendAsync turns transport failures and non-success statuses into
 * PriroriaApiException. The typed overloads then pass the reply text to Read, which parses and
 * converts it and gives empty or malformed bodies their own error kinds. SetAccessToken changes
 * state that every later request reads. ServerDateReceived fires before the status is checked, so
 * failed calls still report the server clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LormeMex.Core.Api
{
    /// <summary>
    /// HTTP client of the back office. Bodies and replies are JSON with PriroriaJson.Settings, and
    /// every failure reaches the caller as a PriroriaApiException of one kind.
    /// </summary>
    public sealed class PriroriaApiClient : IDisposable
    {
        /// <summary>
        /// These properties are tried in this order for the server's error text, and the first that
        /// holds a string wins, so "msg" beats "message" and "error".
        /// </summary>
        private static readonly string[] MessageFields = { "msg", "message", "error" };
        /// <summary>
        /// Built once from the same settings SendAsync uses for bodies, so replies are read with
        /// the rules requests are written with.
        /// </summary>
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(PriroriaJson.Settings);

        private readonly HttpClient httpClient;
        /// <summary>
        /// Read by each SendAsync when it builds its request, so a new token applies only to
        /// requests built after SetAccessToken.
        /// </summary>
        private string accessToken;

        public PriroriaApiClient(Uri baseUri, HttpMessageHandler handler = null)
        {
            // Relative paths resolve under the base only when it ends with a slash.
            var value = baseUri.ToString();
            // A base ending in /api becomes /api/, so the path lotteries resolves to
            // /api/lotteries instead of replacing api. This constructor overload of HttpClient
            // disposes the handler along with the client.
            httpClient = new HttpClient(handler ?? new HttpClientHandler())
            {
                BaseAddress = value.EndsWith("/", StringComparison.Ordinal) ? baseUri : new Uri(value + "/")
            };
        }

        /// <summary>Raised with the Date header of every reply.</summary>
        public event Action<DateTimeOffset> ServerDateReceived;

        /// <summary>Sent as a Bearer token while set; null stops sending it.</summary>
        public void SetAccessToken(string token)
        {
            accessToken = token;
        }

        public async Task<T> GetAsync<T>(
            string path,
            IDictionary<string, string> query = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (query != null && query.Count > 0)
            {
                // Keys and values are escaped and a null value is sent empty, so {a: "x y", b:
                // null} appends "?a=x%20y&b=". Parameters follow the dictionary's enumeration
                // order.
                path += "?" + string.Join("&", query.Select(pair =>
                    Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty)));
            }
            // An empty or JSON null reply ends in an EmptyResult error here rather than a default
            // T.
            return Read<T>(await SendAsync(HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false), path);
        }

        public async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Read<T>(await SendAsync(HttpMethod.Post, path, body, cancellationToken).ConfigureAwait(false), path);
        }

        /// <summary>The reply body, if any, is not read.</summary>
        public Task PostAsync(string path, object body, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Non-success statuses still throw from SendAsync, but the body is ignored, so an
            // empty 200 reply is fine here where the typed overload would raise EmptyResult.
            return SendAsync(HttpMethod.Post, path, body, cancellationToken);
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }

        private async Task<string> SendAsync(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                if (body != null)
                {
                    // Without a body the request carries no content at all, not an empty JSON
                    // object.
                    request.Content = new StringContent(
                        JsonConvert.SerializeObject(body, PriroriaJson.Settings), Encoding.UTF8, "application/json");
                }
                // A null token sends no Authorization header.
                if (accessToken != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }

                HttpResponseMessage response;
                try
                {
                    // Only the two exceptions below are translated. A cancellation the caller
                    // requested passes through as OperationCanceledException, because the filter
                    // skips it.
                    response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // HttpClient reports its own timeout as a cancellation the caller did not ask for.
                    throw new PriroriaApiException(PriroriaErrorKind.Timeout, path + " timed out", exception);
                }
                catch (HttpRequestException exception)
                {
                    throw new PriroriaApiException(PriroriaErrorKind.Network, path + " failed: " + exception.Message, exception);
                }

                using (response)
                {
                    // Handlers run on the thread the await resumed on; because of
                    // ConfigureAwait(false) that need not be the UI thread.
                    if (response.Headers.Date is DateTimeOffset date)
                    {
                        ServerDateReceived?.Invoke(date);
                    }
                    var text = response.Content == null
                        ? string.Empty
                        : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The message carries the path and numeric status, for example
                    // "sales/new_sales answered 422", while the server's own text travels
                    // separately as serverMessage.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new PriroriaApiException(
                            KindOf(response.StatusCode),
                            path + " answered " + (int)response.StatusCode,
                            serverMessage: ServerMessageOf(text));
                    }
                    return text;
                }
            }
        }

        private static T Read<T>(string text, string path)
        {
            JToken token;
            try
            {
                // A blank reply skips parsing, so it reports EmptyResult instead of
                // InvalidResponse.
                token = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
            }
            catch (JsonException exception)
            {
                throw new PriroriaApiException(PriroriaErrorKind.InvalidResponse, path + " answered no JSON", exception);
            }
            // A literal JSON null body counts as nothing, the same as a blank one.
            if (token == null || token.Type == JTokenType.Null)
            {
                throw new PriroriaApiException(PriroriaErrorKind.EmptyResult, path + " answered nothing");
            }
            try
            {
                // Only conversion failures (JSON, argument, format) are wrapped below; any other
                // exception reaches the caller unchanged.
                return token.ToObject<T>(Serializer);
            }
            catch (Exception exception) when (exception is JsonException || exception is ArgumentException || exception is FormatException)
            {
                throw new PriroriaApiException(PriroriaErrorKind.InvalidResponse, path + " answered an unexpected body", exception);
            }
        }

        private static PriroriaErrorKind KindOf(HttpStatusCode status)
        {
            var code = (int)status;
            // Examples: 401 gives Unauthorized, 429 RateLimited, 503 ServerError, and 404, 422 or
            // any other non-success code below 500, including 3xx, gives Rejected.
            if (code == 401) return PriroriaErrorKind.Unauthorized;
            if (code == 429) return PriroriaErrorKind.RateLimited;
            return code >= 500 ? PriroriaErrorKind.ServerError : PriroriaErrorKind.Rejected;
        }

        private static string ServerMessageOf(string text)
        {
            try
            {
                // {"error":"Inactive User."} gives "Inactive User."; {"msg":5,"message":"x"} gives
                // "x", because a non-string value is skipped. Array, plain text or empty bodies
                // yield null.
                return JToken.Parse(text) is JObject body
                    ? MessageFields.Select(field => body[field]).OfType<JValue>()
                        .Select(value => value.Value as string).FirstOrDefault(value => value != null)
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
