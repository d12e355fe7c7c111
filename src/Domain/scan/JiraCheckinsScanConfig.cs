/*
 * Scan configuration keyed by a GUID instead of an identity column, holding the Jira URL, a crypto
 * key and its repositories, which are deleted with it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using synchronizer.Models.Export;

namespace synchronizer.Domain.scan
{

    [ExportAs(typeof (ICheckinsScanConfigExport))]
    public class JiraCheckinsScanConfig : ICheckinsScanConfigExport
    {
        public JiraCheckinsScanConfig() {}

        public JiraCheckinsScanConfig(Guid guid, string jiraUrl)
        {
            Guid = guid;
            JiraUrl = jiraUrl;
        }

        [Key]
        public Guid Guid { get; set; }
        public string JiraUrl { get; set; }
        public string CryptoKey { get; set; }
        public virtual List<TfsRepository> RepoConfigs { get; set; }
    }
}
