/*
 * Holds one agency's id and name, two access flags, and status and physical-status option lists
 * that start empty rather than null.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders
{
    public class OrderAgencyScopeInfo
    {
        public bool CanView { get; set; }
        public bool HasRole { get; set; }
        public int AgencyId { get; set; }
        public string? AgencyName { get; set; }

        public List<FilterOption> StatusOptions { get; set; } = new();
        public List<FilterOption> PhysicalStatusOptions { get; set; } = new();
    }
}
