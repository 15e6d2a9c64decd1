/*
 * Name of one key column, as returned by GetTableKey.
 */
namespace SoldeVex.PriveBex.Data.Access
{
    public class TableKey
    {
        public string FieldName { get; set; }
    }
}
