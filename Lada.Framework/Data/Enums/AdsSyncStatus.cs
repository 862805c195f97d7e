namespace Lada.Framework.Data.Enums;

public enum AdsSyncStatus
{
    Error = 1,
    Failed = 2,
    Missing = 3,
    NotSynced = 4,
    OutOfSync = 5,
    Pending = 6,
    PendingCreate = 7,
    PendingSync = 8,
    SyncError = 9,
    Synced = 10,
    Syncing = 11,
}
