/*
 * An exception for installation failures that can carry the log lines gathered before the failure,
 * so whoever catches it can show them with the message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Core;

[Serializable]
public class InstallationException : Exception
{
    public List<string> Log { get; set; } = new List<string>();

    public InstallationException()
    {
    }

    protected InstallationException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public InstallationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Replaces the empty default list with the caller's list, so a null argument leaves Log null.
    /// </summary>
    public InstallationException(string message, List<string> log) : base(message)
    {
        Log = log;
    }

    public InstallationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
