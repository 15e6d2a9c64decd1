/*
 * Typed view of the SolreraDataAccess configuration section, where each property reads and writes
 * the attribute of the same name. Only DatabaseType is required; DbInstance uses it as the
 * provider factory name, and puts the other four values into the connection string.
 */
using System.Configuration;

namespace SoldeVex.PriveBex.Data.Core
{
    public class DataConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("DatabaseType", IsRequired = true)]
        public string DatabaseType
        {
            get { return (string)this["DatabaseType"]; }
            set { this["DatabaseType"] = value; }
        }

        [ConfigurationProperty("Server")]
        public string Server
        {
            get { return (string)this["Server"]; }
            set { this["Server"] = value; }
        }

        [ConfigurationProperty("Database")]
        public string Database
        {
            get { return (string)this["Database"]; }
            set { this["Database"] = value; }
        }

        [ConfigurationProperty("User")]
        public string User
        {
            get { return (string)this["User"]; }
            set { this["User"] = value; }
        }

        [ConfigurationProperty("Password")]
        public string Password
        {
            get { return (string)this["Password"]; }
            set { this["Password"] = value; }
        }
    }
}
