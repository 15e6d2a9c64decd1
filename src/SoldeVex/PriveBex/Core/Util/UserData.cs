/*
 * Resolves a session token to its user name and language by reading the PCMBSUSERTOKEN row with
 * that token. An unknown token gives null.
 */
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Core.Util
{
    public class UserData
    {
        public string UserName;
        public string LangId;

        public static UserData GetByToken(string token)
        {
            List<WhereClause> where = new List<WhereClause>();
            where.Add(new WhereClause { FieldName = "Token", Operator = WhereClauseOperator.Equal, TargetValue = token });
            Dictionary<string, object> row = DatabaseFactory.Create().GetData("PCMBSUSERTOKEN", where).FirstOrDefault();
            if (row == null)
            {
                return null;
            }
            // A NULL column arrives as DBNull, whose ToString gives an empty string.
            return new UserData { UserName = row["UserName"].ToString(), LangId = row["LangId"].ToString() };
        }
    }
}
