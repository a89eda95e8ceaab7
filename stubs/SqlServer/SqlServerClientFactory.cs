// Stand-in for SQL Server over MariaDB: the ADO.NET provider factory that the DAL takes by its
// invariant name ("SqlServer.StandIn"). Its connections speak to MariaDB through MySqlConnector,
// rewriting each T-SQL batch on the way (TSqlRewriter).
using System.Data.Common;
using MySqlConnector;

namespace SqlServer
{
    public sealed class SqlServerClientFactory : DbProviderFactory
    {
        public static readonly SqlServerClientFactory Instance = new SqlServerClientFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlServerConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlServerCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new MySqlParameter();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new SqlServerDataAdapter();
        }
    }

    /// <summary>Fills DataSets through the stand-in's commands.</summary>
    public sealed class SqlServerDataAdapter : DbDataAdapter
    {
    }
}
