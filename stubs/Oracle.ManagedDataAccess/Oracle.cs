// Stand-in for Oracle's managed client (Oracle.ManagedDataAccess), which is not served for .NET Framework,
// with only the members the connector calls. It hands the SQL on to PostgreSQL through Npgsql: host, port,
// service_name (the database), User ID and Password come from the Oracle connection string.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Blob = 102
    }

    public class OracleConnection : DbConnection
    {
        internal readonly NpgsqlConnection Npgsql;

        public OracleConnection(string connectionString)
        {
            // Only host, port, service_name, User ID and Password are read from the string, and
            // any other key is dropped, unlike Oracle's client, which honours the full connection
            // string.
            string Part(string name) => Regex.Match(connectionString, name + @"\s*=\s*([^);]*)", RegexOptions.IgnoreCase).Groups[1].Value.Trim();

            Npgsql = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = Part(@"\(host"),
                Port = int.Parse(Part(@"\(port")),
                Database = Part(@"\(service_name"),
                Username = Part("User ID"),
                Password = Part("Password")
            }.ConnectionString);
        }

        /// <summary>
        /// Gives back the PostgreSQL string built in the constructor rather than the Oracle string
        /// passed in, unlike OracleConnection.
        /// </summary>
        public override string ConnectionString { get => Npgsql.ConnectionString; set => Npgsql.ConnectionString = value; }
        public override string Database => Npgsql.Database;
        public override string DataSource => Npgsql.DataSource;
        public override string ServerVersion => Npgsql.ServerVersion;
        public override ConnectionState State => Npgsql.State;
        public override void ChangeDatabase(string databaseName) => Npgsql.ChangeDatabase(databaseName);
        public override void Open() => Npgsql.Open();
        public override void Close() => Npgsql.Close();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Npgsql.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => new OracleCommand { Connection = this };
    }

    public class OracleCommand : DbCommand
    {
        private readonly NpgsqlCommand npgsql = new NpgsqlCommand();
        private OracleConnection connection;

        public override string CommandText { get => npgsql.CommandText; set => npgsql.CommandText = value; }
        public override int CommandTimeout { get => npgsql.CommandTimeout; set => npgsql.CommandTimeout = value; }
        public override CommandType CommandType { get => npgsql.CommandType; set => npgsql.CommandType = value; }
        public override UpdateRowSource UpdatedRowSource { get => npgsql.UpdatedRowSource; set => npgsql.UpdatedRowSource = value; }
        public override bool DesignTimeVisible { get => npgsql.DesignTimeVisible; set => npgsql.DesignTimeVisible = value; }
        protected override DbParameterCollection DbParameterCollection => npgsql.Parameters;
        protected override DbTransaction DbTransaction { get => npgsql.Transaction; set => npgsql.Transaction = (NpgsqlTransaction)value; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set { connection = (OracleConnection)value; npgsql.Connection = connection?.Npgsql; }
        }

        public override void Cancel() => npgsql.Cancel();
        public override int ExecuteNonQuery() => npgsql.ExecuteNonQuery();
        public override object ExecuteScalar() => npgsql.ExecuteScalar();
        public override void Prepare() => npgsql.Prepare();
        protected override DbParameter CreateDbParameter() => npgsql.CreateParameter();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => npgsql.ExecuteReader(behavior);
    }

    // values other than binary go untyped, so that PostgreSQL converts them as Oracle would
    public class OracleParameter : NpgsqlParameter
    {
        public OracleParameter(string parameterName, object value) : base(parameterName, NpgsqlDbType.Unknown)
        {
            Value = value;
        }

        public OracleParameter(string parameterName, OracleDbType type) : base(parameterName, NpgsqlDbType.Bytea)
        {
        }
    }
}
