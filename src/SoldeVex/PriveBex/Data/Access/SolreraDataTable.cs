/*
 * Applies a batch of row changes to one table: deletes, then updates, then inserts. Each row's
 * keys are matched against FieldStructure so that key columns form the WHERE clause and the other
 * columns are written. Save wraps this in a ReadCommitted transaction on the DatabaseBase's
 * DbInstance and rolls back on any error, while SaveNonCommit writes without starting one.
 * FieldStructure must be set before saving, because Columns reads it, while the three row lists
 * may be null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Data.Access
{
    public class SolreraDataTable
    {
        private readonly IDatabase db;
        private readonly string tableName;

        public SolreraDataTable(IDatabase db, string tableName)
        {
            this.db = db;
            this.tableName = tableName;
        }

        /// <summary>
        /// Each table built this way gets its own DbInstance and so its own connection.
        /// </summary>
        public SolreraDataTable(string tableName) : this(DatabaseFactory.Create(), tableName)
        {
        }

        public List<TableStructure> FieldStructure { get; set; }
        public List<Dictionary<string, object>> NewDataRows { get; set; }
        public List<Dictionary<string, object>> UpdateDataRows { get; set; }
        public List<Dictionary<string, object>> DeleteDataRows { get; set; }

        public void Save()
        {
            // Throws InvalidCastException for any IDatabase other than DatabaseBase. The writes
            // below go through the same DbInstance, which attaches the transaction to each
            // command.
            DbInstance database = ((DatabaseBase)db).Database;
            database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                Write();
                database.CommitTransaction();
            }
            catch
            {
                // Undoes any partial writes, then rethrows the original exception.
                database.RollBackTransaction();
                throw;
            }
            finally
            {
                // Rolls back only if the transaction is still pending, which is a no-op after a
                // commit or rollback, and then closes the connection.
                database.CloseTransaction();
            }
        }

        public void Save(string token, ref string errMessage)
        {
            try
            {
                Save();
            }
            catch (Exception ex)
            {
                // Reports the failure through errMessage instead of throwing; Save has already
                // rolled back by this point.
                errMessage = ex.Message;
            }
        }

        public void SaveNonCommit(string token)
        {
            // Writes under whatever transaction the DbInstance holds; if none is open, each
            // statement opens and closes the connection by itself.
            Write();
        }

        private void Write()
        {
            // Running deletes first means a row deleted and re-inserted in the same save ends up
            // present.
            foreach (Dictionary<string, object> row in DeleteDataRows ?? new List<Dictionary<string, object>>())
            {
                db.DeleteData(tableName, Where(row));
            }
            foreach (Dictionary<string, object> row in UpdateDataRows ?? new List<Dictionary<string, object>>())
            {
                // Non-key columns go into SET and key columns into WHERE, so key values themselves
                // are never changed.
                db.UpdateData(tableName, Fields(row, false), Where(row));
            }
            foreach (Dictionary<string, object> row in NewDataRows ?? new List<Dictionary<string, object>>())
            {
                // Inserts write the non-key columns followed by the key columns.
                db.InsertData(tableName, Fields(row, true));
            }
        }

        private List<WhereClause> Where(Dictionary<string, object> row)
        {
            return Columns(row, true).Select(c => new WhereClause { FieldName = c.Key, Operator = WhereClauseOperator.Equal, TargetValue = c.Value }).ToList();
        }

        private List<SolreraDataField> Fields(Dictionary<string, object> row, bool withKeys)
        {
            return Columns(row, false).Concat(withKeys ? Columns(row, true) : new List<KeyValuePair<string, object>>())
                .Select(c => new SolreraDataField { FieldName = c.Key, FieldDataType = DataType.String, DataValue = c.Value }).ToList();
        }

        private List<KeyValuePair<string, object>> Columns(Dictionary<string, object> row, bool keys)
        {
            List<KeyValuePair<string, object>> columns = new List<KeyValuePair<string, object>>();
            // Only columns listed in FieldStructure are used: row entries outside it are ignored,
            // and structure fields absent from the row are skipped.
            foreach (TableStructure field in FieldStructure.Where(f => f.IsKey == keys))
            {
                // Matching ignores case, so a row key "docno" finds field "DocNo", and the
                // structure's spelling is the one written.
                string key = row.Keys.FirstOrDefault(k => string.Equals(k, field.FieldName, StringComparison.OrdinalIgnoreCase));
                if (key != null)
                {
                    columns.Add(new KeyValuePair<string, object>(field.FieldName, row[key]));
                }
            }
            return columns;
        }
    }
}
