/*
 * The exception of this tool's own network calls, thrown for example when a device does not
 * answer a request in time.
 */
using System;

namespace ZenroTix
{
    public class UpdateToolException : Exception
    {
        public UpdateToolException(string message)
            : base(message)
        {
        }
    }
}
