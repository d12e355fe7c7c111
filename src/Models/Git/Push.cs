/*
 * Represents a push with its id, date and commits, and converts the date to UTC as it is assigned.
 */
using System;
using System.Collections.Generic;

namespace synchronizer.Models.Git
{
    public class Push
    {
        private DateTime _date;
        public string PushId { get; set; }
        public DateTime Date {
            get
            {
                return _date;
            }
            set
            {
                // ToUniversalTime treats a value of Unspecified kind as local time before
                // converting it.
                _date = value.ToUniversalTime();
            } 
        }
        public IEnumerable<Commit> Commits { get; set; }
    }
}
