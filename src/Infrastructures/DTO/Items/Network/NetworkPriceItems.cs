using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Một tỉnh/thành (hai cấp) cho màn bảng giá nhượng quyền.</summary>
public class FranchisePriceProvinceItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>Wards of the province in the catalogue.</summary>
    public int WardCount { get; set; }

    /// <summary>Wards of the province priced in the current version.</summary>
    public int PricedWardCount { get; set; }

    /// <summary>Preselected for export: the province already has prices.</summary>
    public bool IsDefault { get; set; }
}

/// <summary>Một phường/xã có giá trong bảng giá hiện hành.</summary>
public class FranchisePriceWardItem
{
    public int WardId { get; set; }
    public string WardCode { get; set; } = string.Empty;
    public string WardName { get; set; } = string.Empty;
    public string WardType { get; set; } = string.Empty;
    public byte Tier { get; set; }
    public long FranchisePrice { get; set; }
    public long VolumeDeposit { get; set; }
}

/// <summary>Một phường/xã của danh mục địa giới (chưa có giá).</summary>
public class FranchisePriceCatalogWardItem
{
    public int WardId { get; set; }
    public string WardCode { get; set; } = string.Empty;
    public string WardName { get; set; } = string.Empty;
    public string WardType { get; set; } = string.Empty;
}

/// <summary>Tệp Excel của bảng giá nhượng quyền (mẫu, xuất, báo giá).</summary>
public class FranchisePriceFileResult : BaseResult
{
    public byte[]? Content { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
}

/// <summary>Tổng một loại bút toán ví: đã ghi sổ, tạm tính và số dòng.</summary>
public class FranchiseWalletTypeTotal
{
    public WalletEntryType EntryType { get; set; }
    public string EntryCode { get; set; } = string.Empty;
    public string EntryName { get; set; } = string.Empty;
    public decimal Posted { get; set; }
    public decimal Provisional { get; set; }
    public int Count { get; set; }
}

/// <summary>Một dòng bảng kê quyết toán.</summary>
public class FranchiseStatementLineItem
{
    public WalletEntryType EntryType { get; set; }
    public string EntryCode { get; set; } = string.Empty;
    public string EntryName { get; set; } = string.Empty;
    public int Count { get; set; }
    public decimal AmountIncludingVat { get; set; }
    public decimal AmountBeforeVat { get; set; }
    public decimal VatAmount { get; set; }
}
