using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail
{
    /// <summary>
    /// Each *Str and *Display property is computed on read. Null times give "".
    /// </summary>
    public class OrderDetailGeneralModel
    {
        /// <summary>Mã đơn hàng (VARCHAR 64, UNIQUE)</summary>
        public required string Code { get; set; }

        /// <summary>Trạng thái logic (integer enum)</summary>
        public OrderStatus Status { get; set; }

        /// <summary>Hiển thị tên trạng thái logic</summary>
        public string StatusStr => Status.GetDescription();

        /// <summary>Loại đơn hàng (Nội thành / Tỉnh thành)</summary>
        public OrderDirection OrderDirection { get; set; }

        /// <summary>Hiển thị loại đơn hàng</summary>
        public string OrderDirectionStr => OrderDirection.GetDescription();

        /// <summary>Trạng thái vật lý hàng hóa</summary>
        public OrderPhysicalStatus PhysicalStatus { get; set; }

        /// <summary>Hiển thị tên trạng thái vật lý</summary>
        public string PhysicalStatusStr => PhysicalStatus.GetDescription();

        /// <summary>Mô tả trạng thái hiện tại</summary>
        public required string StatusContent { get; set; }

        /// <summary>Tên tuyến</summary>
        public required string RouteName { get; set; }

        /// <summary>Tên khách hàng</summary>
        public required string CustomerName { get; set; }

        /// <summary>Tên đăng nhập khách hàng</summary>
        public required string CustomerUserName { get; set; }

        /// <summary>FK → OrderCustomer.Id</summary>
        public int CustomerId { get; set; }

        /// <summary>FK → Staff.Id — nhân viên phụ trách</summary>
        public int PicId { get; set; }

        /// <summary>Tên nhân viên phụ trách</summary>
        public required string PicUserName { get; set; }

        /// <summary>Tên bưu cục làm việc hiện tại</summary>
        public string AgencyName { get; set; } = string.Empty;

        /// <summary>Tên bưu cục lấy hàng dự kiến</summary>
        public string ExpectAgencyPickupName { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to empty rather than null, like the other agency names.
        /// </summary>
        public string ExpectAgencyDeliveryName { get; set; } = string.Empty;

        /// <summary>Có thể null lúc khởi tạo</summary>
        public DateTimeOffset? CreatedTime { get; set; }
        /// <summary>
        /// Formats the value in its own stored offset, with no ToLocalTime, unlike ScheduledTimeStr
        /// in the address model.
        /// </summary>
        public string CreatedTimeDisplay => CreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        /// <summary>Thời gian cập nhật gần nhất — có thể null</summary>
        public DateTimeOffset? UpdatedTime { get; set; }
        public string UpdatedTimeDisplay => UpdatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        /// <summary>Thời điểm lấy hàng thực tế — null trước khi lấy</summary>
        public DateTimeOffset? PickupTime { get; set; }
        public string PickupTimeDisplay => PickupTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        /// <summary>Thời điểm giao thành công — null trước khi giao</summary>
        public DateTimeOffset? DeliveryTime { get; set; }
        public string DeliveryTimeDisplay => DeliveryTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
    }
}
