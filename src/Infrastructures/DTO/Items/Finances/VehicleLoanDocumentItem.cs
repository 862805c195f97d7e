/*
 * Document filed with a vehicle loan, on BaseItem<int> and keyed by VehicleLoanId. It holds both a
 * FilePath and a FileUrl, a size as a long, and DocumentTypeName beside the DocumentType enum.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Domains.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// A document filed with a vehicle loan.
/// </summary>
public class VehicleLoanDocumentItem : BaseItem<int>
{
    public int VehicleLoanId { get; set; }
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public string FileUrl { get; set; }
    public long FileSize { get; set; }
    public VehicleLoanDocumentType DocumentType { get; set; }
    public string DocumentTypeName { get; set; }
    public string? Notes { get; set; }
}
