/*
 * Tests PriroriaApiClient through a handler that records the last request and answers with a fixed
 * response. Each test builds its own client over that handler. The first test checks how requests
 * are built: the base path is kept, the bearer token is sent, the body and query use snake_case
 * and escaping, and the server Date header is reported. The later tests check that each failing
 * status, body or transport exception maps to its error kind, and what text UserErrorMessages
 * shows for each kind.
 */
using System.Net;
using LormeMex.Core.Api;
using LormeMex.Core.Errors;
using LormeMex.Core.Session;
using Xunit;

namespace LormeMex.Tests.Core;

public class PriroriaApiClientTests
{
    /// <summary>
    /// Reads the body inside SendAsync and stores it with the request so assertions can use both
    /// after the call. The answer function picks the response, and a throw from it stands for a
    /// failure in the transport, as the network and timeout test does.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Last;
        public string? LastBody;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Last = request;
            LastBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return answer(request);
        }
    }

    /// <summary>
    /// Has only one property, so a minimum_version key that reads into MinimumVersion shows that
    /// reply names are mapped from snake_case.
    /// </summary>
    private sealed class Reply
    {
        public string MinimumVersion { get; set; } = string.Empty;
    }

    private static HttpResponseMessage Answer(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body) };

    /// <summary>
    /// Every call through this client gets the given status and body. The helper returns the
    /// PriroriaApiException the post must throw, and the test fails if the post returns normally.
    /// </summary>
    private static async Task<PriroriaApiException> Failure(HttpStatusCode status, string body)
    {
        using var client = new PriroriaApiClient(new Uri("http://localhost:3000"), new Handler(_ => Answer(status, body)));
        return await Assert.ThrowsAsync<PriroriaApiException>(() => client.PostAsync<Reply>("api/v1/x", new { }));
    }

    [Fact]
    public async Task SendsSnakeCaseWithTheTokenAndReadsSnakeCaseAndTheServerDate()
    {
        // Set as the response Date header. The client must pass this value to ServerDateReceived.
        var date = new DateTimeOffset(2026, 12, 15, 12, 0, 5, TimeSpan.Zero);
        var handler = new Handler(_ =>
        {
            var response = Answer(HttpStatusCode.OK, "{\"minimum_version\":\"1.2\"}");
            response.Headers.Date = date;
            return response;
        });
        // The base has a path without a trailing slash. The expected URL still keeps /base, which
        // plain Uri combination would drop, so the client joins the paths itself.
        using var client = new PriroriaApiClient(new Uri("http://localhost:3000/base"), handler);
        DateTimeOffset? received = null;
        client.ServerDateReceived += value => received = value;
        client.SetAccessToken("abc");

        // The anonymous member structureId must go out as structure_id in the JSON body.
        var reply = await client.PostAsync<Reply>("api/v1/x", new { structureId = 3 });

        Assert.Equal(("1.2", date), (reply.MinimumVersion, received));
        Assert.Equal("http://localhost:3000/base/api/v1/x", handler.Last!.RequestUri!.ToString());
        Assert.Equal("Bearer abc", handler.Last.Headers.Authorization!.ToString());
        Assert.Equal("{\"structure_id\":3}", handler.LastBody);

        // Clearing the token must remove the Authorization header from later requests, not just
        // blank it.
        client.SetAccessToken(null);
        // The space in "1 2" must arrive as %20. AbsoluteUri is compared because Uri.ToString
        // shows the unescaped form.
        await client.GetAsync<Reply>("api/v1/y", new Dictionary<string, string> { ["ticket_id"] = "1 2" });
        Assert.Null(handler.Last.Headers.Authorization);
        Assert.Equal("http://localhost:3000/base/api/v1/y?ticket_id=1%202", handler.Last.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task EachReplyBecomesItsKindWithTheServerMessage()
    {
        // The server text of a 401 comes from its "error" key.
        var unauthorized = await Failure(HttpStatusCode.Unauthorized, "{\"error\":\"Inactive User.\"}");
        Assert.Equal((PriroriaErrorKind.Unauthorized, "Inactive User."), (unauthorized.Kind, unauthorized.ServerMessage));
        // A 429 is RateLimited even with an empty body. A 502 with an HTML body is ServerError, so
        // error statuses are classified without parsing JSON.
        Assert.Equal(PriroriaErrorKind.RateLimited, (await Failure((HttpStatusCode)429, "")).Kind);
        Assert.Equal(PriroriaErrorKind.ServerError, (await Failure(HttpStatusCode.BadGateway, "<html>")).Kind);
        // Here the server text comes from a "msg" key, so both key names are read.
        var rejected = await Failure(HttpStatusCode.UnprocessableEntity, "{\"msg\":\"Ticket no existe\"}");
        Assert.Equal((PriroriaErrorKind.Rejected, "Ticket no existe"), (rejected.Kind, rejected.ServerMessage));
        // A 204 and a literal JSON null both count as an empty result. A 200 whose body is an
        // array or is not JSON is InvalidResponse.
        Assert.Equal(PriroriaErrorKind.EmptyResult, (await Failure(HttpStatusCode.NoContent, "")).Kind);
        Assert.Equal(PriroriaErrorKind.EmptyResult, (await Failure(HttpStatusCode.OK, "null")).Kind);
        Assert.Equal(PriroriaErrorKind.InvalidResponse, (await Failure(HttpStatusCode.OK, "[1]")).Kind);
        Assert.Equal(PriroriaErrorKind.InvalidResponse, (await Failure(HttpStatusCode.OK, "<html>")).Kind);
    }

    [Fact]
    public async Task ANetworkFailureAndATimeoutHaveTheirKinds()
    {
        // An HttpRequestException becomes Network and a TaskCanceledException becomes Timeout.
        // Both go through the PostAsync overload that reads no reply.
        using var refused = new PriroriaApiClient(new Uri("http://localhost:3000"), new Handler(_ => throw new HttpRequestException("refused")));
        Assert.Equal(PriroriaErrorKind.Network, (await Assert.ThrowsAsync<PriroriaApiException>(() => refused.PostAsync("a", new { }))).Kind);
        using var slow = new PriroriaApiClient(new Uri("http://localhost:3000"), new Handler(_ => throw new TaskCanceledException()));
        Assert.Equal(PriroriaErrorKind.Timeout, (await Assert.ThrowsAsync<PriroriaApiException>(() => slow.PostAsync("a", new { }))).Kind);
    }

    [Fact]
    public void UserErrorMessagesNameTheKindOrShowTheServerText()
    {
        // A session failure shows its own message. Network and ServerError are checked only by the
        // start of their fixed text.
        Assert.Equal("Clave", UserErrorMessages.For(new SessionException(SessionFailureReason.InvalidCredentials, "Clave")));
        Assert.StartsWith("No se pudo conectar", UserErrorMessages.For(new PriroriaApiException(PriroriaErrorKind.Network, "x")));
        Assert.StartsWith("El servidor presentó", UserErrorMessages.For(new PriroriaApiException(PriroriaErrorKind.ServerError, "x", serverMessage: "boom")));
        // A Rejected error shows the server text when it has any. A text of only whitespace falls
        // back to the generic sentence.
        Assert.Equal("Ticket pagado", UserErrorMessages.For(new PriroriaApiException(PriroriaErrorKind.Rejected, "x", serverMessage: "Ticket pagado")));
        Assert.Equal("No se pudo completar la operación.", UserErrorMessages.For(new PriroriaApiException(PriroriaErrorKind.Rejected, "x", serverMessage: " ")));
        // Any exception that is not one of these kinds gets the generic unexpected-error text.
        // Only its opening is asserted.
        Assert.StartsWith("Ocurrió un error inesperado", UserErrorMessages.For(new InvalidOperationException("secret")));
    }
}
