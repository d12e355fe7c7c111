/*
 * Entity Framework context holding every persisted table of the synchronizer: sync profiles with
 * their mappings, filters, errors and runs, plus the checkin-scan data of repositories,
 * changesets, changes, notes, issue and project hits and Git commit index entries. One class
 * implements several context interfaces, so each consumer sees its own slice of the same unit of
 * work. A static constructor installs migrate-to-latest initialization before the first instance
 * is built, and OnModelCreating declares the required parent-child links with cascading deletes.
 */
using System;
using System.Data.Entity;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Migrations;

namespace synchronizer.Domain
{
    public class SynchronizerDbContext : DbContext, ISynchronizationProfileContext, ISynchronizerContext, IRepositoryScanningContext, IApplicationSettingsContext
    {
        private const string SyncProfileDatabaseConnectionName = "SyncProfileContextConnection";

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SynchronizerDbContext));

        public DbSet<SyncProfile> Profiles { get; set; }
        public DbSet<FieldMapping> FieldMappings { get; set; }
        public DbSet<ValueMapping> ValueMappings { get; set; }
        public DbSet<SynchronizationError> SynchronizationErrors { get; set; }
        public DbSet<Synchronization> Synchronizations { get; set; }

        public DbSet<JiraCheckinsScanConfig> Configs { get; set; }

        public DbSet<TfsRepository> Repositories { get; set; }

        public DbSet<TfsChangeSet> ChangeSets { get; set; } 

        public DbSet<TfsCheckinNote> CheckinNotes { get; set; }

        public DbSet<TfsChange> Changes { get; set; }

        public DbSet<IssueHit> IssueHits { get; set; }

        public DbSet<ProjectHit> ProjectHits { get; set; }
        
        public IDbSet<SynchronizationFilter> SynchronizationFilters { get; set; }

        public IDbSet<ApplicationSetting> ApplicationSettings { get; set; }

        /// <summary>
        /// Runs once per app domain before first use, so every instance gets the migrate-to-latest
        /// initializer; if it throws, the exception is logged as a warning and rethrown, and later
        /// access to the type then fails with a TypeInitializationException.
        /// </summary>
        static SynchronizerDbContext()
        {
            try
            {
                Database.SetInitializer(new MigrateDatabaseToLatestVersion<SynchronizerDbContext, Configuration>());
            }
            catch (Exception e)
            {
                Log.Warn(e.Message, e);
                throw e;
            }
        }

        /// <summary>
        /// Entity Framework resolves this name against the connection strings in the application
        /// configuration.
        /// </summary>
        public SynchronizerDbContext() : base(SyncProfileDatabaseConnectionName)
        {
        }

        protected override void Dispose(bool disposing)
        {
            Database.Connection.Close();
        }


        /// <summary>
        /// Every relationship here is required and cascades, so deleting a profile removes its
        /// errors, runs, field mappings and filters, and a field mapping takes its value mappings
        /// with it. The profile-side relations use WithRequired() without a back-navigation, which
        /// gives the child a foreign key but no property pointing to its parent.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.SynchronizationErrors)
                .WithRequired()
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.Synchronizations)
                .WithRequired()
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.FieldMappings)
                .WithRequired()
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.SynchronizationFilters)
                .WithRequired()
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<FieldMapping>()
                .HasMany(x => x.ValueMappings)
                .WithRequired()
                .WillCascadeOnDelete(true);

            // Scan data cascades in a chain: a scan config removes its repositories, each
            // repository its changesets and Git index items, and each changeset its changes,
            // checkin notes, issue hits and project hits.
            modelBuilder.Entity<JiraCheckinsScanConfig>()
                .HasMany(x => x.RepoConfigs)
                .WithRequired(x => x.JiraCheckinsScanConfig)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsRepository>()
                .HasMany(x => x.ChangeSets)
                .WithRequired(x => x.TfsRepository)
                .WillCascadeOnDelete(true);
            modelBuilder.Entity<TfsRepository>()
                .HasMany(x => x.GitCommitIndexItems)
                .WithRequired(x => x.TfsRepository)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.Changes)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.CheckinNotes)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.IssueHits)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete(true);

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.ProjectHits)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete(true);

            base.OnModelCreating(modelBuilder);
        }

        public DbSet<GitCommitIndexItem> GitCommitIndexItems { get; set; }
    }

}
