using System;

namespace LormeMex.Core.Api
{
    /// <summary>
    /// The one exception of the back office client. ServerMessage is the reply's own text, when
    /// it has one.
    /// </summary>
    public sealed class PriroriaApiException : Exception
    {
        public PriroriaApiException(
            PriroriaErrorKind kind,
            string message,
            Exception innerException = null,
            string serverMessage = null)
            : base(message, innerException)
        {
            Kind = kind;
            ServerMessage = serverMessage;
        }

        public PriroriaErrorKind Kind { get; }
        public string ServerMessage { get; }
    }
}
