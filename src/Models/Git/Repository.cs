/*
 * Holds a repository's id, name and owning project, and builds the project from a name alone.
 */
namespace synchronizer.Models.Git
{
    public class Repository
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Project Project { get; set; }
        public string ProjectName
        {
            get { return Project == null ? "" : Project.Name; }
        }
        /// <summary>
        /// The created Project has only Name set, so its Id stays null. ProjectName returns an
        /// empty string only if Project is later set to null.
        /// </summary>
        public Repository(string id, string name, string projectName)
        {
            Id = id;
            Name = name;
            Project = new Project
            {
                Name = projectName
            };
        }
    }
}
