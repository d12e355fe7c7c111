/*
 * Holds a project's id and name as plain settable properties.
 */
namespace synchronizer.Models.Git
{
   public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }

    }
}
