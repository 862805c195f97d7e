/*
 * Types for coverage package tier settings: one tier's ward range, discount, deposit and terms, a
 * list wrapper with a ward cap and a stamp, and a BaseResult subtype whose factories build
 * success, permission-denied and validation outcomes.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

public class FranchisePackageTierItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int MinWards { get; set; }
    public int MaxWards { get; set; }
    public bool IsLast { get; set; }
    /// <summary>
    /// Text forms such as WardRangeText sit beside the numeric fields they describe; nothing here
    /// keeps each pair consistent.
    /// </summary>
    public string WardRangeText { get; set; } = string.Empty;
    public string? SuitableFor { get; set; }
    public int FeeDiscountPercent { get; set; }
    public string FeeDiscountText { get; set; } = string.Empty;
    public int DepositPercent { get; set; }
    public string DepositText { get; set; } = string.Empty;
    public int OfficeCount { get; set; }
    public string? Legal { get; set; }
    public string? Premises { get; set; }
    public string? Vehicles { get; set; }
    public string? Team { get; set; }
    public string? ExtraSupport { get; set; }
    public string ContractTerm { get; set; } = string.Empty;
    public System.DateTimeOffset? UpdatedTime { get; set; }
    public string? UpdatedByUserName { get; set; }
}

public class FranchisePackageTierListItem
{
    public int MaxWardsPerCode { get; set; }
    public string Stamp { get; set; } = string.Empty;
    public System.Collections.Generic.List<FranchisePackageTierItem> Tiers { get; set; } = new();
}

public class FranchisePackageTierResult : BaseResult
{
    public bool IsForbidden { get; set; }

    /// <summary>
    /// With no argument the message is an empty string.
    /// </summary>
    public static FranchisePackageTierResult Ok(string message = "") => new()
    {
        Result = Result.Success, Message = message
    };

    /// <summary>
    /// Uses BadRequest rather than a separate status, so callers can tell a permission failure from
    /// a validation failure only by IsForbidden; the message is fixed.
    /// </summary>
    public static FranchisePackageTierResult Forbidden() => new()
    {
        Result = Result.BadRequest, IsForbidden = true, Message = "Bạn không có quyền sửa tham số gói vùng phủ."
    };

    public static FranchisePackageTierResult Invalid(string message) => new()
    {
        Result = Result.BadRequest, Message = message
    };
}
