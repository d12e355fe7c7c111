/*
 * Gives scanning code one shape for a TFVC changeset and a Git commit, with IsGit telling which
 * source filled it. The two TFVC constructors copy the changeset fields and leave Sha, GitChanges
 * and GitChangeCount unset. The commit constructor fills those plus the shared comment, committer
 * and date, and leaves ChangesetId at 0 and the TFVC arrays null.
 */
using log4net;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;
using System.Linq;

namespace synchronizer.Domain.scan
{
    public class ChangesetWrapper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ChangesetWrapper));

        public string Comment { get; private set; }

        public int ChangesetId { get; private set; }

        public bool IsGit { get; private set; }

        public string Sha { get; protected set; }

        public string Committer { get; private set; }

        public DateTime CreationDate { get; private set; }

        public CheckinNote CheckinNote { get; private set; }

        public AssociatedWorkItemInfo[] AssociatedWorkItems { get; private set; }

        public WorkItem[] WorkItems { get; private set; }

        public Change[] Changes { get; private set; }

        /// <summary>
        /// GitChangeCount is copied from the commit rather than computed from this array, so the
        /// two hold whatever the source reported.
        /// </summary>
        public Models.Git.Change[] GitChanges { get; set; }

        public int GitChangeCount { get; set; }

        /// <summary>
        /// Field-by-field constructor for callers that already hold the changeset parts; it marks
        /// the wrapper as TFVC.
        /// </summary>
        public ChangesetWrapper(string comment, int changesetId, string committer,
            DateTime creationDate, CheckinNote checkinNote,
            AssociatedWorkItemInfo[] associatedWorkItems,
            WorkItem[] workItems, Change[] changes)
        {
            this.Comment = comment;
            this.ChangesetId = changesetId;
            this.Committer = committer;
            this.CreationDate = creationDate;
            this.CheckinNote = checkinNote;
            this.AssociatedWorkItems = associatedWorkItems;
            this.WorkItems = workItems;
            this.Changes = changes;
            this.IsGit = false;
        }

        public ChangesetWrapper(Changeset changeset)
        {
            this.Comment = changeset.Comment;
            this.ChangesetId = changeset.ChangesetId;
            this.Committer = changeset.Committer;
            this.CreationDate = changeset.CreationDate;
            this.CheckinNote = changeset.CheckinNote;
            this.AssociatedWorkItems = changeset.AssociatedWorkItems;
            this.WorkItems = changeset.WorkItems;
            this.Changes = changeset.Changes;
            this.IsGit = false;
        }

        public ChangesetWrapper(Models.Git.Commit commit)
        {
            this.IsGit = true;
            this.Sha = commit.CommitId;
            this.Comment = commit.Comment;
            this.Committer = commit.CommitterName;
            this.CreationDate = commit.CommitDate;
            this.GitChanges = commit.Changes.ToArray();
            this.GitChangeCount = commit.ChangeCount;
            // Git commits carry no check-in note fields, so CheckinNote gets an empty field list
            // rather than being left null.
            this.CheckinNote = new CheckinNote(new CheckinNoteFieldValue[0]);
        }

    }
}
