namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

/// <summary>
/// A service page projected to its content shape.
/// </summary>
public class ContentServicePageItem
{
    /// <summary>
    /// Product projected for content use. The strings have no defaults and may be null.
    /// </summary>
    public int ProductId { get; set; }
    public string UrlPath { get; set; }
    public string Label { get; set; }
    public string RouteFrom { get; set; }
    public string RouteTo { get; set; }
    public int ProductType { get; set; }
    public string Kind { get; set; }
}
