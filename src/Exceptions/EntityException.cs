/*
 * A plain exception that carries only its message and no other state.
 */
using System;

namespace Plugin.App.Exceptions;

public class EntityException : Exception
{
    public EntityException(string message) : base(message)
    {
    }
}
