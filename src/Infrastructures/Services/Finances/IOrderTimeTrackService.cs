using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Records financial stage timestamps on orders. Every stage argument is optional, so a null
    /// stage is left untouched rather than cleared. currentTime lets callers stamp a batch with one
    /// shared instant; when it is null the service picks the time itself.
    /// </summary>
    public interface IOrderTimeTrackService
    {
        /// <summary>
        /// Cập nhật thời gian tài chính cho đơn hàng dựa trên stage
        /// </summary>
        Task<BaseResult> UpdateFinancialTimesAsync(
            int orderId,
            OrderFinEnum.OrderFeeStage? sourceFeeStage = null,
            OrderFinEnum.OrderFeeStage? destFeeStage = null,
            OrderFinEnum.OrderFeeStage? transferFeeStage = null,
            OrderFinEnum.OrderCodStage? codStage = null,
            OrderFinEnum.OrderFeeStage? deductCodFeeStage = null,
            int? updatedBy = null,
            string? updatedByUserName = null,
            DateTimeOffset? currentTime = null);

        /// <summary>
        /// Cập nhật thời gian tài chính cho nhiều đơn hàng
        /// </summary>
        Task<BaseResult> UpdateFinancialTimesBatchAsync(
            List<OrderTimeTrackUpdateModel> orderUpdates,
            int updatedBy,
            string? updatedByUserName,
            DateTimeOffset? currentTime = null);
    }
}
