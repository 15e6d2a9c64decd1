// Stand-in for Microsoft SQL Server: a connection to the SQLite file <Initial Catalog>.db. Every connection
// to one file shares one SqliteConnection, so the project's separate connections see one another's open
// work and never wait on a lock, as SQL Server's row locks let them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class StandInConnection : DbConnection
    {
        private static readonly Dictionary<string, StandInDatabase> Databases = new Dictionary<string, StandInDatabase>();
        private ConnectionState state = ConnectionState.Closed;

        public override string ConnectionString { get; set; }
        public override string Database
        {
            get
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
                return builder.TryGetValue("Initial Catalog", out object catalog) ? catalog.ToString() : "PriveBex";
            }
        }
        public override string DataSource { get { return Path.GetFullPath(Database + ".db"); } }
        /// <summary>
        /// A fixed text, not the server's version number that SqlConnection reports.
        /// </summary>
        public override string ServerVersion { get { return "SqlServerStandIn"; } }
        public override ConnectionState State { get { return state; } }

        internal StandInDatabase Shared { get; private set; }

        /// <summary>
        /// A second Open on an already open connection just reattaches to the shared database here,
        /// whereas SqlConnection throws InvalidOperationException.
        /// </summary>
        public override void Open()
        {
            lock (Databases)
            {
                if (!Databases.TryGetValue(DataSource, out StandInDatabase database))
                {
                    database = new StandInDatabase(DataSource);
                    Databases[DataSource] = database;
                }
                Shared = database;
            }
            state = ConnectionState.Open;
        }

        /// <summary>
        /// Closing only changes the state, so the shared SQLite connection and any open transaction
        /// stay as they are, whereas SqlConnection rolls back a pending transaction on close.
        /// </summary>
        public override void Close()
        {
            state = ConnectionState.Closed;
        }

        /// <summary>
        /// Switching databases is not supported here, whereas SqlConnection changes the current
        /// database.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The isolation level is only stored, and a second BeginTransaction nests as a savepoint,
        /// whereas SqlConnection applies the level and refuses parallel transactions.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new StandInTransaction(this, isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand { Connection = this };
        }
    }

    internal sealed class StandInDatabase
    {
        public readonly SqliteConnection Connection;
        public readonly List<string> Savepoints = new List<string>();
        private int savepointCount;

        public StandInDatabase(string path)
        {
            Connection = new SqliteConnection("Data Source=" + path);
            Connection.Open();
            Connection.CreateFunction("T_LEFT", (string text, int length) => text == null ? null : text.Substring(0, Math.Min(length, text.Length)));
            Connection.CreateFunction("T_RIGHT", (string text, int length) => text == null ? null : text.Substring(Math.Max(0, text.Length - length)));
            Connection.CreateFunction("T_DATETIME", (string text) => text == null ? null : FormatDate(ParseDate(text)));
            Connection.CreateFunction("T_DATEADD", (string part, int number, string date) => date == null ? null : FormatDate(AddTo(part, number, ParseDate(date))));
            Connection.CreateFunction("YEAR", (string date) => ParseDate(date).Year);
            Connection.CreateFunction("MONTH", (string date) => ParseDate(date).Month);
            Execute("CREATE TABLE IF NOT EXISTS StandInRoutine (Name TEXT PRIMARY KEY COLLATE NOCASE, Kind TEXT, Parameters TEXT, Body TEXT)");
        }

        public string NextSavepoint()
        {
            savepointCount++;
            return "standin_" + savepointCount;
        }

        public void Execute(string sql)
        {
            using (SqliteCommand command = Connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static DateTime ParseDate(string text)
        {
            string[] formats = { "yyyyMMdd", "yyyy-MM-dd HH:mm:ss" };
            return DateTime.ParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        private static string FormatDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static DateTime AddTo(string part, int number, DateTime date)
        {
            switch (part.ToLowerInvariant())
            {
                case "mm":
                    return date.AddMonths(number);
                case "yy":
                    return date.AddYears(number);
                case "dd":
                    return date.AddDays(number);
                default:
                    throw new NotSupportedException("DATEADD part " + part);
            }
        }
    }

    internal sealed class StandInTransaction : DbTransaction
    {
        private readonly StandInConnection connection;
        private readonly IsolationLevel isolationLevel;
        private string savepoint;

        public StandInTransaction(StandInConnection connection, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            this.isolationLevel = isolationLevel;
            StandInDatabase database = connection.Shared;
            savepoint = database.NextSavepoint();
            database.Execute(database.Savepoints.Count == 0 ? "BEGIN" : "SAVEPOINT " + savepoint);
            database.Savepoints.Add(savepoint);
        }

        public override IsolationLevel IsolationLevel { get { return isolationLevel; } }
        protected override DbConnection DbConnection { get { return connection; } }

        public override void Commit()
        {
            End(true);
        }

        public override void Rollback()
        {
            End(false);
        }

        private void End(bool commit)
        {
            StandInDatabase database = connection.Shared;
            int index = database.Savepoints.IndexOf(savepoint);
            if (index < 0)
            {
                throw new InvalidOperationException("The transaction has already ended.");
            }
            if (index == 0)
            {
                database.Execute(commit ? "COMMIT" : "ROLLBACK");
            }
            else
            {
                database.Execute((commit ? "" : "ROLLBACK TO " + savepoint + "; ") + "RELEASE " + savepoint);
            }
            database.Savepoints.RemoveRange(index, database.Savepoints.Count - index);
        }
    }
}
