/*
 * Lists of agencies, managers and cities offered as report filter choices, each starting as an
 * empty list. Each option type pairs an integer Id with display text.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    public class OrderRevenueFilterOptionsResult : BaseResult
    {
        public List<OrderRevenueAgencyOption> Agencies { get; set; } = new();
        public List<OrderRevenueManagerOption> Managers { get; set; } = new();
        public List<OrderRevenueCityOption> Cities { get; set; } = new();
    }

    public class OrderRevenueAgencyOption
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// These flags are kept on each agency option; nothing in this class filters on them.
        /// </summary>
        public bool IsDeleted { get; set; }
        public bool IsRegion { get; set; }
    }

    public class OrderRevenueManagerOption
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    public class OrderRevenueCityOption
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
    }
}
