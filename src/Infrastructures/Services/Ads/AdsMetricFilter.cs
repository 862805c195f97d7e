/*
 * Holds a reporting date window with optional platform and account narrowing. The static
 * EnsureValidRange takes its dates as arguments, so callers must pass them in explicitly; it
 * throws ArgumentException for reversed or overlong ranges.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsMetricFilter
    {
        public DateOnly FromDate { get; set; }
        public DateOnly ToDate { get; set; }
        public AdsPlatform? Platform { get; set; }
        public int? AdsAccountId { get; set; }

        /// <summary>
        /// Inclusive day count of the window.
        /// </summary>
        public int DayCount => ToDate.DayNumber - FromDate.DayNumber + 1;

        public static void EnsureValidRange(DateOnly fromDate, DateOnly toDate)
        {
            if (fromDate > toDate)
            {
                throw new ArgumentException("Ngày bắt đầu phải nhỏ hơn hoặc bằng ngày kết thúc.");
            }

            // This compares the day-number difference, not the inclusive count, so a toDate 366
            // days after fromDate still passes.
            if (toDate.DayNumber - fromDate.DayNumber > 366)
            {
                throw new ArgumentException("Khoảng ngày tối đa là 366 ngày.");
            }
        }
    }
}
