using System;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    /// <summary>
    /// 客戶應收帳款Excel匯出結果
    /// </summary>
    public class CustomerArExcelResult : Lada.Framework.DTO.BaseResult
    {
        /// <summary>
        /// 生成的Excel檔案路徑
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 檔案名稱
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 檔案大小（位元組）
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// 總資料筆數
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// 下載URL
        /// </summary>
        public string? DownloadUrl { get; set; }

        /// <summary>
        /// 處理開始時間
        /// </summary>
        public DateTimeOffset ProcessStartTime { get; set; }

        /// <summary>
        /// 處理結束時間
        /// </summary>
        public DateTimeOffset ProcessEndTime { get; set; }

        /// <summary>
        /// 處理時間（毫秒）
        /// </summary>
        public long ProcessingTimeMs => 
            (ProcessEndTime - ProcessStartTime).TotalMilliseconds > 0 
                ? (long)(ProcessEndTime - ProcessStartTime).TotalMilliseconds 
                : 0;
    }
}
