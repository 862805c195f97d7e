/*
 * Checks a promotion code for shipping fees and works out its discount, then records or reverses a
 * use and pages through usage logs. ValidateAndCalculate only reads data. After an order is
 * placed, RecordUsage has to be called with the amounts it returned; that writes a Success log
 * entry and raises the counters and budget that later validations check. ReverseUsage undoes one
 * such entry by order id and lowers those counters again. The per-customer and per-day limits
 * count Success log rows, while the code and total limits read the stored UsageCount fields.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions;

public class PromotionValidationService : IPromotionValidationService {
    private readonly IRepository<PromotionProgram> _programRepository;
    private readonly IRepository<PromotionCode> _codeRepository;
    private readonly IRepository<PromotionUsageLog> _usageLogRepository;
    private readonly IMapper _mapper;

    public PromotionValidationService(
        IRepository<PromotionProgram> programRepository,
        IRepository<PromotionCode> codeRepository,
        IRepository<PromotionUsageLog> usageLogRepository,
        IMapper mapper) {
        _programRepository = programRepository;
        _codeRepository = codeRepository;
        _usageLogRepository = usageLogRepository;
        _mapper = mapper;
    }

    /// <summary>
    /// Validate mã khuyến mãi và tính số phí ship được giảm.
    /// </summary>
    public async Task<PromotionValidationResult> ValidateAndCalculate(string code, int customerId, decimal shippingFee) {
        // IsValid is set only at the end, so every early return carries no discount, a FinalFee
        // equal to the input fee, and a Message naming the check that failed.
        var result = new PromotionValidationResult {
            OriginalFee = shippingFee,
            FinalFee = shippingFee,
        };

        // 1. Tìm mã khuyến mãi
        var promoCode = await _codeRepository.Query()
            .Include(c => c.PromotionProgram)
            .ThenInclude(p => p.Conditions)
            .FirstOrDefaultAsync(c => c.Code == code && !c.IsDeleted);

        // Only the exact code string among non-deleted codes matches, and the program is loaded
        // along with it because every later check reads program fields.
        if (promoCode is null) {
            result.Message = "Mã khuyến mãi không tồn tại";
            return result;
        }

        var program = promoCode.PromotionProgram;

        // 2. Kiểm tra trạng thái mã
        if (promoCode.Status == PromotionCodeStatus.Blocked) {
            result.Message = "Mã khuyến mãi đã bị khóa";
            return result;
        }

        if (promoCode.Status == PromotionCodeStatus.Expired) {
            result.Message = "Mã khuyến mãi đã hết hạn";
            return result;
        }

        if (promoCode.Status == PromotionCodeStatus.Used) {
            result.Message = "Mã khuyến mãi đã được sử dụng hết";
            return result;
        }

        // 3. Kiểm tra thời gian
        var now = DateTimeOffset.Now;
        // A code's own StartAt and EndAt win when set; when a code has no EndAt it lasts until the
        // program's EndAt. A time before the start also gets the expired message.
        var codeStartTime = promoCode.StartAt ?? program.StartAt;
        var codeEndTime = promoCode.EndAt ?? program.EndAt;

        if (now < codeStartTime || now > codeEndTime) {
            result.Message = "Mã khuyến mãi đã hết hạn";
            return result;
        }

        // 4. Kiểm tra chương trình
        if (program.Status != PromotionStatus.Active) {
            result.Message = "Chương trình khuyến mãi không hoạt động";
            return result;
        }

        // The program window is checked on its own, so a code whose own dates reach past its
        // program's still fails once the program has ended.
        if (now < program.StartAt || now > program.EndAt) {
            result.Message = "Chương trình khuyến mãi đã hết hạn";
            return result;
        }

        // 5. Kiểm tra lượt sử dụng
        if (promoCode.UsageLimit > 0 && promoCode.UsageCount >= promoCode.UsageLimit) {
            result.Message = "Bạn đã dùng hết số lượt cho mã này";
            return result;
        }

        // For each cap here a limit of zero or less means unlimited; for example UsageLimitTotal
        // 100 rejects at UsageCount 100 and allows at 99.
        if (program.UsageLimitTotal > 0 && program.UsageCount >= program.UsageLimitTotal) {
            result.Message = "Chương trình đã hết lượt sử dụng";
            return result;
        }

        // Only Success rows are counted, so uses that ReverseUsage marked Reversed no longer count
        // against the customer.
        if (program.UsageLimitPerCustomer > 0) {
            var customerUsage = await _usageLogRepository.Query()
                .CountAsync(l => l.PromotionProgramId == program.Id
                    && l.CustomerId == customerId
                    && l.UsageStatus == PromotionUsageStatus.Success);

            if (customerUsage >= program.UsageLimitPerCustomer) {
                result.Message = "Bạn đã dùng hết số lượt khuyến mãi cho chương trình này";
                return result;
            }
        }

        if (program.UsageLimitPerDay > 0) {
            // Counts Success logs of this program whose CreatedTime falls on the current date from
            // the server clock; rows without a CreatedTime never count.
            var today = DateTimeOffset.Now.Date;
            var todayUsage = await _usageLogRepository.Query()
                .CountAsync(l => l.PromotionProgramId == program.Id
                    && l.CreatedTime.HasValue && l.CreatedTime.Value.Date == today
                    && l.UsageStatus == PromotionUsageStatus.Success);

            if (todayUsage >= program.UsageLimitPerDay) {
                result.Message = "Chương trình đã hết lượt sử dụng trong ngày";
                return result;
            }
        }

        // 6. Kiểm tra ngân sách
        if (program.BudgetTotal > 0 && program.BudgetUsed >= program.BudgetTotal) {
            result.Message = "Chương trình đã hết ngân sách";
            return result;
        }

        // 7. Kiểm tra gán cho khách hàng
        if (promoCode.AssignedCustomerId.HasValue && promoCode.AssignedCustomerId.Value != customerId) {
            result.Message = "Mã khuyến mãi không áp dụng cho tài khoản của bạn";
            return result;
        }

        // 8. Tính số tiền giảm
        decimal discountAmount = 0;
        // A PromotionType outside these three cases leaves the discount at 0 while the code is
        // still reported valid.
        switch (program.PromotionType) {
            case PromotionType.FixedDiscount:
                // A fixed discount ignores MaxDiscountValue and is only clipped to the fee below,
                // e.g. 50,000 off a 30,000 fee gives 30,000.
                discountAmount = program.DiscountValue;
                break;

            case PromotionType.PercentageDiscount:
                // DiscountValue is a percent of the fee: 20 on a 30,000 fee gives 6,000, and a
                // MaxDiscountValue of 5,000 cuts that to 5,000.
                discountAmount = shippingFee * program.DiscountValue / 100;
                if (program.MaxDiscountValue > 0)
                    discountAmount = Math.Min(discountAmount, program.MaxDiscountValue);
                break;

            case PromotionType.FreeShip:
                // Free shipping waives the whole fee unless a cap applies, e.g. a 40,000 fee with
                // MaxDiscountValue 25,000 gives 25,000.
                discountAmount = shippingFee;
                if (program.MaxDiscountValue > 0)
                    discountAmount = Math.Min(discountAmount, program.MaxDiscountValue);
                break;
        }

        // Không giảm quá phí ship
        discountAmount = Math.Min(discountAmount, shippingFee);
        // The zero floor keeps a negative DiscountValue from raising the fee.
        discountAmount = Math.Max(discountAmount, 0);

        // Kiểm tra còn đủ ngân sách không
        if (program.BudgetTotal > 0) {
            // The budget check above guarantees BudgetUsed < BudgetTotal here, so this is
            // positive; budget 1,000,000 with 990,000 used allows at most 10,000.
            var remainingBudget = program.BudgetTotal - program.BudgetUsed;
            discountAmount = Math.Min(discountAmount, remainingBudget);
        }

        // 9. Trả kết quả
        result.IsValid = true;
        result.DiscountAmount = discountAmount;
        // The discount is already clipped to the fee, so the final fee is never negative.
        result.FinalFee = shippingFee - discountAmount;
        result.PromotionProgramId = program.Id;
        result.PromotionCodeId = promoCode.Id;
        result.ProgramName = program.Name;
        result.PromotionType = program.PromotionType;
        // N0 formats with group separators and no decimals, following the current culture.
        result.Message = $"Mã khuyến mãi đã được áp dụng. Bạn được giảm {discountAmount:N0} VNĐ";

        return result;
    }

    /// <summary>
    /// Ghi nhận sử dụng khuyến mãi.
    /// </summary>
    public async Task<BaseResult> RecordUsage(int promotionProgramId, int? promotionCodeId, int customerId, int orderId, decimal discountAmount, decimal originalFee, decimal finalFee, string appliedCode) {
        // Limits are not rechecked here; the caller passes the amounts ValidateAndCalculate
        // produced.
        var result = new BaseResult();

        try {
            // 1. Ghi log
            var usageLog = new PromotionUsageLog {
                PromotionProgramId = promotionProgramId,
                PromotionCodeId = promotionCodeId,
                CustomerId = customerId,
                OrderId = orderId,
                UsageStatus = PromotionUsageStatus.Success,
                DiscountAmount = discountAmount,
                OriginalFee = originalFee,
                FinalFee = finalFee,
                AppliedCode = appliedCode,
                CreatedTime = DateTimeOffset.Now,
            };

            // The log is written before the counters, and any exception from these repository
            // calls is caught below and returned as Failed with its message.
            await _usageLogRepository.InsertAsync(usageLog);

            // 2. Cập nhật UsageCount + BudgetUsed trên program
            var program = await _programRepository.GetByIdAsync(promotionProgramId);
            // A missing program is skipped without error, leaving only the log entry.
            if (program is not null) {
                program.UsageCount += 1;
                program.BudgetUsed += discountAmount;
                await _programRepository.UpdateAsync(program);
            }

            // 3. Cập nhật UsageCount trên code
            if (promotionCodeId.HasValue) {
                var promoCode = await _codeRepository.GetByIdAsync(promotionCodeId.Value);
                if (promoCode is not null) {
                    promoCode.UsageCount += 1;

                    // Đánh dấu Used khi đạt limit
                    if (promoCode.UsageLimit > 0 && promoCode.UsageCount >= promoCode.UsageLimit) {
                        // Once Used, ValidateAndCalculate rejects the code at its status check;
                        // codes with a limit of zero or less never become Used.
                        promoCode.Status = PromotionCodeStatus.Used;
                    }

                    await _codeRepository.UpdateAsync(promoCode);
                }
            }

            // Result is not set on success, so it keeps BaseResult's default.
            result.Message = "Ghi nhận sử dụng khuyến mãi thành công";
        } catch (Exception ex) {
            result.Result = Result.Failed;
            result.Message = $"Lỗi ghi nhận khuyến mãi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Hoàn lại khuyến mãi đã sử dụng (khi đơn hàng bị hủy).
    /// </summary>
    public async Task<BaseResult> ReverseUsage(int orderId) {
        var result = new BaseResult();

        try {
            // Takes the first Success log for the order, and marking it Reversed means a repeat
            // call finds the next Success log, if there is one, or the not-found message.
            var usageLog = await _usageLogRepository.Query()
                .FirstOrDefaultAsync(l => l.OrderId == orderId && l.UsageStatus == PromotionUsageStatus.Success);

            // A missing log is not marked Failed; only the message tells the caller nothing was
            // reversed.
            if (usageLog is null) {
                result.Message = "Không tìm thấy log sử dụng khuyến mãi cho đơn hàng này";
                return result;
            }

            // 1. Cập nhật log
            usageLog.UsageStatus = PromotionUsageStatus.Reversed;
            await _usageLogRepository.UpdateAsync(usageLog);

            // 2. Giảm UsageCount + BudgetUsed trên program
            var program = await _programRepository.GetByIdAsync(usageLog.PromotionProgramId);
            if (program is not null) {
                // Clamping at zero keeps repeated reversals from driving the counters or the
                // budget negative.
                program.UsageCount = Math.Max(0, program.UsageCount - 1);
                program.BudgetUsed = Math.Max(0, program.BudgetUsed - usageLog.DiscountAmount);
                await _programRepository.UpdateAsync(program);
            }

            // 3. Giảm UsageCount trên code
            if (usageLog.PromotionCodeId.HasValue) {
                var promoCode = await _codeRepository.GetByIdAsync(usageLog.PromotionCodeId.Value);
                if (promoCode is not null) {
                    promoCode.UsageCount = Math.Max(0, promoCode.UsageCount - 1);

                    // Nếu code đang "Used" do đạt limit → mở lại Active
                    if (promoCode.Status == PromotionCodeStatus.Used) {
                        // Only Used codes reopen; Blocked and Expired codes keep their status.
                        promoCode.Status = PromotionCodeStatus.Active;
                    }

                    await _codeRepository.UpdateAsync(promoCode);
                }
            }

            result.Message = "Đã hoàn lại lượt sử dụng khuyến mãi";
        } catch (Exception ex) {
            result.Result = Result.Failed;
            result.Message = $"Lỗi hoàn khuyến mãi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Lấy danh sách log sử dụng khuyến mãi (phân trang).
    /// </summary>
    public async Task<SmartTableResult<PromotionUsageLogItem>> GetUsageLogs(SmartTableParam param, int? promotionProgramId = null) {
        // The program is included so the mapping below can read from it.
        var query = _usageLogRepository.Query()
            .Include(l => l.PromotionProgram)
            .AsQueryable();

        if (promotionProgramId.HasValue)
            query = query.Where(l => l.PromotionProgramId == promotionProgramId.Value);

        // Lọc search
        if (param.Search?.PredicateObject is not null) {
            // The customerId value is read through its string form, so both 5 and "5" filter,
            // while a non-numeric value leaves the query unfiltered.
            if (((Newtonsoft.Json.Linq.JObject)param.Search.PredicateObject).TryGetValue("customerId", out var cid) && cid is not null) {
                if (int.TryParse(cid.ToString(), out var customerId))
                    query = query.Where(l => l.CustomerId == customerId);
            }

            if (((Newtonsoft.Json.Linq.JObject)param.Search.PredicateObject).TryGetValue("usageStatus", out var usObj) && usObj is not null) {
                // Enum.TryParse takes either a member name or a number; text it cannot parse
                // leaves the query unfiltered.
                if (Enum.TryParse<PromotionUsageStatus>(usObj.ToString(), out var status))
                    query = query.Where(l => l.UsageStatus == status);
            }
        }

        // Ordering is applied before paging so pages come newest first.
        query = query.OrderByDescending(l => l.CreatedTime);

        // Paging and the total count are handled by ToSmartTableResultAsync, and each returned row
        // is mapped to a PromotionUsageLogItem.
        return await query.ToSmartTableResultAsync(param, l => {
            var item = _mapper.Map<PromotionUsageLogItem>(l);
            return item;
        });
    }
}
