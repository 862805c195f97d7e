namespace Lada.Framework.Data.Enums;

public enum ChatChannelRole
{
    ChannelLeader = 1,
    Leader = 2,
    Member = 3,
    Staff = 4,
    Supervisor = 5,
}
