/*
 * Picks at most one automatically applied promotion for a customer and a shipping fee, reading
 * only and writing no usage logs. FindBestPromotion loads programs that are active, auto-applied,
 * not deleted and inside their start/end window. It filters them by total budget, total uses,
 * per-customer uses and per-day uses, then prices each remaining one through CalculateDiscount. It
 * keeps the largest discount seen so far. An AutoApplyResult with Found false comes back when
 * nothing qualifies.
 */
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions
{
    // Ket qua tu dong ap dung khuyen mai
    public class AutoApplyResult
    {
        /// <summary>
        /// True only when a program was chosen; when it is false, the other properties are left at
        /// their defaults.
        /// </summary>
        public bool Found { get; set; }
        public int? ProgramId { get; set; }
        public string ProgramName { get; set; }
        public decimal DiscountAmount { get; set; }
        public string Message { get; set; }
    }

    public class PromotionAutoApplyService : IPromotionAutoApplyService
    {
        private readonly IRepository<PromotionProgram> _programRepo;
        private readonly IRepository<PromotionUsageLog> _usageLogRepo;

        public PromotionAutoApplyService(
            IRepository<PromotionProgram> programRepo,
            IRepository<PromotionUsageLog> usageLogRepo)
        {
            _programRepo = programRepo;
            _usageLogRepo = usageLogRepo;
        }

        /// <summary>
        /// Tim chuong trinh khuyen mai tu dong phu hop nhat cho khach hang
        /// </summary>
        public async Task<AutoApplyResult> FindBestPromotion(int customerId, decimal shippingFee)
        {
            // Captured once so every program is compared against the same instant for its time
            // window.
            var now = DateTime.UtcNow;

            // Lay tat ca chuong trinh active + auto apply
            var programs = await _programRepo.QueryAll()
                .Where(p => p.AppliesAutomatically
                    && p.Status == PromotionStatus.Active
                    && p.StartAt <= now
                    && p.EndAt >= now
                    && !p.IsDeleted)
                .OrderBy(p => p.Priority)       // uu tien cao nhat truoc
                .ThenByDescending(p => p.DiscountValue)
                .ToListAsync();

            if (!programs.Any())
                return new AutoApplyResult { Found = false };

            AutoApplyResult best = null;

            // Programs arrive with the lowest Priority value first and, within equal priority, the
            // highest DiscountValue first. A later program replaces the current pick only with a
            // strictly larger discount, so ties keep the earlier one. A BudgetTotal or
            // UsageLimitTotal of zero or less means no limit.
            foreach (var program in programs)
            {
                // Check budget / usage limit tong
                if ((program.BudgetTotal > 0 && program.BudgetUsed >= program.BudgetTotal)
                    || (program.UsageLimitTotal > 0 && program.UsageCount >= program.UsageLimitTotal))
                    continue;

                // Check gioi han moi KH
                if (program.UsageLimitPerCustomer > 0)
                {
                    // Counts only this customer's successful uses of this program, across all
                    // time.
                    var customerUsageCount = await _usageLogRepo.QueryAll()
                        .CountAsync(l => l.PromotionProgramId == program.Id
                            && l.CustomerId == customerId
                            && l.UsageStatus == PromotionUsageStatus.Success);

                    if (customerUsageCount >= program.UsageLimitPerCustomer)
                        continue;
                }

                // Check gioi han moi ngay
                if (program.UsageLimitPerDay > 0)
                {
                    // Midnight UTC of the current day. The count that follows covers successful
                    // uses by every customer since then, not just this one.
                    var today = DateTime.UtcNow.Date;
                    var todayCount = await _usageLogRepo.QueryAll()
                        .CountAsync(l => l.PromotionProgramId == program.Id
                            && l.CreatedTime >= today
                            && l.UsageStatus == PromotionUsageStatus.Success);

                    if (todayCount >= program.UsageLimitPerDay)
                        continue;
                }

                // Tinh so tien giam
                var discount = CalculateDiscount(program, shippingFee);
                // Skipping here does not end the scan, even for a non-stackable program. Only a
                // program that yields a positive discount can trigger the break below.
                if (discount <= 0)
                    continue;

                // Chon chuong trinh co muc giam cao nhat
                if (best == null || discount > best.DiscountAmount)
                {
                    // The message formats the discount with N0, so fractional amounts show rounded
                    // to whole units.
                    best = new AutoApplyResult
                    {
                        Found = true,
                        ProgramId = program.Id,
                        ProgramName = program.Name,
                        DiscountAmount = discount,
                        Message = $"Tự động áp dụng \"{program.Name}\": giảm {discount:N0}đ"
                    };
                }

                // Neu khong cho phep stack, dung luon sau chuong trinh dau tien phu hop
                if (!program.Stackable)
                    break;
            }

            // Set when the loop was cut short by a non-stackable program, or when every program
            // was filtered out.
            return best ?? new AutoApplyResult { Found = false };
        }

        /// <summary>
        /// Example: a Percent program of 20 on a fee of 30000 gives 6000, which a MaxDiscountValue
        /// of 5000 lowers to 5000. A Fixed program of 50000 on the same fee is cut to 30000.
        /// </summary>
        private decimal CalculateDiscount(PromotionProgram program, decimal shippingFee)
        {
            decimal discount = 0;

            // The stored numeric type is cast to the enum, and any value not listed here yields 0.
            switch ((PromotionType)program.PromotionType)
            {
                case PromotionType.Fixed:
                    discount = program.DiscountValue;
                    break;
                case PromotionType.Percent:
                    discount = shippingFee * program.DiscountValue / 100m;
                    break;
                case PromotionType.FreeShipping:
                    discount = shippingFee;
                    break;
                default:
                    return 0;
            }

            // The program's maximum is applied before the fee cap, and a maximum of zero or less
            // means no maximum.
            if (program.MaxDiscountValue > 0 && discount > program.MaxDiscountValue)
                discount = program.MaxDiscountValue;

            // Khong giam qua so phi
            if (discount > shippingFee)
                discount = shippingFee;

            return discount;
        }
    }
}
