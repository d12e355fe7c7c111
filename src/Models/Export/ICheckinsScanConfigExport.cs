/*
 * Read-only view of a check-ins scan configuration: an identifier, a Jira URL and the list of
 * repositories it covers.
 */
using System;
using System.Collections.Generic;
using synchronizer.Domain.scan;

namespace synchronizer.Models.Export
{
    public interface ICheckinsScanConfigExport
    {
        Guid Guid { get; }
        string JiraUrl { get; }
        List<TfsRepository> RepoConfigs { get; }
    }
}
