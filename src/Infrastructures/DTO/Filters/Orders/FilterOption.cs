namespace Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders
{
    /// <summary>
    /// One choice of a list filter: an enum value and its label.
    /// </summary>
    public class FilterOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
