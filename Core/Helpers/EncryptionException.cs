/*
 * Exception for encryption failures, with the usual constructor set including the serialization
 * constructor of [Serializable] exceptions.
 */
using System;
using System.Runtime.Serialization;

namespace Core.Helpers;

[Serializable]
public class EncryptionException : Exception
{
    public EncryptionException()
    {
    }

    protected EncryptionException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public EncryptionException(string message) : base(message)
    {
    }

    public EncryptionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
