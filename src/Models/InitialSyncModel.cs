/*
 * Carries a sync profile together with its license. The parameterless constructor leaves both
 * unset.
 */
using synchronizer.Domain.Entity;

namespace synchronizer.Models {
    public class InitialSyncModel {
        public License License;
        public SyncProfile Profile { get; set; }

        public InitialSyncModel () {}

        public InitialSyncModel (SyncProfile profile, License license) {
            Profile = profile;
            License = license;
        }
    }
}
