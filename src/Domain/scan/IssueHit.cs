/*
 * Records one Jira issue key found in a scanned changeset, tagged with the repository GUID; rows
 * are deleted with their changeset.
 */
using System;

namespace synchronizer.Domain.scan
{
    public class IssueHit
    {
        public IssueHit(string issueKey, Guid repositoryGuid)
        {
            IssueKey = issueKey;
            RepositoryGuid = repositoryGuid;
        }

        public IssueHit() {}
        public int Id { get; set; }
        public string IssueKey { get; set; }
        public virtual TfsChangeSet TfsChangeSet { get; set; }
        public Guid RepositoryGuid { get; set; }
    }
}
