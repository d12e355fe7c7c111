using System;

namespace synchronizer.Domain.scan
{
    public class ProjectHit
    {
        public ProjectHit(string key, Guid guid)
        {
            ProjectKey = key;
            RepositoryGuid = guid;
        }

        public ProjectHit() { }
        
        public int Id { get; set; }
        public string ProjectKey { get; set; }
        public virtual TfsChangeSet TfsChangeSet { get; set; }
        public Guid RepositoryGuid { get; set; }
    }
}
