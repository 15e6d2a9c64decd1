/*
 * One column name and value to write; DatabaseBase uses only FieldName and DataValue.
 */
namespace SoldeVex.PriveBex.Data.Access
{
    public class SolreraDataField
    {
        public string FieldName { get; set; }
        public DataType FieldDataType { get; set; }
        public object DataValue { get; set; }
    }
}
