/*
 * Holds one user's salary configuration: salary mode, base salary, social insurance, shift hours,
 * KipFactor and KipPrice, the default score, commission type and rates, allowances, dependent
 * count, effective dates and the commission tiers. Dates and times are carried as preformatted
 * strings. SalaryModeStr is a separate stored value, not derived from SalaryMode, so both must be
 * set together.
 */
using Lada.Framework.Data.Enums;
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr
{
    public class EmployeeSalaryConfigItem
    {
        public Guid Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string UserFullName { get; set; } = string.Empty;
        public SalaryMode SalaryMode { get; set; }
        public string SalaryModeStr { get; set; } = string.Empty;
        public decimal BaseSalary { get; set; }
        public bool HasSocialInsurance { get; set; }
        public decimal SocialInsuranceAmount { get; set; }
        /// <summary>
        /// EffectiveTo is nullable while EffectiveFrom defaults to an empty string, so a config can
        /// leave its end date unset.
        /// </summary>
        public string? EffectiveTo { get; set; }
        public Guid? DriverEvaluationId { get; set; }
        public decimal? EvaluationScore { get; set; }
        public int StandardShiftHours { get; set; }
        public decimal KipFactor { get; set; }
        public decimal KipPrice { get; set; }
        public decimal DefaultScorePercent { get; set; }
        public string? Note { get; set; }
        public CommissionType CommissionType { get; set; }
        public decimal CommissionRate { get; set; }
        public decimal TeamCommissionRate { get; set; }
        public string EffectiveFrom { get; set; } = string.Empty;
        public decimal LunchAllowance { get; set; }
        public decimal PhoneAllowance { get; set; }
        public decimal TransportAllowance { get; set; }
        public int DependentCount { get; set; }
        public string CreatedTime { get; set; } = string.Empty;
        public string EmployeeCategoryName { get; set; } = string.Empty;
        public List<SalesCommissionTierItem> CommissionTiers { get; set; } = new();
    }
}
