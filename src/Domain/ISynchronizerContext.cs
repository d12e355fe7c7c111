/*
 * Minimal unit-of-work contract: a disposable context that can commit pending changes.
 */
using System;

namespace synchronizer.Domain
{
    public interface ISynchronizerContext : IDisposable
    {
        /// <summary>
        /// Same signature as Entity Framework's DbContext.SaveChanges, so a DbContext subclass
        /// satisfies it directly.
        /// </summary>
        int SaveChanges();
    }
}
