/*
 * Entity Framework context contract exposing the profile tables: profiles, field and value
 * mappings, synchronization errors and synchronization records. Edits made through these sets are
 * stored only on SaveChanges, which comes from ISynchronizerContext.
 */
using System;
using System.Data.Entity;
using synchronizer.Domain.Entity;

namespace synchronizer.Domain
{
    public interface ISynchronizationProfileContext : ISynchronizerContext, IDisposable
    {
        DbSet<SyncProfile> Profiles { get; set; }
        DbSet<FieldMapping> FieldMappings { get; set; }
        DbSet<ValueMapping> ValueMappings { get; set; }
        DbSet<SynchronizationError> SynchronizationErrors { get; set; }
        DbSet<Synchronization> Synchronizations { get; set; }
    }
}
