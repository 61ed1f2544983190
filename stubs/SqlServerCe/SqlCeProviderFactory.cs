// Stand-in for Microsoft SQL Server Compact 4.0 (provider invariant name "System.Data.SqlServerCe.4.0"), which
// does not run here. It is registered under that name in the service's App.config and hands the work to SQLite
// through System.Data.SQLite and the Entity Framework provider services of System.Data.SQLite.Linq. The database
// file keeps its name and place but is a plain, unencrypted SQLite file.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Reflection;

namespace SqlServerCeStandIn
{
    public sealed class SqlCeProviderFactory : DbProviderFactory, IServiceProvider
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        // SQL Server Compact keys that SQLite must not see: "Password" would make it call sqlite3_key.
        private static readonly string[] compactOnlyKeys = { "Password", "Encryption Mode", "Max Database Size", "Temp File Max Size" };

        static SqlCeProviderFactory()
        {
            AppDomain.CurrentDomain.ResourceResolve += resolveEdmSchemaResource;
            SQLiteConnection.Changed += connectionChanged;
        }

        public override DbConnection CreateConnection()
        {
            return new SQLiteConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SQLiteCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new SQLiteParameter();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return new SQLiteConnectionStringBuilder();
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(DbProviderServices) ? SqlCeProviderServices.Instance : null;
        }

        /// <summary>
        /// Mono's System.Data.Entity lacks its embedded EDM schema files; Entity Framework 6 carries the
        /// same files under the same names.
        /// </summary>
        private static Assembly resolveEdmSchemaResource(object sender, ResolveEventArgs e)
        {
            if (!e.Name.StartsWith("System.Data.Resources."))
            {
                return null;
            }
            return Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(SqlCeProviderFactory).Assembly.Location), "EntityFramework.dll"));
        }

        private static void connectionChanged(object sender, ConnectionEventArgs e)
        {
            if (e.EventType == SQLiteConnectionEventType.ConnectionStringPreview)
            {
                e.Result = toSQLiteConnectionString(e.Result);
            }
            else if (e.EventType == SQLiteConnectionEventType.Opened)
            {
                prepare((SQLiteConnection)sender);
            }
        }

        /// <summary>
        /// Drops the keys SQLite has no use for and turns "|DataDirectory|\Database\x.sdf" into a path of
        /// this machine.
        /// </summary>
        internal static string toSQLiteConnectionString(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            foreach (string key in compactOnlyKeys)
            {
                builder.Remove(key);
            }
            object dataSource;
            if (builder.TryGetValue("Data Source", out dataSource))
            {
                string dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
                string path = dataSource.ToString().Replace("|DataDirectory|", dataDirectory.TrimEnd('\\', '/') + "\\");
                builder["Data Source"] = path.Replace('\\', Path.DirectorySeparatorChar);
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// What SQL Server Compact has and SQLite lacks, on each opened connection: identity keys read back
        /// as Int32, the functions that the Entity Framework provider's SQL calls, and the schema.
        /// </summary>
        private static void prepare(SQLiteConnection connection)
        {
            connection.Flags |= SQLiteConnectionFlags.UseConnectionTypes;
            connection.AddTypeMapping("INTEGER", DbType.Int32, true);
            connection.BindFunction(new SQLiteFunctionAttribute("last_rows_affected", 0, FunctionType.Scalar), new LastRowsAffected(connection));
            connection.BindFunction(new SQLiteFunctionAttribute("CHARINDEX", 2, FunctionType.Scalar), new CharIndex());
            createSchema(connection);
        }

        /// <summary>
        /// Runs the SQL script of the same name beside a new database file (user_version 0) once; a
        /// connection opened meanwhile waits for it and then finds the schema there.
        /// </summary>
        private static void createSchema(SQLiteConnection connection)
        {
            string script = Path.ChangeExtension(connection.FileName ?? "", ".sql");
            if (!File.Exists(script) || userVersion(connection, null) != 0)
            {
                return;
            }
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                if (userVersion(connection, transaction) == 0)
                {
                    using (SQLiteCommand command = new SQLiteCommand(File.ReadAllText(script) + ";\nPRAGMA user_version = 1;", connection, transaction))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        private static long userVersion(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (SQLiteCommand command = new SQLiteCommand("PRAGMA user_version", connection, transaction))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        private sealed class LastRowsAffected : SQLiteFunction
        {
            private readonly SQLiteConnection connection;

            public LastRowsAffected(SQLiteConnection connection)
            {
                this.connection = connection;
            }

            public override object Invoke(object[] args)
            {
                return connection.Changes;
            }
        }

        /// <summary>
        /// CHARINDEX(find, text) as SQL Server Compact answers it: the 1-based position, ignoring case;
        /// 0 when find is empty or absent; NULL when either is NULL.
        /// </summary>
        private sealed class CharIndex : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] == null || args[0] is DBNull || args[1] == null || args[1] is DBNull)
                {
                    return DBNull.Value;
                }
                string find = Convert.ToString(args[0]);
                return find.Length == 0 ? 0 : Convert.ToString(args[1]).IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1;
            }
        }
    }
}
