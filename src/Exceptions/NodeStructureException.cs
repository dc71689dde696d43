/*
 * Exceptions for problems in the node tree: a serializable base type, and
 * NodeChildNotFoundException, which builds its message from the path of the missing child.
 */
using System;
using System.Runtime.Serialization;

namespace IxveRo.Exceptions;

[Serializable]
public class NodeStructureException : Exception
{
    public NodeStructureException()
    {
    }

    public NodeStructureException(string message) : base(message)
    {
    }

    public NodeStructureException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Called when a serialized instance is rebuilt; it only forwards to the base constructor.
    /// </summary>
    protected NodeStructureException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}

public class NodeChildNotFoundException : NodeStructureException
{
    public NodeChildNotFoundException()
    {
    }

    /// <summary>
    /// The path is wrapped in single quotes in the message, so an empty path still shows up
    /// visibly.
    /// </summary>
    public NodeChildNotFoundException(string nodePath)
        : base($"Required child node not found: '{nodePath}'.")
    {
    }

    public NodeChildNotFoundException(string nodePath, Exception innerException)
        : base($"Required child node not found: '{nodePath}'.", innerException)
    {
    }
}
