/*
 * Drives the profile wizard through controllers built by ControllerHarness, then reads the stored
 * profile back through ISyncProfileService to check what was persisted. Both tests start from
 * SaveDraftAtStep, which makes a draft and then saves the whole form with a given wizard step. The
 * first test checks the saved values and how the wizard's Index resumes or rejects a draft. It
 * also checks that type mapping works on the draft. The second checks that enabling a draft hands
 * its guid on through TempData, and that a later change of state does not.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class ProfileWizardTests
    {
        /// <summary>
        /// Shared by both tests to read profiles back after each controller call, so assertions see
        /// what was stored rather than what was posted.
        /// </summary>
        private static readonly ISyncProfileService Profiles = TestEnvironment.Resolve<ISyncProfileService>();

        // The wizard's first Next creates the draft, each further Next saves the whole form with the step to resume at.
        private static Guid SaveDraftAtStep(string name, int step)
        {
            // The first call sends only the name and step 2 and gets back JSON carrying success
            // and the new draft's guid; every later call addresses the draft by that guid.
            var created = ControllerHarness.Json(ControllerHarness.Create<TfsController>(new { name, profilewizardstep = 2 }).AddNewDraftSyncProfile());
            Assert.True((bool)created["success"]);
            var guid = (Guid)created["guid"];
            // Supplies the connection values for the form, so the draft points at the same test
            // servers as other profiles built by TestEnvironment.
            var p = TestEnvironment.NewProfile(name);
            // Booleans go as the strings "false", as a form posts them. The Jira URL gets a
            // trailing slash, and the first test expects the stored JiraUrl to be
            // TestEnvironment.ServerUrl + "/jira".
            var saved = ControllerHarness.Json(ControllerHarness.Create<TfsController>(new
            {
                guid, name, interval = 120, jiraurl = p.JiraUrl + "/", jirauser = p.JiraUser, jirapassword = p.JiraPassword,
                jiraondemand = "false", jiraproject = p.JiraProject, jiratfscfid = p.JiraTfsCustomFieldId, tfsurl = p.TfsUrl,
                tfsuser = p.TfsUser, tfsdomain = p.TfsDomain, tfspassword = p.TfsPassword, hostedtfs = "false",
                tfscollectionid = p.TfsCollection, tfsproject = p.TfsProject, tfsjiracfname = p.TfsJiraCustomFieldName,
                usehistory = "false", syncdirection = 3, commentsyncdirection = 1, subtasksyncdirection = 3,
                attachmentmappingmode = 3, profilewizardstep = step
            }).UpdateDraftSyncProfile());
            // The controller's message is passed as the failure text, so a rejected save shows
            // why.
            Assert.True((bool)saved["success"], (string)saved["message"]);
            return guid;
        }

        [Fact]
        public void AStepSavedByTheWizardIsResumedFromItsDraft()
        {
            var guid = SaveDraftAtStep("wizard draft " + Guid.NewGuid(), 6);

            var draft = Profiles.Get(guid);
            Assert.Equal(SyncProfileState.Draft, draft.State);
            Assert.Equal(6, draft.ProfileWizardStep);
            Assert.Equal(120, draft.SyncInterval);
            Assert.Equal(TestEnvironment.ServerUrl + "/jira", draft.JiraUrl);
            Assert.Equal(1, draft.CommentSyncDirection);
            // The form posts no reporter, so the draft keeps none.
            Assert.Null(draft.TfsJiraReporter);

            // Index with a known guid renders the default view (empty ViewName) with the draft as
            // model, so the wizard reopens at step 6.
            var view = (ViewResult)ControllerHarness.Create<ProfileWizardController>().Index(guid.ToString());
            Assert.Equal("", view.ViewName);
            Assert.Equal(6, ((SyncProfile)view.Model).ProfileWizardStep);
            // Index with no id starts a new profile, whose model has an empty guid.
            Assert.Equal(Guid.Empty, ((SyncProfile)((ViewResult)ControllerHarness.Create<ProfileWizardController>().Index(null)).Model).Guid);
            // An id that is not a guid and a guid with no profile both end in the Error view with
            // an error set on its model.
            foreach (var id in new[] { "nonsense", Guid.NewGuid().ToString() })
            {
                var error = (ViewResult)ControllerHarness.Create<ProfileWizardController>().Index(id);
                Assert.Equal("Error", error.ViewName);
                Assert.NotNull(((SyncProfileErrorModel)error.Model).Error);
            }

            // step 6 (type mapping) works on what the draft holds: the mapping is created and a value mapped
            var type = ControllerHarness.Json(ControllerHarness.Create<TfsController>(new { guid }).GetTypeMapping());
            // GetTypeMapping returns the mapping's id under data.mappingId, which MapValues needs
            // to know which mapping to extend.
            Assert.True((bool)type["success"], (string)type["message"]);
            var mapped = ControllerHarness.Json(ControllerHarness.Create<TfsController>(new
            {
                guid, mappingid = (int)type["data"]["mappingId"], jira = "Task", tfs = "Task"
            }).MapValues());
            Assert.True((bool)mapped["success"], (string)mapped["message"]);
            // The value mapping lands on the issuetype field mapping, and Single also checks that
            // it is the only value mapping there.
            Assert.Equal("Task", Profiles.Get(guid).FieldMappings.Single(m => m.JiraField == "issuetype").ValueMappings.Single().TfsValue);
        }

        [Fact]
        public void FinishingTheWizardEnablesTheDraftAndHandsItsGuidToTheProfilesList()
        {
            var guid = SaveDraftAtStep("wizard finish " + Guid.NewGuid(), 10);

            // enabled goes as a string, as in the form; the same controller instance is kept so
            // its TempData can be inspected.
            var finish = ControllerHarness.Create<TfsController>(new { guid, enabled = "true" });
            Assert.True((bool)ControllerHarness.Json(finish.SetSyncProfileEnabled())["success"]);
            // Enabling a draft stores its guid under CreatedProfileGuidKey, so the profiles list
            // can pick it out.
            Assert.Equal(guid, finish.TempData[TfsController.CreatedProfileGuidKey]);
            Assert.Equal(SyncProfileState.Enabled, Profiles.Get(guid).State);

            // only a draft is announced as new
            var disable = ControllerHarness.Create<TfsController>(new { guid, enabled = "false" });
            Assert.True((bool)ControllerHarness.Json(disable.SetSyncProfileEnabled())["success"]);
            Assert.Null(disable.TempData[TfsController.CreatedProfileGuidKey]);
            Assert.Equal(SyncProfileState.Disabled, Profiles.Get(guid).State);
        }
    }
}
