using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances
{
    /// <summary>
    /// Model import bank statement
    /// </summary>
    public class BankStatementImportModel
    {
        /// <summary>
        /// ID tài khoản ngân hàng
        /// </summary>
        [Required(ErrorMessage = "ID tài khoản ngân hàng không được để trống")]
        public int BankAccountId { get; set; }

        /// <summary>
        /// File Excel
        /// </summary>
        [Required(ErrorMessage = "File Excel không được để trống")]
        public IFormFile ExcelFile { get; set; } = null!;

        /// <summary>
        /// Tự động phân loại giao dịch
        /// </summary>
        public bool AutoCategorize { get; set; } = true;

        /// <summary>
        /// Tự động cập nhật số dư tài khoản
        /// </summary>
        public bool UpdateAccountBalance { get; set; } = true;

        /// <summary>
        /// Ghi đè dữ liệu trùng lặp
        /// </summary>
        public bool OverwriteExisting { get; set; } = false;

        /// <summary>
        /// Từ ngày
        /// </summary>
        public DateTimeOffset? FromDate { get; set; }

        /// <summary>
        /// Đến ngày
        /// </summary>
        public DateTimeOffset? ToDate { get; set; }
    }
}
