// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which does not run here: the
// connection, command, reader, transaction and engine that LINQ to SQL uses in its SQL CE mode,
// handing the work on to SQLite through Mono.Data.Sqlite. The few statements of the SQL CE dialect
// that SQLite refuses are rewritten before they are handed on.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get { return TryGetValue("Data Source", out var value) ? (string)value : null; }
            set { this["Data Source"] = value; }
        }

        public bool PersistSecurityInfo
        {
            get { return TryGetValue("Persist Security Info", out var value) && Convert.ToBoolean(value); }
            set { this["Persist Security Info"] = value; }
        }

        /// <summary>Kept in the string; SQLite has no such mode.</summary>
        public string FileMode
        {
            get { return TryGetValue("File Mode", out var value) ? (string)value : null; }
            set { this["File Mode"] = value; }
        }

        /// <summary>Kept in the string; SQLite writes each transaction through.</summary>
        public int FlushInterval
        {
            get { return TryGetValue("Flush Interval", out var value) ? Convert.ToInt32(value) : 0; }
            set { this["Flush Interval"] = value; }
        }
    }

    /// <summary>Creates the database file, as LINQ to SQL's CreateDatabase asks it by name.</summary>
    public sealed class SqlCeEngine
    {
        private readonly string dataSource;

        public SqlCeEngine(string connectionString)
        {
            dataSource = new SqlCeConnectionStringBuilder { ConnectionString = connectionString }.DataSource;
        }

        public void CreateDatabase()
        {
            SqliteConnection.CreateFile(dataSource);
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString;
        private string dataSource;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner { get; private set; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value;
                dataSource = new SqlCeConnectionStringBuilder { ConnectionString = value }.DataSource;
                Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dataSource }.ToString());
            }
        }

        public override string Database => dataSource;
        public override string DataSource => dataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("A SQL Server Compact file is one database");
        }

        public override void Open()
        {
            Inner.Open();
        }

        public override void Close()
        {
            Inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            var level = isolationLevel == IsolationLevel.ReadCommitted ? isolationLevel : IsolationLevel.Serializable;
            return new SqlCeTransaction(this, Inner.BeginTransaction(level));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        protected override DbConnection DbConnection => connection;

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"^\s*SELECT TOP \(([^)]+)\)(.*)$", RegexOptions.Singleline);
        private static readonly Regex AddForeignKey = new Regex(@"^\s*ALTER TABLE .* ADD CONSTRAINT .* FOREIGN KEY", RegexOptions.Singleline);
        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        public override string CommandText { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (SqlCeConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set
            {
                transaction = (SqlCeTransaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        public override void Cancel()
        {
            inner.Cancel();
        }

        /// <summary>
        /// Does nothing in this stub, unlike SQL Server Compact, whose SqlCeCommand.Prepare creates
        /// a compiled version of the command before it runs.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            // SQLite cannot add a foreign key to an existing table; the key is left out.
            if (AddForeignKey.IsMatch(CommandText))
                return 0;
            inner.CommandText = ToSqlite(CommandText);
            return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            inner.CommandText = ToSqlite(CommandText);
            return inner.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            inner.CommandText = ToSqlite(CommandText);
            return new SqlCeDataReader(inner.ExecuteReader(behavior));
        }

        /// <summary>Rewrites the statement forms of the SQL CE dialect that SQLite refuses.</summary>
        private static string ToSqlite(string sql)
        {
            var top = Top.Match(sql);
            if (top.Success)
                sql = "SELECT" + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
            return sql
                .Replace("Int NOT NULL IDENTITY", "INTEGER NOT NULL")
                .Replace("SELECT CONVERT(Int,@@IDENTITY)", "SELECT last_insert_rowid()");
        }
    }

    /// <summary>LINQ to SQL's materializer reads rows through this type, by name.</summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            this.inner = inner;
        }

        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;

        public override void Close()
        {
            inner.Close();
        }

        public override DataTable GetSchemaTable()
        {
            return inner.GetSchemaTable();
        }

        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
    }
}
