/*
 * Outcome of a call, passed by ref and filled with a severity and a text.
 */
namespace SoldeVex.PriveBex.Core.Application.Message
{
    public class SolreraMessage
    {
        public MessageType type;
        public string text;
    }
}
