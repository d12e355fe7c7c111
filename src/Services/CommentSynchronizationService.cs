/*
 * Runs one pass of comment copying between a JIRA issue and its TFS work item. TFS revision
 * history is copied to JIRA first, then JIRA comments not yet paired are written into the work
 * item's history. Both steps share one list of (comment id, revision) pairs, which is loaded
 * through the JIRA service and written back only when it grew. The boolean result tells the caller
 * whether anything was copied.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    /// <summary>
    /// Copies comments between a JIRA issue and the history of its TFS work item in the directions the profile's
    /// comment direction allows. The pairs (JIRA comment id, TFS revision) already synchronized are kept in the
    /// issue property that JiraService reads and writes, so that nothing is copied twice or back again.
    /// </summary>
    public class CommentSynchronizationService : ICommentSynchronizationService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CommentSynchronizationService));

        private readonly IJiraService _jiraService;
        private readonly ITfsService _tfsService;
        private readonly ISynchronizationService _synchronizationService;

        public CommentSynchronizationService(IJiraService jiraService, ITfsService tfsService, ISynchronizationService synchronizationService)
        {
            _jiraService = jiraService;
            _tfsService = tfsService;
            _synchronizationService = synchronizationService;
        }

        public bool SynchronizeComments(JToken issue, WorkItem workItem)
        {
            // The profile stores the direction as an integer and it is cast to the enum here. The
            // two tests below treat the value as bit flags, so a value with both bits set copies
            // both ways.
            var direction = (SynchronizationDirection)_synchronizationService.SyncProfile.CommentSyncDirection;
            if (direction == SynchronizationDirection.Unknown || issue == null || workItem == null)
            {
                return false;
            }

            var issueKey = issue["key"].Value<string>();
            var pairs = _jiraService.GetCommentMappingFor(issueKey);
            // Remembered so the mapping is saved only when at least one pair was added in either
            // direction.
            var count = pairs.Count;

            if ((direction & SynchronizationDirection.TfsToJira) != 0)
            {
                // Revision numbers run from 1 here, while the Revisions collection is 0-based,
                // hence the revision - 1 index. The pairs store this 1-based number.
                for (var revision = 1; revision <= workItem.Revisions.Count; revision++)
                {
                    var fields = workItem.Revisions[revision - 1].Fields;
                    var history = fields[CoreFieldReferenceNames.History].Value as string;
                    // Skips revisions that have no history text, history starting with
                    // TfsService.TfsHistoryPrefix, and revisions already paired, such as those
                    // recorded for comments copied into TFS on an earlier pass.
                    if (string.IsNullOrWhiteSpace(history) || history.StartsWith(TfsService.TfsHistoryPrefix) || pairs.Any(p => p.Value == revision))
                    {
                        continue;
                    }
                    // The returned JIRA comment id is paired with this revision, so the
                    // JIRA-to-TFS loop below skips the new comment instead of copying it back.
                    var commentId = _jiraService.AddComment(issueKey, history, "\n\n_(TFS comment by " + fields["System.ChangedBy"].Value + ")_");
                    pairs.Add(new KeyValuePair<int, int>(commentId, revision));
                    Log.Debug("Copied comment of TFS work item #" + workItem.Id + " revision " + revision + " to JIRA issue " + issueKey);
                }
            }

            if ((direction & SynchronizationDirection.JiraToTfs) != 0)
            {
                // Only the comments embedded in the issue JSON are seen, so the issue must have
                // been fetched with its fields.comment section.
                foreach (var comment in issue["fields"]["comment"]["comments"])
                {
                    var commentId = comment["id"].Value<int>();
                    if (pairs.Any(p => p.Key == commentId))
                    {
                        continue;
                    }
                    // When author is not a JSON object the name is null, and the history line ends
                    // with no author name.
                    var author = comment["author"].Type == JTokenType.Object ? comment["author"]["displayName"].Value<string>() : null;
                    // The body is HTML-encoded before newlines become line breaks, so markup typed
                    // in JIRA shows as text in TFS. For example, "a<b" followed by a newline and
                    // "c" becomes "a&lt;b<br/>c".
                    workItem.History = HttpUtility.HtmlEncode(comment["body"].Value<string>()).Replace("\n", "<br/>")
                                       + "<br/><i>(JIRA comment by " + HttpUtility.HtmlEncode(author) + ")</i>";
                    // Each comment is saved on its own. The revision read right after that save is
                    // the one paired with the comment id, which keeps the TFS-to-JIRA loop from
                    // copying this history back on a later pass.
                    _tfsService.ValidateAndSaveWorkItem(workItem);
                    pairs.Add(new KeyValuePair<int, int>(commentId, workItem.Revision));
                    Log.Debug("Copied comment " + commentId + " of JIRA issue " + issueKey + " to TFS work item #" + workItem.Id);
                }
            }

            // If neither loop added a pair, nothing is written back and the caller is told nothing
            // changed.
            if (pairs.Count == count)
            {
                return false;
            }
            _jiraService.SaveCommentMappingFor(issueKey, pairs);
            return true;
        }
    }
}
