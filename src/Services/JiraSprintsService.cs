/*
 * Looks up Jira sprints for a sync profile and moves issues into a sprint or the backlog. Sprints
 * come from every sprint-enabled board, read either through the paged agile 1.0 API or the
 * single-request greenhopper API; OnDemandJira picks which. The combined list is cached per
 * profile Guid for up to a day. MoveIssueToSprint resolves the target by id or name against that
 * cache, reloads it once when no unique match is found and the cache is older than three minutes,
 * then calls the official or legacy move endpoint, again chosen by OnDemandJira.
 */
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;

namespace synchronizer.Services
{
    public class JiraSprintsService
    {
        /// <summary>
        /// A cached sprint list is served for up to 86,400 seconds (24 hours).
        /// </summary>
        private const int MaxCacheAgeInSeconds = 24 * 60 * 60;
        /// <summary>
        /// When a lookup finds no unique sprint, a cache older than 180 seconds is dropped and
        /// reloaded; a younger one is kept. Also sets the point where logged cache age switches
        /// from seconds to minutes.
        /// </summary>
        private const int MaxCacheAgeInSecondsWhenError = 3 * 60;
        /// <summary>
        /// Keyed by profile Guid; filled by GetAllGhSprints and emptied per profile by
        /// InvalidateCache.
        /// </summary>
        private readonly Dictionary<Guid, CachedSprints> _ghSprintsCache = new Dictionary<Guid, CachedSprints>();
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #region private

        /// <summary>
        /// The agile branch requests scrum boards page by page. Each next startAt is the page's
        /// startAt plus maxResults, so startAt 0 with maxResults 50 asks next for 50. The legacy
        /// branch reads every board from the "views" array of one response.
        /// </summary>
        private List<JiraGhBoard> RetrieveGhBoards(SyncProfile syncProfile, Boolean useJira7Api)
        {
            if (useJira7Api)
            {
                var boardsList = new List<JiraGhBoard>();
                var isLastRequest = false;
                long startAt = 0;
                while (!isLastRequest)
                {
                    Log.Debug($"Geting boards page starting at {startAt}");
                    var url = $"{syncProfile.JiraUrl}/rest/agile/1.0/board?type=scrum&startAt={startAt}";
                    var result = JsonService.GetJson(url, syncProfile.JiraUser, syncProfile.JiraPassword);
                    // A null response or one without "values" aborts the whole listing with
                    // HttpCommunicationException.
                    if (result == null || result["values"] == null) {
                        throw new Exceptions.HttpCommunicationException("Getting boards from JIRA ended with an empty result");
                    }
                    var boards = result["values"].Select(jiraBoard => JiraGhBoard.FromJToken(jiraBoard)).ToList();
                    // An empty page ends paging even when isLast is false.
                    if(boards.Count == 0)
                        break;
                    boardsList.AddRange(boards);
                    // A missing isLast counts as the last page.
                    isLastRequest = result["isLast"] == null || result["isLast"].Value<bool>();
                    startAt = result["maxResults"].Value<long>() + result["startAt"].Value<long>();
                }
                return boardsList;
            }

            var responseJson = JsonService.GetJson(syncProfile.JiraUrl + "/rest/greenhopper/1.0/rapidview", syncProfile.JiraUser, syncProfile.JiraPassword);
            if (responseJson == null || responseJson["views"] == null) {
                throw new Exceptions.HttpCommunicationException("Getting boards from JIRA ended with an empty result");
            }
            return responseJson["views"].Select(jiraBoard => JiraGhBoard.FromJToken(jiraBoard)).ToList();
        }

        /// <summary>
        /// The agile branch pages exactly as board listing does. A WebException during paging is
        /// logged, and the sprints from pages already read are still returned.
        /// </summary>
        private List<JiraGhSprint> RetrieveGhSprints(SyncProfile syncProfile, Int32 boardId, Boolean useJira7Api)
        {
            if (useJira7Api)
            {
                var sprintsList = new List<JiraGhSprint>();
                bool isLastRequest = false;
                long startAt = 0;
                try { 
                    while (!isLastRequest)
                    {
                        Log.Debug($"Geting sprints page for board {boardId} starting at {startAt}");
                        var url = $"{syncProfile.JiraUrl}/rest/agile/1.0/board/{boardId}/sprint?startAt={startAt}";
                        var requestResult = JsonService.GetJson(url, syncProfile.JiraUser, syncProfile.JiraPassword);
                        if (requestResult == null || requestResult["values"] == null) {
                            throw new Exceptions.HttpCommunicationException("Getting sprints from JIRA ended with an empty result");
                        }
                        var sprints = requestResult["values"].Select(item => JiraGhSprint.FromJToken(item)).ToList();
                        if(sprints.Count == 0)
                            break;
                        sprintsList.AddRange(sprints);
                        isLastRequest = requestResult["isLast"] == null || requestResult["isLast"].Value<bool>();
                        startAt = requestResult["maxResults"].Value<long>() + requestResult["startAt"].Value<long>();
                    }
                } catch (WebException) {
                    Log.Debug($"Could not get sprints for board {boardId}");
                }
                return sprintsList;
            }

            // Any exception in the legacy branch, including the empty-result one thrown just
            // below, yields an empty list for this board.
            try
            {
                // Historic and future sprints are included, so closed sprints also come back and
                // are checked later by MoveIssueToSprint.
                var responseJList = JsonService.GetJson(syncProfile.JiraUrl + "/rest/greenhopper/1.0/sprintquery/" + boardId + "?includeHistoricSprints=true&includeFutureSprints=true",
                    syncProfile.JiraUser, syncProfile.JiraPassword);
                if (responseJList == null || responseJList["sprints"] == null) {
                    throw new Exceptions.HttpCommunicationException("Getting sprints from JIRA ended with an empty result");
                }

                return responseJList["sprints"].Select(item => JiraGhSprint.FromJToken(item)).ToList();
            }
            catch (Exception)
            {
                Log.Debug("Could not get sprints for board " + boardId);
                return new List<JiraGhSprint>();
            }
        }

        /// <summary>
        /// Gathers sprints from every board with sprint support and tags each with its board's
        /// name. Entries sharing an Id can occur across boards; GetUniqueSprints collapses them
        /// later.
        /// </summary>
        private List<JiraGhSprint> RetrieveAllGhSprints(SyncProfile syncProfile, Boolean useJira7Api)
        {
            var sprintsList = new List<JiraGhSprint>();
            try {
                var boards = RetrieveGhBoards(syncProfile, useJira7Api)
                                 .Where(jiraBoard => jiraBoard.IsSprintSupportEnabled).ToList();
                Log.DebugFormat("Found {0} scrum boards", boards.Count);
                foreach (var jiraBoard in boards) {
                    foreach (var sprint in RetrieveGhSprints(syncProfile, jiraBoard.Id, useJira7Api)) {
                        sprint.BoardName = jiraBoard.Name;
                        sprintsList.Add(sprint);
                    }
                }
            } catch (Exception e) {
                // Not-found and forbidden responses only log a warning, and the method returns
                // whatever was gathered, which is empty when listing the boards failed. Any other
                // exception is rethrown.
                if (e is HttpNotFoundException || e is HttpForbiddenException) {
                    Log.WarnFormat("Failed to get boards from JIRA. JIRA Software may be disabled or its license has expired.");
                }
                else {
                    throw;
                }
            }
            return sprintsList;
        }

        /// <summary>
        /// A string JValue that also records whether the text is a sprint id or a sprint name;
        /// MoveIssueToSprint takes that Type to choose how to match.
        /// </summary>
        public class JiraSprintFieldValue : JValue
        {
            public enum Type
            {
                SprintId,
                SprintName
            }

            public Type ValueType { get; private set; }

            public JiraSprintFieldValue(string value, Type valueType) : base(value)
            {
                this.ValueType = valueType;
            }
        }


        #endregion

        /// <summary>
        /// Empty or whitespace-only sprint text leaves sprintId null, which both move methods turn
        /// into a move to the backlog.
        /// </summary>
        public void MoveIssueToSprint(SyncProfile syncProfile, string issueKey, string sprint, JiraSprintFieldValue.Type sprintValueType)
        {
            int? sprintId = null;

            if (sprint.Trim().Length == 0)
            {
                Log.DebugFormat("Moving issue '{0}' to backlog.", issueKey);
            }
            else
            {
                // Id matching compares the invariant string form of the Id, so "42" finds sprint
                // 42. Name matching is exact and case-sensitive.
                bool findById = (sprintValueType == JiraSprintFieldValue.Type.SprintId);
                var sprintList = GetAllGhSprints(syncProfile)
                    .FindAll(x => sprint == (findById ? x.Id.ToString(CultureInfo.InvariantCulture) : x.Name));

                // The cache entry read in the condition below exists because GetAllGhSprints has
                // just read or stored it for this profile.
                var uniqueSprintsList = GetUniqueSprints(sprintList);
                //Cached sprints might be outdated, lets invalidate sprints cache and fetch the list again
                if (uniqueSprintsList.Count != 1 &&
                    this._ghSprintsCache[syncProfile.Guid].GetCacheAgeInSeconds() > MaxCacheAgeInSecondsWhenError)
                {
                    InvalidateCache(syncProfile);
                    sprintList = GetAllGhSprints(syncProfile)
                        .FindAll(x => sprint == (findById ? x.Id.ToString(CultureInfo.InvariantCulture) : x.Name));
                    uniqueSprintsList = GetUniqueSprints(sprintList);
                }

                // Deduplication is by Id, so an id lookup can give at most one sprint; only the
                // zero case needs an error there. A name lookup fails on zero matches and on
                // several distinct sprints with that name.
                if (uniqueSprintsList.Count == 0 && findById)
                {
                    throw new Exception(
                            "Trying to synchronize the Sprint field in JIRA by sprint ID, but there is no sprint in JIRA with ID: '" +
                            sprint + "'");
                }

                if (uniqueSprintsList.Count == 0 && !findById)
                {
                    throw new Exception(
                            "Trying to synchronize the Sprint field in JIRA by sprint name, but there is no sprint in JIRA called: '" +
                            sprint + "'");
                }

                if (uniqueSprintsList.Count > 1 && !findById)
                {
                    throw new Exception(
                            "Trying to synchronize the Sprint field in JIRA by sprint name, but there are more than one sprints in JIRA called: '" +
                            sprint + "'");
                }

                // A closed target sprint ends the call without any request to Jira, leaving the
                // issue where it is.
                var jiraSprint = uniqueSprintsList.First();
                if (jiraSprint.IsClosed())
                {
                    Log.DebugFormat("Sprint '{0}' is in status Closed. Sprint field for issue {1} will not be set.",
                                jiraSprint.Name, issueKey);
                    return;
                }
                sprintId = jiraSprint.Id;

                Log.DebugFormat("Moving issue {0} to sprint '{1}' (SprintId: {2}).", issueKey, jiraSprint.Name,
                                jiraSprint.Id);
            }

            if (syncProfile.OnDemandJira)
            {
                MoveIssueToSprintUsingOfficialApi(syncProfile, issueKey, sprintId);
            }
            else
            {
                MoveIssueToSprintUsingLegacyApi(syncProfile, issueKey, sprintId);
            }
        }

        /// <summary>
        /// Keeps the first sprint seen for each Id and drops later entries with the same Id.
        /// </summary>
        private List<JiraGhSprint> GetUniqueSprints(List<JiraGhSprint> sprintsList)
        {
            var dictionary = new Dictionary<int, JiraGhSprint>();
            foreach (var sprint in sprintsList)
            {
                var sprintId = sprint.Id;
                if (!dictionary.ContainsKey(sprintId))
                {
                    dictionary[sprintId] = sprint;
                }
            }
            return dictionary.Values.ToList();
        }

        /// <summary>
        /// Sends addToBacklog true exactly when no sprintId is given. The Ticks query value differs
        /// on each call, and both 204 and 200 count as success.
        /// </summary>
        public void MoveIssueToSprintUsingLegacyApi(SyncProfile syncProfile, String issueKey, int? sprintId)
        {
            var body = new
                {
                    issueKeys = new[] { issueKey },
                    sprintId = sprintId,
                    addToBacklog = !sprintId.HasValue
                };

            var expectedHttpCodes = new List<HttpStatusCode> { HttpStatusCode.NoContent, HttpStatusCode.OK };
            JsonService.PutJson(syncProfile.JiraUrl + "/rest/greenhopper/1.0/sprint/rank?_=" + DateTime.Now.Ticks,
                syncProfile.JiraUser, syncProfile.JiraPassword, body, expectedHttpCodes);
        }

        /// <summary>
        /// Posts to the sprint's issue endpoint when an id is given, else to the backlog endpoint;
        /// only 204 counts as success.
        /// </summary>
        public void MoveIssueToSprintUsingOfficialApi(SyncProfile syncProfile, String issueKey, int? sprintId)
        {
            var body = new
            {
                issues = new[] { issueKey }
            };
            var url = sprintId.HasValue ? "/rest/agile/latest/sprint/" + sprintId.Value + "/issue" : "/rest/agile/latest/backlog/issue";
            JsonService.PostJson(syncProfile.JiraUrl + url + "?_=" + DateTime.Now.Ticks,
                syncProfile.JiraUser, syncProfile.JiraPassword, body, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// A cache hit needs an entry younger than 24 hours; its age is logged in seconds below 180
        /// and in whole minutes otherwise, e.g. 600 logs "10m". On a miss all sprints are fetched
        /// and stored with a fresh timestamp. An empty result is cached like any other. If the
        /// fetch throws, nothing is stored and an older entry stays in place.
        /// </summary>
        public List<JiraGhSprint> GetAllGhSprints(SyncProfile syncProfile)
        {
            if (_ghSprintsCache.ContainsKey(syncProfile.Guid) &&
                _ghSprintsCache[syncProfile.Guid].GetCacheAgeInSeconds() < MaxCacheAgeInSeconds)
            {
                var cacheAgeInSeconds = _ghSprintsCache[syncProfile.Guid].GetCacheAgeInSeconds();
                Log.Debug("Getting sprints from cache. Cache age = " + (cacheAgeInSeconds < MaxCacheAgeInSecondsWhenError
                                                                            ? cacheAgeInSeconds + "s"
                                                                            : cacheAgeInSeconds / 60 + "m"));
                return _ghSprintsCache[syncProfile.Guid].Sprints;
            }

            var useJira7Api = syncProfile.OnDemandJira;
            Log.Debug("Retrieving sprints from JIRA using " + (useJira7Api ? "JIRA7 API" : "legacy API"));

            var startTime = DateTime.Now;
            _ghSprintsCache[syncProfile.Guid] = new CachedSprints(RetrieveAllGhSprints(syncProfile, useJira7Api));
            var duration = DateTime.Now - startTime;
            Log.Debug("Retrieving sprints took: " + duration.TotalSeconds+"s");
            return _ghSprintsCache[syncProfile.Guid].Sprints;
        }

        /// <summary>
        /// A profile with no cached entry is left as is.
        /// </summary>
        public void InvalidateCache(SyncProfile syncProfile)
        {
            Log.Debug("Invalidating sprints cache");
            if (_ghSprintsCache.ContainsKey(syncProfile.Guid))
            {
                _ghSprintsCache.Remove(syncProfile.Guid);
            }
        }

        /// <summary>
        /// Snapshot of one profile's sprint list, stamped with local time when built.
        /// </summary>
        private class CachedSprints
        {
            public readonly List<JiraGhSprint> Sprints;
            public readonly DateTime UpdateTime;

            public CachedSprints(List<JiraGhSprint> sprints)
            {
                UpdateTime = DateTime.Now;
                Sprints = sprints;
            }

            public int GetCacheAgeInSeconds()
            {
                // The cast truncates, so 179.9 seconds counts as 179.
                return (int)(DateTime.Now - UpdateTime).TotalSeconds;
            }
        }
    }
}
