/*
 * Persisted record of one file or folder change inside a scanned changeset, built from either a
 * TFVC change or a Git change and linked to its TfsChangeSet. Type stores an integer code from the
 * constants below instead of a TFS enum value. The URL methods walk TfsChangeSet to its
 * TfsRepository for the viewer base URL and the server version. They build either legacy pages
 * keyed by ItemId or web-access links keyed by changeset id or commit SHA plus the URL-encoded
 * path.
 */
using System.Web;
using synchronizer.Models.Git;
using Change = Microsoft.TeamFoundation.VersionControl.Client.Change;
using ChangeType = Microsoft.TeamFoundation.VersionControl.Client.ChangeType;
using ItemType = Microsoft.TeamFoundation.VersionControl.Client.ItemType;

namespace synchronizer.Domain.scan
{
    public class TfsChange
    {
        /// <summary>
        /// TFVC codes are distinct powers of two, and ToChangeType stores exactly one of them, so a
        /// row never holds a combination.
        /// </summary>
        public const int ADD = 1;
        public const int EDIT = 2;
        public const int ENCODING = 4;
        public const int RENAME = 8;
        public const int DELETE = 16;
        public const int UNDELETE = 32;
        public const int BRANCH = 64;
        public const int MERGE = 128;
        public const int LOCK = 256;
        public const int ROLLBACK = 512;
        public const int SOURCE_RENAME = 1024;
        public const int UNKNOWN = 0;

        /// <summary>
        /// Each Git code is GIT_MASK plus a small ordinal, for example GIT_RENAMED 32774 = 32768 +
        /// 6, so (Type &amp; GIT_MASK) != 0 separates Git rows from TFVC rows, whose codes stay at
        /// or below 1024.
        /// </summary>
        public const int GIT_MASK = 32768;
        public const int GIT_ADDED = 32769;
        public const int GIT_COPIED = 32770;
        public const int GIT_DELETED = 32771;
        public const int GIT_IGNORED = 32772;
        public const int GIT_MODIFIED = 32773;
        public const int GIT_RENAMED = 32774;
        public const int GIT_TYPE_CHANGED = 32775;
        public const int GIT_UNMODIFIED = 32776;
        public const int GIT_UNREADABLE = 32777;
        public const int GIT_UNTRACKED = 32778;

        public TfsChange(Change change, TfsChangeSet changeSet)
        {
            this.ItemId = change.Item.ItemId;
            this.IsFile = change.Item.ItemType.Equals(ItemType.File);
            this.Path = change.Item.ServerItem;
            this.Type = ToChangeType(change.ChangeType);
            this.TfsChangeSet = changeSet;
        }

        public TfsChange(synchronizer.Models.Git.Change change, TfsChangeSet changeSet)
        {
            // ItemId stays 0 for Git changes; only blob items count as files.
            this.IsFile = change.Item.Type == Item.GitItemType.Blob;
            this.Path = change.Item.Path;
            this.Type = ToChangeType(change.ChangeType);
            this.TfsChangeSet = changeSet;
        }

        public TfsChange() {}

        public int Id { get; set; }

        /// <summary>
        /// MaxLength with no value maps to the provider's maximum-length column, so long server
        /// paths fit.
        /// </summary>
        [System.ComponentModel.DataAnnotations.MaxLength]
        public string Path { get; set; }

        [System.ComponentModel.DataAnnotations.MaxLength]
        public string GitOldPath { get; set; }

        public long ItemId { get; set; }

        /**
         * 1 - add, 2 - edit, 8 - rename, 16 - delete, ...
         */
        public int Type { get; set; }

        public bool IsFile { get; set; }

        public virtual TfsChangeSet TfsChangeSet { get; set; }
        /// <summary>
        /// Neither constructor sets the Git object ids and modes, so they stay null and 0 unless
        /// assigned after construction.
        /// </summary>
        public string GitOid { get; set; }

        public string GitOldOid { get; set; }

        public int GitMode { get; set; }

        public int GitOldMode { get; set; }

        /// <summary>
        /// Returns null when the repository's viewer URL is null or whitespace. TFS 2010
        /// repositories get the legacy view page keyed by ItemId; newer ones get a web-access link
        /// with _a=contents via GetUrl.
        /// </summary>
        public string GetViewUrl()
        {
            var viewerUrl = TfsChangeSet.TfsRepository.GetViewerUrl();
            if (viewerUrl == null || viewerUrl.Trim().Length == 0) return null;
            if (TfsRepository.TFS_2010.Equals(TfsChangeSet.TfsRepository.Version))
            {
                return viewerUrl + "/view.aspx?item=" + ItemId;
            }
            else
            {
                return GetUrl("contents");
            }
        }

        /// <summary>
        /// Only a null viewer URL yields null here. For TFS 2010, ItemId 42 and TfsId 7 give
        /// diff.aspx?oitem=42&amp;ocs=P7&amp;mitem=42&amp;mcs=7, with the same item and changeset
        /// on both sides.
        /// </summary>
        public string GetDiffUrl()
        {
            var viewerUrl = TfsChangeSet.TfsRepository.GetViewerUrl();
            if (viewerUrl == null) return null;
            if (TfsRepository.TFS_2010.Equals(TfsChangeSet.TfsRepository.Version))
            {
                return viewerUrl + "/diff.aspx?" + "oitem=" + ItemId + "&ocs=P" + TfsChangeSet.TfsId + "&mitem=" + ItemId + "&mcs=" +
                       TfsChangeSet.TfsId;
            }
            else
            {
                return GetUrl("compare");
            }
        }

        public string GetHistoryUrl()
        {
            var viewerUrl = TfsChangeSet.TfsRepository.GetViewerUrl();
            if (viewerUrl == null) return null;
            if (TfsRepository.TFS_2010.Equals(TfsChangeSet.TfsRepository.Version))
            {
                return viewerUrl + "/history.aspx?item=" + ItemId;
            }
            else
            {

                // Hosted Git repositories use a query-string history link with version=GC plus the
                // commit SHA; all other cases use the fragment form from GetUrl.
                if (TfsChangeSet.IsGitChangeSet && TfsChangeSet.TfsRepository.HostedTfs)
                {
                    return string.Format("{0}?version=GC{1}&path={2}&_a=history", viewerUrl, TfsChangeSet.GitSha, HttpUtility.UrlEncode(Path));
                }
                else
                {
                    return GetUrl("history");
                }
            }
        }


        /// <summary>
        /// Git changesets address the commit by GitSha, and TFVC ones address the changeset by
        /// TfsId. The URL-encoded path and the requested action follow; for example, $/Proj/a b.cs
        /// in changeset 7 with history gives /changeset/7#path=%24%2fProj%2fa+b.cs&amp;_a=history.
        /// </summary>
        private string GetUrl(string urlType)
        {
            var viewerUrl = TfsChangeSet.TfsRepository.GetViewerUrl();
            if(TfsChangeSet.IsGitChangeSet)
            {
                return viewerUrl + "/commit/" + TfsChangeSet.GitSha + "#path=" +
                                HttpUtility.UrlEncode(Path) + "&_a=" + urlType;
            }
            else
            {
                return viewerUrl + "/changeset/" + TfsChangeSet.TfsId + "#path=" +
                                HttpUtility.UrlEncode(Path) + "&_a=" + urlType;
            }
        }

        /// <summary>
        /// Collapses a TFVC flag set to one code by testing flags in a fixed priority: Branch,
        /// Merge, Add, Edit, Rename, Delete, Undelete, Lock, Rollback, SourceRename.
        /// Add|Edit|Encoding gives ADD and Merge|Edit gives MERGE; a value with only Encoding, or
        /// with no tested flag, gives UNKNOWN.
        /// </summary>
        private static int ToChangeType(ChangeType type)
        {
            if ((type & ChangeType.Branch) != 0)
            {
                return BRANCH;
            }
            if ((type & ChangeType.Merge) != 0)
            {
                return MERGE;
            }
            if ((type & ChangeType.Add) != 0)
            {
                return ADD;
            }
            if ((type & ChangeType.Edit) != 0)
            {
                return EDIT;
            }
            if ((type & ChangeType.Rename) != 0)
            {
                return RENAME;
            }
            if ((type & ChangeType.Delete) != 0)
            {
                return DELETE;
            }
            if ((type & ChangeType.Undelete) != 0)
            {
                return UNDELETE;
            }
            if ((type & ChangeType.Lock) != 0)
            {
                return LOCK;
            }
            if ((type & ChangeType.Rollback) != 0)
            {
                return ROLLBACK;
            }
            if ((type & ChangeType.SourceRename) != 0)
            {
                return SOURCE_RENAME;
            }
            return UNKNOWN;
        }
    }
}
