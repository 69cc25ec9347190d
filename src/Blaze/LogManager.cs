/*
 * Hands out a new Log, tagged with the given type, on every call.
 */
using System;
using Blaze.Logging;

namespace Blaze
{
    public static class LogManager
    {
        public static Log GetLogger(Type type)
        {
            return new Log(type);
        }
    }
}
