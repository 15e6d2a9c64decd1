/*
 * Wraps one DbInstance for callers that want errors as text rather than exceptions. Each call
 * catches any exception, copies its message into errMessage and returns -1 or an empty list
 * instead. Errors only ever set errMessage, so a caller must start with an empty string to detect
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SoldeVex.PriveBex.Data.Core
{
    public class DbAccess
    {
        private readonly DbInstance database;

        public DbAccess(string databaseType, string server, string database, string user, string password)
        {
            this.database = new DbInstance(databaseType, server, database, user, password);
        }

        public int ExecuteNonQuery(DbParameter[] parameters, ref DbParameter[] outParameters, bool isText, string query, ref string errMessage)
        {
            try
            {
                // When isText is false, the command runs as a stored procedure, with query as its
                // name.
                return database.ExecuteNonQuery(query, parameters, isText ? CommandType.Text : CommandType.StoredProcedure);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                // -1 stands for failure; callers should check errMessage rather than the count.
                return -1;
            }
        }

        public IEnumerable<Dictionary<string, object>> ExecuteToDictionary(DbParameter[] parameters, ref DbParameter[] outParameters, string query, ref string errMessage)
        {
            try
            {
                return database.ExecuteQuery(query, parameters);
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                return new List<Dictionary<string, object>>();
            }
        }
    }
}
