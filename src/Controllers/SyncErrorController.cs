/*
 * Backs the synchronization-error page of one profile. Index renders a SyncErrorModel, and the
 * JSON actions list errors page by page, delete one or all of them, and mark one or all for forced
 * synchronization. Each JSON action parses the route id as a Guid and loads the profile through
 * ISyncProfileService. A null profile gets a "No such profile" reply, and exceptions inside the
 * try block become success false with the full exception text. GetSyncErrors wraps each error in a
 * private subclass that adds a forced-sync flag and links to the Jira issue and the TFS work item,
 * using a TFS URL prefix built once per request through ITfsService.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Security;
using synchronizer.Services;

namespace synchronizer.Controllers
{
    public class SyncErrorController : Controller
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly ITfsService tfsService;
        /// <summary>
        /// Because this derives from SynchronizationError, serialized rows carry all the base
        /// fields plus the three extra ones below.
        /// </summary>
        private class SynchronizationErrorRepresentation : SynchronizationError
        {
            public SynchronizationErrorRepresentation()
            {
            }

            /// <summary>
            /// Properties are copied one by one. A property added to SynchronizationError stays at
            /// its default in the rows unless it is also copied here.
            /// </summary>
            public SynchronizationErrorRepresentation(SynchronizationError source)
            {
                SynchronizationErrorId = source.SynchronizationErrorId;
                ErrorDetails = source.ErrorDetails;
                ErrorSummary = source.ErrorSummary;
                FieldMappingId = source.FieldMappingId;
                JiraIssueKey = source.JiraIssueKey;
                TfsWorkItemId = source.TfsWorkItemId;
                JiraField = source.JiraField;
                TfsField = source.TfsField;
                JiraType = source.JiraType;
                TfsType = source.TfsType;
                Timestamp = source.Timestamp;
                JiraIssueUpdateDate = source.JiraIssueUpdateDate;
                TfsWorkItemRevision = source.TfsWorkItemRevision;
            }

            public bool ForceSynchronization { get; set; }

            public string IssueUrl { get; set; }

            public string WorkItemUrl { get; set; }
        }

        public SyncErrorController(ISyncProfileService syncProfileService, ITfsService tfsService)
        {
            this.syncProfileService = syncProfileService;
            this.tfsService = tfsService;
        }

        [CustomAuthorize]
        public ActionResult Index(string id)
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            SyncErrorModel model;

            try
            {
                // A malformed Guid, or any exception from Get, becomes a model built from the
                // exception message. A null profile is passed to SyncErrorModel as it is.
                model = new SyncErrorModel(this.syncProfileService.Get(new Guid(id)));
            }
            catch (Exception e)
            {
                model = new SyncErrorModel(e.Message);
            }

            return View(model);
        }

        /// <summary>
        /// Builds the prefix that a work item id is appended to. For TfsUrl T, collection C and
        /// project P, the result is "T/C/P/_workitems#_a=edit&amp;id=", and work item 42 gives
        /// "...&amp;id=42". If either lookup has no value, the prefix is empty, so the link is just
        /// the id.
        /// </summary>
        private string GetTfsWorkItemUrlPrefix(SyncProfile syncProfile)
        {
            var collection = tfsService.GetProjectCollection(syncProfile, syncProfile.TfsCollection);
            var project = tfsService.GetTfsProject(syncProfile, syncProfile.TfsCollection, syncProfile.TfsProject);

            if (!collection.HasValue || !project.HasValue)
            {
                return "";
            }
            return syncProfile.TfsUrl + "/" + collection.Value.Value + "/" + project.Value.Value + "/_workitems#_a=edit&id=";
        }

        [CustomAuthorize]
        public JsonResult GetSyncErrors(string id)
        {
            try
            {
                // A missing limit defaults to -1 and a missing offset to 0. An unparsable value
                // makes TryParse yield 0, so limit "abc" becomes 0, not -1.
                int.TryParse(Request.Params["limit"] ?? "-1", out int limit);
                int.TryParse(Request.Params["offset"] ?? "0", out int offset);

                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, error = "No such profile" }, JsonRequestBehavior.AllowGet);
                }

                // The prefix is computed once per request, not per row, because each call makes
                // two TFS service lookups.
                var tfsUriPrefix = GetTfsWorkItemUrlPrefix(syncProfile);

                // This query is deferred and only runs when the JsonResult serializes rows after
                // the action returns. IsMarkedForForcedSynchronization is therefore called per row
                // at that point, and anything it throws falls outside this try block.
                var errorRows = from error in syncProfile.GetSynchronizationErrors(limit, offset)
                                select new SynchronizationErrorRepresentation(error)
                                {
                                    ForceSynchronization = syncProfileService.IsMarkedForForcedSynchronization(syncProfile, error.JiraIssueKey, error.TfsWorkItemId),
                                    IssueUrl = syncProfile.JiraUrl + "/browse/" + error.JiraIssueKey,
                                    WorkItemUrl = tfsUriPrefix + error.TfsWorkItemId
                                };

                // The total counts every error of the profile, regardless of limit and offset.
                int rowsCount = syncProfile.SynchronizationErrors.Count;

                return Json(new { success = true, rows = errorRows, total = rowsCount }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                // ToString returns the full exception text, including the stack trace, not only
                // the message.
                return Json(new { success = false, error = e.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorize]
        public JsonResult DeleteSyncError(string id)
        {
            try
            {
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, error = "No such profile" }, JsonRequestBehavior.AllowGet);
                }

                // The issue key and work item id come straight from the request parameters as
                // strings. The service receives them without any check here.
                syncProfileService.RemoveSynchronizationError(syncProfile, Request.Params["issueKey"], Request.Params["workItemId"]);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorize]
        public JsonResult DeleteAllSyncErrors(string id)
        {
            try
            {
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, error = "No such profile" }, JsonRequestBehavior.AllowGet);
                }

                // Removes every error of the profile in one call.
                syncProfileService.RemoveSynchronizationErrors(syncProfile);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorize]
        public JsonResult MarkForForcedSynchronization(string id)
        {
            try
            {
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, error = "No such profile" }, JsonRequestBehavior.AllowGet);
                }

                // This uses the same issue key and work item id pair as DeleteSyncError.
                // GetSyncErrors later reports the resulting flag per row through
                // IsMarkedForForcedSynchronization.
                syncProfileService.MarkForForcedSynchronization(syncProfile, Request.Params["issueKey"], Request.Params["workItemId"]);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorize]
        public JsonResult MarkAllForForcedSynchronization(string id)
        {
            try
            {
                var syncProfile = syncProfileService.Get(new Guid(id));

                if (syncProfile == null)
                {
                    return Json(new { success = false, error = "No such profile" }, JsonRequestBehavior.AllowGet);
                }

                // Marks all of the profile's errors in one call, so GetSyncErrors then returns
                // ForceSynchronization per row as the service reports it.
                syncProfileService.MarkAllForForcedSynchronization(syncProfile);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.ToString() }, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
