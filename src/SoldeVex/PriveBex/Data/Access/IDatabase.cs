/*
 * Data operations by table name: reads return rows as column-to-value dictionaries, and writes
 * take SolreraDataField lists plus WhereClause lists joined with AND. SolreraDataTable needs the
 * DatabaseBase implementation to reach its DbInstance.
 */
using System.Collections.Generic;

namespace SoldeVex.PriveBex.Data.Access
{
    public interface IDatabase
    {
        IEnumerable<Dictionary<string, object>> GetData(string tableName, List<WhereClause> where);
        IEnumerable<Dictionary<string, object>> GetData(string tableName, List<string> fields, List<WhereClause> where);
        IEnumerable<TableStructure> GetTableStructure(string tableName);
        IEnumerable<TableKey> GetTableKey(string tableName);
        IEnumerable<Dictionary<string, object>> GetDataDictionaryByQuery(string query, ref string errMessage);
        void InsertData(string tableName, List<SolreraDataField> fields);
        void UpdateData(string tableName, List<SolreraDataField> fields, List<WhereClause> where);
        void DeleteData(string tableName, List<WhereClause> where);
    }
}
