/*
 * Holds a committer's name and date, which Commit exposes as its commit date.
 */
using System;

namespace synchronizer.Models.Git
{
   public class Commiter
    {
        public string Name { get; set; }
        public DateTime Date { get; set; }
    }
}
