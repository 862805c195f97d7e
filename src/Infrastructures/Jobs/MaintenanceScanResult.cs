namespace Soldevel.BackEnd.Infrastructures.Jobs
{
    /// <summary>
    /// Kết quả một lượt tuần tra sức khỏe.
    /// </summary>
    public class MaintenanceScanResult
    {
        /// <summary>Số mục đã được đo chỉ số.</summary>
        public int ComponentsScanned { get; set; }

        /// <summary>Cảnh báo mới mở trong lượt này.</summary>
        public int AlertsCreated { get; set; }

        /// <summary>Cảnh báo đã tự hết trong lượt này.</summary>
        public int AlertsResolved { get; set; }

        /// <summary>Cảnh báo mới đã báo đi.</summary>
        public int AlertsNotified { get; set; }

        /// <summary>Có đang báo thật hay không.</summary>
        public bool NotificationEnabled { get; set; }
    }
}
