using System;

namespace synchronizer.Utils
{
    public class ExceptionUtil
    {
        public static Exception GetInnerException(Exception exception)
        {
            var resultException = exception;
            var innerException = exception;

            while (innerException != null)
            {
                resultException = innerException;
                innerException = resultException.InnerException;
            }

            return resultException;
        }
    }
}
