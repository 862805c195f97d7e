namespace Lada.Framework.Data.Enums;

public enum ChatAssignmentMode
{
    AUTO = 1,
    AssignOnly = 2,
    Assigned = 3,
    Auto = 4,
    ByChannel = 5,
    Distribution = 6,
    Manual = 7,
    Pool = 8,
    Pooled = 9,
    RoundRobin = 10,
    SelfSelect = 11,
    Shared = 12,
}
