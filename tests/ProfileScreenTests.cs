/*
 * Drives the profile dashboard and profile screen through TfsController actions as their scripts
 * call them, and checks the profile service, filter service and profile verification underneath.
 * Call looks up a parameterless action by name, invokes it on a controller created with the given
 * form values and returns its JSON; Ok accepts an answer with no success flag or a true one, and
 * reports the message otherwise. Form builds the full set of profile form fields and Saved stores
 * a fresh profile in the shared profile service. Most tests start from their own profile and check
 * both the action answers and what Profiles.Get returns afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    // The profiles dashboard and the profile screen (Tfs/Index, Tfs/SyncProfile) through the actions their scripts call.
    public class ProfileScreenTests
    {
        /// <summary>
        /// One resolved profile service serves every test; profiles created here stay in it, so
        /// tests find theirs by Guid.
        /// </summary>
        private static readonly ISyncProfileService Profiles = TestEnvironment.Resolve<ISyncProfileService>();

        private static JObject Call(string action, object form)
        {
            var controller = ControllerHarness.Create<TfsController>(form);
            // Type.EmptyTypes selects the overload with no parameters, so actions read their input
            // from the form values rather than from arguments.
            return ControllerHarness.Json((ActionResult)typeof(TfsController).GetMethod(action, Type.EmptyTypes).Invoke(controller, null));
        }

        private static void Ok(JObject answer)
        {
            // A missing success flag counts as success; on failure the message becomes the
            // assertion text.
            Assert.True(answer["success"] == null || (bool)answer["success"], (string)answer["message"]);
        }

        // The keys the profile form sends (keys + enabled).
        private static object Form(string guid, string name, string jiraproject)
        {
            // Every value is a string, as a browser form posts it; enabled is "false", and the
            // Jira URL ends with a slash.
            return new
            {
                guid, name, interval = "90", jiraurl = TestEnvironment.ServerUrl + "/jira/", jirauser = "alice", jirapassword = "alice-pw",
                jiraondemand = "false", jiraproject, jiratfscfid = "customfield_10100", tfsurl = TestEnvironment.ServerUrl + "/tfs",
                tfsuser = "alice", tfsdomain = "TFS", tfspassword = "alice-pw", hostedtfs = "false", tfscollectionid = TestEnvironment.CollectionId,
                tfsproject = TestEnvironment.ProjectId, tfsjiracfname = "Custom.JiraKey", usehistory = "false", tfsjirareporter = "Custom.JiraReporter",
                syncdirection = "1", commentsyncdirection = "3", subtasksyncdirection = "2", attachmentmappingmode = "1", enabled = "false"
            };
        }

        /// <summary>
        /// Creates a profile with the environment's defaults and stores it directly, without going
        /// through the form.
        /// </summary>
        private static SyncProfile Saved(string name)
        {
            var profile = TestEnvironment.NewProfile(name);
            Profiles.Add(profile);
            return profile;
        }

        [Fact]
        public void TheFormAddsAndUpdatesAProfile()
        {
            // An empty Jira project is refused with this exact message.
            Assert.Equal("JIRA Project must not be empty", (string)Call("AddNewSyncProfile", Form(null, "form profile", ""))["message"]);

            var added = Call("AddNewSyncProfile", Form(null, "form profile", "TJ"));
            Ok(added);
            var profile = Profiles.Get((Guid)added["guid"]);
            // The trailing slash of the Jira URL is dropped on save, and the interval "90" is
            // stored as 90.
            Assert.Equal(TestEnvironment.ServerUrl + "/jira", profile.JiraUrl);
            Assert.Equal(90, profile.SyncInterval);
            Assert.Equal(SyncProfileState.Disabled, profile.State);
            Assert.Equal(3, profile.SyncDirection); // the form's direction is overruled on creation
            // The comment direction 3 is kept from the form; creation also adds default mappings,
            // among them an issue-type mapping with a Bug value and a System.State mapping.
            Assert.Equal(3, profile.CommentSyncDirection);
            Assert.Contains(profile.FieldMappings, m => m.JiraField == "issuetype" && m.ValueMappings.Any(v => v.JiraValue == "Bug"));
            Assert.Contains(profile.FieldMappings, m => m.TfsField == "System.State");

            // Unlike creation, an update keeps the form's direction 1 and takes the reporter
            // field.
            Ok(Call("UpdateSyncProfile", Form(profile.Guid.ToString(), "form profile renamed", "TJ")));
            profile = Profiles.Get(profile.Guid);
            Assert.Equal("form profile renamed", profile.Name);
            Assert.Equal(1, profile.SyncDirection);
            Assert.Equal("Custom.JiraReporter", profile.TfsJiraReporter);
            // Details give the project and custom field as key/value pairs; the project comes back
            // by name though the form sent its id.
            var details = Call("GetProfileDetails", new { guid = profile.Guid })["data"]["details"];
            Assert.Equal("TfsProject", (string)details["tfsProject"]["Value"]);
            Assert.Equal("customfield_10100", (string)details["jiraCustomField"]["Key"]);

            // An empty guid and an unknown guid are refused with distinct messages.
            Assert.Equal("\"guid\" parameter is required", (string)Call("UpdateSyncProfile", Form("", "x", "TJ"))["message"]);
            Assert.Equal("No such profile", (string)Call("UpdateSyncProfile", Form(Guid.NewGuid().ToString(), "x", "TJ"))["message"]);
        }

        [Fact]
        public void FieldsAndValuesAreMappedWithDirectionModeSeparatorAndDefaults()
        {
            var guid = Saved("mapping profile").Guid;
            // MapFields returns the new mapping's id, which every later call sends as mappingid; a
            // second mapping from the same Jira field is refused.
            var mapped = Call("MapFields", new { guid, jira = "priority", tfs = "Microsoft.VSTS.Common.Priority" });
            Ok(mapped);
            var mappingid = (int)mapped["data"]["fieldMappingId"];
            Assert.Contains("already exists", (string)Call("MapFields", new { guid, jira = "priority", tfs = "System.Title" })["message"]);

            // Two value pairs are added, then direction, mode, custom separator and both defaults
            // are set on the same mapping.
            Ok(Call("MapValues", new { guid, mappingid, jira = "High", tfs = "2" }));
            Ok(Call("MapValues", new { guid, mappingid, jira = "Low", tfs = "3" }));
            Ok(Call("SetMappingDirection", new { guid, mappingid, direction = "2" }));
            Ok(Call("SetMappingMode", new { guid, mappingid, mode = "2" }));
            Ok(Call("SetTfsListSeparator", new { guid, mappingid, useCustomSeparator = "true" }));
            Ok(Call("SetFieldDefault", new { guid, mappingid, what = "jira", value = "4" }));
            Ok(Call("SetFieldDefault", new { guid, mappingid, what = "tfs", value = "Trivial" }));
            // Value pairs are removed by the guid given in the mapping details, not by their Jira
            // value.
            var low = Call("GetMapping", new { guid, mappingid })["data"]["mappedValues"].First(v => (string)v["jira"] == "Low");
            // Without a logged-on user this action answers 400 with a reason starting with
            // Unauthorized.
            Assert.StartsWith("400 {\"reason\":\"Unauthorized", ControllerHarness.WithoutLogOn<TfsController>("GetMappedValues"));
            Ok(Call("UnmapValues", new { guid, mappingid, id = (string)low["guid"] }));

            var details = Call("GetMapping", new { guid, mappingid })["data"];
            // Only High=2 remains, each setting reads back as sent, and the Jira metadata lists
            // the allowed priorities.
            Assert.Equal(new[] { "High=2" }, details["mappedValues"].Select(v => v["jira"] + "=" + v["tfs"]));
            Assert.Equal(2, (int)details["direction"]);
            Assert.Equal(2, (int)details["mode"]);
            Assert.True((bool)details["useCustomSeparator"]);
            Assert.Equal("4", (string)details["defaultJiraValue"]);
            Assert.Equal("Trivial", (string)details["defaultTfsValue"]);
            Assert.Contains(details["jiraMeta"]["AllowedValues"], v => (string)v["Value"] == "Blocker");

            // The Jira and TFS fields of an existing mapping can be changed after creation.
            Ok(Call("UpdateMappingFields", new { guid, mappingid, jiraField = "priority", tfsField = "System.Reason" }));
            Assert.Contains(Call("GetMappedFields", new { guid })["data"]["fieldMappings"], m => (string)m["tfsField"] == "System.Reason");
            // GetTypeMapping returns the issuetype to WorkItemType mapping; a second call returns
            // the same id, so no second mapping is added.
            var type = Call("GetTypeMapping", new { guid })["data"];
            Assert.Contains(Profiles.Get(guid).FieldMappings, m => m.FieldMappingId == (int)type["mappingId"] && m.JiraField == "issuetype" && m.TfsField == "System.WorkItemType");
            Assert.Equal((int)type["mappingId"], (int)Call("GetTypeMapping", new { guid })["data"]["mappingId"]);
            Ok(Call("SetSubtaskLinkType", new { guid, subtasklinktype = "System.LinkTypes.Related" }));
            Ok(Call("SetCommentSyncDirection", new { guid, commentsyncdirection = "2" }));
            var all = Call("GetAllFields", new { guid })["data"];
            Assert.Equal("System.LinkTypes.Related", (string)all["subtaskLinkType"]);
            Assert.Equal(2, (int)all["commentSyncDirection"]);

            // In GetMappedFields the mapping id is returned under the key "guid".
            Ok(Call("UnmapFields", new { guid, id = mappingid }));
            Assert.DoesNotContain(Call("GetMappedFields", new { guid })["data"]["fieldMappings"], m => (int)m["guid"] == mappingid);
        }

        [Fact]
        public void FiltersAreAddedUpdatedMatchedAndRemoved()
        {
            var guid = Saved("filter profile").Guid;
            // The field value "<b>" holds markup and is stored as plain filter text.
            Ok(Call("AddSynchronizationFilter", new { guid, filterType = "Jira", filterOperator = "Contains", fieldId = "summary", fieldName = "Summary", fieldValue = "<b>" }));
            var filter = Call("GetSynchronizationFilters", new { guid })["data"]["Data"]["filters"].Single();
            Assert.Equal("Contains", (string)filter["operatorname"]);
            // An update can change type, operator, field and value of the filter with the given
            // id.
            Ok(Call("UpdateSynchronizationFilter", new { guid, filterId = (int)filter["id"], filterType = "Tfs", filterOperator = "DoesntStartWith", fieldId = "System.Title", fieldName = "Title", fieldValue = "x" }));
            Ok(Call("UpdateFilterMatching", new { guid, filterType = "Tfs", filterMatching = "AllFilters" }));

            var data = Call("GetSynchronizationFilters", new { guid })["data"]["Data"];
            filter = data["filters"].Single();
            Assert.Equal("Tfs System.Title DoesntStartWith x", filter["type"] + " " + filter["fieldId"] + " " + filter["operatorname"] + " " + filter["fieldValue"]);
            // Matching is kept per side: TFS was set to AllFilters while Jira keeps
            // AtLeastOneFilter.
            Assert.Equal("AllFilters", (string)data["tfsFilterMatching"]);
            Assert.Equal("AtLeastOneFilter", (string)data["jiraFilterMatching"]);

            Ok(Call("RemoveSynchronizationFilter", new { guid, filterId = (int)filter["id"] }));
            Assert.Empty(Profiles.Get(guid).SynchronizationFilters);
            // Removing the same id a second time answers with an error message.
            Assert.Equal("No such filter exists", (string)Call("RemoveSynchronizationFilter", new { guid, filterId = (int)filter["id"] })["message"]);
        }

        [Fact]
        public void ActiveDirectorySettingsAreSavedAndTestedAgainstTheDirectory()
        {
            var guid = Saved("ad profile").Guid;
            // Only known identity types are accepted; "mail" is refused by name.
            Assert.Equal("Unsupported identity type: mail", (string)Call("SetActiveDirectoryConfiguration", new { guid, enabled = "true", type = "mail", host = "tfs.local", user = "alice", password = "alice-pw" })["message"]);
            Ok(Call("SetActiveDirectoryConfiguration", new { guid, enabled = "true", type = "userPrincipalName", host = "tfs.local", user = "alice", password = "alice-pw" }));
            var ad = Call("GetActiveDirectoryConfiguration", new { guid })["data"];
            // The stored settings, password included, come back from
            // GetActiveDirectoryConfiguration.
            Assert.Equal("True userPrincipalName tfs.local alice alice-pw", ad["enabled"] + " " + ad["type"] + " " + ad["host"] + " " + ad["user"] + " " + ad["password"]);

            // Testing uses the values sent with the call, not the stored ones; the same user with
            // a wrong password gives "Invalid user credentials".
            Ok(Call("TestActiveDirectoryConfiguration", new { guid, type = "sAMAccountName", host = "127.0.0.1", user = "bob", password = "bob-pw" }));
            Assert.Equal("Invalid user credentials", (string)Call("TestActiveDirectoryConfiguration", new { guid, type = "sAMAccountName", host = "127.0.0.1", user = "bob", password = "alice-pw" })["message"]);
        }

        [Fact]
        public void TheDashboardListsClonesDisablesAndDeletesProfiles()
        {
            var source = TestEnvironment.NewProfile("dashboard profile");
            // A non-default error handling mode shows that cloning copies plain settings as well
            // as mappings.
            source.ErrorhandlingMode = 1;
            Profiles.Add(source);
            var mapping = Profiles.AddMapping(source, "priority", "Microsoft.VSTS.Common.Priority");
            Profiles.AddValueMappingToMapping(source, mapping, "Low", "4", false);
            Profiles.AddSynchronizationFilter(source, new SynchronizationFilter { Type = FilterType.Jira, FieldId = "summary", FieldValue = "a", Operator = FilterOperator.Equals });
            Profiles.SetEnabled(source, true);

            var controller = ControllerHarness.Create<TfsController>();
            // Index with a null argument returns a view model listing profiles with their error
            // counts.
            var list = (List<SyncProfileErrorModel>)((ViewResult)controller.Index(null)).Model;
            Assert.Contains(list, m => m.Profile.Guid == source.Guid && m.Profile.State == SyncProfileState.Enabled && m.ErrorCount == 0);

            // A name of a single space is refused just like an empty one.
            Assert.Equal("Synchronization profile name cannot be null nor empty", (string)Call("CloneSyncProfile", new { guid = source.Guid, name = " " })["message"]);
            var cloned = Call("CloneSyncProfile", new { guid = source.Guid, name = "dashboard clone" });
            Assert.True((bool?)cloned["success"] == true, cloned.ToString());
            // The clone starts disabled, keeps the error mode, filter and value pairs, gets a new
            // mapping id, and has as many mappings as the source.
            var clone = Profiles.Get((Guid)cloned["guid"]);
            Assert.Equal("dashboard clone", clone.Name);
            Assert.Equal(SyncProfileState.Disabled, clone.State);
            Assert.Equal(1, clone.ErrorhandlingMode);
            var copy = clone.FieldMappings.Single(m => m.JiraField == "priority");
            Assert.Equal("Low=4", copy.ValueMappings.Select(v => v.JiraValue + "=" + v.TfsValue).Single());
            Assert.NotEqual(mapping.FieldMappingId, copy.FieldMappingId);
            Assert.Equal("summary", clone.SynchronizationFilters.Single().FieldId);
            Assert.Equal(clone.FieldMappings.Count, Profiles.Get(source.Guid).FieldMappings.Count);

            Ok(Call("SetSyncProfileEnabled", new { guid = source.Guid, enabled = "false" }));
            Assert.Equal(SyncProfileState.Disabled, Profiles.Get(source.Guid).State);
            // Deleting the clone removes only the clone; the source stays disabled as just set.
            Ok(Call("DeleteSyncProfile", new { guid = clone.Guid }));
            Assert.Null(Profiles.Get(clone.Guid));
            Assert.Equal(SyncProfileState.Disabled, Profiles.Get(source.Guid).State);
        }

        [Fact]
        public void DefaultMappingsOfANewProfileAfterTheSchedulerAddedTheSubtaskMapping()
        {
            // AddNewSyncProfile adds the defaults through the profile it created; the scheduler meanwhile adds the
            // sub-task mapping to every enabled profile.
            var profile = Saved("defaults profile");
            // The sub-task mapping goes in through a freshly read profile and the defaults through
            // the object Saved returned; Assert.Single checks the sub-task field ends up stored
            // exactly once.
            Profiles.AddDefaultSubtasksMappingIfAbsent(Profiles.Get(profile.Guid));
            Profiles.AddDefaultMappings(profile);
            var fields = Profiles.Get(profile.Guid).FieldMappings.Select(m => m.JiraField).ToList();
            Assert.Single(fields, SyncProfileService.JiraIssueTypeSubtaskField);
            Assert.Contains("summary", fields);
        }

        [Fact]
        public void VerificationNamesTheFirstMissingSetting()
        {
            var profile = TestEnvironment.NewProfile("verified");
            // Environment defaults pass; an empty Jira password, an empty domain and a missing
            // custom field name are still accepted while TFS history is in use.
            profile.Verify();
            profile.JiraPassword = "";
            profile.TfsDomain = "";
            profile.TfsJiraCustomFieldName = null;
            profile.UseTfsHistory = true;
            profile.Verify();

            profile.UseTfsHistory = false;
            // Each new break is reported while the earlier ones remain, so checks run in this
            // order: name, interval, TFS password, then custom field name.
            Assert.Equal("TFS JIRA Custom Field Name must not be empty", Assert.Throws<ArgumentException>(() => profile.Verify()).Message);
            profile.TfsPassword = null;
            Assert.Equal("TFS Password must not be null", Assert.Throws<ArgumentException>(() => profile.Verify()).Message);
            profile.SyncInterval = 0;
            Assert.Equal("Synchronization Interval must be a positive number", Assert.Throws<ArgumentException>(() => profile.Verify()).Message);
            profile.Name = "";
            Assert.Equal("Profile Name must not be empty", Assert.Throws<ArgumentException>(() => profile.Verify()).Message);
        }

        [Fact]
        public void DuplicateValueMappingsAreRefusedUnlessAllowedAndThenOneIsTheDefault()
        {
            var profile = Saved("duplicates profile");
            var mapping = Profiles.AddMapping(profile, "priority", "Microsoft.VSTS.Common.Priority");
            // A Jira or TFS value already mapped is refused unless the last argument allows
            // duplicates; the first pair added is the default.
            var high = Profiles.AddValueMappingToMapping(profile, mapping, "High", "2", false);
            Assert.Throws<ArgumentException>(() => Profiles.AddValueMappingToMapping(profile, mapping, "Medium", "2", false));
            Assert.Throws<ArgumentException>(() => Profiles.AddValueMappingToMapping(profile, mapping, "High", "3", false));
            var medium = Profiles.AddValueMappingToMapping(profile, mapping, "Medium", "2", true);
            Profiles.AddValueMappingToMapping(profile, mapping, "Low", "4", true);

            // Lists the Jira values alphabetically, marking the default with "*".
            Func<string> defaults = () => string.Join(",", Profiles.Get(profile.Guid).GetMappingById(mapping.FieldMappingId).ValueMappings
                .OrderBy(v => v.JiraValue).Select(v => v.JiraValue + (v.IsDefault ? "*" : "")));
            Assert.Equal("High*,Low,Medium", defaults());
            // Setting another default clears the old mark; removing the default pair leaves no
            // pair marked.
            Profiles.SetDefaultValueMapping(profile, mapping, medium.ValueMappingId);
            Assert.Equal("High,Low,Medium*", defaults());
            Profiles.RemoveValueMappingFromMapping(profile, mapping, new[] { high.ValueMappingId });
            Assert.Equal("Low,Medium", defaults());
        }

        [Fact]
        public void FilterOperatorsAndMatchingDecideWhatIsSynchronized()
        {
            var values = new[] { "Alpha beta", "gamma" };
            // Matching ignores case; a negative operator holds only when no value matches, and
            // None matches nothing.
            Func<FilterOperator, string, bool> match = (op, value) => FilterService.CheckIfAtLeastOneFieldValueMatchesFilter(values, value, op);
            Assert.True(match(FilterOperator.Equals, "GAMMA"));
            Assert.False(match(FilterOperator.Equals, "gam"));
            Assert.True(match(FilterOperator.NotEquals, "delta"));
            Assert.False(match(FilterOperator.NotEquals, "gamma"));
            Assert.True(match(FilterOperator.StartsWith, "alpha"));
            Assert.False(match(FilterOperator.DoesntStartWith, "gam"));
            Assert.True(match(FilterOperator.Contains, "BETA"));
            Assert.False(match(FilterOperator.DoesntContain, "beta"));
            Assert.True(match(FilterOperator.DoesntContain, "delta"));
            Assert.False(match(FilterOperator.None, "gamma"));

            var profile = TestEnvironment.NewProfile("matching");
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Jira, FieldId = "summary", FieldValue = "sync", Operator = FilterOperator.StartsWith });
            // The labels filter compares against an empty value.
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Jira, FieldId = "labels", FieldValue = "", Operator = FilterOperator.Equals });
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Tfs, FieldId = "System.Title", FieldValue = "none", Operator = FilterOperator.Equals });
            // Each issue has only a summary, so the labels filter sees an absent field.
            var issues = new[] { "sync me", "other" }.Select((s, i) => JToken.FromObject(new { key = "TJ-" + i, fields = new { summary = s } })).ToList();
            Func<string> passing = () => string.Join(",", TestEnvironment.Resolve<IFilterService>().FilterIssues(profile, new Dictionary<string, JiraFieldMeta>(), issues).Select(i => (string)i["key"]));

            profile.JiraFilterMatching = FilterMatching.AtLeastOneFilter;
            Assert.Equal("TJ-0,TJ-1", passing()); // an absent field counts as empty
            // With all filters, "labels not equal to empty" fails for both issues, so none pass;
            // with at least one filter, the summary filter lets only TJ-0 through.
            profile.JiraFilterMatching = FilterMatching.AllFilters;
            profile.SynchronizationFilters[1].Operator = FilterOperator.NotEquals;
            Assert.Equal("", passing());
            profile.JiraFilterMatching = FilterMatching.AtLeastOneFilter;
            Assert.Equal("TJ-0", passing());
        }
    }
}
