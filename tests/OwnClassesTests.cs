/*
 * Tests the synchronizer's own classes directly rather than through controllers: user validation
 * against the administrator list, FieldMapper's conversion of single values between Jira JSON
 * tokens and TFS field values, the configuration export and comment synchronization. Each test
 * instance makes a profile with a unique name and, in the constructor, the TFS project collection
 * and Jira field metadata for it. ToJira and ToTfs wrap one FieldMapping in a list and hand it
 * with these to FieldMapper, so each assertion checks exactly one mapping. Some tests add the
 * profile, mappings or comments to shared services and stores, and the export test removes what it
 * added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Mapping;
using synchronizer.Security;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class OwnClassesTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own profile,
        /// collection and metadata.
        /// </summary>
        private readonly SyncProfile profile = TestEnvironment.NewProfile("own classes " + Guid.NewGuid());
        private readonly TfsTeamProjectCollection collection;
        private readonly Dictionary<string, JiraFieldMeta> meta;

        public OwnClassesTests()
        {
            // The collection and Jira field metadata are fetched once per instance and passed to
            // every FieldMapper call below.
            collection = TestEnvironment.Resolve<ITfsService>().GetProjectCollectionObject(profile, profile.TfsCollection);
            meta = TestEnvironment.Resolve<IJiraService>().GetCachedFieldsMetadata(profile);
        }

        /// <summary>
        /// The mode defaults to converting types; tests pass another mode where they check copying,
        /// last-path-part or value-map behaviour.
        /// </summary>
        private static FieldMapping Map(string jira, string tfs, string tfsType, int mode = FieldMapping.MAPPING_MODE_CONVERT_TYPES)
        {
            return new FieldMapping { JiraField = jira, TfsField = tfs, TfsType = tfsType, MappingMode = mode };
        }

        private JToken ToJira(FieldMapping mapping, object tfsValue)
        {
            // Converts a TFS value into the Jira value for mapping.JiraField, looking the mapping
            // up in a list holding only this one.
            return FieldMapper.GetJiraFieldValue(profile, collection, new List<FieldMapping> { mapping }, meta, mapping.JiraField, tfsValue, null);
        }

        private object ToTfs(FieldMapping mapping, JToken jiraValue)
        {
            // Converts a Jira token into the TFS value for mapping.TfsField, with the same
            // one-mapping list.
            return FieldMapper.GetTfsFieldValue(profile, collection, new List<FieldMapping> { mapping }, meta, mapping.TfsField, jiraValue, null);
        }

        [Fact]
        public void UserValidatorAcceptsAnAdministratorRefusesRightsToOthersAndRejectsAWrongPassword()
        {
            // The administrator list is rewritten to name one domain-qualified user; a comment
            // line and a blank line before it must not stop the entry being read.
            var acl = UserValidator.getAclFile();
            Directory.CreateDirectory(Path.GetDirectoryName(acl));
            File.WriteAllText(acl, "# administrators\n\nTFS\\alice\n");
            var validator = new UserValidator();
            bool isAdmin;

            // The administrator is recognised both as name plus a separate domain and as
            // DOMAIN\name with an empty domain.
            Assert.True(validator.validateUserAndCheckIfAdmin("alice", "TFS", "alice-pw", out isAdmin) && isAdmin);
            Assert.True(validator.validateUserAndCheckIfAdmin("TFS\\alice", "", "alice-pw", out isAdmin) && isAdmin);
            // A valid user not on the list passes validation with isAdmin false; a wrong password
            // fails validation and also leaves isAdmin false.
            Assert.True(validator.validateUserAndCheckIfAdmin("bob", "TFS", "bob-pw", out isAdmin));
            Assert.False(isAdmin);
            Assert.False(validator.validateUserAndCheckIfAdmin("alice", "TFS", "bob-pw", out isAdmin));
            Assert.False(isAdmin);
        }

        [Fact]
        public void ValueCasterConvertsEachJiraSchemaTypeToTheTfsFieldTypeAndBack()
        {
            // HTML from TFS becomes Jira wiki markup, bold to asterisks and paragraphs to new
            // lines; Jira text becomes escaped HTML with <br/> for each line break.
            var html = Map("description", "System.Description", "Html");
            Assert.Equal("Hello *World*\nnext", ToJira(html, "<p>Hello <b>World</b></p><p>next</p>").Value<string>());
            Assert.Equal("a &lt; b<br/>c", ToTfs(html, "a < b\nc"));

            var points = Map("customfield_10400", "Microsoft.VSTS.Common.Priority", "Integer");
            // A TFS integer goes to Jira as a float, and a Jira 2.6 comes back as the integer 3,
            // so the conversion rounds rather than truncates.
            Assert.Equal(JTokenType.Float, ToJira(points, 3).Type);
            Assert.Equal(3, ToTfs(points, 2.6));
            // Text that is not a number cannot fill this numeric Jira field and raises
            // MappingException.
            Assert.Throws<MappingException>(() => ToJira(Map("customfield_10400", "System.Title", "String"), "many"));

            var labels = Map("labels", "System.Tags", "PlainText");
            // Jira labels join with ", " by default; with the separator ";" TFS text splits on it
            // with surrounding spaces trimmed, and labels join with no space.
            Assert.Equal("login, ui", ToTfs(labels, new JArray("login", "ui")));
            labels.TfsListSeparator = ";";
            Assert.Equal(new[] { "login", "ui" }, ToJira(labels, "login; ui").Values<string>());
            Assert.Equal("login;ui", ToTfs(labels, new JArray("login", "ui")));

            // Copying the last path part: "TfsProject\Backend" gives the component Backend, a
            // component name goes under the project root, and a three-part path raises
            // MappingException.
            var area = Map("components", "System.AreaPath", "TreePath", FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART);
            Assert.Equal("[{\"name\":\"Backend\"}]", ToJira(area, "TfsProject\\Backend").ToString(Formatting.None));
            Assert.Equal("TfsProject\\Frontend", ToTfs(area, JArray.Parse("[{\"name\":\"Frontend\"}]")));
            Assert.Throws<MappingException>(() => ToJira(area, "TfsProject\\Backend\\Database"));

            var severity = Map("customfield_10300", "System.Title", "String");
            // An option field wraps the text as {"value": ...}; text outside the allowed options
            // raises, and reading takes the value and ignores the id.
            Assert.Equal("{\"value\":\"Major\"}", ToJira(severity, "Major").ToString(Formatting.None));
            Assert.Throws<MappingException>(() => ToJira(severity, "Blocker"));
            Assert.Equal("Minor", ToTfs(severity, JObject.Parse("{\"id\":\"10302\",\"value\":\"Minor\"}")));
            // A cascading option joins parent and child values with " - ".
            Assert.Equal("Windows - 10", ToTfs(Map("customfield_10500", "System.Title", "String"), JObject.Parse("{\"value\":\"Windows\",\"child\":{\"value\":\"10\"}}")));

            var due = Map("duedate", "System.ChangedDate", "DateTime");
            // A date-only Jira value becomes a DateTime and converts back to the same text; a
            // timestamp at 12:08 with offset +0200 gives 10:08 in UTC.
            var date = ToTfs(due, "2017-06-05");
            Assert.IsType<DateTime>(date);
            Assert.Equal("2017-06-05", ToJira(due, date).Value<string>());
            Assert.Equal(new DateTime(2017, 6, 5, 10, 8, 0), ((DateTime)ToTfs(Map("duedate", "System.ChangedDate", "DateTime"), "2017-06-05T12:08:00.000+0200")).ToUniversalTime());
        }

        [Fact]
        public void ValueCasterMapsUsersThroughTfsIdentitiesAndSprintsByNameOrId()
        {
            var assignee = Map("assignee", "System.AssignedTo", "String");
            // Users go through TFS identities: a display name maps to the Jira login, an empty
            // name gives the NullJiraJtoken marker, and a Jira user maps to its display name.
            Assert.Equal("bob", ToJira(assignee, "Bob Jones")["name"].Value<string>());
            Assert.IsType<TfsIdentityCaster.NullJiraJtoken>(ToJira(assignee, ""));
            Assert.Equal("Carol White", ToTfs(assignee, JObject.Parse("{\"name\":\"carol\",\"displayName\":\"Carol White\"}")));
            // A JSON null user becomes null on the TFS side.
            Assert.Null(ToTfs(assignee, JValue.CreateNull()));
            // Without conversion the login string is copied as it is both ways, still wrapped as
            // {"name": ...} on the Jira side.
            var login = Map("assignee", "Custom.JiraReporter", "String", FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION);
            Assert.Equal("carol", ToTfs(login, JObject.Parse("{\"name\":\"carol\"}")));
            Assert.Equal("{\"name\":\"bob\"}", ToJira(login, "bob").ToString(Formatting.None));

            // The sprint field comes from a stored issue; converting by name gives its sprint
            // name, without conversion its id.
            var sprints = TestEnvironment.Resolve<IJiraService>().GetIssueForProfile("TJ-1", profile)["fields"]["customfield_10200"];
            var byName = Map("customfield_10200", "Custom.JiraReporter", "String");
            var byId = Map("customfield_10200", "Custom.JiraReporter", "String", FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION);
            Assert.Equal("Sprint 2", ToTfs(byName, sprints));
            Assert.Equal("2", ToTfs(byId, sprints));
            // Going to Jira, the returned JiraSprintFieldValue records whether the text is a
            // sprint name or an id, following the mapping mode.
            var sprint = (JiraSprintsService.JiraSprintFieldValue)ToJira(byName, "Sprint 3");
            Assert.Equal("Sprint 3", sprint.Value<string>());
            Assert.Equal(JiraSprintsService.JiraSprintFieldValue.Type.SprintName, sprint.ValueType);
            Assert.Equal(JiraSprintsService.JiraSprintFieldValue.Type.SprintId, ((JiraSprintsService.JiraSprintFieldValue)ToJira(byId, "3")).ValueType);

            // intermediate values compare by their items; one that holds only an identity compares without failing
            Assert.Equal(new IntermediateFieldValue(new List<string> { "bob" }).GetHashCode(), new IntermediateFieldValue(new List<string> { "bob" }).GetHashCode());
            // A value built from a null identity must still answer Equals and GetHashCode: it
            // differs from a string value, and two such values hash alike.
            var identityOnly = new IntermediateFieldValue((TeamFoundationIdentity)null);
            Assert.False(identityOnly.Equals(new IntermediateFieldValue("bob")));
            Assert.Equal(identityOnly.GetHashCode(), new IntermediateFieldValue((TeamFoundationIdentity)null).GetHashCode());
        }

        [Fact]
        public void ValueMapsSkipOrEmptyUnmappedValuesAndTimeTrackingIsInHours()
        {
            // An issue-type value map with "-skip-" as both defaults: a mapped type converts, an
            // unmapped one yields the skip marker in either direction.
            var type = new FieldMapping { JiraField = "issuetype", TfsField = "System.WorkItemType", TfsType = "String", MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP, TfsDefaultValue = "-skip-", JiraDefaultValue = "-skip-" };
            type.ValueMappings.Add(new ValueMapping { JiraValue = "Bug", TfsValue = "Bug" });
            // The mapping is added to the profile because the issue-type methods take the profile,
            // not a mapping list.
            profile.FieldMappings.Add(type);
            var project = collection.GetService<WorkItemStore>().Projects["TfsProject"];
            Assert.Equal("{\"name\":\"Bug\"}", FieldMapper.GetJiraIssueType(collection, false, profile, meta, new WorkItem(project.WorkItemTypes["Bug"]), true).ToString(Formatting.None));
            // Task has no value pair, so the skip marker comes back in the result instead of a
            // type name.
            Assert.Contains("-skip-", FieldMapper.GetJiraIssueType(collection, false, profile, meta, new WorkItem(project.WorkItemTypes["Task"]), true).ToString());
            Assert.Equal("-skip-", FieldMapper.GetTfsIssueType(collection, profile, meta, JObject.Parse("{\"fields\":{\"issuetype\":{\"name\":\"Task\",\"subtask\":false}}}")));

            var priority = new FieldMapping { JiraField = "priority", TfsField = "Microsoft.VSTS.Common.Priority", TfsType = "Integer", MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP };
            priority.ValueMappings.Add(new ValueMapping { JiraValue = "Critical", TfsValue = "1" });
            // Without defaults an unmapped priority raises MappingException; with "-empty-"
            // defaults it becomes a JSON null on Jira and null on TFS.
            Assert.Throws<MappingException>(() => ToJira(priority, 4));
            priority.TfsDefaultValue = "-empty-";
            priority.JiraDefaultValue = "-empty-";
            Assert.Equal("{\"name\":\"Critical\"}", ToJira(priority, 1).ToString(Formatting.None));
            Assert.Equal(JTokenType.Null, ToJira(priority, 4).Type);
            // The TFS side receives the mapped TFS value as the text "1".
            Assert.Equal("1", ToTfs(priority, JObject.Parse("{\"name\":\"Critical\"}")));
            Assert.Null(ToTfs(priority, JObject.Parse("{\"name\":\"Minor\"}")));

            var estimate = Map("timetrackingestimated", "Microsoft.VSTS.Scheduling.OriginalEstimate", "Double");
            // Estimates are hours on TFS: 1.5 hours becomes "90m" in Jira, and 28800 seconds
            // divided by 3600 gives 8.0 hours.
            Assert.Equal("{\"originalEstimate\":\"90m\"}", ToJira(estimate, 1.5).ToString(Formatting.None));
            Assert.Equal(8.0, ToTfs(estimate, JObject.Parse("{\"originalEstimate\":\"1d\",\"originalEstimateSeconds\":28800}")));
        }

        [Fact]
        public void ExportedConfigurationCarriesNoPassword()
        {
            var profiles = TestEnvironment.Resolve<ISyncProfileService>();
            var checkins = TestEnvironment.Resolve<ICheckinsScanningService>();
            // Every profile password, the crypto key and the repository password contain "secret",
            // so one DoesNotContain covers them all.
            profile.JiraPassword = "jira-secret";
            profile.TfsPassword = "tfs-secret";
            profile.CustomAdPassword = "ad-secret";
            profiles.Add(profile);
            // The Jira URL includes the profile Guid so this config is unique in the shared
            // checkins store.
            var config = checkins.Add(new JiraCheckinsScanConfig { JiraUrl = "http://export.test/" + profile.Guid, CryptoKey = "crypto-secret" });
            checkins.AddTfsRepo(config.ToString(), new TfsRepository
            {
                Url = "http://export.test/tfs", UserName = "alice", Password = "repo-secret", StartRevision = 1, ScanSize = 10, MaxScannedFiles = 10
            });

            string json;
            // ExportConfiguration returns a stream, which is read fully before the added entries
            // are removed.
            using (var reader = new StreamReader(TestEnvironment.Resolve<IConfigurationExportService>().ExportConfiguration()))
            {
                json = reader.ReadToEnd();
            }
            // Cleanup runs before the assertions, so a failed assertion does not leave these
            // entries in the shared stores.
            checkins.Remove(config);
            profiles.Delete(profiles.Get(profile.Guid));

            Assert.Contains(profile.Name, json);
            Assert.Contains("http://export.test/tfs", json);
            Assert.DoesNotContain("secret", json);
        }

        [Fact]
        public void CommentsAreCopiedInTheProfileDirectionsOnceEach()
        {
            var jira = TestEnvironment.Resolve<IJiraService>();
            var tfs = TestEnvironment.Resolve<ITfsService>();
            var comments = TestEnvironment.Resolve<ICommentSynchronizationService>();
            // The synchronization service is given this profile before comments are synchronized;
            // the directions set below change this same object.
            TestEnvironment.Resolve<ISynchronizationService>().SyncProfile = profile;

            var workItem = new WorkItem(collection.GetService<WorkItemStore>().Projects["TfsProject"].WorkItemTypes["Bug"]);
            workItem.Fields["System.Title"].Value = "Comments";
            // The work item's first revision carries a TFS comment in its history, with HTML bold.
            workItem.History = "Found in <b>TFS</b>";
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            // The issue is created straight through the Jira REST API, expecting 201 Created, and
            // a second user adds a wiki-marked comment.
            var key = JsonService.PostJson(profile.JiraUrl + "/rest/api/latest/issue", "alice", "alice-pw",
                new { fields = new { project = new { key = "TJ" }, issuetype = new { name = "Bug" }, summary = "Comments" } }, HttpStatusCode.Created)["key"].Value<string>();
            JsonService.PostJson(profile.JiraUrl + "/rest/api/latest/issue/" + key + "/comment", "bob", "bob-pw", new { body = "Seen in *Jira*" }, HttpStatusCode.Created);
            Func<JArray> jiraComments = () => (JArray)jira.GetIssue(key)["fields"]["comment"]["comments"];

            // Jira to TFS only: the Jira comment becomes the second revision's history with an
            // italic author note, and nothing is added on the Jira side.
            profile.CommentSyncDirection = (int)SynchronizationDirection.JiraToTfs;
            Assert.True(comments.SynchronizeComments(jira.GetIssue(key), tfs.GetWorkItem(workItem.Id)));
            var revisions = tfs.GetWorkItem(workItem.Id).Revisions;
            Assert.Equal(2, revisions.Count);
            Assert.Equal("Seen in *Jira*<br/><i>(JIRA comment by Bob Jones)</i>", revisions[1].Fields["System.History"].Value);
            Assert.Single(jiraComments());

            // TFS to Jira: the history comment is converted to wiki markup with the author note
            // and appended as the second Jira comment.
            profile.CommentSyncDirection = (int)SynchronizationDirection.TfsToJira;
            Assert.True(comments.SynchronizeComments(jira.GetIssue(key), tfs.GetWorkItem(workItem.Id)));
            Assert.Equal("Found in *TFS*\n\n_(TFS comment by Alice Smith)_", jiraComments()[1]["body"].Value<string>());

            // With both directions every comment is already paired, so the call returns false and
            // neither side gains one; the mapping pairs the two Jira comment ids with revisions 2
            // and 1.
            profile.CommentSyncDirection = (int)(SynchronizationDirection.JiraToTfs | SynchronizationDirection.TfsToJira);
            Assert.False(comments.SynchronizeComments(jira.GetIssue(key), tfs.GetWorkItem(workItem.Id)));
            Assert.Equal(2, jiraComments().Count);
            Assert.Equal(2, tfs.GetWorkItem(workItem.Id).Revisions.Count);
            var pairs = jira.GetCommentMappingFor(key);
            Assert.Contains(new KeyValuePair<int, int>(jiraComments()[0]["id"].Value<int>(), 2), pairs);
            Assert.Contains(new KeyValuePair<int, int>(jiraComments()[1]["id"].Value<int>(), 1), pairs);
        }
    }
}
