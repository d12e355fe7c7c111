/*
 * Builds a stored record of one TFS changeset or Git commit from a ChangesetWrapper and finds the
 * Jira issue keys it mentions. The constructor copies the id or SHA, the author, a comment cut to
 * 4000 characters and the UTC date. It scans the comment and every non-null checkin note for
 * key-shaped text, records the notes, and turns the wrapper's changes into TfsChange rows, up to
 * the repository's file limit. Found keys are deduplicated and reduced to project prefixes, and
 * both become hit rows tagged with the repository Guid. SaveToContext adds those rows and the
 * changeset to a scanning context.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.TeamFoundation.VersionControl.Client;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace synchronizer.Domain.scan
{
    public class TfsChangeSet
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(TfsChangeSet));
        /// <summary>
        /// Matches a letter, then one or more letters, digits, underscores or backslashes, a hyphen
        /// and digits; e.g. "Fixes ABC-12" yields ABC-12, lowercase keys also match, and "A-1" does
        /// not, since two characters must precede the hyphen.
        /// </summary>
        private const string ISSUE_REGEX = "[a-zA-Z][a-zA-Z\\\\_0-9]+-\\d+";
        /// <summary>
        /// Captures the prefix that ISSUE_REGEX accepts; for ABC-12, group 1 is ABC.
        /// </summary>
        public const string PROJECT_REGEX = "([a-zA-Z][a-zA-Z\\\\_0-9]+)";

        public TfsChangeSet(TfsRepository repo, ChangesetWrapper changeset)
        {
            // A set, so a key found in both the comment and a note, or in several notes, is
            // recorded once.
            var issueKeys = new HashSet<string>();

            if (changeset.IsGit)
            {
                GitSha = changeset.Sha;
            }
            else
            {
                TfsId = changeset.ChangesetId;
            }
            Author = changeset.Committer;

            TfsRepository = repo;

            // A comment longer than 4000 characters keeps its first 3997 and gets "..." appended,
            // so at most 4000 are stored; the key scan below still reads the full comment.
            Comment = (changeset.Comment != null)
                ? (changeset.Comment.Length > 4000 ? changeset.Comment.Substring(0, 3997) + "..." : changeset.Comment)
                : null;

            Date = changeset.CreationDate.ToUniversalTime();

            // scan comment for issue hits
            IEnumerable<string> matches = GetIssueKeys(changeset.Comment);
            // Label for log lines only: the first seven SHA characters for Git, otherwise #
            // followed by the changeset number.
            var revText = changeset.IsGit ? GitSha.Substring(0, 7) : ("#" + changeset.ChangesetId);
            if (matches != null)
            {
                Log.Debug("Scanning issues in comment of changeset " + revText);
                foreach (var issueKey in matches)
                {
                    Log.Debug("    found issue " + issueKey + " in comment: " + changeset.Comment);
                    issueKeys.Add(issueKey);
                }
            }

            // scan checkin notes for issue hits
            if (CheckinNotes == null)
            {
                CheckinNotes = new List<TfsCheckinNote>();
            }
            foreach (CheckinNoteFieldValue cnote in changeset.CheckinNote.Values.Where(cnote => cnote != null))
            {
                Log.Debug("Scanning issues in checkin notes of changeset " + revText);

                var note = new TfsCheckinNote(cnote);
                CheckinNotes.Add(note);

                matches = GetIssueKeys(cnote.Value);
                if (matches != null)
                {
                    foreach (string issueKey in matches)
                    {
                        Log.Debug("    found issue " + issueKey + " in note: " + cnote.Value);
                        issueKeys.Add(issueKey);
                    }
                }
            }

            // add TFS/Git Change
            if (Changes == null)
            {
                Changes = new List<TfsChange>();
            }
            // The repository's GitRepo flag, not the changeset's IsGit, chooses how the changes
            // are converted.
            if (repo.GitRepo)
            {
                addGitChanges(repo, changeset);
            }
            else
            {
                addTfsChanges(repo, changeset);
            }

            // create project keys
            var projectKeys = GetProjectKeys(issueKeys);
            if (ProjectHits == null) ProjectHits = new List<ProjectHit>();
            foreach (var projectHit in projectKeys.Select(key => new ProjectHit(key, repo.Guid)))
            {
                ProjectHits.Add(projectHit);
            }

            // create issue keys
            if (IssueHits == null) IssueHits = new List<IssueHit>();
            foreach (var issueHit in issueKeys.Select(issueKey => new IssueHit(issueKey, repo.Guid)))
            {
                IssueHits.Add(issueHit);
            }
        }

        public TfsChangeSet()
        {
        }

        /// <summary>
        /// A null context is ignored; otherwise the four child lists must already exist, as the
        /// scanning constructor creates them and the parameterless one does not.
        /// </summary>
        public void SaveToContext(IRepositoryScanningContext context)
        {
            if (context == null)
            {
                return;
            }

            foreach (var issueHit in IssueHits)
            {
                context.IssueHits.Add(issueHit);
            }
            
            foreach (var projectHit in ProjectHits)
            {
                context.ProjectHits.Add(projectHit);
            }

            foreach (var change in Changes)
            {
                context.Changes.Add(change);
            }
            
            foreach (var checkinNote in CheckinNotes)
            {
                context.CheckinNotes.Add(checkinNote);
            }

            // The changeset itself is added after all of its child rows.
            context.ChangeSets.Add(this);
        }

        private delegate TfsChange ChangeProcessor(object o);
        private void addGitChanges(TfsRepository repo, ChangesetWrapper changeset)
        {
            // Git totals come from the wrapper's own count, overwriting the count that addChanges
            // takes from the list it was given.
            addChanges(repo, changeset.GitChanges, change => new TfsChange((synchronizer.Models.Git.Change)change, this));
            TotalChanges = changeset.GitChangeCount;
        }
        private void addTfsChanges(TfsRepository repo, ChangesetWrapper changeset)
        {
            addChanges(repo, changeset.Changes, change => new TfsChange((Microsoft.TeamFoundation.VersionControl.Client.Change)change, this));
        }
        
        /// <summary>
        /// Counts every change in TotalChanges but converts only the first MaxScannedFiles of them;
        /// e.g. with 30 allowed and 45 changes, TotalChanges is 45 and 30 TfsChange rows are added.
        /// </summary>
        private void addChanges(TfsRepository repo, IEnumerable<object> changes, ChangeProcessor changeProcessor)
        {
            int n = 0;
            TotalChanges = changes.Count();
            foreach (var change in changes)
            {
                if(n++ >= repo.MaxScannedFiles)
                {
                    return;
                }
                var tfsChange = changeProcessor(change);
                Changes.Add(tfsChange);
            }
        }
        
        //Extract Jira issue keys from String
        private static IEnumerable<string> GetIssueKeys(string text)
        {
            if (text == null)
            {
                return null;
            }
            var matches = Regex.Matches(text, ISSUE_REGEX);
            var list = matches.Cast<Match>()
                .Select(match => match.Groups[0].Value)
                .ToList();
            if (list.Count > 0)
            {
                return list;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the first PROJECT_REGEX match in each key; e.g. ABC-12 and ABC-40 both give ABC,
        /// which the set stores once.
        /// </summary>
        private IEnumerable<string> GetProjectKeys(IEnumerable<string> issueKeys)
        {
            var projectKeys = new HashSet<string>();
            var projectKeyMatches = issueKeys.Select(issueKey => Regex.Match(issueKey, PROJECT_REGEX)).Where(match => match.Success);
            foreach (var projectKeyMatch in projectKeyMatches)
            {
                projectKeys.Add(projectKeyMatch.Groups[1].Value);
            }
            return projectKeys;
        }

        public int Id { get; set; }
        public long TfsId { get; set; }

        public string GitSha { get; set; }
        public DateTime Date { get; set; }
        public string Author { get; set; }

        public int TotalChanges { get; set; }

        [MaxLength]
        public string Comment { get; set; }

        public virtual List<TfsCheckinNote> CheckinNotes { get; set; }
        public virtual List<TfsChange> Changes { get; set; }
        public virtual List<IssueHit> IssueHits { get; set; }
        public virtual List<ProjectHit> ProjectHits { get; set; }

        public virtual TfsRepository TfsRepository { get; set; }

        /// <summary>
        /// Reads the owning repository, so TfsRepository must be set.
        /// </summary>
        [NotMapped]
        public bool IsGitChangeSet { get { return TfsRepository.GitRepo; } }

        /// <summary>
        /// Returns null when the repository gives no viewer URL; the TFS 2010 check comes first, so
        /// such a repository always gets the cs.aspx form with the numeric id, while other Git
        /// repositories link by SHA.
        /// </summary>
        public string GetViewUrl()
        {
            if (this.TfsRepository.GetViewerUrl() == null)
            {
                return null;
            }

            if (Equals(TfsRepository.Version, TfsRepository.TFS_2010))
            {
                return this.TfsRepository.GetViewerUrl() + "/cs.aspx?cs=" + TfsId;
            }
            else if (IsGitChangeSet)
            {
                return string.Format("{0}/commit/{1}", this.TfsRepository.GetViewerUrl(), GitSha);
            }
            else
            {
                return this.TfsRepository.GetViewerUrl() + "/changeset/" + TfsId;
            }
        }

        /// <summary>
        /// Changesets from different repository kinds never match; Git ones compare SHAs and TFS
        /// ones compare numeric ids, and the repositories themselves are not compared.
        /// </summary>
        public bool SameAs(TfsChangeSet other)
        {
            if (IsGitChangeSet != other.IsGitChangeSet)
            {
                return false;
            }
            else if (IsGitChangeSet)
            {
                return Equals(GitSha, other.GitSha);
            }
            else
            {
                return TfsId == other.TfsId;
            }

        }
    }
}
