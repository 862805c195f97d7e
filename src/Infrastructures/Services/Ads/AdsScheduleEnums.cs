namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Kết quả xử lý của từng dòng trong một yêu cầu bulk lịch chạy quảng cáo.
    /// </summary>
    public enum AdsScheduleBulkOutcome
    {
        /// <summary>
        /// Failed is 0 here as well. Each row gets its own outcome, so one failed row does not
        /// decide the rest.
        /// </summary>
        Failed = 0,
        Success = 1,
        Skipped = 2
    }

    /// <summary>
    /// Loại thao tác trên lịch chạy quảng cáo khi ghi lên nền tảng.
    /// </summary>
    public enum AdsScheduleOperationKind
    {
        /// <summary>
        /// Create, Update and Remove use the same numbers as AdsKeywordOperationKind, but they are
        /// separate types, so don't cast one to the other.
        /// </summary>
        Create = 1,
        Update = 2,
        Remove = 3
    }
}
