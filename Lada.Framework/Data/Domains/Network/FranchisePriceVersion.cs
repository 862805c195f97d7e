using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một phiên bản bảng giá nhượng quyền theo phường/xã (tải lên từ Excel); đúng một phiên bản
/// là hiện hành.
/// </summary>
public class FranchisePriceVersion : BaseEntityWithKey<int>
{
    public string VersionCode { get; set; } = string.Empty;
    public DateTime EffectiveDate { get; set; }
    public long MinGuarantee { get; set; }
    public long MaxGuarantee { get; set; }
    public long GuaranteePerVehicle { get; set; }
    public int MinWardCount { get; set; }

    /// <summary>VAT as a fraction, 0.1 for 10%.</summary>
    public decimal VatRate { get; set; }
    public bool IsCurrent { get; set; }
    public DateTimeOffset UploadedAt { get; set; }
    public int UploadedBy { get; set; }
    public string UploadedByUserName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public int LineCount { get; set; }
    public long TotalPrice { get; set; }
}
