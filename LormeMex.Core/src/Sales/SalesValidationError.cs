/*
 * Validation failure returned by SalesTicket methods, whose null result means success; Title is
 * optional.
 */
namespace LormeMex.Core.Sales
{
    public sealed class SalesValidationError
    {
        public SalesValidationError(string message, string? title = null)
        {
            Message = message;
            Title = title;
        }

        public string Message { get; }
        public string? Title { get; }
    }
}
