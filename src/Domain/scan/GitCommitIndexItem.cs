/*
 * Index row for one Git commit SHA of a repository, created with CommitDetailsFetched false. The
 * parameterless constructor lets Entity Framework materialize rows, which are deleted along with
 * their repository.
 */
namespace synchronizer.Domain.scan
{
    public class GitCommitIndexItem
    {
        public int Id { get; set; }
        public TfsRepository TfsRepository { get; set; }
        //sha
        public string CommitId { get; set; }
        //Flaga oznaczajaca czy juz pobralismy szczegoly dla sha
        public bool CommitDetailsFetched { get; set; }
        public bool UpwardScanning { get; set; }
    
        public GitCommitIndexItem() {}

        public GitCommitIndexItem(TfsRepository tfsRepository, string commitId,bool upward)
        {
            this.TfsRepository = tfsRepository;
            this.CommitId = commitId;
            this.CommitDetailsFetched = false;
            this.UpwardScanning = upward;
        }
    }
}
