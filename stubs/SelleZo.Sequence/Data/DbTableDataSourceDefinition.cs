// Stand-in for the platform's table persistence: a table definition whose manager creates the
// table, with a default key column, in the database of the default connection.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SelleZo.Sequence.Utility;

namespace SelleZo.Sequence.Data
{
    public interface IDbDataField
    {
        string Name { get; }
        string SqlType { get; }
    }

    public interface IPersistenceManager
    {
        void Persist();
        IEnumerable<IDbDataField> GetPersistanceFields();
    }

    public class DbTableDataSourceDefinition
    {
        public bool UseDefaultConnection { get; set; }
        public string[] KeyFields { get; set; }
        public string TableName { get; set; }

        /// <summary>
        /// "dbo" stands for the connection's own database.
        /// </summary>
        public string SchemaName { get; set; }

        public DbTableManager CreateTableManager() => new DbTableManager(this, ConfigUtil.GetDatabase());
    }

    public sealed class DbTableManager : IDisposable
    {
        readonly DbTableDataSourceDefinition definition;
        readonly DbConnection connection;

        internal DbTableManager(DbTableDataSourceDefinition definition, DataProvider database)
        {
            this.definition = definition;
            connection = database.CreateConnection();
            connection.Open();
        }

        string QualifiedName => (definition.SchemaName == null || definition.SchemaName == "dbo" ? "" : Quote(definition.SchemaName) + ".") + Quote(definition.TableName);

        static string Quote(string identifier) => "`" + identifier.Replace("`", "``") + "`";

        public bool Exists()
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = COALESCE(@schema, DATABASE()) AND table_name = @table";
                command.AddInParameter("@schema", System.Data.DbType.String, definition.SchemaName == "dbo" ? null : definition.SchemaName);
                command.AddInParameter("@table", System.Data.DbType.String, definition.TableName);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// The table gets the key fields, or a default auto-numbered key, plus the manager's fields.
        /// </summary>
        public void CreateTable(IPersistenceManager manager)
        {
            var keys = definition.KeyFields ?? new string[0];
            var columns = new List<string>();
            if (keys.Length == 0) columns.Add("fldId INT NOT NULL AUTO_INCREMENT PRIMARY KEY");
            columns.AddRange(manager.GetPersistanceFields().Select(f => Quote(f.Name) + " " + f.SqlType));
            if (keys.Length > 0) columns.Add("PRIMARY KEY (" + string.Join(", ", keys.Select(Quote)) + ")");
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE IF NOT EXISTS " + QualifiedName + " (" + string.Join(", ", columns) + ")";
                command.ExecuteNonQuery();
            }
        }

        public void Dispose() => connection.Dispose();
    }
}
