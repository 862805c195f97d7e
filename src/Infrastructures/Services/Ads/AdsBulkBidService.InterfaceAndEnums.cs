using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Kiểu tác động kinh doanh của bulk để adapter chỉ bỏ qua khi một no-op đã được chứng minh, không kèm rule nền tảng vào DTO public.
    /// </summary>
    public enum AdsBulkBidOperation
    {
        /// <summary>
        /// Percent and amount operations use different units. A 10 on IncreasePercent adds 10% to
        /// the current bid, while on IncreaseAmount it adds 10 in the bid currency.
        /// </summary>
        Set = 1,
        IncreasePercent = 2,
        DecreasePercent = 3,
        IncreaseAmount = 4,
        DecreaseAmount = 5
    }

    /// <summary>
    /// Kết quả xử lý của từng đối tượng trong một yêu cầu bulk giá thầu.
    /// </summary>
    public enum AdsBulkBidOutcome
    {
        /// <summary>
        /// Failed is 0, so an outcome that was never set reads as failure, not success.
        /// </summary>
        Failed = 0,
        Changed = 1,
        Skipped = 2,
        /// <summary>
        /// PlatformOnly is a separate outcome from Changed and must not be counted as one.
        /// </summary>
        PlatformOnly = 3
    }

    /// <summary>
    /// Lý do bỏ qua một đối tượng trong yêu cầu bulk giá thầu.
    /// </summary>
    public enum AdsBulkBidSkipReason
    {
        /// <summary>
        /// None is 0 and goes with every outcome other than Skipped.
        /// </summary>
        None = 0,
        /// <summary>
        /// InheritsBid marks an object with no bid of its own, so there is nothing to change at
        /// that level.
        /// </summary>
        InheritsBid = 1,
        Unchanged = 2
    }

    /// <summary>
    /// Điều phối bulk đặt giá thầu qua adapter của kết nối; không chứa nghiệp vụ riêng của từng nền tảng.
    /// </summary>
    public interface IAdsBulkBidService
    {
        /// <summary>
        /// Preview and Apply take the same model. Preview should report the outcomes that Apply
        /// would produce for that same input.
        /// </summary>
        Task<AdsBulkBidResult> PreviewAsync(AdsBulkBidModel model, int userId, string userName, CancellationToken cancellationToken = default);

        Task<AdsBulkBidResult> ApplyAsync(AdsBulkBidModel model, int userId, string userName, CancellationToken cancellationToken = default);
    }
}
