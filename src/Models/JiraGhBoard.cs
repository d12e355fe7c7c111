using Newtonsoft.Json.Linq;

namespace synchronizer.Models
{ 
    /// <summary>
    /// JiraGhBoard a.k.a Jira Greenhopper Board represents a scrum board,
    /// used to allow the user to select a board, in order to sync sprints from jira only.
    /// The user is not allowed to write sprints to jira.
    /// </summary>
    public class JiraGhBoard
    {
        public int Id;
        public bool IsSprintSupportEnabled;
        public string Name;


        public static JiraGhBoard FromJToken(JToken jToken)
        {
            var jiraGhBoard = new JiraGhBoard
            {
                Id = jToken["id"].Value<int>(),
                Name = jToken["name"].Value<string>()
            };

            // sprintSupportEnabled wins when present; only without it is the board type checked,
            // and a board with neither field keeps false.
            if (jToken["sprintSupportEnabled"] != null)
            {
                jiraGhBoard.IsSprintSupportEnabled = jToken["sprintSupportEnabled"].Value<bool>();
            }
            else if (jToken["type"] != null) // alternative way of getting the field
            {
                // The comparison is case-sensitive, so only exactly "scrum" enables sprint
                // support.
                jiraGhBoard.IsSprintSupportEnabled = (jToken["type"].Value<string>().Equals("scrum"));
            }


            return jiraGhBoard;
        }
}
}
