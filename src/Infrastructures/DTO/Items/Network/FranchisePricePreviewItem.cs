/*
 * Preview summary of a price file: version header values, row count, price and deposit totals, and
 * groupings by province and by tier.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

public class FranchisePricePreviewItem
{
    public string VersionCode { get; set; } = string.Empty;
    /// <summary>
    /// EffectiveDate is a DateTime without offset, unlike the DateTimeOffset timestamps elsewhere.
    /// </summary>
    public System.DateTime EffectiveDate { get; set; }
    public long MinGuarantee { get; set; }
    public long MaxGuarantee { get; set; }
    public long GuaranteePerVehicle { get; set; }
    public int MinWardCount { get; set; }
    public decimal VatRate { get; set; }

    public int RowCount { get; set; }
    public long TotalPrice { get; set; }
    public long TotalDeposit { get; set; }
    public System.Collections.Generic.List<FranchisePricePreviewGroup> ByProvince { get; set; } = new();
    public System.Collections.Generic.List<FranchisePricePreviewGroup> ByTier { get; set; } = new();
}
