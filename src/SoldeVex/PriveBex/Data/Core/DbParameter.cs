/*
 * Provider-neutral name and value pair; DbInstance copies it into a parameter of the active
 * provider.
 */
namespace SoldeVex.PriveBex.Data.Core
{
    public class DbParameter
    {
        public DbParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }
}
