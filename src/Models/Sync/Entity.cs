/*
 * Base for synced records: a typed id, a deleted flag and creation and update times.
 */
using System;

namespace Plugin.App.Models.Sync;

public abstract class Entity<TId>
{
    public TId Id { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
