/*
 * Serializable exception for an object used before it is ready; because it derives from
 * InvalidOperationException, handlers for that type also catch it.
 */
using System;
using System.Runtime.Serialization;

namespace IxveRo.Exceptions;

[Serializable]
public class NotReadyException : InvalidOperationException
{
    public NotReadyException()
    {
    }

    public NotReadyException(string message)
        : base(message)
    {
    }

    public NotReadyException(string message, Exception inner)
        : base(message, inner)
    {
    }

    protected NotReadyException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}
