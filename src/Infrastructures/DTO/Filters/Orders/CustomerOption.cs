namespace Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders
{
    /// <summary>
    /// One customer a list can be filtered by.
    /// </summary>
    public class CustomerOption
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
    }
}
