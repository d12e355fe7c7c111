/*
 * Throws NullReferenceException carrying the message when the object is null.
 */
using System;

namespace synchronizer.Utils
{
    public class Preconditions
    {
        public static void checkNotNull(object obj, string message)
        {
            if (obj == null)
            {
                throw new NullReferenceException(message);
            }
        }
    }
}
