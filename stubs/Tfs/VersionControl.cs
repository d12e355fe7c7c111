// Stand-in for the TFVC part of the TFS client object model (Microsoft.TeamFoundation.VersionControl.Client):
// changesets with changes and check-in notes read from the JSON store file (see TfsStore.cs).
using System;
using System.Collections;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// Only Full exists in this stub; the TFS client enum also has None and OneLevel.
    /// </summary>
    public enum RecursionType { Full }

    public enum ItemType { Any, Folder, File }

    [Flags]
    public enum ChangeType
    {
        None = 0, Add = 1, Edit = 2, Encoding = 4, Rename = 8, Delete = 16, Undelete = 32, Branch = 64, Merge = 128,
        Lock = 256, Rollback = 512, SourceRename = 1024, Property = 2048
    }

    public abstract class VersionSpec
    {
        public static VersionSpec Latest { get; } = new LatestVersionSpec();
    }

    internal class LatestVersionSpec : VersionSpec
    {
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        internal readonly int ChangesetId;

        public ChangesetVersionSpec(int changesetId)
        {
            ChangesetId = changesetId;
        }
    }

    public class CheckinNoteFieldValue
    {
        internal CheckinNoteFieldValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class CheckinNote
    {
        public CheckinNote(CheckinNoteFieldValue[] values)
        {
            Values = values;
        }

        public CheckinNoteFieldValue[] Values { get; private set; }
    }

    public class AssociatedWorkItemInfo
    {
    }

    public class Item
    {
        internal Item(JToken c)
        {
            ServerItem = (string)c["serverItem"];
            ItemId = (int?)c["itemId"] ?? 0;
            ItemType = (ItemType)Enum.Parse(typeof(ItemType), (string)c["itemType"] ?? "File", true);
        }

        public int ItemId { get; private set; }
        public ItemType ItemType { get; private set; }
        public string ServerItem { get; private set; }
    }

    public class Change
    {
        internal Change(JToken c)
        {
            Item = new Item(c);
            ChangeType = (ChangeType)Enum.Parse(typeof(ChangeType), (string)c["changeType"] ?? "None", true);
        }

        public Item Item { get; private set; }
        public ChangeType ChangeType { get; private set; }
    }

    public class Changeset
    {
        internal Changeset(JToken c, Change[] changes)
        {
            ChangesetId = (int)c["id"];
            Comment = (string)c["comment"];
            Committer = (string)c["committer"];
            CreationDate = TfsStore.ParseDate((string)c["date"]);
            CheckinNote = new CheckinNote((c["checkinNotes"] ?? new JArray())
                .Select(n => new CheckinNoteFieldValue((string)n["name"], (string)n["value"])).ToArray());
            Changes = changes;
        }

        public int ChangesetId { get; private set; }
        public string Comment { get; private set; }
        public string Committer { get; private set; }
        public DateTime CreationDate { get; private set; }
        public CheckinNote CheckinNote { get; private set; }
        /// <summary>
        /// AssociatedWorkItems and WorkItems are always empty here, unlike TFS, which fills them
        /// from the work items associated with the changeset at check-in.
        /// </summary>
        public AssociatedWorkItemInfo[] AssociatedWorkItems { get; } = new AssociatedWorkItemInfo[0];
        public WorkItem[] WorkItems { get; } = new WorkItem[0];
        public Change[] Changes { get; private set; }
    }

    public class VersionControlServer
    {
        private readonly TfsTeamProjectCollection collection;

        internal VersionControlServer(TfsTeamProjectCollection collection)
        {
            this.collection = collection;
        }

        private JArray Changesets(JObject root)
        {
            return TfsStore.Array(TfsStore.Collection(root, collection.InstanceId), "changesets");
        }

        public int GetLatestChangesetId()
        {
            return TfsStore.Read(root => Changesets(root).Select(c => (int)c["id"]).DefaultIfEmpty(0).Max());
        }

        // Changesets in [versionFrom, versionTo] touching items under path, newest first.
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
            VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
        {
            // version, deletionId, recursion and slotMode are not read in this stub: any item
            // equal to path or below it matches, even where TFS with RecursionType.None gives
            // history of the item itself only.
            var from = versionFrom is ChangesetVersionSpec ? ((ChangesetVersionSpec)versionFrom).ChangesetId : 1;
            var to = versionTo is ChangesetVersionSpec ? ((ChangesetVersionSpec)versionTo).ChangesetId : int.MaxValue;
            var folder = (path ?? "$/").TrimEnd('/');
            Func<JToken, bool> under = ch =>
            {
                var item = (string)ch["serverItem"] ?? "";
                return item.Equals(folder, StringComparison.OrdinalIgnoreCase) || item.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
            };
            return TfsStore.Read(root => Changesets(root)
                .Where(c => (int)c["id"] >= from && (int)c["id"] <= to)
                .Where(c => user == null || string.Equals(TfsStore.AfterDomain((string)c["committer"]), TfsStore.AfterDomain(user), StringComparison.OrdinalIgnoreCase))
                .Where(c => (c["changes"] ?? new JArray()).Any(under))
                .OrderByDescending(c => (int)c["id"])
                .Take(maxCount)
                .Select(c => new Changeset(c, includeChanges ? c["changes"].Where(under).Select(ch => new Change(ch)).ToArray() : new Change[0]))
                .ToArray());
        }
    }
}
