/*
 * An exception that wraps a TerminalApiErrorDto and uses its Description as the message. The DTO
 * is stored in SerializationInfo under the name "Error" and read back from there, so it survives
 * formatter-based serialization along with the base exception data.
 */
using System;
using System.Runtime.Serialization;
using Core.Controllers.DTOs;

namespace Core;

[Serializable]
public class TerminalApiException : Exception
{
    /// <summary>
    /// Convenience form that builds the error DTO from a result code and a text.
    /// </summary>
    public TerminalApiException(TerminalErrorResult result, string message): 
        this(new TerminalApiErrorDto
        {
            Result = result,
            Description = message
        })
    {
    }
    
    public TerminalApiException(TerminalApiErrorDto error): base(error.Description)
    {
        Error = error;
    }

    protected TerminalApiException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
        Error = (TerminalApiErrorDto) info.GetValue(nameof(Error), typeof(TerminalApiErrorDto));
    }

    public TerminalApiErrorDto Error { get; }

    [Obsolete("Formatter-based serialization is obsolete", DiagnosticId = "SYSLIB0051")]
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue(nameof(Error), Error);
    }
}
