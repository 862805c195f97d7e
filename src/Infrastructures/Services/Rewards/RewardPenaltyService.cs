/*
 * Manages reward and penalty tickets: searching them for a smart table, creating them by hand or
 * from a late cash-submission violation, and moving them through approve, reject, cancel, forgive
 * or soft delete. Each lookup by id skips rows flagged IsDeleted, and each status change first
 * checks that the ticket is in an allowed state, then stamps the acting user and time before
 * saving. Automatic tickets point at a UserCashViolation row, and cancelling or forgiving such a
 * ticket marks that violation Excused, so it stops counting toward the penalty level of later
 * violations. The newest open-ended AutoPenaltyConfig sets both the penalty level and the cap on
 * cancellations per cycle, with GetCycleStart giving where the current cycle begins. The write
 * methods catch exceptions and return them as an Error result carrying the exception message.
 */
using Lada.Framework.Data.Domains.Rewards;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Rewards;

public class RewardPenaltyService : IRewardPenaltyService
{
    /// <summary>
    /// Ticket store, used for search, lookups by id, and counting cancelled automatic tickets
    /// within a cycle.
    /// </summary>
    private readonly IRepository<RewardPenaltyTicket>  _ticketRepo;
    /// <summary>
    /// Violation records: inserted by CreateFromCashierViolation, counted to choose a penalty
    /// level, and set to Excused when their ticket is cancelled or forgiven.
    /// </summary>
    private readonly IRepository<UserCashViolation>    _violationRepo;
    /// <summary>
    /// Penalty policy rows; the one with no EffectiveTo and the latest EffectiveFrom is treated as
    /// the current policy.
    /// </summary>
    private readonly IRepository<AutoPenaltyConfig>    _configRepo;

    public RewardPenaltyService(
        IRepository<RewardPenaltyTicket> ticketRepo,
        IRepository<UserCashViolation>   violationRepo,
        IRepository<AutoPenaltyConfig>   configRepo)
    {
        _ticketRepo    = ticketRepo;
        _violationRepo = violationRepo;
        _configRepo    = configRepo;
    }

    // ─── Search ────────────────────────────────────────────────────────────────

    public async Task<SmartTableResult<RewardPenaltyTicketItem>> Search(SmartTableParam param)
    {
        // User is included so the global search can match user name and full name, and so ToItem
        // can read the user's details.
        IQueryable<RewardPenaltyTicket> query = _ticketRepo.Query()
                               .Include(x => x.User);

        // Each filter applies only when its key is present; a numeric filter whose value does not
        // parse as an int adds no condition, e.g. TicketType "abc" is ignored.
        if (param.Search?.PredicateObject != null)
        {
            JObject obj = param.Search.PredicateObject;

            if (obj.ContainsKey("globalSearch"))
            {
                // A null token or a whitespace-only keyword becomes an empty string and adds no
                // filter.
                var keyword = obj["globalSearch"]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(keyword))
                    query = query.Where(x =>
                        x.Code.Contains(keyword) ||
                        x.User.UserName.Contains(keyword) ||
                        x.User.FullName.Contains(keyword) ||
                        x.Reason.Contains(keyword));
            }

            if (obj.ContainsKey("TicketType"))
            {
                var val = obj["TicketType"]?.ToString();
                // Enum fields are compared by their integer value, so the client must send the
                // number, e.g. "2", not the enum name.
                if (int.TryParse(val, out var tt))
                    query = query.Where(x => (int)x.TicketType == tt);
            }

            if (obj.ContainsKey("Status"))
            {
                var val = obj["Status"]?.ToString();
                if (int.TryParse(val, out var st))
                    query = query.Where(x => (int)x.Status == st);
            }

            if (obj.ContainsKey("Source"))
            {
                var val = obj["Source"]?.ToString();
                if (int.TryParse(val, out var src))
                    query = query.Where(x => (int)x.Source == src);
            }

            if (obj.ContainsKey("UserId"))
            {
                var val = obj["UserId"]?.ToString();
                if (int.TryParse(val, out var uid))
                    query = query.Where(x => x.UserId == uid);
            }
        }

        // Any sort the client sent is overwritten, so results always come newest first by
        // CreatedTime.
        param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };

        // Paging from param is applied by ToSmartTableResultAsync, and each row is mapped with
        // ToItem.
        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

        return result;
    }

    // ─── Create Manual ─────────────────────────────────────────────────────────

    public async Task<BaseResult> CreateManual(RewardPenaltyTicketModel model, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            // Manual tickets always start as Pending with no linked violation, on the business date
            // the form gives.
            var ticket = new RewardPenaltyTicket
            {
                Code          = GenerateTicketCode(),
                UserId        = model.UserId,
                TicketType    = model.TicketType,
                Source        = TicketSource.Manual,
                Amount        = model.Amount,
                Reason        = model.Reason,
                BusinessDate  = model.BusinessDate,
                Status        = TicketStatus.Pending,
                CreatedBy     = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime   = DateTimeOffset.Now
            };

            // On success the result is returned in its default state; only the catch block sets
            // Result.
            await _ticketRepo.InsertAsync(ticket);
        }
        catch (Exception ex)
        {
            result.Result  = Result.Error;
            result.Message = ex.Message;
        }
        return result;
    }

    // ─── Approve / Reject / Cancel ────────────────────────────────────────────

    public async Task<BaseResult> Approve(int id, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            // A soft-deleted ticket is treated the same as a missing one.
            var ticket = await _ticketRepo.Query()
                                          .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);
            if (ticket == null) { result.Result = Result.Error; result.Message = "Không tìm thấy phiếu"; return result; }
            // Only a Pending ticket can be approved; approving twice, or approving a rejected or
            // cancelled ticket, returns an error and changes nothing.
            if (ticket.Status != TicketStatus.Pending) { result.Result = Result.Error; result.Message = "Phiếu không ở trạng thái chờ duyệt"; return result; }

            // Approval changes only the status and the update audit fields; a linked violation
            // keeps its status.
            ticket.Status    = TicketStatus.Approved;
            ticket.UpdatedBy = currentUser.UserId;
            ticket.UpdatedByUserName = currentUser.UserName;
            ticket.UpdatedTime = DateTimeOffset.Now;
            await _ticketRepo.UpdateAsync(ticket);
        }
        catch (Exception ex)
        {
            result.Result  = Result.Error;
            result.Message = ex.Message;
        }
        return result;
    }

    public async Task<BaseResult> Reject(int id, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var ticket = await _ticketRepo.Query()
                                          .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);
            if (ticket == null) { result.Result = Result.Error; result.Message = "Không tìm thấy phiếu"; return result; }
            // Same Pending-only rule as Approve, so a ticket can be approved or rejected but never
            // both.
            if (ticket.Status != TicketStatus.Pending) { result.Result = Result.Error; result.Message = "Phiếu không ở trạng thái chờ duyệt"; return result; }

            ticket.Status    = TicketStatus.Rejected;
            ticket.UpdatedBy = currentUser.UserId;
            ticket.UpdatedByUserName = currentUser.UserName;
            ticket.UpdatedTime = DateTimeOffset.Now;
            await _ticketRepo.UpdateAsync(ticket);
        }
        catch (Exception ex)
        {
            result.Result  = Result.Error;
            result.Message = ex.Message;
        }
        return result;
    }

    public async Task<BaseResult> Cancel(int id, string reason, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var ticket = await _ticketRepo.Query()
                                          .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);
            if (ticket == null) { result.Result = Result.Error; result.Message = "Không tìm thấy phiếu"; return result; }
            // Cancel accepts both Pending and Approved tickets, whereas Forgive accepts only
            // Pending.
            if (ticket.Status != TicketStatus.Pending && ticket.Status != TicketStatus.Approved)
            { result.Result = Result.Error; result.Message = "Phiếu không ở trạng thái có thể hủy"; return result; }

            // Kiểm tra giới hạn số lần tha vi phạm tự động (AUTO)
            if (ticket.Source == TicketSource.Auto)
            {
                // The current policy is chosen here without checking IsEnabled, so a disabled but
                // open-ended config still caps cancellations.
                var activeAutoConfig = await _configRepo.Query()
                    .Where(c => c.EffectiveTo == null)
                    .OrderByDescending(c => c.EffectiveFrom)
                    .FirstOrDefaultAsync();

                // With no open-ended config there is no cap and the cancellation goes ahead.
                if (activeAutoConfig != null)
                {
                    var cycleStart = GetCycleStart(activeAutoConfig.ResetPolicy);
                    // Counts this user's automatic tickets already cancelled since the cycle
                    // start. Forgive also sets ForgivenAt and Cancelled, so forgiven tickets count
                    // too. Example: MaxAmnestyPerCycle 2, Monthly policy, two earlier
                    // cancellations this month gives a count of 2, which is not below 2, so the
                    // request is refused.
                    var forgivenCountInCycle = await _ticketRepo.Query()
                        .CountAsync(t => t.UserId == ticket.UserId
                            && t.Source == TicketSource.Auto
                            && t.Status == TicketStatus.Cancelled
                            && t.ForgivenAt != null
                            && t.ForgivenAt >= cycleStart);

                    // A MaxAmnestyPerCycle of 0 refuses every cancellation of an automatic ticket;
                    // manual tickets skip this check entirely.
                    if (forgivenCountInCycle >= activeAutoConfig.MaxAmnestyPerCycle)
                    {
                        result.Result  = Result.Error;
                        result.Message = $"User đã hết {activeAutoConfig.MaxAmnestyPerCycle} lượt gỡ biên bản trong kỳ này";
                        return result;
                    }
                }
            }

            // The forgiven fields are filled on cancel as well, which is what the per-cycle count
            // above relies on.
            ticket.Status         = TicketStatus.Cancelled;
            ticket.ForgivenBy     = currentUser.UserId;
            ticket.ForgivenAt     = DateTimeOffset.Now;
            ticket.ForgiveReason  = reason;
            ticket.UpdatedBy      = currentUser.UserId;
            ticket.UpdatedByUserName = currentUser.UserName;
            ticket.UpdatedTime    = DateTimeOffset.Now;
            // The ticket is saved before the violation; if the violation update throws, the ticket
            // stays cancelled while an error is still returned.
            await _ticketRepo.UpdateAsync(ticket);

            // Cập nhật violation liên kết thành Excused
            if (ticket.ViolationId.HasValue)
            {
                // If the linked violation row is not found, the ticket remains cancelled and no
                // error is reported.
                var violation = await _violationRepo.Query()
                                                    .FirstOrDefaultAsync(v => v.Id == ticket.ViolationId.Value);
                if (violation != null)
                {
                    violation.Status = ViolationStatus.Excused;
                    await _violationRepo.UpdateAsync(violation);
                }
            }
        }
        catch (Exception ex)
        {
            result.Result  = Result.Error;
            result.Message = ex.Message;
        }
        return result;
    }

    // ─── Forgive ───────────────────────────────────────────────────────────────

    public async Task<BaseResult> Forgive(int id, string reason, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var ticket = await _ticketRepo.Query()
                                          .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);
            if (ticket == null)
            { result.Result = Result.Error; result.Message = "Không tìm thấy biên bản"; return result; }

            // Only Pending tickets can be forgiven, and no per-cycle cap is checked here.
            if (ticket.Status != TicketStatus.Pending)
            { result.Result = Result.Error; result.Message = "Chỉ có thể tha biên bản đang ở trạng thái chờ duyệt"; return result; }

            // Ends in the same state as Cancel, so tickets forgiven here count toward Cancel's
            // per-cycle cap on automatic tickets.
            ticket.Status        = TicketStatus.Cancelled;
            ticket.ForgivenBy    = currentUser.UserId;
            ticket.ForgivenAt    = DateTimeOffset.Now;
            ticket.ForgiveReason = reason;
            ticket.UpdatedBy     = currentUser.UserId;
            ticket.UpdatedByUserName = currentUser.UserName;
            ticket.UpdatedTime   = DateTimeOffset.Now;
            await _ticketRepo.UpdateAsync(ticket);

            if (ticket.ViolationId.HasValue)
            {
                var violation = await _violationRepo.Query()
                                                    .FirstOrDefaultAsync(v => v.Id == ticket.ViolationId.Value);
                if (violation != null)
                {
                    violation.Status = ViolationStatus.Excused;
                    await _violationRepo.UpdateAsync(violation);
                }
            }
            // Unlike Approve, Reject and Cancel, success is set explicitly along with a
            // confirmation message.
            result.Result  = Result.Success;
            result.Message = "Đã tha thứ biên bản thành công";
        }
        catch (Exception ex)
        {
            result.Result  = Result.Error;
            result.Message = ex.Message;
        }
        return result;
    }

    // ─── Delete ────────────────────────────────────────────────────────────────

    public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var ticket = await _ticketRepo.Query()
                                          .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);
            if (ticket == null)
            { result.Result = Result.Error; result.Message = "Không tìm thấy biên bản"; return result; }

            // Soft delete, allowed in any status; a linked violation is left untouched and so
            // still counts toward later penalty levels unless excused.
            ticket.IsDeleted     = true;
            ticket.UpdatedBy     = currentUser.UserId;
            ticket.UpdatedByUserName = currentUser.UserName;
            ticket.UpdatedTime   = DateTimeOffset.Now;
            await _ticketRepo.UpdateAsync(ticket);
            result.Result  = Result.Success;
            result.Message = "Đã xóa biên bản";
        }
        catch (Exception ex)
        {
            result.Result  = Result.Error;
            result.Message = ex.Message;
        }
        return result;
    }

    // ─── GetById ───────────────────────────────────────────────────────────────

    public async Task<RewardPenaltyTicketModel> GetById(int id)
    {
        var ticket = await _ticketRepo.Query()
                                      .Include(x => x.User)
                                      .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted);
        // Returns null when the ticket is missing or soft-deleted despite the non-nullable return
        // type, so callers must check.
        if (ticket == null) return null!;

        // FullName and UserName fall back to empty strings when the related User is null.
        return new RewardPenaltyTicketModel
        {
            Id            = ticket.Id,
            Code          = ticket.Code,
            UserId        = ticket.UserId,
            FullName      = ticket.User?.FullName ?? string.Empty,
            UserName      = ticket.User?.UserName ?? string.Empty,
            TicketType    = ticket.TicketType,
            Source        = ticket.Source,
            Amount        = ticket.Amount,
            Reason        = ticket.Reason,
            Status        = ticket.Status,
            ViolationId   = ticket.ViolationId,
            BusinessDate  = ticket.BusinessDate,
            ForgivenBy    = ticket.ForgivenBy,
            ForgivenAt    = ticket.ForgivenAt,
            ForgiveReason = ticket.ForgiveReason,
        };
    }

    // ─── CreateFromCashierViolation ────────────────────────────────────────────

    public async Task<BaseResultWithKey<int>> CreateFromCashierViolation(int userId, string note, CurrentUser currentUser)
    {
        var result = new BaseResultWithKey<int>();
        try
        {
            // The business date is the previous calendar day of the helper's current time; called
            // at 09:00 on the 15th, it gives the 14th.
            var currentTime = DateTimeHelper.CurrentTime();
            var businessDate = currentTime.AddDays(-1).Date;

            // 1. Tìm AutoPenaltyConfig active
            var config = await _configRepo.Query()
                .Where(c => c.IsEnabled && c.EffectiveTo == null)
                .Include(c => c.Levels)
                .OrderByDescending(c => c.EffectiveFrom)
                .FirstOrDefaultAsync();

            // Unlike Cancel, this lookup requires IsEnabled, so with no enabled open-ended config
            // nothing is created.
            if (config == null)
            {
                result.Result  = Result.Error;
                result.Message = "Chưa cấu hình chính sách phạt nộp tiền trễ";
                return result;
            }

            // 2. Tính cycle start để đếm số vi phạm trong kỳ
            var cycleStart = GetCycleStart(config.ResetPolicy);

            // Đếm số UserCashViolation trong kỳ (không tính Excused)
            var violationCount = await _violationRepo.Query()
                .CountAsync(v => v.UserId == userId
                    && v.CreatedTime >= cycleStart
                    && v.Status != ViolationStatus.Excused);

            // Excused violations since the cycle start are not counted; with three other
            // violations this cycle, this one becomes number 4.
            var nextViolationCount = violationCount + 1; // vi phạm lần này

            // 3. Tra bậc phạt
            var matchedLevel = config.Levels?
                .Where(l => nextViolationCount >= l.FromCount
                    && (l.ToCount == null || nextViolationCount <= l.ToCount))
                .OrderByDescending(l => l.FromCount)
                .FirstOrDefault();

            // A level matches when FromCount ≤ n ≤ ToCount, a null ToCount meaning no upper bound,
            // and if levels overlap the one with the highest FromCount wins. Example: levels 1–2
            // Reminder and 3–open 50,000 with n = 4 picks the second level, amount 50,000. With no
            // match or no levels the amount is 0 and the action is Reminder.
            var penaltyAmount  = matchedLevel?.PenaltyAmount ?? 0m;
            var actionType     = matchedLevel?.ActionType ?? PenaltyActionType.Reminder;
            var actionDescription = actionType == PenaltyActionType.Reminder
                ? "Nhắc nhở"
                : $"Phạt {penaltyAmount:#,0}₫";

            // 4. Tạo UserCashViolation
            var deadlineAt = new DateTimeOffset(
                businessDate.AddDays(1).Add(config.CutoffTimeNextDay),
                TimeSpan.FromHours(7)
            );

            // The deadline computed above is the day after the business date plus
            // CutoffTimeNextDay at a fixed UTC+7 offset; business date the 14th with a 10:00
            // cutoff gives the 15th at 10:00 +07:00. All amount fields start at zero.
            var violation = new UserCashViolation
            {
                UserId                 = userId,
                BusinessDate           = businessDate,
                DeadlineAt             = deadlineAt,
                AmountDue              = 0,
                AmountPaid             = 0,
                OutstandingAmount      = 0,
                ViolationCountAtCreation = nextViolationCount,
                ConfigIdApplied        = config.Id,
                Status                 = ViolationStatus.Pending,
                CreatedBy              = currentUser.UserId,
                CreatedByUserName      = currentUser.UserName,
                CreatedTime            = currentTime
            };
            // The violation is inserted before the ticket is built because the ticket stores
            // violation.Id, which it reads after this insert.
            await _violationRepo.InsertAsync(violation);

            // 5. Tạo RewardPenaltyTicket từ kết quả bậc phạt
            var reason = string.IsNullOrWhiteSpace(note)
                ? $"Vi phạm nộp tiền trễ lần {nextViolationCount} – {actionDescription}"
                : $"Vi phạm nộp tiền trễ lần {nextViolationCount} – {actionDescription}. Ghi chú: {note}";

            // Automatic tickets are always Penalty type and start Pending; a Reminder level still
            // yields a ticket, with amount 0.
            var ticket = new RewardPenaltyTicket
            {
                Code               = GenerateTicketCode(),
                UserId             = userId,
                TicketType         = TicketType.Penalty,
                Source             = TicketSource.Auto,
                Amount             = penaltyAmount,
                Reason             = reason,
                Status             = TicketStatus.Pending,
                ViolationId        = violation.Id,
                BusinessDate       = businessDate,
                CreatedBy          = currentUser.UserId,
                CreatedByUserName  = currentUser.UserName,
                CreatedTime        = currentTime
            };
            await _ticketRepo.InsertAsync(ticket);

            // On success the caller gets the new ticket's id and the generated reason text as the
            // message.
            result.Id       = ticket.Id;
            result.Message  = reason;
        }
        catch (Exception ex)
        {
            result.Result  = Result.Error;
            result.Message = ex.Message;
        }
        return result;
    }

    // ─── Private Helpers ───────────────────────────────────────────────────────

    private static string GenerateTicketCode() =>
        $"RP-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..6].ToUpper()}";

    /// <summary>
    /// Monthly gives the first of the current month; Quarterly gives the first day of the quarter,
    /// e.g. month 8 becomes (8 − 1) / 3 * 3 + 1 = 7, so 1 July; Never gives MinValue so all history
    /// counts; any other value falls back to monthly. The local clock and its offset are used, not
    /// the business-date helper.
    /// </summary>
    private static DateTimeOffset GetCycleStart(ResetPolicy policy)
    {
        var now = DateTimeOffset.Now;
        return policy switch
        {
            ResetPolicy.Monthly   => new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset),
            ResetPolicy.Quarterly => new DateTimeOffset(now.Year, (now.Month - 1) / 3 * 3 + 1, 1, 0, 0, 0, now.Offset),
            ResetPolicy.Never     => DateTimeOffset.MinValue,
            _                     => new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset)
        };
    }
}
