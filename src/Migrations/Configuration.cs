/*
 * Entity Framework migration settings for the synchronizer's database context: schema changes
 * apply automatically, with SQL generated for SQLite.
 */
using System.Data.Entity.Migrations;
using SqliteEf;
using synchronizer.Domain;

namespace synchronizer.Migrations
{
    internal sealed class Configuration : DbMigrationsConfiguration<SynchronizerDbContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
            SetSqlGenerator("System.Data.SQLite", new SqliteMigrationSqlGenerator());
        }
    }
}
