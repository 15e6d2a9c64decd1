/*
 * Builds a new DatabaseBase over a new DbInstance from the SolreraDataAccess section on every
 * call, so no two callers share a connection or transaction.
 */
using System.Configuration;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Data.Access
{
    public static class DatabaseFactory
    {
        public static IDatabase Create()
        {
            DataConfigSection config = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            return new DatabaseBase(new DbInstance(config.DatabaseType, config.Server, config.Database, config.User, config.Password));
        }
    }
}
