using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Premises;

/// <summary>
/// A photo of a premise: the link to a stored media record (MediaId) and what it shows.
/// </summary>
public class PremiseMedia : BaseEntityWithKey<int>
{
    public int PremiseId { get; set; }
    public Premise? Premise { get; set; }
    public Guid MediaId { get; set; }
    public Media? Media { get; set; }
    public PremiseMediaType MediaType { get; set; }
    public int DisplayOrder { get; set; }
}
