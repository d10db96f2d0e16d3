/*
 * Defines a class whose only member is an empty constructor, so it has no behaviour.
 */
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Handlers;

public class OrderChangedHandler
{
    public OrderChangedHandler()
    {
    }
}
