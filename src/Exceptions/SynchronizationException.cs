/*
 * Exception that records a synchronization direction. Built from a bare message, its direction is
 * Unknown. Wrapping another exception copies that exception's message and keeps it as the inner
 * exception.
 */
namespace synchronizer.Exceptions
{
    using System;
    using Domain.Entity;

    public class SynchronizationException : Exception
    {
        public SynchronizationDirection Direction { get; private set; }

        public SynchronizationException(string message)
            : base(message)
        {
            Direction = SynchronizationDirection.Unknown;
        }

        public SynchronizationException(SynchronizationDirection direction, Exception inner)
            : base(inner.Message, inner)
        {
            Direction = direction;
        }
    }
}
