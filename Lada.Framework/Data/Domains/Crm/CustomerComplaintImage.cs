using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A photo attached to a customer complaint.
/// </summary>
public class CustomerComplaintImage : BaseEntityWithKey<int>
{
    public int ComplaintId { get; set; }
    public string? SystemPath { get; set; }
    public string? Url { get; set; }
    public int DisplayOrder { get; set; }
    public virtual CustomerComplaint? Complaint { get; set; }
}
