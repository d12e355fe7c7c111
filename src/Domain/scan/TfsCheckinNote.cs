/*
 * Stores the name and value of one TFS checkin note belonging to a changeset, copied from a
 * CheckinNoteFieldValue, with no length limit on the value.
 */
using Microsoft.TeamFoundation.VersionControl.Client;
using System.ComponentModel.DataAnnotations;

namespace synchronizer.Domain.scan
{
    public class TfsCheckinNote
    {
        public TfsCheckinNote(CheckinNoteFieldValue cnote)
        {
            Name = cnote.Name;
            Value = cnote.Value;
        }

        public TfsCheckinNote()
        {
        }

        public int Id { get; set; }

        public string Name { get; set; }
        
        [MaxLength]
        public string Value { get; set; }

        public virtual TfsChangeSet TfsChangeSet { get; set; }
    }
}
