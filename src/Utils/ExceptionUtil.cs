/*
 * Walks the InnerException chain to the deepest exception.
 */
using System;

namespace synchronizer.Utils
{
    public static class ExceptionUtil
    {
        public static Exception GetInnerException(this Exception exception)
        {
            var resultException = exception;
            var innerException = exception;

            // Returns the argument itself when it has no inner exception, and null when given
            // null.
            while (innerException != null)
            {
                resultException = innerException;
                innerException = resultException.InnerException;
            }

            return resultException;
        }
    }
}
