using Newtonsoft.Json.Linq;
using System;

namespace synchronizer.Models
{ 
    /// <summary>
    /// JiraGhSprint a.k.a Jira Greenhopper sprint represents a scrum sprint,
    /// used to allow the user to select the sprint used to sync issues from jira to tfs.
    /// The user is not allowed to sync sprints from tfs to jira.
    /// </summary>
    public class JiraGhSprint
    {
        public int Id;         
        /// <summary>
        /// Neither the constructor nor FromJToken sets this, so it starts null.
        /// </summary>
        public string BoardName;            
        public string Name;
        private string state;

        public JiraGhSprint(int id, string name, string state)
        {
            this.Id = id;
            this.Name = name;
            this.state = state;
        }

        public static JiraGhSprint FromJToken(JToken jToken)
        {
            return new JiraGhSprint(
                jToken["id"].Value<int>(),
                jToken["name"].Value<string>(),
                jToken["state"].Value<string>()
            );
        }

        public bool IsClosed()
        {
            // Case is ignored, and a null state simply counts as not closed instead of throwing.
            return "closed".Equals(state, StringComparison.OrdinalIgnoreCase);
        }

    }
}
