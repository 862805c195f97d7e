/*
 * Carries a generated spreadsheet's bytes and file name. ContentType defaults to the .xlsx MIME
 * type, and Content stays null until it is set.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    public class OrderRevenueExcelFileResult : BaseResult
    {
        public byte[] Content { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    }
}
