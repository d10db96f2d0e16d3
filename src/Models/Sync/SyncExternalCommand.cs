/*
 * Wraps an entity of type T together with a sync event, a request id and an optional terminal.
 */
using System;
using Plugin.App.Enums;

namespace Plugin.App.Models.Sync;

public class SyncExternalCommand<T>
{
    public Guid RequestId { get; set; }

    public Guid? TerminalId { get; set; }
    public SyncEvent Event { get; set; }
    public T Entity { get; set; }
}
