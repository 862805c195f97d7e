/*
 * Carries one order fail reason on top of BaseModel<int>, along with its type, sort order and
 * media settings.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.OrderBusiness;

public class OrderFailReasonModel : BaseModel<int>
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int Type { get; set; }
    /// <summary>
    /// Defaults to true, so an omitted value yields an active reason.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsMediaRequired { get; set; }
    public string? MediaTitle { get; set; }
    public int SortOrder { get; set; }
}
