/*
 * Implements IDatabase on one DbInstance by building SQL text from table and column names, each
 * wrapped in square brackets, while every value goes in as a numbered parameter @p0, @p1 and so
 * on. Key information comes from the provider's schema table, and GetTableKey filters
 * GetTableStructure. Every command goes through DbInstance, which enlists it in that instance's
 * current transaction if one is open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Data.Access
{
    public class DatabaseBase : IDatabase
    {
        public DatabaseBase(DbInstance database)
        {
            Database = database;
        }

        public DbInstance Database { get; }

        public bool EnableTransaction { get; set; }

        public IEnumerable<Dictionary<string, object>> GetData(string tableName, List<WhereClause> where)
        {
            // "*" selects every column.
            return GetData(tableName, new List<string> { "*" }, where);
        }

        public IEnumerable<Dictionary<string, object>> GetData(string tableName, List<string> fields, List<WhereClause> where)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            // For example, a single Token condition gives "SELECT * FROM [PCMBSUSERTOKEN] WHERE
            // [Token] = @p0"; the field list is joined without brackets.
            string query = "SELECT " + string.Join(", ", fields) + " FROM [" + tableName + "]" + Where(where, parameters);
            // ExecuteQuery reads all rows into a list, so the result stays usable after the
            // connection closes.
            return Database.ExecuteQuery(query, parameters);
        }

        public IEnumerable<TableStructure> GetTableStructure(string tableName)
        {
            return Database.GetSchemaTable(tableName).Rows.Cast<DataRow>()
                .Select(r => new TableStructure { FieldName = r["ColumnName"].ToString(), IsKey = r["IsKey"] is bool && (bool)r["IsKey"] })
                .ToList();
        }

        public IEnumerable<TableKey> GetTableKey(string tableName)
        {
            return GetTableStructure(tableName).Where(s => s.IsKey).Select(s => new TableKey { FieldName = s.FieldName }).ToList();
        }

        /// <summary>
        /// Runs the query text as given, with no parameters. Unlike GetData, it catches failures,
        /// puts the message into errMessage and returns an empty list.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> GetDataDictionaryByQuery(string query, ref string errMessage)
        {
            try
            {
                return Database.ExecuteQuery(query, new DbParameter[0]);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                return new List<Dictionary<string, object>>();
            }
        }

        public void InsertData(string tableName, List<SolreraDataField> fields)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            List<string> names = new List<string>();
            foreach (SolreraDataField field in fields)
            {
                names.Add("[" + field.FieldName + "]");
                // Each name comes from the count before the add, so names and positions line up:
                // fields A and B give "INSERT INTO [T] ([A], [B]) VALUES (@p0, @p1)".
                parameters.Add(new DbParameter("@p" + parameters.Count, field.DataValue));
            }
            string query = "INSERT INTO [" + tableName + "] (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", parameters.Select(p => p.Name)) + ")";
            Database.ExecuteNonQuery(query, parameters, CommandType.Text);
        }

        public void UpdateData(string tableName, List<SolreraDataField> fields, List<WhereClause> where)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            List<string> sets = new List<string>();
            foreach (SolreraDataField field in fields)
            {
                sets.Add("[" + field.FieldName + "] = @p" + parameters.Count);
                parameters.Add(new DbParameter("@p" + parameters.Count, field.DataValue));
            }
            // Where continues numbering from the SET parameters, so names never clash: "SET [A] =
            // @p0, [B] = @p1 WHERE [K] = @p2".
            string query = "UPDATE [" + tableName + "] SET " + string.Join(", ", sets) + Where(where, parameters);
            Database.ExecuteNonQuery(query, parameters, CommandType.Text);
        }

        public void DeleteData(string tableName, List<WhereClause> where)
        {
            List<DbParameter> parameters = new List<DbParameter>();
            // With a null or empty where list there is no WHERE clause, so every row of the table
            // is deleted.
            Database.ExecuteNonQuery("DELETE FROM [" + tableName + "]" + Where(where, parameters), parameters, CommandType.Text);
        }

        private static string Where(List<WhereClause> where, List<DbParameter> parameters)
        {
            // A null or empty list adds no WHERE clause at all.
            if (where == null || where.Count == 0)
            {
                return string.Empty;
            }
            List<string> conditions = new List<string>();
            foreach (WhereClause clause in where)
            {
                // NotEqual maps to <>, Greater to >, and any other value to =.
                string op = clause.Operator == WhereClauseOperator.NotEqual ? "<>" : clause.Operator == WhereClauseOperator.Greater ? ">" : "=";
                // Conditions are joined with AND; a null TargetValue is sent as DBNull, and "=
                // NULL" matches no row in SQL.
                conditions.Add("[" + clause.FieldName + "] " + op + " @p" + parameters.Count);
                parameters.Add(new DbParameter("@p" + parameters.Count, clause.TargetValue));
            }
            return " WHERE " + string.Join(" AND ", conditions);
        }
    }
}
