/*
 * Exception types for the Comm byte links: a base with an optional message, and subclasses so
 * callers can catch a closed link, a timeout or an invalid answer separately.
 */
using System;

namespace ZennoRix.Communication
{
    public class CommException : Exception
    {
        public CommException() { }
        public CommException(string message) : base(message) { }
    }

    public class CommClosedException : CommException { }

    public class CommRutimeErrException : CommException { }

    public class CommTimeoutException : CommException { }

    public class CommInvalidAnswerException : CommException { }

    public class CommDiscoverException : CommException { }
}
