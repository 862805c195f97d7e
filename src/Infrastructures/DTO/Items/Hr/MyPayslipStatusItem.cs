/*
 * Tells whether a payslip exists; the month, year, status and status name are all nullable, so
 * they can stay null when HasPayslip is false.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr
{
    public class MyPayslipStatusItem
    {
        public bool HasPayslip { get; set; }
        public int? Month { get; set; }
        public int? Year { get; set; }
        public PayrollStatus? Status { get; set; }
        public string? StatusName { get; set; }
    }
}
