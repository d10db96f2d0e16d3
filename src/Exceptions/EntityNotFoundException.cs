/*
 * The message names the type and the id; for example, type Coupon and id 42 give "Coupon [42] not
 * found."
 */
using System;

namespace Plugin.App.Exceptions;

public class EntityNotFoundException : Exception
{
    public EntityNotFoundException(object id, Type type)
        : base($"{type.Name} [{id}] not found.")
    {
    }
}
