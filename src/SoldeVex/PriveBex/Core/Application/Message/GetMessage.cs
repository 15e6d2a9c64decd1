/*
 * Looks up a message by ID and language in PCMEPMESSAGE and fills its {0} placeholder with param.
 * When no row matches, it returns an Error message whose text is param itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Core.Application.Message
{
    public static class GetMessage
    {
        public static SolreraMessage GetMessageWithParam(string messageId, string langId, string param)
        {
            List<WhereClause> where = new List<WhereClause>();
            where.Add(new WhereClause { FieldName = "MessageID", Operator = WhereClauseOperator.Equal, TargetValue = messageId });
            where.Add(new WhereClause { FieldName = "LangId", Operator = WhereClauseOperator.Equal, TargetValue = langId });
            Dictionary<string, object> row = DatabaseFactory.Create().GetData("PCMEPMESSAGE", where).FirstOrDefault();

            SolreraMessage message = new SolreraMessage();
            if (row == null)
            {
                message.type = MessageType.Error;
                message.text = param;
                return message;
            }

            // Parses case-insensitively; a value other than NoMessage, Info or Error throws
            // ArgumentException.
            message.type = (MessageType)Enum.Parse(typeof(MessageType), row["MessageType"].ToString(), true);
            // A stored text "Period {0} is closed" with param "03" becomes "Period 03 is closed";
            // unbalanced braces in the text throw FormatException.
            message.text = string.Format(row["MessageText"].ToString(), param);
            return message;
        }
    }
}
