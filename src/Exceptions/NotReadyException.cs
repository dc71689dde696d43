using System;

namespace IxveRo.Exceptions;

/// <summary>
/// Derives from InvalidOperationException, so existing handlers for that type also catch these.
/// </summary>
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
}

/// <summary>
/// Variant for a node used before its own setup in `_Ready` has run.
/// </summary>
public class NodeNotReadyException : NotReadyException
{
    public NodeNotReadyException()
    {
    }

    public NodeNotReadyException(string message)
        : base(message)
    {
    }

    public NodeNotReadyException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
