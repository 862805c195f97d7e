namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Kết quả xử lý của từng đối tượng trong một yêu cầu bulk đổi trạng thái.
    /// </summary>
    public enum AdsBulkStatusOutcome
    {
        /// <summary>
        /// Failed is 0, so a default value means failure. Unlike bid outcomes, this enum has no
        /// platform-only case.
        /// </summary>
        Failed = 0,
        Success = 1,
        Skipped = 2
    }
}
