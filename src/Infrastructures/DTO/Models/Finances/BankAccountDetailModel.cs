using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances
{
    /// <summary>
    /// Model chi tiết tài khoản ngân hàng
    /// </summary>
    public class BankAccountDetailModel : BankAccountModel
    {
        /// <summary>
        /// Tên ngân hàng
        /// </summary>
        public string BankName { get; set; } = string.Empty;

        /// <summary>
        /// Mã ngân hàng
        /// </summary>
        public string BankCode { get; set; } = string.Empty;

        /// <summary>
        /// Tên user quản lý
        /// </summary>
        public string ManagerUserName { get; set; } = string.Empty;

        /// <summary>
        /// Họ tên user quản lý
        /// </summary>
        public string ManagerFullName { get; set; } = string.Empty;

        /// <summary>
        /// Ngày cập nhật số dư cuối cùng
        /// </summary>
        public DateTimeOffset? LastBalanceUpdate { get; set; }

        /// <summary>
        /// Ngày giao dịch cuối cùng
        /// </summary>
        public DateTimeOffset? LastTransactionDate { get; set; }

        /// <summary>
        /// Số lượng giao dịch
        /// </summary>
        public int TransactionCount { get; set; } = 0;

        /// <summary>
        /// Số dư hiện tại
        /// </summary>
        public decimal CurrentBalance { get; set; } = 0;

        /// <summary>
        /// Tổng thu trong tháng
        /// </summary>
        public decimal MonthlyIncome { get; set; } = 0;

        /// <summary>
        /// Tổng chi trong tháng
        /// </summary>
        public decimal MonthlyOutcome { get; set; } = 0;
    }
}
