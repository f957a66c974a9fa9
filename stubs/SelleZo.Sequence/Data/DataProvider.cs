// Stand-in for the platform's data access layer: stored procedure and command helpers over
// MariaDB through MySqlConnector.
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace SelleZo.Sequence.Data
{
    public interface IDataProvider
    {
        void Initialize(NameValueCollection config);
    }

    public class DataProvider
    {
        public DataProvider(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        /// <summary>
        /// Seconds a command may run: the setting commandTimeout, 30 when none is given.
        /// </summary>
        public int CommandTimeout { get; set; } = 30;

        public DbConnection CreateConnection() => new MySqlConnection(ConnectionString);

        public DbCommand CreateStoredProcCommand(string name) => CreateCommandByCommandType(CommandType.StoredProcedure, name);

        public DbCommand CreateCommandByCommandType(CommandType commandType, string commandText) =>
            new MySqlCommand { CommandType = commandType, CommandText = commandText, CommandTimeout = CommandTimeout };

        public DbParameter CreateInParameter(string name, DbType dbType, object value) =>
            new MySqlParameter { ParameterName = name, DbType = dbType, Direction = ParameterDirection.Input, Value = value ?? System.DBNull.Value };

        public int ExecuteNonQuery(DbCommand command)
        {
            using (var connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The reader owns its connection: disposing the reader closes it.
        /// </summary>
        public IDataReader ExecuteReader(DbCommand command)
        {
            var connection = CreateConnection();
            connection.Open();
            command.Connection = connection;
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public IDataReader ExecuteReader(CommandType commandType, string commandText, params DbParameter[] parameters)
        {
            var command = CreateCommandByCommandType(commandType, commandText);
            command.Parameters.AddRange(parameters);
            return ExecuteReader(command);
        }
    }

    public static class DataProviderFactory
    {
        /// <summary>
        /// The connection string is the one named by the setting connectionStringName, "Sequence"
        /// when the settings name none.
        /// </summary>
        public static DataProvider Create(NameValueCollection config)
        {
            var name = config?["connectionStringName"] ?? "Sequence";
            var settings = ConfigurationManager.ConnectionStrings[name]
                ?? throw new ConfigurationErrorsException("No connection string named '" + name + "' is configured.");
            var provider = new DataProvider(settings.ConnectionString);
            if (int.TryParse(config?["commandTimeout"], out var timeout)) provider.CommandTimeout = timeout;
            return provider;
        }
    }

    public static class DataExtensions
    {
        public static void AddInParameter(this DbCommand command, string name, DbType dbType, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Direction = ParameterDirection.Input;
            parameter.Value = value ?? System.DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public static void AddInParameter(this DbCommand command, string name, DbType dbType, int size, object value)
        {
            command.AddInParameter(name, dbType, value);
            command.Parameters[command.Parameters.Count - 1].Size = size;
        }

        /// <summary>
        /// DBNull gives default(T); Guid columns stored as text and flags stored as bits convert.
        /// </summary>
        public static T Get<T>(this IDataRecord reader, string column)
        {
            var value = reader[column];
            if (value == null || value is System.DBNull) return default(T);
            if (value is T typed) return typed;
            var target = System.Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(System.Guid)) return (T)(object)new System.Guid(value.ToString());
            return (T)System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
