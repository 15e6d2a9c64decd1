// Stand-in for Microsoft SQL Server (which can't run here): the ADO.NET provider factory that hosts
// register as "SqlServerStandIn". It runs this project's T-SQL on an SQLite file through Microsoft.Data.Sqlite.
using System.Data.Common;

namespace SqlServerStandIn
{
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new StandInCommand();
        }
    }
}
