/*
 * Logging contract for info messages and errors with an optional exception.
 */
using System;

namespace WSMAgent.Infrastructure.Logging
{
    public interface ILogger
    {
        void Info(string message);
        void Error(string message, Exception ex = null);
    }
}
