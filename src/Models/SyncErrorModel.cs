/*
 * Carries either a sync profile or an error message. Each constructor sets one of them and leaves
 * the other null.
 */
using synchronizer.Domain.Entity;

namespace synchronizer.Models {
    public class SyncErrorModel {
        public SyncErrorModel (SyncProfile profile) {
            Profile = profile;
        }

        public SyncErrorModel (string error) {
            Error = error;
        }

        public string Error { get; private set; }
        public SyncProfile Profile { get; private set; }
    }
}
