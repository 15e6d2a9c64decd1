/*
 * Holds one string key with an untyped value, both settable.
 */
namespace SoldeVex.PriveBex.Service.Data.Contract.DataDictionary
{
    public class VDataCollection
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }
}
