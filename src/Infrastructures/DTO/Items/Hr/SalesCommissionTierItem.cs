/*
 * One commission band: a revenue floor, an optional ceiling held in the nullable MaxRevenue, a
 * rate and a sort order, linked by a Guid to its salary config.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr
{
    public class SalesCommissionTierItem
    {
        public Guid Id { get; set; }
        public Guid SalaryConfigId { get; set; }
        public decimal MinRevenue { get; set; }
        public decimal? MaxRevenue { get; set; }
        public decimal CommissionRate { get; set; }
        public int SortOrder { get; set; }
    }
}
