using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Medias;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A transfer proof image of a reconciliation: the link to a stored media record (MediaId).
/// </summary>
public class ReconciliationMedia : BaseEntityWithKey<int>
{
    public int ReconciliationId { get; set; }
    public Reconciliation? Reconciliation { get; set; }
    public Guid MediaId { get; set; }
    public Media? Media { get; set; }
    public int DisplayOrder { get; set; }
}
