using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    /// <summary>
    /// Summary row cho dashboard tình trạng xe.
    /// 1 row = 1 xe + rollup các số liệu quan trọng để Đội trưởng thấy ngay xe nào cần chú ý.
    /// </summary>
    public class TruckConditionItem : BaseItem<int>
    {
        /// <summary>
        /// One dashboard row per truck.
        /// </summary>
        public int TruckId { get; set; }

        public string? LicensePlate { get; set; }

        public int AgencyId { get; set; }

        public string? AgencyName { get; set; }

        public OperatingStatus OperatingStatus { get; set; }

        public string OperatingStatusStr => EnumHelper.GetDescription(OperatingStatus);

        public int? CurrentOdo { get; set; }

        public DateTimeOffset? OdoRecordedAt { get; set; }

        /// <summary>
        /// Empty string when no odometer reading exists.
        /// </summary>
        public string OdoRecordedAtStr => OdoRecordedAt?.ToString("dd/MM/yyyy") ?? string.Empty;

        /// <summary>
        /// Số ngày kể từ OdoRecordedAt tới hôm nay. Null khi chưa có Odo.
        /// </summary>
        public int? OdoAgeInDays { get; set; }

        /// <summary>
        /// Where the latest odometer reading came from.
        /// </summary>
        public string? OdoSource { get; set; }

        /// <summary>
        /// Tổng số linh kiện đang track trên xe.
        /// </summary>
        public int ComponentCount { get; set; }

        /// <summary>
        /// Số linh kiện trong vùng Cảnh báo.
        /// </summary>
        public int DueSoonCount { get; set; }

        /// <summary>
        /// Số linh kiện Quá hạn.
        /// </summary>
        public int OverdueCount { get; set; }

        /// <summary>
        /// Số linh kiện bị ảnh hưởng Odo cũ.
        /// </summary>
        public int StaleOdoCount { get; set; }

        /// <summary>
        /// Mức cảnh báo cao nhất trong các linh kiện.
        /// </summary>
        public ComponentAlertLevel? WorstLevel { get; set; }

        /// <summary>
        /// Empty when no component is in an alert level.
        /// </summary>
        public string WorstLevelStr => WorstLevel != null ? EnumHelper.GetDescription(WorstLevel.Value) : string.Empty;
    }
}
