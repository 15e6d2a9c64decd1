/*
 * Column name and key flag from the provider's schema table; IsKey decides which columns
 * SolreraDataTable uses for the WHERE clause.
 */
namespace SoldeVex.PriveBex.Data.Access
{
    public class TableStructure
    {
        public string FieldName { get; set; }
        public bool IsKey { get; set; }
    }
}
