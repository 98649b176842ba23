/*
 * Wraps a cause with a message; Utilities throws it when delegate mapping fails.
 */
using System;

namespace HSUtils
{
    public class CommonException : Exception
    {
        public CommonException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
