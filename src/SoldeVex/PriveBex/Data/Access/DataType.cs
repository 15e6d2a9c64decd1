/*
 * Field type tag on SolreraDataField; SolreraDataTable sets String on every field.
 */
namespace SoldeVex.PriveBex.Data.Access
{
    public enum DataType
    {
        String,
        Text
    }
}
