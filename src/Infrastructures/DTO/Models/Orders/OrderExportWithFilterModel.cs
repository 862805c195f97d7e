using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    /// <summary>
    /// Model dùng để export Excel với bộ lọc (filter) thay vì OrderIds
    /// </summary>
    public class OrderExportWithFilterModel : OrderExportModel
    {
        /// <summary>
        /// Lọc theo danh sách CustomerId
        /// </summary>
        public List<int>? CustomerIds { get; set; }

        /// <summary>
        /// Lọc theo danh sách SaleId
        /// </summary>
        public List<int>? SaleIds { get; set; }

        /// <summary>
        /// Lọc theo trạng thái đơn hàng (danh sách)
        /// </summary>
        public List<string>? OrderStatuses { get; set; }

        /// <summary>
        /// Lọc theo trạng thái vật lý của đơn hàng (danh sách)
        /// </summary>
        public List<string>? PhysicalStatuses { get; set; }

        /// <summary>
        /// Lọc từ ngày tạo (Thời gian tạo đơn >= CreatedFromDate)
        /// </summary>
        public DateTimeOffset? CreatedFromDate { get; set; }

        /// <summary>
        /// Lọc đến ngày tạo (Thời gian tạo đơn <= CreatedToDate)
        /// </summary>
        public DateTimeOffset? CreatedToDate { get; set; }

        /// <summary>
        /// Lọc từ ngày lấy hàng (Ngày lấy hàng >= PickupFromDate)
        /// </summary>
        public DateTimeOffset? PickupFromDate { get; set; }

        /// <summary>
        /// Lọc đến ngày lấy hàng (Ngày lấy hàng <= PickupToDate)
        /// </summary>
        public DateTimeOffset? PickupToDate { get; set; }

        /// <summary>
        /// Lọc từ ngày giao hàng (Ngày giao hàng >= DeliveryFromDate)
        /// </summary>
        public DateTimeOffset? DeliveryFromDate { get; set; }

        /// <summary>
        /// Lọc đến ngày giao hàng (Ngày giao hàng <= DeliveryToDate)
        /// </summary>
        public DateTimeOffset? DeliveryToDate { get; set; }

        /// <summary>
        /// Lọc theo danh sách RouteId
        /// </summary>
        public List<int>? RouteIds { get; set; }

        /// <summary>
        /// Lọc theo danh sách AgencyId
        /// </summary>
        public List<int>? AgencyIds { get; set; }

        /// <summary>
        /// Lọc theo từ khóa tìm kiếm chung
        /// </summary>
        public string? SearchKeyword { get; set; }

        /// <summary>
        /// Validate model
        /// </summary>
        public new System.Collections.Generic.List<string> Validate()
        {
            // The base list already holds the "provide OrderId or OrderCode" message when both
            // lists are empty. The id and code checks below the base check cannot fire in that
            // case, because the lists are empty. This method hides the base method with `new`. A
            // reference typed as OrderExportModel still runs only the base checks.
            var validationErrors = base.Validate();

            // Kiểm tra phải có filter hoặc OrderIds/OrderCodes
            if ((OrderIds == null || !OrderIds.Any()) &&
                (OrderCodes == null || !OrderCodes.Any()))
            {
                // Clearing drops the base message: filters alone are enough. With no ids, no
                // codes and no filters, the caller sees exactly one message that mentions filters.
                validationErrors.Clear();
                if (!HasAnyFilter())
                {
                    validationErrors.Add("Vui lòng cung cấp danh sách OrderId/OrderCode hoặc các điều kiện lọc");
                }
            }

            // Validate dates
            if (CreatedFromDate.HasValue && CreatedToDate.HasValue && CreatedFromDate > CreatedToDate)
                validationErrors.Add("Ngày tạo từ không được lớn hơn ngày tạo đến");

            // Range checks run only when both bounds are set. Equal bounds pass, so a
            // single-instant range is allowed. A single bound is an open-ended range.
            if (PickupFromDate.HasValue && PickupToDate.HasValue && PickupFromDate > PickupToDate)
                validationErrors.Add("Ngày lấy hàng từ không được lớn hơn ngày lấy hàng đến");

            if (DeliveryFromDate.HasValue && DeliveryToDate.HasValue && DeliveryFromDate > DeliveryToDate)
                validationErrors.Add("Ngày giao hàng từ không được lớn hơn ngày giao hàng đến");

            return validationErrors;
        }

        /// <summary>
        /// Any non-empty list, any single date bound or a non-blank keyword counts as a filter.
        /// Empty lists and a whitespace-only keyword do not.
        /// </summary>
        private bool HasAnyFilter()
        {
            return
                (CustomerIds != null && CustomerIds.Any()) ||
                (SaleIds != null && SaleIds.Any()) ||
                (OrderStatuses != null && OrderStatuses.Any()) ||
                (PhysicalStatuses != null && PhysicalStatuses.Any()) ||
                CreatedFromDate.HasValue ||
                CreatedToDate.HasValue ||
                PickupFromDate.HasValue ||
                PickupToDate.HasValue ||
                DeliveryFromDate.HasValue ||
                DeliveryToDate.HasValue ||
                (RouteIds != null && RouteIds.Any()) ||
                (AgencyIds != null && AgencyIds.Any()) ||
                !string.IsNullOrWhiteSpace(SearchKeyword);
        }
    }
}
