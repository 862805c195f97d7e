/*
 * Records financial stage changes for orders by passing each stage as a nullable int to a stored
 * procedure through Dapper, then turning the procedure's output parameters into a BaseResult. The
 * batch method calls the single-order method once per item, in list order and on the same injected
 * connection, so one order's failure does not stop the rest. Failures are gathered into one
 * combined message. Both methods catch exceptions and report them as Result.Error instead of
 * rethrowing.
 */
using Dapper;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Holds one order's stage changes for the batch call; a stage left null is sent to the
    /// procedure as a database null.
    /// </summary>
    public class OrderTimeTrackUpdateModel
    {
        public int OrderId { get; set; }

        public OrderFeeStage ? SourceFeeStage { get; set; }
        public OrderFeeStage ? DestFeeStage { get; set; }
        public OrderFeeStage ? TransferFeeStage { get; set; }
        public OrderCodStage ? CodStage { get; set; }
        public OrderFeeStage ? DeductCodFeeStage { get; set; }
    }

    public class OrderTimeTrackService : IOrderTimeTrackService
    {
        private readonly IDbConnection _dbConnection;

        public OrderTimeTrackService(IDbConnection dbConnection)
        {
            _dbConnection = dbConnection;
        }

        public async Task<BaseResult> UpdateFinancialTimesAsync(
            int orderId,
            OrderFeeStage? sourceFeeStage = null,
            OrderFeeStage? destFeeStage = null,
            OrderFeeStage? transferFeeStage = null,
            OrderCodStage? codStage = null,
            OrderFeeStage? deductCodFeeStage = null,
            int? updatedBy = null,
            string updatedByUserName = null,
            DateTimeOffset ? currentTime = null)
        {
            var result = new BaseResult();
            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("@OrderId", orderId);
                // The cast to int? turns an absent stage into a null parameter rather than an enum
                // value.
                parameters.Add("@SourceFeeStage", sourceFeeStage.HasValue ? (int?)sourceFeeStage.Value : null);
                parameters.Add("@DestFeeStage", destFeeStage.HasValue ? (int?)destFeeStage.Value : null);
                parameters.Add("@TransferFeeStage", transferFeeStage.HasValue ? (int?)transferFeeStage.Value : null);
                parameters.Add("@CodStage", codStage.HasValue ? (int?)codStage.Value : null);
                parameters.Add("@DeductCodFeeStage", deductCodFeeStage.HasValue ? (int?)deductCodFeeStage.Value : null);
                parameters.Add("@CurrentTime", currentTime);
                parameters.Add("@UpdatedBy", updatedBy);
                parameters.Add("@UpdatedByUserName", updatedByUserName);
                // The output parameters must be declared before execution so their values can be
                // read back afterwards; @Message is capped at 500 characters.
                parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
                parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);

                await _dbConnection.ExecuteAsync(
                    "SP_UpdateOrderTimeTrackFinancialTimes",
                    parameters,
                    commandType: CommandType.StoredProcedure
                );

                // Output values are only available after ExecuteAsync has completed.
                var spResult = parameters.Get<int>("@Result");
                var message = parameters.Get<string>("@Message");

                // The procedure's integer code is cast straight to Result, so it must follow that
                // enum's numbering; a code with no matching member still casts without error.
                result.Result = (Result)spResult;
                result.Message = message;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        public async Task<BaseResult> UpdateFinancialTimesBatchAsync(
            List<OrderTimeTrackUpdateModel> orderUpdates,
            int updatedBy,
            string updatedByUserName,
            DateTimeOffset? currentTime = null)
        {
            var result = new BaseResult();
            var errors = new List<string>();
            try
            {
                // Each update is awaited before the next starts because every call shares one
                // connection. A null list throws here and is reported by the outer catch.
                foreach (var orderUpdate in orderUpdates)
                {
                    var updateResult = await UpdateFinancialTimesAsync(
                        orderUpdate.OrderId,
                        orderUpdate.SourceFeeStage,
                        orderUpdate.DestFeeStage,
                        orderUpdate.TransferFeeStage,
                        orderUpdate.CodStage,
                        orderUpdate.DeductCodFeeStage,
                        updatedBy,
                        updatedByUserName,
                        currentTime
                    );

                    // Any non-success outcome counts here, including Error returned from the inner
                    // catch.
                    if (updateResult.Result != Result.Success)
                    {
                        errors.Add($"Đơn hàng {orderUpdate.OrderId}: {updateResult.Message}");
                    }
                }

                // For example, three orders where order 7 fails give Fail, with one entry prefixed
                // by 7 and that order's message, joined by "; ".
                if (errors.Any())
                {
                    result.Result = Result.Fail;
                    result.Message = "Có lỗi khi cập nhật: " + string.Join("; ", errors);
                }
                else
                {
                    result.Result = Result.Success;
                    // An empty list also ends here, reporting success for 0 orders.
                    result.Message = $"Cập nhật thành công {orderUpdates.Count} đơn hàng";
                }
            }
            catch (Exception ex)
            {
                // The single-order call catches its own exceptions, so only failures outside it,
                // such as a null list, arrive here.
                result.Result = Result.Error;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }
    }
}
