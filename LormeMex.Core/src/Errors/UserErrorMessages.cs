/*
 * Maps an exception to a Spanish message for the user. Session exceptions supply their own text,
 * and API exceptions are chosen by their Kind. Any other exception gets the generic
 * unexpected-error text.
 */
using System;
using LormeMex.Core.Api;
using LormeMex.Core.Session;

namespace LormeMex.Core.Errors
{
    public static class UserErrorMessages
    {
        private const string UnexpectedMessage =
            "Ocurrió un error inesperado. Si el problema continúa, comuníquese con soporte.";
        private const string NetworkMessage =
            "No se pudo conectar con el servidor. Verifique la conexión a internet e intente de nuevo.";
        private const string TimeoutMessage =
            "El servidor tardó demasiado en responder. Intente de nuevo.";
        private const string ServerErrorMessage =
            "El servidor presentó un error. Intente de nuevo en unos minutos.";
        private const string InvalidResponseMessage =
            "El servidor envió una respuesta inválida. Comuníquese con soporte.";
        private const string TransactionFailedMessage =
            "No se pudo completar la operación.";

        public static string For(Exception exception)
        {
            if (exception is SessionException sessionException)
            {
                return sessionException.UserMessage;
            }
            // Anything that is neither a session nor an API exception, including null, gets the
            // generic message.
            if (!(exception is PriroriaApiException centiException))
            {
                return UnexpectedMessage;
            }
            switch (centiException.Kind)
            {
                case PriroriaErrorKind.Network:
                    return NetworkMessage;
                case PriroriaErrorKind.Timeout:
                    return TimeoutMessage;
                case PriroriaErrorKind.ServerError:
                    return ServerErrorMessage;
                case PriroriaErrorKind.InvalidResponse:
                    return InvalidResponseMessage;
                // Any other kind shows the server's own message when it has one. A null or blank
                // ServerMessage gives "No se pudo completar la operación." instead.
                default:
                    return string.IsNullOrWhiteSpace(centiException.ServerMessage)
                        ? TransactionFailedMessage
                        : centiException.ServerMessage;
            }
        }
    }
}
