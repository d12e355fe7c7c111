/*
 * Records one Jira project key found in a scanned changeset together with its repository GUID;
 * rows cascade-delete with their changeset.
 */
using System;

namespace synchronizer.Domain.scan
{
    public class ProjectHit
    {
        public ProjectHit(string projectKey, Guid repositoryGuid)
        {
            ProjectKey = projectKey;
            RepositoryGuid = repositoryGuid;
        }

        public ProjectHit() { }
        
        public int Id { get; set; }
        public string ProjectKey { get; set; }
        public virtual TfsChangeSet TfsChangeSet { get; set; }
        public Guid RepositoryGuid { get; set; }
    }
}
