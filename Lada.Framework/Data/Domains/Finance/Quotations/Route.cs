using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance.Quotations;

/// <summary>
/// A route of the price lists.
/// </summary>
public class Route : BaseEntityWithKey<int>
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>Distance band of the route in metres: DistanceMin exclusive, DistanceMax inclusive.</summary>
    public int? DistanceMin { get; set; }
    public int? DistanceMax { get; set; }
}
