// Fills two gaps between System.Data.SQLite.EF6 1.0.115.5 and System.Data.SQLite 2.0.4: wraps the EF6 provider services.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace SqliteEf
{
    // Registered in <entityFramework><providers> for "System.Data.SQLite"; supplies what only the old native build had.
    public sealed class SqliteProviderServices : DbProviderServices
    {
        public static readonly SqliteProviderServices Instance = new SqliteProviderServices();

        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private readonly DbProviderServices inner;
        private readonly Type manifestType;

        private SqliteProviderServices()
        {
            inner = (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));
            manifestType = inner.GetType().Assembly.GetType("System.Data.SQLite.EF6.SQLiteProviderManifest", true);
            // CHARINDEX and REVERSE are not core SQLite functions, so they are registered with
            // SQLiteFunction when the single Instance is built.
            SQLiteFunction.RegisterFunction(typeof(CharIndexFunction));
            SQLiteFunction.RegisterFunction(typeof(ReverseFunction));
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return inner.GetProviderManifestToken(connection);
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            // Same steps as SQLiteProviderManifest's constructor, which calls the removed ParseConnectionString(string, bool, bool).
            var manifest = FormatterServices.GetUninitializedObject(manifestType);
            var xml = (XmlReader)manifestType.GetMethod("GetProviderManifest", All).Invoke(null, null);
            typeof(DbXmlEnabledProviderManifest).GetConstructor(All, null, new[] { typeof(XmlReader) }, null).Invoke(manifest, new object[] { xml });
            var options = SQLiteConnection.ParseConnectionString(null, manifestToken, false, true, false);
            manifestType.GetMethod("SetFromOptions", All).Invoke(manifest, new object[] { options });
            return (DbProviderManifest)manifest;
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var command = inner.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            // Any last_rows_affected() call in the text from the wrapped provider becomes
            // changes(), SQLite's core function for the rows changed by the latest INSERT, UPDATE
            // or DELETE.
            command.CommandText = command.CommandText.Replace("last_rows_affected()", "changes()");
            return CreateCommandDefinition(command);
        }

        // CHARINDEX(find, text[, start]): 1-based position of find in text (ordinal), 0 when absent.
        [SQLiteFunction(Name = "CHARINDEX", Arguments = -1, FuncType = FunctionType.Scalar)]
        private sealed class CharIndexFunction : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args.Length < 2 || args[0] is DBNull || args[1] is DBNull)
                {
                    return DBNull.Value;
                }
                var find = Convert.ToString(args[0]);
                var text = Convert.ToString(args[1]);
                var start = args.Length > 2 && !(args[2] is DBNull) ? Math.Max(Convert.ToInt32(args[2]) - 1, 0) : 0;
                return start > text.Length ? 0 : text.IndexOf(find, start, StringComparison.Ordinal) + 1;
            }
        }

        [SQLiteFunction(Name = "REVERSE", Arguments = 1, FuncType = FunctionType.Scalar)]
        private sealed class ReverseFunction : SQLiteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull)
                {
                    return DBNull.Value;
                }
                var chars = Convert.ToString(args[0]).ToCharArray();
                Array.Reverse(chars);
                return new string(chars);
            }
        }
    }
}
