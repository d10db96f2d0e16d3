/*
 * A plain exception that carries only its message and no other state.
 */
using System;

namespace Plugin.App.Exceptions;

public class CancelOperationException : Exception
{
    public CancelOperationException(string message) : base(message)
    {
    }
}
