/*
 * Owns one ADO.NET connection from the provider factory named by databaseType, plus at most one
 * pending transaction. Run is the single path for commands: it opens the connection only if it is
 * closed and closes it again afterwards, so between BeginTransaction and CloseTransaction the
 * connection stays open and every command is enlisted. Results are read fully before any close. A
 * transaction follows the order BeginTransaction, then the commands, then CommitTransaction or
 * RollBackTransaction, then CloseTransaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace SoldeVex.PriveBex.Data.Core
{
    public class DbInstance
    {
        private readonly DbConnection connection;
        private DbTransaction transaction;

        static DbInstance()
        {
            // Runs once, before the first instance, so "System.Data.SqlClient" resolves on .NET
            // Core, where no factory is registered by default.
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlClientFactory.Instance);
        }

        public DbInstance(string databaseType, string server, string database, string user, string password)
        {
            // GetFactory throws ArgumentException for a name that has not been registered.
            connection = DbProviderFactories.GetFactory(databaseType).CreateConnection();
            // Values go in as given, so server "srv" and database "Fin" give "Data
            // Source=srv;Initial Catalog=Fin;...".
            connection.ConnectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", server, database, user, password);
        }

        public void BeginTransaction(IsolationLevel isolationLevel)
        {
            if (connection.State != ConnectionState.Open)
            {
                // The connection stays open from here until CloseTransaction, which is what lets
                // Run skip its own open and close.
                connection.Open();
            }
            transaction = connection.BeginTransaction(isolationLevel);
        }

        public void CommitTransaction()
        {
            if (transaction == null)
            {
                return;
            }
            transaction.Commit();
            // Clearing the field makes a later RollBackTransaction or CloseTransaction a no-op, so
            // committed work is never rolled back.
            transaction = null;
        }

        public void RollBackTransaction()
        {
            if (transaction == null)
            {
                return;
            }
            transaction.Rollback();
            transaction = null;
        }

        public void CloseTransaction()
        {
            // Rolls back first if the transaction is still pending, then closes the connection.
            RollBackTransaction();
            connection.Close();
        }

        public List<Dictionary<string, object>> ExecuteQuery(string query, IEnumerable<DbParameter> parameters)
        {
            return Run(query, parameters, CommandType.Text, command =>
            {
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // NULL is stored as DBNull.Value rather than null; if two result
                            // columns share a name, the later one overwrites the earlier.
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
                return rows;
            });
        }

        public int ExecuteNonQuery(string query, IEnumerable<DbParameter> parameters, CommandType commandType)
        {
            return Run(query, parameters, commandType, command => command.ExecuteNonQuery());
        }

        public DataTable GetSchemaTable(string tableName)
        {
            // TOP 0 returns no rows, only the column layout, and KeyInfo asks the provider to fill
            // in IsKey.
            return Run("SELECT TOP 0 * FROM [" + tableName + "]", new DbParameter[0], CommandType.Text, command =>
            {
                using (DbDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    return reader.GetSchemaTable();
                }
            });
        }

        private T Run<T>(string query, IEnumerable<DbParameter> parameters, CommandType commandType, Func<DbCommand, T> action)
        {
            // Inside a transaction the connection is already open, so ownConnection is false and
            // the connection is left open after the command.
            bool ownConnection = connection.State != ConnectionState.Open;
            if (ownConnection)
            {
                connection.Open();
            }
            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.CommandType = commandType;
                    // Stays null when no transaction has begun.
                    command.Transaction = transaction;
                    foreach (DbParameter parameter in parameters)
                    {
                        System.Data.Common.DbParameter dbParameter = command.CreateParameter();
                        dbParameter.ParameterName = parameter.Name;
                        // ADO.NET treats a null Value as a parameter that was not supplied, so C#
                        // null is sent as DBNull to mean SQL NULL.
                        dbParameter.Value = parameter.Value ?? DBNull.Value;
                        command.Parameters.Add(dbParameter);
                    }
                    // The action must read everything it needs here, because the command is
                    // disposed and the connection may be closed right after.
                    return action(command);
                }
            }
            finally
            {
                if (ownConnection)
                {
                    connection.Close();
                }
            }
        }
    }
}
