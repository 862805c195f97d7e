/*
 * Reasons a chat was assigned to an agent, numbered 1 to 10 and sorted by name.
 */
namespace Lada.Framework.Data.Enums;

public enum ChatAssignReason
{
    Auto = 1,
    BanGiao_NguoiPhuTrachDiLam = 2,
    Customer = 3,
    Delegated = 4,
    Manual = 5,
    ManualTransfer = 6,
    NhanLai_NguoiPhuTrachDiLamLai = 7,
    Revoked = 8,
    SystemSync = 9,
    Transfer = 10,
}
