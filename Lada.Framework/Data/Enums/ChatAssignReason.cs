namespace Lada.Framework.Data.Enums;

public enum ChatAssignReason
{
    Auto = 1,
    BanGiao = 2,
    Customer = 3,
    Delegated = 4,
    Manual = 5,
    ManualTransfer = 6,
    NhanLai = 7,
    Revoked = 8,
    SystemSync = 9,
    Transfer = 10,
}
