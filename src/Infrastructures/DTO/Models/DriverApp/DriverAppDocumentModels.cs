using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp
{
    /// <summary>
    /// Loại thao tác thất bại mà ứng dụng tài xế báo về
    /// </summary>
    public enum DriverAppFailType
    {
        /// <summary>
        /// These numbers differ from FailType (DeliveryFail 2 vs 8), and ReturnFail has no
        /// counterpart there. Convert by name, and handle ReturnFail on its own.
        /// </summary>
        PickupFail = 1,
        DeliveryFail = 2,
        ReturnFail = 3
    }

    /// <summary>
    /// Mã lỗi chuẩn của dịch vụ chuyển văn bản thành giọng nói
    /// </summary>
    public static class TtsErrorCodes
    {
        /// <summary>
        /// Each value equals its member name, and callers compare the raw string. Renaming a value
        /// breaks any client that stored or matches the old text.
        /// </summary>
        public const string Invalid = "Invalid";
        public const string NotConfigured = "NotConfigured";
        public const string QuotaExhausted = "QuotaExhausted";
        public const string RateLimited = "RateLimited";
        public const string Unavailable = "Unavailable";
        public const string Timeout = "Timeout";
        public const string BudgetExceeded = "BudgetExceeded";
        public const string Rejected = "Rejected";
        /// <summary>
        /// Pending sits among the error codes, so a caller can't treat every value here as a final
        /// failure.
        /// </summary>
        public const string Pending = "Pending";
    }
}
