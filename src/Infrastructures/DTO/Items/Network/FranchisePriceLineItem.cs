/*
 * One ward's franchise price line: its province, tier, price, deposit and volume, optional
 * demographic fields, and edit metadata.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

public class FranchisePriceLineItem
{
    public int WardId { get; set; }
    public string WardCode { get; set; } = string.Empty;
    public string WardName { get; set; } = string.Empty;
    public string WardType { get; set; } = string.Empty;
    public int ProvinceId { get; set; }
    public string ProvinceName { get; set; } = string.Empty;
    /// <summary>
    /// Tier is a byte, so it holds values from 0 to 255.
    /// </summary>
    public byte Tier { get; set; }

    /// <summary>
    /// Money amounts are long whole numbers, so they carry no fractional part.
    /// </summary>
    public long FranchisePrice { get; set; }
    public long VolumeDeposit { get; set; }
    public int ExpectedVolume { get; set; }
    public decimal? PotentialScore { get; set; }
    public decimal? AreaKm2 { get; set; }
    public long? Population { get; set; }
    public string? FormerUnits { get; set; }
    public string? Note { get; set; }
    public System.DateTimeOffset? UpdatedTime { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
    public string Stamp { get; set; } = string.Empty;
}
