namespace Lada.Framework.Data.Enums;

public enum ChatConversationStatus
{
    Closed = 1,
    New = 2,
    PendingUser = 3,
    Resolved = 4,
    Responded = 5,
    Unassigned = 6,
}
