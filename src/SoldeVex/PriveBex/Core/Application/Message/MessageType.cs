/*
 * Severity of a SolreraMessage, parsed by name from message rows.
 */
namespace SoldeVex.PriveBex.Core.Application.Message
{
    public enum MessageType
    {
        NoMessage,
        Info,
        Error
    }
}
