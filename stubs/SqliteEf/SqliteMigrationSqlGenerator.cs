// Fills a gap of System.Data.SQLite.EF6 1.0.115.5: an EF6 migrations SQL generator for SQLite (what creating the schema needs).
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;

namespace SqliteEf
{
    public class SqliteMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            ProviderManifest = SqliteProviderServices.Instance.GetProviderManifest(providerManifestToken);
            var operations = migrationOperations.ToList();
            var created = new HashSet<string>(operations.OfType<CreateTableOperation>().Select(o => o.Name));
            var foreignKeys = operations.OfType<AddForeignKeyOperation>().ToList();
            var statements = new List<MigrationStatement>();
            // Only table and index creation, added columns, history-row inserts and foreign keys
            // of tables created in the same call yield SQL; any other operation, such as a drop or
            // rename, throws, where EF's SQL Server generator emits SQL for it.
            foreach (var operation in operations)
            {
                if (operation is CreateTableOperation createTable)
                {
                    statements.Add(Statement(CreateTable(createTable, foreignKeys.Where(f => f.DependentTable == createTable.Name))));
                }
                else if (operation is CreateIndexOperation index)
                {
                    // SQLite index names share one namespace across the whole database, so the
                    // table name is prefixed to EF's per-table index name.
                    statements.Add(Statement(string.Format("CREATE {0}INDEX {1} ON {2} ({3})", index.IsUnique ? "UNIQUE " : "",
                        Quote(Name(index.Table) + "_" + index.Name), Quote(Name(index.Table)), Columns(index.Columns))));
                }
                else if (operation is AddColumnOperation addColumn)
                {
                    statements.Add(Statement("ALTER TABLE " + Quote(Name(addColumn.Table)) + " ADD COLUMN " + Column(addColumn.Column, true)));
                }
                else if (operation is HistoryOperation history)
                {
                    statements.AddRange(history.CommandTrees.Select(tree => Statement(Insert(tree))));
                }
                else if (!(operation is AddForeignKeyOperation foreignKey && created.Contains(foreignKey.DependentTable)))
                {
                    // SQLite cannot add a foreign key to an existing table; the others go inside CREATE TABLE.
                    throw new NotSupportedException("SQLite migrations do not support " + operation.GetType().Name);
                }
            }
            return statements;
        }

        private string CreateTable(CreateTableOperation table, IEnumerable<AddForeignKeyOperation> foreignKeys)
        {
            var key = table.PrimaryKey;
            var parts = new List<string>();
            foreach (var column in table.Columns)
            {
                if (!column.IsIdentity)
                {
                    parts.Add(Column(column, false));
                }
                else if (key != null && key.Columns.Count == 1 && key.Columns[0] == column.Name
                    && (column.Type == PrimitiveTypeKind.Int32 || column.Type == PrimitiveTypeKind.Int64))
                {
                    // SQLite allows AUTOINCREMENT only on a column declared INTEGER PRIMARY KEY,
                    // so a single-column integer identity key is written inline and key is cleared
                    // to skip the table-level PRIMARY KEY clause.
                    parts.Add(Quote(column.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT");
                    key = null;
                }
                else
                {
                    throw new NotSupportedException("SQLite migrations support identity only for an integer primary key: " + table.Name + "." + column.Name);
                }
            }
            if (key != null)
            {
                parts.Add("PRIMARY KEY (" + Columns(key.Columns) + ")");
            }
            parts.AddRange(foreignKeys.Select(f => string.Format("FOREIGN KEY ({0}) REFERENCES {1} ({2}){3}", Columns(f.DependentColumns),
                Quote(Name(f.PrincipalTable)), Columns(f.PrincipalColumns), f.CascadeDelete ? " ON DELETE CASCADE" : "")));
            return "CREATE TABLE " + Quote(Name(table.Name)) + " (" + string.Join(", ", parts) + ")";
        }

        private string Column(ColumnModel column, bool adding)
        {
            var type = string.IsNullOrEmpty(column.StoreType) ? ProviderManifest.GetStoreType(column.TypeUsage).EdmType.Name : column.StoreType;
            var sql = Quote(column.Name) + " " + type + (column.IsNullable == false ? " NOT NULL" : "");
            var value = column.DefaultValueSql != null ? "(" + column.DefaultValueSql + ")"
                : column.DefaultValue != null ? Literal(column.DefaultValue)
                : adding && column.IsNullable == false ? Literal(column.ClrDefaultValue) : null;
            return value == null ? sql : sql + " DEFAULT " + value;
        }

        private static string Insert(DbModificationCommandTree tree)
        {
            if (!(tree is DbInsertCommandTree insert))
            {
                throw new NotSupportedException("SQLite migrations do not support " + tree.GetType().Name);
            }
            var set = ((DbScanExpression)insert.Target.Expression).Target;
            var clauses = insert.SetClauses.Cast<DbSetClause>().ToList();
            return string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Quote(set.Table ?? set.Name),
                string.Join(", ", clauses.Select(c => Quote(((DbPropertyExpression)c.Property).Property.Name))),
                string.Join(", ", clauses.Select(c => Literal((c.Value as DbConstantExpression)?.Value))));
        }

        private static string Literal(object value)
        {
            switch (value)
            {
                case null:
                    return "NULL";
                case byte[] bytes:
                    return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
                case bool flag:
                    return flag ? "1" : "0";
                case DateTime date:
                    return "'" + date.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
                case string _:
                case Guid _:
                case DateTimeOffset _:
                case TimeSpan _:
                    return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string Columns(IEnumerable<string> names)
        {
            return string.Join(", ", names.Select(Quote));
        }

        private static string Name(string table)
        {
            return table.StartsWith("dbo.", StringComparison.Ordinal) ? table.Substring(4) : table;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static MigrationStatement Statement(string sql)
        {
            return new MigrationStatement { Sql = sql };
        }
    }
}
