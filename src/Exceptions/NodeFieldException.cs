/*
 * Exception for errors in a node's fields; the two-string constructor appends the parameter name
 * after ", paramName: ".
 */
using System;

namespace IxveRo.Exceptions;

public class NodeFieldException : Exception
{
    public NodeFieldException()
    {
    }

    public NodeFieldException(string message)
        : base(message)
    {
    }

    public NodeFieldException(string message, Exception inner)
        : base(message, inner)
    {
    }

    public NodeFieldException(string message, string paramName) : base(message + ", paramName: " + paramName)
    {
    }
}
