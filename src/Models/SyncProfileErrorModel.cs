/*
 * Carries a sync profile with its error count, or an error message alone. Only Profile can be
 * changed after construction.
 */
using synchronizer.Domain.Entity;

namespace synchronizer.Models {
    public class SyncProfileErrorModel {
        public SyncProfileErrorModel () {}

        public SyncProfileErrorModel (string error) {
            Error = error;
        }

       
        /// <summary>
        /// Error stays null here. With the message constructor, Profile stays null and ErrorCount
        /// stays zero.
        /// </summary>
        public SyncProfileErrorModel (SyncProfile profile, int errorCount) {
            Profile = profile;
            ErrorCount = errorCount;
        }

        public string Error { get; private set; }
        public SyncProfile Profile { get; set; }
        public int ErrorCount { get; private set; }
    }
}
