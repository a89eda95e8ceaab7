// Stand-in for SQL Server over MariaDB: a command. Its T-SQL text is rewritten (TSqlRewriter) when
// it runs; parameters are MySqlConnector's (@name); errors come up as MySqlException, a DbException.
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace SqlServer
{
    public sealed class SqlServerCommand : DbCommand
    {
        private readonly MySqlCommand inner = new MySqlCommand();
        private SqlServerConnection connection;
        private SqlServerTransaction transaction;

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return inner.CommandType; }
            set { inner.CommandType = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return inner.UpdatedRowSource; }
            set { inner.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SqlServerConnection)value; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = (SqlServerTransaction)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return inner.Parameters; }
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        // SqlClient prepares on its own; MySqlConnector's Prepare would not take a batch.
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new MySqlParameter();
        }

        // A batch of comments alone does nothing, as on SQL Server.
        public override int ExecuteNonQuery()
        {
            MySqlCommand command = Ready();
            return command.CommandText.Trim().Length == 0 ? -1 : command.ExecuteNonQuery();
        }

        // The first column of the first row of the first result, read as SqlClient reads it.
        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlServerDataReader(Ready().ExecuteReader(behavior), behavior);
        }

        private MySqlCommand Ready()
        {
            inner.CommandText = CommandType == CommandType.Text ? TSqlRewriter.Rewrite(CommandText ?? "") : CommandText;
            inner.Connection = connection == null ? null : connection.Inner;
            inner.Transaction = transaction == null ? null : transaction.Inner;
            return inner;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
