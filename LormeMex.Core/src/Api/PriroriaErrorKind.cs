namespace LormeMex.Core.Api
{
    /// <summary>
    /// Why a call to the back office failed.
    /// </summary>
    public enum PriroriaErrorKind
    {
        Network,
        Timeout,
        Unauthorized,
        RateLimited,
        ServerError,
        Rejected,
        EmptyResult,
        InvalidResponse
    }
}
