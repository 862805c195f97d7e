using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances
{
    /// <summary>
    /// Model tìm kiếm import bank statement
    /// </summary>
    public class BankStatementImportSearchModel
    {
        /// <summary>
        /// Từ khóa tìm kiếm (tên file)
        /// </summary>
        public string? Keyword { get; set; }

        /// <summary>
        /// ID tài khoản ngân hàng
        /// </summary>
        public int? BankAccountId { get; set; }

        /// <summary>
        /// Mã ngân hàng
        /// </summary>
        public BankCode? BankCode { get; set; }

        /// <summary>
        /// Trạng thái import
        /// </summary>
        public ImportStatus? ImportStatus { get; set; }

        /// <summary>
        /// Từ ngày import
        /// </summary>
        public DateTimeOffset? ImportDateFrom { get; set; }

        /// <summary>
        /// Đến ngày import
        /// </summary>
        public DateTimeOffset? ImportDateTo { get; set; }

        /// <summary>
        /// ID user thực hiện import
        /// </summary>
        public int? ImportedByUserId { get; set; }
    }
}
