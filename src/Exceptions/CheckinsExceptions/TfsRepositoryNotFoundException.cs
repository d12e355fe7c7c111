/*
 * Exception that signals a TFS repository could not be found, carrying only a message.
 */
namespace synchronizer.Exceptions.CheckinsExceptions
{
    using System;

    public class TfsRepositoryNotFoundException : Exception
    {
        public TfsRepositoryNotFoundException(string message)
            : base(message)
        {
        }
    }
}
