// Stand-in for the work item tracking part of the TFS client object model
// (Microsoft.TeamFoundation.WorkItemTracking.Client): projects, types, fields, states, revisions, links,
// attachments and a WIQL subset, all kept in the JSON store file (see TfsStore.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.TeamFoundation.Client;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// Only State and Reason exist in this stub; the TFS enum also names other core fields, such as
    /// Id and Title.
    /// </summary>
    public enum CoreField { State, Reason }

    public enum SaveFlags { MergeAll }

    public enum FieldType { String, Integer, DateTime, PlainText, Html, TreePath, History, Double, Guid, Boolean }

    public static class CoreFieldReferenceNames
    {
        public const string History = "System.History";
    }

    public class ItemAlreadyUpdatedOnServerException : Exception
    {
        public ItemAlreadyUpdatedOnServerException(string message) : base(message)
        {
        }
    }

    public class DeniedOrNotExistException : Exception
    {
        public DeniedOrNotExistException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Holds no id or exception in this stub, unlike the TFS class; DestroyWorkItems adds one for
    /// each id with no stored work item, so a caller can count failures but not tell which id
    /// failed.
    /// </summary>
    public class WorkItemOperationError
    {
        internal WorkItemOperationError()
        {
        }
    }

    public class WorkItemStore
    {
        internal readonly TfsTeamProjectCollection Collection;

        internal WorkItemStore(TfsTeamProjectCollection collection)
        {
            Collection = collection;
        }

        public ProjectCollection Projects
        {
            get { return TfsStore.Read(root => new ProjectCollection(LoadProjects(Coll(root)))); }
        }

        public WorkItemLinkTypeCollection WorkItemLinkTypes
        {
            get { return TfsStore.Read(root => LinkTypes(Coll(root))); }
        }

        public WorkItem GetWorkItem(int id)
        {
            return TfsStore.Read(root =>
            {
                var coll = Coll(root);
                return Build(coll, Find(coll, id), LoadProjects(coll));
            });
        }

        public IEnumerable<WorkItemOperationError> DestroyWorkItems(ICollection<int> ids)
        {
            return TfsStore.Write(root =>
            {
                var coll = Coll(root);
                var errors = new List<WorkItemOperationError>();
                foreach (var id in ids)
                {
                    var rec = TfsStore.Array(coll, "workItems").FirstOrDefault(w => (int)w["id"] == id);
                    if (rec == null)
                    {
                        errors.Add(new WorkItemOperationError());
                        continue;
                    }
                    var attachments = WorkItemType.Strings(rec["attachments"]);
                    TfsStore.Array(coll, "attachments").Where(a => attachments.Contains((string)a["id"])).ToList().ForEach(a => a.Remove());
                    TfsStore.Array(coll, "workItemLinks").Where(l => (int)l["sourceId"] == id || (int)l["targetId"] == id).ToList().ForEach(l => l.Remove());
                    rec.Remove();
                }
                return errors;
            });
        }

        /// <summary>
        /// Does nothing in this stub, unlike TFS, where it reloads the client's cached metadata;
        /// here projects, types and link types are rebuilt from the store file on each read, so no
        /// refresh is needed to see changes to the file.
        /// </summary>
        public void RefreshCache()
        {
        }

        /// <summary>
        /// Also empty here, where TFS brings its local metadata cache in line with the server.
        /// </summary>
        public void SyncToCache()
        {
        }

        internal JObject Coll(JObject root)
        {
            return TfsStore.Collection(root, Collection.InstanceId);
        }

        internal List<Project> LoadProjects(JObject coll)
        {
            var defs = (JArray)TfsStore.Array(coll, "fields").DeepClone();
            return TfsStore.Array(coll, "projects").Select(p => new Project(this, (JObject)p.DeepClone(), defs)).ToList();
        }

        internal static WorkItemLinkTypeCollection LinkTypes(JObject coll)
        {
            return new WorkItemLinkTypeCollection(TfsStore.Array(coll, "linkTypes").Select(t => new WorkItemLinkType(t)).ToList());
        }

        internal static JObject Find(JObject coll, int id)
        {
            return (JObject)TfsStore.Array(coll, "workItems").FirstOrDefault(w => (int)w["id"] == id)
                ?? throw new DeniedOrNotExistException("TF26198: The work item does not exist, or you do not have permission to access it (id " + id + ").");
        }

        internal WorkItem Build(JObject coll, JObject rec, List<Project> projects)
        {
            var last = rec["revisions"].Last;
            var project = projects.FirstOrDefault(p => string.Equals(p.Name, (string)last["System.TeamProject"], StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Work item " + rec["id"] + " names an unknown project.");
            var item = new WorkItem(project.WorkItemTypes[(string)last["System.WorkItemType"]], true);
            item.Load(coll, rec);
            return item;
        }
    }

    public class ProjectCollection : ReadOnlyCollection<Project>
    {
        internal ProjectCollection(IList<Project> list) : base(list)
        {
        }

        public Project this[string projectName]
        {
            get
            {
                return this.FirstOrDefault(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("TF26027: Team project '" + projectName + "' does not exist.");
            }
        }
    }

    public class Project
    {
        internal readonly WorkItemStore Store;
        internal readonly string Name;
        private readonly JObject data;

        internal Project(WorkItemStore store, JObject data, JArray fieldDefinitions)
        {
            Store = store;
            this.data = data;
            Name = (string)data["name"];
            Guid = new Guid((string)data["id"]);
            WorkItemTypes = new WorkItemTypeCollection(TfsStore.Array(data, "workItemTypes").Select(t => new WorkItemType(this, (JObject)t, fieldDefinitions)).ToList());
        }

        public Guid Guid { get; private set; }

        public Uri Uri
        {
            get { return new Uri("vstfs:///Classification/TeamProject/" + Guid.ToString("D")); }
        }

        public WorkItemTypeCollection WorkItemTypes { get; private set; }

        public NodeCollection AreaRootNodes
        {
            get { return Nodes(data["areas"], Name); }
        }

        public NodeCollection IterationRootNodes
        {
            get { return Nodes(data["iterations"], Name); }
        }

        internal static NodeCollection Nodes(JToken list, string parentPath)
        {
            return new NodeCollection((list ?? new JArray()).Select(n => new Node(n, parentPath)).ToList());
        }

        internal bool IsPath(string path, bool area)
        {
            Func<NodeCollection, bool> has = null;
            has = nodes => nodes.Any(n => string.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase) || has(n.ChildNodes));
            return string.Equals(path, Name, StringComparison.OrdinalIgnoreCase) || has(area ? AreaRootNodes : IterationRootNodes);
        }
    }

    public class NodeCollection : ReadOnlyCollection<Node>
    {
        internal NodeCollection(IList<Node> list) : base(list)
        {
        }
    }

    public class Node
    {
        internal Node(JToken node, string parentPath)
        {
            Path = parentPath + "\\" + (string)node["name"];
            ChildNodes = Project.Nodes(node["children"], Path);
        }

        public string Path { get; private set; }
        public NodeCollection ChildNodes { get; private set; }
    }

    public class WorkItemTypeCollection : ReadOnlyCollection<WorkItemType>
    {
        internal WorkItemTypeCollection(IList<WorkItemType> list) : base(list)
        {
        }

        public WorkItemType this[string typeName]
        {
            get
            {
                return this.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("TF26026: Work item type '" + typeName + "' does not exist.");
            }
        }
    }

    public class WorkItemType
    {
        internal readonly Project Project;
        private readonly JObject data;

        internal WorkItemType(Project project, JObject data, JArray fieldDefinitions)
        {
            Project = project;
            this.data = data;
            Name = (string)data["name"];
            var own = Strings(data["fields"]);
            FieldDefinitions = new FieldDefinitionCollection(fieldDefinitions
                .Where(d => ((string)d["refName"]).StartsWith("System.", StringComparison.Ordinal) || own.Contains((string)d["refName"]))
                .Select(d => new FieldDefinition(this, d)).ToList());
        }

        public string Name { get; private set; }
        public FieldDefinitionCollection FieldDefinitions { get; private set; }

        internal IEnumerable<JToken> Transitions
        {
            get { return data["transitions"] ?? new JArray(); }
        }

        internal JToken Transition(string from, string to)
        {
            return Transitions.FirstOrDefault(t => ((string)t["from"] ?? "") == (from ?? "") && (string)t["to"] == to);
        }

        internal bool IsRequired(string refName)
        {
            return Strings(data["required"]).Contains(refName);
        }

        internal static List<string> Strings(JToken array)
        {
            return array == null ? new List<string>() : array.Select(x => (string)x).ToList();
        }
    }

    public class FieldDefinitionCollection : ReadOnlyCollection<FieldDefinition>
    {
        internal FieldDefinitionCollection(IList<FieldDefinition> list) : base(list)
        {
        }
    }

    public class FieldDefinition
    {
        internal readonly object Default;
        internal readonly bool Required;

        internal FieldDefinition(WorkItemType type, JToken def)
        {
            ReferenceName = (string)def["refName"];
            Name = (string)def["name"] ?? ReferenceName;
            FieldType = (FieldType)Enum.Parse(typeof(FieldType), (string)def["type"] ?? "String", true);
            var allowed = ReferenceName == "System.State" ? type.Transitions.Select(t => (string)t["to"])
                : ReferenceName == "System.Reason" ? type.Transitions.SelectMany(t => WorkItemType.Strings(t["reasons"]))
                : WorkItemType.Strings(def["allowedValues"]);
            AllowedValues = new AllowedValuesCollection(allowed.Distinct().ToList());
            Default = FieldValues.FromToken(def["default"], FieldType);
            Required = type.IsRequired(ReferenceName) || ReferenceName == "System.State" || ReferenceName == "System.Reason";
        }

        public string ReferenceName { get; private set; }
        public string Name { get; private set; }
        public FieldType FieldType { get; private set; }
        public AllowedValuesCollection AllowedValues { get; private set; }

        public Type SystemType
        {
            get
            {
                switch (FieldType)
                {
                    case FieldType.Integer: return typeof(int);
                    case FieldType.Double: return typeof(double);
                    case FieldType.DateTime: return typeof(DateTime);
                    case FieldType.Guid: return typeof(Guid);
                    case FieldType.Boolean: return typeof(bool);
                    default: return typeof(string);
                }
            }
        }
    }

    public class AllowedValuesCollection : ReadOnlyCollection<string>
    {
        internal AllowedValuesCollection(IList<string> list) : base(list)
        {
        }
    }

    // Field values are kept typed by FieldType (int, double, DateTime in UTC, bool, Guid, string).
    internal static class FieldValues
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static object Convert(object v, FieldType type)
        {
            var s = v as string;
            if (v == null || s != null && s.Trim().Length == 0 && type != FieldType.String && type != FieldType.PlainText
                && type != FieldType.Html && type != FieldType.History && type != FieldType.TreePath)
            {
                return null;
            }
            switch (type)
            {
                case FieldType.Integer: return s != null ? int.Parse(s, NumberStyles.Integer, Inv) : System.Convert.ToInt32(v, Inv);
                case FieldType.Double: return s != null ? double.Parse(s, NumberStyles.Float, Inv) : System.Convert.ToDouble(v, Inv);
                case FieldType.DateTime: return v is DateTime ? Utc((DateTime)v) : TfsStore.ParseDate(System.Convert.ToString(v, Inv));
                case FieldType.Boolean: return System.Convert.ToBoolean(v, Inv);
                case FieldType.Guid: return v is Guid ? v : new Guid(v.ToString());
                default: return s ?? System.Convert.ToString(v, Inv);
            }
        }

        // An unconvertible value is kept as given; Validate() then reports the field.
        internal static object TryConvert(object v, FieldType type)
        {
            try
            {
                return Convert(v, type);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return v;
            }
        }

        internal static object FromToken(JToken t, FieldType type)
        {
            var value = t == null || t.Type == JTokenType.Null ? null : TryConvert(t is JValue ? ((JValue)t).Value : t.ToString(), type);
            return value is DateTime ? ((DateTime)value).ToLocalTime() : value; // like TFS, dates read in local time
        }

        internal static JToken ToToken(object v)
        {
            return v == null ? JValue.CreateNull() : v is DateTime ? new JValue(Utc((DateTime)v).ToString("o", Inv)) : new JValue(v);
        }

        internal static DateTime Utc(DateTime d)
        {
            return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        internal static string Text(object v)
        {
            return v == null ? "" : System.Convert.ToString(v, Inv);
        }

        internal static bool Same(object a, object b)
        {
            return Equals(a is DateTime ? Utc((DateTime)a) : a, b is DateTime ? Utc((DateTime)b) : b) || Text(a) == "" && Text(b) == "";
        }
    }

    public class FieldCollection : ReadOnlyCollection<Field>
    {
        internal FieldCollection(IList<Field> list) : base(list)
        {
        }

        public Field this[string name]
        {
            get { return Find(name) ?? throw new ArgumentException("TF26027: Field '" + name + "' does not exist."); }
        }

        public Field this[CoreField field]
        {
            get { return this[field == CoreField.State ? "System.State" : "System.Reason"]; }
        }

        public bool Contains(string name)
        {
            return Find(name) != null;
        }

        internal Field Find(string name)
        {
            return this.FirstOrDefault(f => string.Equals(f.ReferenceName, name, StringComparison.OrdinalIgnoreCase))
                ?? this.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Field
    {
        internal readonly FieldDefinition Definition;
        private readonly WorkItem item;
        internal object RawValue;

        internal Field(FieldDefinition definition, WorkItem item, object value)
        {
            Definition = definition;
            this.item = item;
            RawValue = value;
        }

        public string ReferenceName
        {
            get { return Definition.ReferenceName; }
        }

        public string Name
        {
            get { return Definition.Name; }
        }

        // Like TFS, a text field without a value reads as "".
        public object Value
        {
            get { return RawValue ?? (Definition.SystemType == typeof(string) ? "" : null); }
            set
            {
                if (item == null)
                {
                    throw new InvalidOperationException("Fields of a revision are read-only.");
                }
                item.SetField(this, value);
            }
        }

        public object ValueWithServerDefault
        {
            get { return RawValue; }
        }

        public AllowedValuesCollection AllowedValues
        {
            get { return item == null ? Definition.AllowedValues : item.AllowedValuesOf(this); }
        }
    }

    public class RevisionCollection : ReadOnlyCollection<Revision>
    {
        internal RevisionCollection(IList<Revision> list) : base(list)
        {
        }
    }

    public class Revision
    {
        /// <summary>
        /// Exposes only Fields in this stub; the TFS Revision also has an index, links and
        /// attachments.
        /// </summary>
        internal Revision(FieldCollection fields)
        {
            Fields = fields;
        }

        public FieldCollection Fields { get; private set; }
    }

    public class WorkItem
    {
        private const string StateField = "System.State", ReasonField = "System.Reason", HistoryField = CoreFieldReferenceNames.History;
        private readonly Dictionary<string, object> loaded = new Dictionary<string, object>();
        private readonly List<Link> loadedLinks = new List<Link>();

        public WorkItem(WorkItemType type) : this(type, true)
        {
            Set("System.WorkItemType", type.Name);
            Set("System.TeamProject", type.Project.Name);
            Set("System.AreaPath", Get("System.AreaPath") ?? type.Project.Name);
            Set("System.IterationPath", Get("System.IterationPath") ?? type.Project.Name);
            Set(HistoryField, "");
            Set(StateField, type.Transitions.Where(t => string.IsNullOrEmpty((string)t["from"])).Select(t => (string)t["to"]).FirstOrDefault());
        }

        internal WorkItem(WorkItemType type, bool blank)
        {
            Type = type;
            Fields = new FieldCollection(type.FieldDefinitions.Select(d => new Field(d, this, d.Default)).ToList());
            Revisions = new RevisionCollection(new List<Revision>());
            Links = new LinkCollection();
            Attachments = new AttachmentCollection();
        }

        public int Id { get; private set; }
        public int Revision { get; private set; }
        public WorkItemType Type { get; private set; }
        public FieldCollection Fields { get; private set; }
        public RevisionCollection Revisions { get; private set; }
        public LinkCollection Links { get; private set; }
        public AttachmentCollection Attachments { get; private set; }

        public Project Project
        {
            get { return Type.Project; }
        }

        public string State
        {
            get { return Get(StateField) as string; }
        }

        public DateTime ChangedDate
        {
            get { return Get("System.ChangedDate") as DateTime? ?? DateTime.MinValue; }
        }

        public string History
        {
            get { return Get(HistoryField) as string; }
            set { Set(HistoryField, value); }
        }

        private object Get(string refName)
        {
            var f = Fields.Find(refName);
            return f == null ? null : f.RawValue;
        }

        private void Set(string refName, object value)
        {
            var f = Fields.Find(refName);
            if (f != null)
            {
                SetField(f, value);
            }
        }

        private object Loaded(string refName)
        {
            object v;
            return loaded.TryGetValue(refName, out v) ? v : null;
        }

        private string LoadedState
        {
            get { return Loaded(StateField) as string ?? ""; }
        }

        // Setting State picks the transition's default reason (or the loaded reason when back in the loaded state).
        internal void SetField(Field field, object value)
        {
            field.RawValue = FieldValues.TryConvert(value, field.Definition.FieldType);
            if (field.ReferenceName == StateField && field.RawValue != null)
            {
                var state = field.RawValue as string;
                var transition = Type.Transition(LoadedState, state);
                if (state == LoadedState)
                {
                    Set(ReasonField, Loaded(ReasonField));
                }
                else if (transition != null)
                {
                    Set(ReasonField, WorkItemType.Strings(transition["reasons"]).FirstOrDefault());
                }
            }
            if (field.ReferenceName == StateField || field.ReferenceName == ReasonField)
            {
                ApplyTransitionRules();
            }
        }

        // A transition's "fields" set other fields on the way, "@Reason" copying the reason.
        private void ApplyTransitionRules()
        {
            var state = Get(StateField) as string;
            var transition = state == null || state == LoadedState ? null : Type.Transition(LoadedState, state);
            var rules = transition == null ? null : transition["fields"] as JObject;
            foreach (var rule in rules == null ? new JProperty[0] : rules.Properties())
            {
                var f = Fields.Find(rule.Name);
                if (f != null && f.ReferenceName != StateField && f.ReferenceName != ReasonField)
                {
                    f.RawValue = (string)rule.Value == "@Reason" ? Get(ReasonField) : FieldValues.FromToken(rule.Value, f.Definition.FieldType);
                }
            }
        }

        internal AllowedValuesCollection AllowedValuesOf(Field field)
        {
            var from = LoadedState;
            if (field.ReferenceName == StateField)
            {
                var states = Type.Transitions.Where(t => ((string)t["from"] ?? "") == from).Select(t => (string)t["to"]);
                return new AllowedValuesCollection((from == "" ? states : new[] { from }.Concat(states)).Distinct().ToList());
            }
            if (field.ReferenceName == ReasonField)
            {
                var state = Get(StateField) as string;
                var transition = Type.Transition(from, state);
                var reasons = transition == null ? new List<string>() : WorkItemType.Strings(transition["reasons"]);
                if (state == from && Loaded(ReasonField) is string)
                {
                    reasons.Insert(0, (string)Loaded(ReasonField));
                }
                return new AllowedValuesCollection(reasons.Distinct().ToList());
            }
            return field.Definition.AllowedValues;
        }

        public ArrayList Validate()
        {
            var invalid = new ArrayList();
            foreach (var f in Fields)
            {
                var d = f.Definition;
                var text = FieldValues.Text(f.RawValue);
                var ok = (f.RawValue == null || f.RawValue.GetType() == d.SystemType)
                    && (text != "" || !d.Required)
                    && (text == "" || d.FieldType == FieldType.TreePath || f.AllowedValues.Count == 0 || f.AllowedValues.Contains(text))
                    && (text == "" || d.FieldType != FieldType.TreePath || Project.IsPath(text, d.ReferenceName != "System.IterationPath"));
                if (!ok)
                {
                    invalid.Add(f);
                }
            }
            return invalid;
        }

        public bool IsValid()
        {
            return Validate().Count == 0;
        }

        public void Save()
        {
            Commit(false);
        }

        // MergeAll: fails when the stored item has a newer revision than this one was loaded at.
        public void Save(SaveFlags saveFlags)
        {
            Commit(true);
        }

        private void Commit(bool failIfStale)
        {
            var links = Links.Cast<Link>().ToList();
            var added = links.Except(loadedLinks).ToList();
            var removed = loadedLinks.Except(links).ToList();
            var pending = Attachments.Cast<Attachment>().Where(a => a.LocalPath != null).ToList();
            var changed = Fields.Where(f => Id == 0 || !FieldValues.Same(f.RawValue, Loaded(f.ReferenceName))).ToList();
            if (changed.Count == 0 && added.Count == 0 && removed.Count == 0 && pending.Count == 0)
            {
                return;
            }
            var invalid = Validate();
            if (invalid.Count > 0)
            {
                // TFS reports an invalid save with a ValidationException; this stub throws
                // InvalidOperationException instead, naming each invalid field's reference name
                // and raw value in the message.
                throw new InvalidOperationException("TF237124: Work Item is not ready to save. Invalid fields: "
                    + string.Join(", ", invalid.Cast<Field>().Select(f => f.ReferenceName + "=" + f.RawValue)));
            }
            var contents = pending.Select(a => System.Convert.ToBase64String(File.ReadAllBytes(a.LocalPath))).ToList();
            var store = Project.Store;
            TfsStore.Write(root =>
            {
                var coll = store.Coll(root);
                var items = TfsStore.Array(coll, "workItems");
                JObject rec;
                if (Id == 0)
                {
                    var newId = Math.Max((int?)coll["nextId"] ?? 1, items.Select(w => (int)w["id"] + 1).DefaultIfEmpty(1).Max());
                    coll["nextId"] = newId + 1;
                    rec = new JObject { ["id"] = newId, ["revisions"] = new JArray(), ["externalLinks"] = new JArray(), ["attachments"] = new JArray() };
                    items.Add(rec);
                }
                else
                {
                    rec = WorkItemStore.Find(coll, Id);
                    if (failIfStale && TfsStore.Array(rec, "revisions").Count > Revision)
                    {
                        throw new ItemAlreadyUpdatedOnServerException("TF237079: Work item " + Id + " has been updated by someone else since it was opened (revision " + Revision + ").");
                    }
                }
                var id = (int)rec["id"];
                var revisions = TfsStore.Array(rec, "revisions");
                var snapshot = revisions.Count > 0 ? (JObject)revisions.Last.DeepClone() : new JObject();
                foreach (var f in changed)
                {
                    snapshot[f.ReferenceName] = FieldValues.ToToken(f.RawValue);
                }
                var now = DateTime.UtcNow;
                now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
                var previous = revisions.Count > 0 ? (FieldValues.FromToken(revisions.Last["System.ChangedDate"], FieldType.DateTime) as DateTime?)?.ToUniversalTime() : null;
                if (previous.HasValue && now <= previous.Value)
                {
                    now = previous.Value.AddMilliseconds(1);
                }
                var user = (string)store.Collection.Server.Check(root)["displayName"];
                snapshot["System.Id"] = id;
                snapshot["System.Rev"] = revisions.Count + 1;
                snapshot["System.ChangedDate"] = FieldValues.ToToken(now);
                snapshot["System.ChangedBy"] = user;
                snapshot[HistoryField] = FieldValues.Text(Get(HistoryField));
                if (revisions.Count == 0)
                {
                    snapshot["System.CreatedDate"] = snapshot["System.ChangedDate"];
                    snapshot["System.CreatedBy"] = user;
                }
                revisions.Add(snapshot);

                var stored = TfsStore.Array(coll, "workItemLinks");
                Func<JToken, string, int, int, bool> isLink = (x, type, s, t) => (string)x["linkType"] == type && (int)x["sourceId"] == s && (int)x["targetId"] == t;
                foreach (var l in added.OfType<WorkItemLink>())
                {
                    var other = l.SourceId == 0 || l.SourceId == id ? l.TargetId : l.SourceId;
                    var type = l.End.LinkType;
                    int source = l.End.IsForwardLink ? id : other, target = l.End.IsForwardLink ? other : id;
                    if (!stored.Any(x => isLink(x, type.ReferenceName, source, target) || !type.IsDirectional && isLink(x, type.ReferenceName, target, source)))
                    {
                        stored.Add(new JObject { ["linkType"] = type.ReferenceName, ["sourceId"] = source, ["targetId"] = target });
                    }
                }
                foreach (var l in removed.OfType<RelatedLink>())
                {
                    stored.Where(x => isLink(x, l.LinkTypeEnd.LinkType.ReferenceName, l.SourceId, l.TargetId)).ToList().ForEach(x => x.Remove());
                }
                foreach (var l in removed.OfType<ExternalLink>())
                {
                    TfsStore.Array(rec, "externalLinks").Where(x => (string)x == l.LinkedArtifactUri).ToList().ForEach(x => x.Remove());
                }
                for (int i = 0; i < pending.Count; i++)
                {
                    var attachmentId = Guid.NewGuid().ToString("D");
                    TfsStore.Array(coll, "attachments").Add(new JObject { ["id"] = attachmentId, ["name"] = pending[i].Name, ["content"] = contents[i] });
                    TfsStore.Array(rec, "attachments").Add(attachmentId);
                }
                Load(coll, rec);
                return id;
            });
        }

        internal void Load(JObject coll, JObject rec)
        {
            Id = (int)rec["id"];
            var revisions = TfsStore.Array(rec, "revisions");
            Revision = revisions.Count;
            Func<JToken, FieldDefinition, object> valueOf = (snapshot, d) =>
                FieldValues.FromToken(snapshot[d.ReferenceName], d.FieldType) ?? (d.ReferenceName == HistoryField ? "" : null);
            Revisions = new RevisionCollection(revisions.Select(r =>
                new Revision(new FieldCollection(Type.FieldDefinitions.Select(d => new Field(d, null, valueOf(r, d))).ToList()))).ToList());
            loaded.Clear();
            foreach (var f in Fields)
            {
                f.RawValue = f.ReferenceName == HistoryField ? "" : valueOf(revisions.Last, f.Definition);
                loaded[f.ReferenceName] = f.RawValue;
            }

            var types = WorkItemStore.LinkTypes(coll);
            loadedLinks.Clear();
            foreach (var l in TfsStore.Array(coll, "workItemLinks"))
            {
                var type = types.FirstOrDefault(t => t.ReferenceName == (string)l["linkType"]);
                int source = (int)l["sourceId"], target = (int)l["targetId"];
                if (type != null && source == Id)
                {
                    loadedLinks.Add(new RelatedLink(type.ForwardEnd, target, source, target));
                }
                if (type != null && target == Id)
                {
                    loadedLinks.Add(new RelatedLink(type.ReverseEnd, source, source, target));
                }
            }
            loadedLinks.AddRange(WorkItemType.Strings(rec["externalLinks"]).Select(u => new ExternalLink(u)));
            Links.Reset(loadedLinks);

            var collection = Project.Store.Collection;
            var blobs = TfsStore.Array(coll, "attachments");
            Attachments.Reset(WorkItemType.Strings(rec["attachments"])
                .Select(a => blobs.FirstOrDefault(b => (string)b["id"] == a))
                .Where(b => b != null)
                .Select(b =>
                {
                    var content = (string)b["content"] ?? "";
                    var length = content.Length * 3L / 4 - (content.EndsWith("==") ? 2 : content.EndsWith("=") ? 1 : 0);
                    var uri = collection.Server.Url + "/" + collection.CollectionName + "/_apis/wit/attachments/" + b["id"] + "?fileName=" + Uri.EscapeDataString((string)b["name"]);
                    return new Attachment((string)b["name"], length, new Uri(uri));
                }));
        }
    }

    public class LinkCollection : CollectionBase
    {
        internal LinkCollection()
        {
        }

        public int Add(Link link)
        {
            return List.Add(link);
        }

        public void Remove(Link link)
        {
            List.Remove(link);
        }

        protected override void OnValidate(object value)
        {
            if (!(value is Link))
            {
                throw new ArgumentException("Only Link objects can be added.");
            }
        }

        internal void Reset(IEnumerable<Link> links)
        {
            InnerList.Clear();
            InnerList.AddRange(links.ToList());
        }
    }

    public abstract class Link
    {
        internal Link()
        {
        }
    }

    public class RelatedLink : Link
    {
        internal readonly int SourceId, TargetId;

        /// <summary>
        /// Internal here, while callers can construct the TFS RelatedLink; in this stub a caller
        /// adds a new link as a WorkItemLink, and RelatedLink objects come only from loading the
        /// store's links.
        /// </summary>
        internal RelatedLink(WorkItemLinkTypeEnd end, int relatedId, int sourceId, int targetId)
        {
            LinkTypeEnd = end;
            RelatedWorkItemId = relatedId;
            SourceId = sourceId;
            TargetId = targetId;
        }

        public int RelatedWorkItemId { get; private set; }
        public WorkItemLinkTypeEnd LinkTypeEnd { get; private set; }
    }

    public class WorkItemLink : Link
    {
        internal readonly WorkItemLinkTypeEnd End;
        internal readonly int SourceId, TargetId;

        public WorkItemLink(WorkItemLinkTypeEnd linkTypeEnd, int sourceId, int targetId)
        {
            End = linkTypeEnd;
            SourceId = sourceId;
            TargetId = targetId;
        }
    }

    public class ExternalLink : Link
    {
        /// <summary>
        /// Internal here, unlike the TFS ExternalLink, which callers construct; external links are
        /// only read from the store's externalLinks list and can be removed but not added.
        /// </summary>
        internal ExternalLink(string uri)
        {
            LinkedArtifactUri = uri;
        }

        public string LinkedArtifactUri { get; private set; }
    }

    public class WorkItemLinkTypeCollection : ReadOnlyCollection<WorkItemLinkType>
    {
        internal WorkItemLinkTypeCollection(IList<WorkItemLinkType> list) : base(list)
        {
        }
    }

    public class WorkItemLinkType
    {
        public enum Topology { Network, DirectedNetwork, Dependency, Tree }

        internal WorkItemLinkType(JToken t)
        {
            ReferenceName = (string)t["referenceName"];
            IsActive = (bool?)t["isActive"] ?? true;
            IsNonCircular = (bool?)t["isNonCircular"] ?? false;
            IsDirectional = (bool?)t["isDirectional"] ?? false;
            LinkTopology = (Topology)Enum.Parse(typeof(Topology), (string)t["topology"] ?? "Network", true);
            ForwardEnd = new WorkItemLinkTypeEnd(this, (string)t["forwardName"], true);
            ReverseEnd = IsDirectional ? new WorkItemLinkTypeEnd(this, (string)t["reverseName"], false) : ForwardEnd;
        }

        public string ReferenceName { get; private set; }
        public WorkItemLinkTypeEnd ForwardEnd { get; private set; }
        public WorkItemLinkTypeEnd ReverseEnd { get; private set; }
        public bool IsActive { get; private set; }
        public bool IsNonCircular { get; private set; }
        public bool IsDirectional { get; private set; }
        public Topology LinkTopology { get; private set; }
    }

    public class WorkItemLinkTypeEnd
    {
        internal WorkItemLinkTypeEnd(WorkItemLinkType type, string name, bool forward)
        {
            LinkType = type;
            Name = name;
            IsForwardLink = forward;
        }

        public string Name { get; private set; }
        public WorkItemLinkType LinkType { get; private set; }
        public bool IsForwardLink { get; private set; }
    }

    public class AttachmentCollection : CollectionBase
    {
        internal AttachmentCollection()
        {
        }

        public int Add(Attachment attachment)
        {
            return List.Add(attachment);
        }

        internal void Reset(IEnumerable<Attachment> attachments)
        {
            InnerList.Clear();
            InnerList.AddRange(attachments.ToList());
        }
    }

    public class Attachment
    {
        internal readonly string LocalPath;

        // The file's content is copied into the store when the work item is saved.
        public Attachment(string path)
        {
            LocalPath = path;
            Name = Path.GetFileName(path);
            Length = new FileInfo(path).Length;
        }

        internal Attachment(string name, long length, Uri uri)
        {
            Name = name;
            Length = length;
            Uri = uri;
        }

        public string Name { get; private set; }
        public long Length { get; private set; }
        public Uri Uri { get; private set; }
    }

    public class WorkItemCollection : ReadOnlyCollection<WorkItem>
    {
        internal WorkItemCollection(IList<WorkItem> list) : base(list)
        {
        }

        /// <summary>
        /// Ignored in this stub: BeginQuery builds every matching work item in full, while TFS
        /// pages field data in by this size.
        /// </summary>
        public int PageSize { get; set; }
    }

    public interface ICancelableAsyncResult : IAsyncResult
    {
        void Cancel();
    }

    public class Query
    {
        private readonly WorkItemStore store;
        private readonly Wiql wiql;

        public Query(WorkItemStore store, string wiql, IDictionary context, bool dayPrecision)
        {
            // context and dayPrecision are not read in this stub, whereas TFS takes macro values
            // such as project from context and compares dates by day when dayPrecision is set; the
            // WIQL is parsed here, so unsupported syntax throws at construction.
            this.store = store;
            this.wiql = new Wiql(wiql);
        }

        public ICancelableAsyncResult BeginQuery()
        {
            // Runs the whole query and builds all work items before returning an already completed
            // result, unlike TFS, whose BeginQuery returns at once and lets EndQuery wait.
            return new QueryResult(TfsStore.Read(root =>
            {
                var coll = store.Coll(root);
                var projects = store.LoadProjects(coll);
                return wiql.Run(coll).Select(rec => store.Build(coll, rec, projects)).ToList();
            }));
        }

        public WorkItemCollection EndQuery(ICancelableAsyncResult result)
        {
            return new WorkItemCollection(((QueryResult)result).Items);
        }

        private class QueryResult : ICancelableAsyncResult
        {
            internal readonly List<WorkItem> Items;

            internal QueryResult(List<WorkItem> items)
            {
                Items = items;
            }

            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
            public bool CompletedSynchronously => true;
            public bool IsCompleted => true;

            /// <summary>
            /// Nothing to stop, since the query already finished inside BeginQuery.
            /// </summary>
            public void Cancel()
            {
            }
        }
    }

    // WIQL subset: SELECT ... FROM WorkItems [WHERE cond AND cond ...] [ORDER BY [field] [ASC|DESC]],
    // cond = [field] (= | <> | < | > | <= | >=) literal, or [field] IN (literal, ...).
    internal class Wiql
    {
        private readonly string text;
        private readonly List<string> tokens;
        private readonly List<string[]> conditions = new List<string[]>();
        private readonly string orderBy;
        private readonly bool descending;
        private int pos;

        internal Wiql(string text)
        {
            this.text = text;
            tokens = Regex.Matches(text ?? "", @"\[[^\]]*\]|'(?:[^']|'')*'|>=|<=|<>|[=<>(),]|[^\s\[\]'=<>(),]+").Cast<Match>().Select(m => m.Value).ToList();
            Expect("SELECT");
            while (!Is("FROM"))
            {
                Next();
            }
            if (!string.Equals(Next(), "WorkItems", StringComparison.OrdinalIgnoreCase))
            {
                throw Error();
            }
            // Conditions join only by AND: OR, parentheses, EVER, UNDER, CONTAINS and the other
            // WIQL forms that TFS accepts throw TF51005, and a bare macro such as @Me is compared
            // as plain text instead of being expanded.
            if (Is("WHERE"))
            {
                do
                {
                    var condition = new List<string> { Field(), Next().ToUpperInvariant() };
                    if (condition[1] == "IN")
                    {
                        Expect("(");
                        do
                        {
                            condition.Add(Literal());
                        }
                        while (Is(","));
                        Expect(")");
                    }
                    else if (new[] { "=", "<>", "<", ">", "<=", ">=" }.Contains(condition[1]))
                    {
                        condition.Add(Literal());
                    }
                    else
                    {
                        throw Error();
                    }
                    conditions.Add(condition.ToArray());
                }
                while (Is("AND"));
            }
            if (Is("ORDER"))
            {
                Expect("BY");
                // One sort field only; TFS WIQL also takes a comma-separated list, which here
                // leaves tokens unread and throws TF51005 below.
                orderBy = Field();
                descending = Is("DESC");
                if (!descending)
                {
                    Is("ASC");
                }
            }
            if (pos < tokens.Count)
            {
                throw Error();
            }
        }

        private string Next()
        {
            if (pos >= tokens.Count)
            {
                throw Error();
            }
            return tokens[pos++];
        }

        private bool Is(string word)
        {
            var match = pos < tokens.Count && string.Equals(tokens[pos], word, StringComparison.OrdinalIgnoreCase);
            pos += match ? 1 : 0;
            return match;
        }

        private void Expect(string word)
        {
            if (!Is(word))
            {
                throw Error();
            }
        }

        private string Field()
        {
            return Next().Trim('[', ']');
        }

        private string Literal()
        {
            var t = Next();
            return t.StartsWith("'") ? t.Substring(1, t.Length - 2).Replace("''", "'") : t;
        }

        private Exception Error()
        {
            return new ArgumentException("TF51005: Unsupported WIQL near token " + pos + ": " + text);
        }

        internal List<JObject> Run(JObject coll)
        {
            var types = TfsStore.Array(coll, "fields").ToDictionary(f => (string)f["refName"],
                f => (FieldType)Enum.Parse(typeof(FieldType), (string)f["type"] ?? "String", true), StringComparer.OrdinalIgnoreCase);
            Func<string, FieldType> typeOf = r => types.ContainsKey(r) ? types[r] : FieldType.String;
            var hits = TfsStore.Array(coll, "workItems").OfType<JObject>()
                .Where(w => w["revisions"] is JArray && w["revisions"].Any())
                .Where(w => conditions.All(c => Matches(ValueOf(w, c[0]), c[1], c.Skip(2).ToList(), typeOf(c[0]))))
                .ToList();
            if (orderBy != null)
            {
                hits.Sort((a, b) =>
                {
                    var c = Compare(ValueOf(a, orderBy), ValueOf(b, orderBy), typeOf(orderBy));
                    c = c != 0 ? c : ((int)a["id"]).CompareTo((int)b["id"]);
                    return descending ? -c : c;
                });
            }
            return hits;
        }

        private static string ValueOf(JObject item, string refName)
        {
            var v = string.Equals(refName, "System.Id", StringComparison.OrdinalIgnoreCase)
                ? item["id"] : ((JObject)item["revisions"].Last).GetValue(refName, StringComparison.OrdinalIgnoreCase);
            return v is JValue ? Convert.ToString(((JValue)v).Value, CultureInfo.InvariantCulture) : null;
        }

        private bool Matches(string value, string op, List<string> literals, FieldType type)
        {
            var c = literals.Select(l => Compare(value, l, type)).ToList();
            switch (op)
            {
                case "=":
                case "IN": return c.Contains(0);
                case "<>": return !c.Contains(0);
                case "<": return c[0] < 0;
                case ">": return c[0] > 0;
                case "<=": return c[0] <= 0;
                default: return c[0] >= 0;
            }
        }

        // Numbers as numbers, dates as instants (no offset = UTC), everything else case-insensitively.
        private static int Compare(string a, string b, FieldType type)
        {
            a = a ?? "";
            b = b ?? "";
            double x, y;
            DateTime d, e;
            const DateTimeStyles utc = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            if ((type == FieldType.Integer || type == FieldType.Double)
                && double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                return x.CompareTo(y);
            }
            if (type == FieldType.DateTime && DateTime.TryParse(a, CultureInfo.InvariantCulture, utc, out d) && DateTime.TryParse(b, CultureInfo.InvariantCulture, utc, out e))
            {
                return d.CompareTo(e);
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
