/*
 * Kinds of change a sync event can carry: create, update or delete.
 */
namespace Plugin.App.Enums;

public enum SyncEvent
{
    Create,
    Update,
    Delete
}
