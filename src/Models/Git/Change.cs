/*
 * Pairs a version control change type with the Git item that the change touches.
 */
using Microsoft.TeamFoundation.VersionControl.Client;

namespace synchronizer.Models.Git
{
    public class Change
    {
        public ChangeType ChangeType { get; set; }
        public Item Item { get; set; }
       

    }
}
