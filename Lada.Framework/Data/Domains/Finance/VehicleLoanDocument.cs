using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A document filed with a vehicle loan.
/// </summary>
public class VehicleLoanDocument : BaseEntityWithKey<int>
{
    public int VehicleLoanId { get; set; }
    public VehicleLoanDocumentType DocumentType { get; set; }
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public long FileSize { get; set; }
    public string? Notes { get; set; }
}
