/*
 * Exception reporting a required node field that was left unset, with messages built from the
 * field's parameter name.
 */
using System;

namespace IxveRo.Exceptions;

public class NodeRequiredFieldNotSetException : Exception
{
    public NodeRequiredFieldNotSetException()
    {
    }

    public NodeRequiredFieldNotSetException(string paramName) : base(ExceptionMessage(paramName))
    {
    }


    public NodeRequiredFieldNotSetException(string paramName,
        Exception inner) :
        base(ExceptionMessage(paramName), inner)
    {
    }


    /// <summary>
    /// Unlike the one-string form, this takes a message from the caller and appends the name to it,
    /// so the standard "Required node field not set" prefix is not used.
    /// </summary>
    public NodeRequiredFieldNotSetException(string message, string paramName) : base(message + ", paramName: " +
        paramName)
    {
    }

    private static string ExceptionMessage(string paramName) => "Required node field not set: " + paramName;
}
