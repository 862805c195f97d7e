/*
 * One stored price version: the same header values as the preview, plus a current flag, upload
 * details, line and price totals, and edit tracking.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

public class FranchisePriceVersionItem
{
    public int Id { get; set; }
    public string VersionCode { get; set; } = string.Empty;
    public System.DateTime EffectiveDate { get; set; }
    public long MinGuarantee { get; set; }
    public long MaxGuarantee { get; set; }
    public long GuaranteePerVehicle { get; set; }
    public int MinWardCount { get; set; }
    public decimal VatRate { get; set; }
    public bool IsCurrent { get; set; }
    public System.DateTimeOffset UploadedAt { get; set; }
    public string UploadedByUserName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public int LineCount { get; set; }
    public long TotalPrice { get; set; }
    /// <summary>
    /// LastEditedAt and LastEditedByUserName are nullable, while the upload time and the uploading
    /// user are required.
    /// </summary>
    public int EditedLineCount { get; set; }
    public System.DateTimeOffset? LastEditedAt { get; set; }
    public string? LastEditedByUserName { get; set; }
}
