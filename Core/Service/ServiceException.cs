/*
 * Exception type for service failures, with or without an inner exception.
 */
using System;

namespace Core.Service;

public class ServiceException : Exception
{
    public ServiceException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public ServiceException(string message) : base(message)
    {
    }
}
