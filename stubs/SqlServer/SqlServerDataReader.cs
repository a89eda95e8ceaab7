// Stand-in for SQL Server over MariaDB: a data reader that reads MariaDB's results as SqlClient
// reads SQL Server's. It starts at the first result that has columns; a computed integer that
// MariaDB widens to BIGINT (COUNT(*), n+1, CAST AS SIGNED) comes back as int, while a BIGINT
// column of a table stays long; the schema table names SQL Server's types (nvarchar, int, ...)
// with SQL Server's sizes, and marks keys only under CommandBehavior.KeyInfo.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace SqlServer
{
    public sealed class SqlServerDataReader : DbDataReader
    {
        private sealed class Column
        {
            public string Type;
            public int Size, Precision = 255, Scale = 255;
            public bool Narrow;
        }

        private readonly MySqlDataReader inner;
        private readonly CommandBehavior behavior;
        private Column[] columns;

        internal SqlServerDataReader(MySqlDataReader inner, CommandBehavior behavior)
        {
            this.inner = inner;
            this.behavior = behavior;
            Describe();
        }

        private void Describe()
        {
            ReadOnlyCollection<DbColumn> schema = inner.GetColumnSchema();
            columns = new Column[schema.Count];
            for (int i = 0; i < columns.Length; i++)
                columns[i] = Describe((MySqlDbColumn)schema[i]);
        }

        private static Column Describe(MySqlDbColumn c)
        {
            Column col = new Column { Size = c.ColumnSize ?? 0 };
            switch (c.ProviderType)
            {
                case MySqlDbType.Guid:
                    col.Type = "uniqueidentifier";
                    col.Size = 16;
                    break;
                case MySqlDbType.Bool:
                    col.Type = "bit";
                    col.Size = 1;
                    break;
                case MySqlDbType.Byte: case MySqlDbType.UByte:
                    Numeric(col, "tinyint", 1, 3);
                    break;
                case MySqlDbType.Int16: case MySqlDbType.UInt16:
                    Numeric(col, "smallint", 2, 5);
                    break;
                case MySqlDbType.Int24: case MySqlDbType.Int32: case MySqlDbType.UInt24: case MySqlDbType.UInt32:
                    Numeric(col, "int", 4, 10);
                    break;
                case MySqlDbType.Int64: case MySqlDbType.UInt64:
                    col.Narrow = string.IsNullOrEmpty(c.BaseTableName);
                    if (col.Narrow)
                        Numeric(col, "int", 4, 10);
                    else
                        Numeric(col, "bigint", 8, 19);
                    break;
                case MySqlDbType.Decimal: case MySqlDbType.NewDecimal:
                    Numeric(col, "decimal", 17, c.NumericPrecision ?? 18);
                    col.Scale = c.NumericScale ?? 0;
                    break;
                case MySqlDbType.Double:
                    Numeric(col, "float", 8, 15);
                    break;
                case MySqlDbType.Float:
                    Numeric(col, "real", 4, 7);
                    break;
                case MySqlDbType.DateTime: case MySqlDbType.Timestamp:
                    Numeric(col, "datetime", 8, 23);
                    col.Scale = 3;
                    break;
                case MySqlDbType.Date:
                    col.Type = "date";
                    break;
                case MySqlDbType.String:
                    // Every character column is reported as a Unicode type (nchar, nvarchar,
                    // ntext), while SqlClient reports char, varchar and text for columns declared
                    // that way on SQL Server.
                    col.Type = "nchar";
                    break;
                case MySqlDbType.VarChar: case MySqlDbType.VarString:
                    col.Type = "nvarchar";
                    break;
                case MySqlDbType.TinyText: case MySqlDbType.Text: case MySqlDbType.MediumText: case MySqlDbType.LongText:
                    col.Type = "ntext";
                    col.Size = 1073741823;
                    break;
                case MySqlDbType.TinyBlob: case MySqlDbType.Blob: case MySqlDbType.MediumBlob: case MySqlDbType.LongBlob:
                    col.Type = "image";
                    col.Size = int.MaxValue;
                    break;
                default:
                    // Any other MariaDB type is named by its MySqlDbType name in lower case, so
                    // Time gives "time" and JSON gives "json". These need not be SQL Server type
                    // names, unlike SqlClient, which names SQL Server's own types.
                    col.Type = c.ProviderType.ToString().ToLowerInvariant();
                    break;
            }
            return col;
        }

        private static void Numeric(Column col, string type, int size, int precision)
        {
            col.Type = type;
            col.Size = size;
            col.Precision = precision;
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override int Depth
        {
            get { return inner.Depth; }
        }

        public override int FieldCount
        {
            get { return inner.FieldCount; }
        }

        public override bool HasRows
        {
            get { return inner.HasRows; }
        }

        public override bool IsClosed
        {
            get { return inner.IsClosed; }
        }

        public override int RecordsAffected
        {
            get { return inner.RecordsAffected; }
        }

        public override bool Read()
        {
            return inner.Read();
        }

        public override bool NextResult()
        {
            bool more = inner.NextResult();
            Describe();
            return more;
        }

        public override void Close()
        {
            inner.Close();
        }

        public override DataTable GetSchemaTable()
        {
            // Apart from the columns set below, each row keeps what MySqlConnector reports.
            // ProviderType, for example, holds a MySqlDbType value rather than SqlClient's
            // SqlDbType.
            DataTable table = inner.GetSchemaTable();
            if (table == null)
                return null;
            table.Columns.Add("DataTypeName", typeof(string));
            for (int i = 0; i < table.Rows.Count; i++)
            {
                DataRow row = table.Rows[i];
                Column col = columns[i];
                row["DataTypeName"] = col.Type;
                row["ColumnSize"] = col.Size;
                row["NumericPrecision"] = col.Precision;
                row["NumericScale"] = col.Scale;
                if (col.Narrow)
                    row["DataType"] = typeof(int);
                if ((behavior & CommandBehavior.KeyInfo) == 0)
                {
                    row["IsKey"] = false;
                    row["IsUnique"] = false;
                }
            }
            return table;
        }

        public override string GetDataTypeName(int ordinal)
        {
            return columns[ordinal].Type;
        }

        public override Type GetFieldType(int ordinal)
        {
            return columns[ordinal].Narrow ? typeof(int) : inner.GetFieldType(ordinal);
        }

        public override string GetName(int ordinal)
        {
            return inner.GetName(ordinal);
        }

        public override int GetOrdinal(string name)
        {
            return inner.GetOrdinal(name);
        }

        public override object GetValue(int ordinal)
        {
            object value = inner.GetValue(ordinal);
            if (columns[ordinal].Narrow && value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
                return (int)(long)value;
            return value;
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        public override bool IsDBNull(int ordinal)
        {
            return inner.IsDBNull(ordinal);
        }

        public override bool GetBoolean(int ordinal)
        {
            return inner.GetBoolean(ordinal);
        }

        public override byte GetByte(int ordinal)
        {
            return inner.GetByte(ordinal);
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override char GetChar(int ordinal)
        {
            return inner.GetChar(ordinal);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return inner.GetDateTime(ordinal);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return inner.GetDecimal(ordinal);
        }

        public override double GetDouble(int ordinal)
        {
            return inner.GetDouble(ordinal);
        }

        public override float GetFloat(int ordinal)
        {
            return inner.GetFloat(ordinal);
        }

        public override Guid GetGuid(int ordinal)
        {
            return inner.GetGuid(ordinal);
        }

        public override short GetInt16(int ordinal)
        {
            return inner.GetInt16(ordinal);
        }

        public override int GetInt32(int ordinal)
        {
            return inner.GetInt32(ordinal);
        }

        public override long GetInt64(int ordinal)
        {
            return inner.GetInt64(ordinal);
        }

        public override string GetString(int ordinal)
        {
            return inner.GetString(ordinal);
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this, (behavior & CommandBehavior.CloseConnection) != 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
