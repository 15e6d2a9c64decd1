/*
 * One condition of field, operator and value; the value is always passed as a parameter.
 */
namespace SoldeVex.PriveBex.Data.Access
{
    public class WhereClause
    {
        public string FieldName { get; set; }
        public WhereClauseOperator Operator { get; set; }
        public object TargetValue { get; set; }
    }
}
