/*
 * Represents a commit with its id, comment, committer, changes and named change counts. Committer
 * name and date are read through getters that also handle a missing committer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Models.Git
{
    public class Commit
    {
        public string CommitId;
        public string Comment;
        public Commiter Committer { get;  set; }
        public string CommitterName {
            get
            {
                return Committer == null ? "" : Committer.Name;
            }
        }
        public Dictionary<string, int> ChangeCounts { get; set; }
        public IEnumerable<Change> Changes { get; set; }
        public DateTime CommitDate
        {
            get
            {
                // With no committer the date falls back to DateTime.MinValue instead of throwing.
                return Committer == null ? DateTime.MinValue : Committer.Date;
            }
        }

        public int ChangeCount
        {
            get
            {
                // Adds up every count in ChangeCounts, so entries of 2 and 3 give 5. ChangeCounts
                // must be set before this is read, or reading Values throws
                // NullReferenceException.
                return ChangeCounts.Values.Sum();
            }
        }

    }
}
