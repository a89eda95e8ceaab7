// Stand-in for SQL Server over MariaDB: a connection and its transaction. It takes a SqlClient
// connection string (Data Source=host[,port];Initial Catalog=db;User ID=..;Password=..), opens
// MariaDB through MySqlConnector with sql_mode=MSSQL, and plays a server where the installer has
// made the database: a database that does not exist yet is created on the first open.
using System;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace SqlServer
{
    public sealed class SqlServerConnection : DbConnection
    {
        private readonly MySqlConnection inner = new MySqlConnection();
        private string connectionString = "";

        internal MySqlConnection Inner
        {
            get { return inner; }
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            // The string comes back just as it was set, password included, even after Open;
            // SqlClient instead drops the password once the connection has opened, unless Persist
            // Security Info is true.
            set
            {
                connectionString = value ?? "";
                inner.ConnectionString = Translate(connectionString);
            }
        }

        public override string Database
        {
            get { return inner.Database; }
        }

        public override string DataSource
        {
            get { return inner.DataSource; }
        }

        public override string ServerVersion
        {
            // This reports MariaDB's own version string, not a SQL Server version.
            get { return inner.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return inner.State; }
        }

        protected override DbProviderFactory DbProviderFactory
        {
            get { return SqlServerClientFactory.Instance; }
        }

        public override void Open()
        {
            try
            {
                inner.Open();
            }
            catch (MySqlException e) when (e.Number == 1049)
            {
                // SqlClient throws a SqlException when the database is missing, but here MariaDB's
                // error 1049 (unknown database) leads to the database being created and opened
                // again.
                CreateDatabase();
                inner.Open();
            }
            using (MySqlCommand cmd = inner.CreateCommand())
            {
                cmd.CommandText = "SET sql_mode = 'MSSQL'";
                cmd.ExecuteNonQuery();
            }
        }

        public override void Close()
        {
            inner.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            inner.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlServerTransaction(this, inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlServerCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }

        private void CreateDatabase()
        {
            MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder(inner.ConnectionString);
            string name = b.Database;
            b.Database = "";
            using (MySqlConnection server = new MySqlConnection(b.ConnectionString))
            {
                server.Open();
                using (MySqlCommand cmd = server.CreateCommand())
                {
                    cmd.CommandText = "CREATE DATABASE IF NOT EXISTS `" + name.Replace("`", "``") + "` CHARACTER SET utf8mb4";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // SqlClient keys -> MySqlConnector's; other keys are left out.
        private static string Translate(string sqlServer)
        {
            DbConnectionStringBuilder source = new DbConnectionStringBuilder { ConnectionString = sqlServer };
            MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder
            {
                CharacterSet = "utf8mb4",
                AllowUserVariables = true,
                ConvertZeroDateTime = true
            };
            foreach (string key in source.Keys)
            {
                string value = Convert.ToString(source[key]);
                switch (key.Replace(" ", "").ToLowerInvariant())
                {
                    case "datasource": case "server": case "address": case "addr": case "networkaddress":
                        // An instance name (host\name) is kept as part of the host name, while
                        // SqlClient would look up the named instance.
                        string[] hostPort = value.Split(',');
                        b.Server = hostPort[0].Trim();
                        if (hostPort.Length > 1)
                            b.Port = uint.Parse(hostPort[1].Trim());
                        break;
                    case "initialcatalog": case "database":
                        b.Database = value;
                        break;
                    case "userid": case "uid": case "user":
                        b.UserID = value;
                        break;
                    case "password": case "pwd":
                        b.Password = value;
                        break;
                }
            }
            return b.ConnectionString;
        }
    }

    public sealed class SqlServerTransaction : DbTransaction
    {
        private readonly SqlServerConnection connection;
        private readonly MySqlTransaction inner;

        internal SqlServerTransaction(SqlServerConnection connection, MySqlTransaction inner)
        {
            this.connection = connection;
            this.inner = inner;
        }

        internal MySqlTransaction Inner
        {
            get { return inner; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return inner.IsolationLevel; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
        }

        public override void Commit()
        {
            inner.Commit();
        }

        public override void Rollback()
        {
            inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
