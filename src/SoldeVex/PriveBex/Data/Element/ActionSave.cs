/*
 * Lists the save actions; the tests pass Create to SaveDocument.
 */
namespace SoldeVex.PriveBex.Data.Element
{
    public enum ActionSave
    {
        Create,
        Edit,
        Remove
    }
}
