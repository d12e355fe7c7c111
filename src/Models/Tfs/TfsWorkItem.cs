/*
 * Wraps a TFS work item and forwards its id, links, type name and save through virtual members
 * that a subclass can override.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;
using System.Collections;
using System.Collections.Generic;

namespace synchronizer.Models.Tfs
{
    public class TfsWorkItem
    {
        private readonly WorkItem workItem;

        internal TfsWorkItem
            (WorkItem workItem)
        {
            this.workItem = workItem;
        }

        /// <summary>
        /// The wrapped item stays null here, so any member that is not overridden throws
        /// NullReferenceException.
        /// </summary>
        public TfsWorkItem()
        {
            // for mocking
        }

        public virtual int Id { get { return workItem.Id; } }

        public virtual IList Links { get { return workItem.Links; } }
        public virtual string TypeName { get { return workItem.Type.Name; } }

        public virtual void Save()
        {
            workItem.Save();
        }
    }
}
