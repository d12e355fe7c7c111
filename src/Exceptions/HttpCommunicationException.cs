/*
 * Exception types for HTTP communication. Three subclasses share one base, so a handler can catch
 * each kind alone or all of them through the base. Every type carries only a message.
 */
namespace synchronizer.Exceptions
{
    using System;

    public class HttpCommunicationException : Exception
    {
        public HttpCommunicationException(string message)
            : base(message)
        {
        }
    }

    public class HttpNotFoundException : HttpCommunicationException
    {
        public HttpNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class HttpForbiddenException : HttpCommunicationException
    {
        public HttpForbiddenException(string message)
            : base(message)
        {
        }
    }

    public class HttpUnauthorizedException : HttpCommunicationException
    {
        public HttpUnauthorizedException(string message)
            : base(message)
        {
        }
    }
}
