/*
 * Fetches the lottery list from the API client and reports an unauthorized response as an expired
 * session.
 */
using System.Threading;
using LormeMex.Core.Api;
using LormeMex.Core.Session;

namespace LormeMex.Core.Lotteries;

public sealed class LotteryService
{
    private readonly PriroriaApiClient client;

    public LotteryService(PriroriaApiClient client) => this.client = client;

    public async Task<List<Lottery>> GetLotteriesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await client.GetAsync<List<Lottery>>("api/v1/lotteries", cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (PriroriaApiException exception) when (exception.Kind == PriroriaErrorKind.Unauthorized)
        {
            // Only Unauthorized errors are caught here; any other API exception propagates
            // unchanged, and the original stays attached as the inner exception.
            throw new SessionException(SessionFailureReason.SessionExpired, "Sesión caducada, por favor vuelva a iniciar sesión.", exception);
        }
    }
}
