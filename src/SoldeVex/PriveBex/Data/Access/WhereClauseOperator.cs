/*
 * Comparison for WhereClause, written by DatabaseBase as =, <> or >.
 */
namespace SoldeVex.PriveBex.Data.Access
{
    public enum WhereClauseOperator
    {
        Equal,
        NotEqual,
        Greater
    }
}
