// Part of the stand-in for Microsoft SQL Server Compact 4.0 (see SqlCeProviderFactory.cs): the Entity Framework
// provider services, handing command trees to System.Data.SQLite.Linq.
using System;
using System.Data.Common;
using System.Data.Common.CommandTrees;
using System.Data.SQLite.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace SqlServerCeStandIn
{
    internal sealed class SqlCeProviderServices : DbProviderServices
    {
        public static readonly SqlCeProviderServices Instance = new SqlCeProviderServices();

        private static readonly DbProviderServices sqliteServices =
            (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        private static readonly DbProviderManifest manifest = createManifest();

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return sqliteServices.CreateCommandDefinition(manifest, commandTree);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "ISO8601";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return manifest;
        }

        /// <summary>
        /// The SQLite provider manifest, built without its constructor: that calls a
        /// SQLiteConnection.ParseConnectionString overload that System.Data.SQLite 2 no longer has. Without
        /// options it takes its defaults, ISO8601 dates among them.
        /// </summary>
        private static DbProviderManifest createManifest()
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            Type manifestType = typeof(SQLiteProviderFactory).Assembly.GetType("System.Data.SQLite.Linq.SQLiteProviderManifest", true);
            object sqliteManifest = FormatterServices.GetUninitializedObject(manifestType);
            XmlReader description = (XmlReader)manifestType.GetMethod("GetProviderManifest", hidden).Invoke(null, null);
            typeof(DbXmlEnabledProviderManifest).GetConstructor(hidden, null, new[] { typeof(XmlReader) }, null).Invoke(sqliteManifest, new object[] { description });
            manifestType.GetMethod("SetFromOptions", hidden).Invoke(sqliteManifest, new object[] { null });
            return (DbProviderManifest)sqliteManifest;
        }
    }
}
