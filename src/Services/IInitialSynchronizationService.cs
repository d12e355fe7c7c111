/*
 * Starts, stops and adjusts the initial synchronization of a profile.
 */
using System;
using System.Collections.Generic;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public interface IInitialSynchronizationService
    {
        void InitialSynchronize(SyncProfile syncProfile);
        /// <summary>
        /// Takes the profile guid as a string, whereas SetJiraReadOnlyStatuses takes a Guid, so
        /// callers must convert accordingly.
        /// </summary>
        void StopInitialSync(string guid);
        void SetJiraReadOnlyStatuses(Guid guid, List<string> statuses);
    }
}
