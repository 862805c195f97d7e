/*
 * Manages driver evaluations: it reads them with their user, salary scale and scored details,
 * creates and edits draft evaluations, and deletes drafts. Create and update both pass the
 * submitted details through DedupeDetails and then CalculateTotalScorePercent, so the stored
 * percentage matches the details saved in that call. Completing an evaluation turns the score into
 * pay: it picks an active salary scale whose score range holds the percentage and marks the
 * evaluation completed. It then closes the user's open salary config and inserts a new driver
 * config. Once Completed, an evaluation is refused by update, delete and a second completion.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Microsoft.AspNetCore.Identity;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public class DriverEvaluationService : IDriverEvaluationService
{
    /// <summary>
    /// Evaluations, their per-criterion details, the criteria that supply MaxScore, the salary
    /// scales and the salary configs are each reached through their own repository; users are read
    /// only to resolve the evaluator's name.
    /// </summary>
    private readonly IRepository<DriverEvaluation> _evaluationRepo;
    private readonly IRepository<DriverEvaluationDetail> _detailRepo;
    private readonly IRepository<EvaluationCriteria> _criteriaRepo;
    private readonly IRepository<DriverSalaryScale> _salaryScaleRepo;
    private readonly IRepository<EmployeeSalaryConfig> _salaryConfigRepo;
    private readonly IUserRepository<User> _userRepo;

    public DriverEvaluationService(
        IRepository<DriverEvaluation> evaluationRepo,
        IRepository<DriverEvaluationDetail> detailRepo,
        IRepository<EvaluationCriteria> criteriaRepo,
        IRepository<DriverSalaryScale> salaryScaleRepo,
        IRepository<EmployeeSalaryConfig> salaryConfigRepo,
        IUserRepository<User> userRepo)
    {
        _evaluationRepo = evaluationRepo;
        _detailRepo = detailRepo;
        _criteriaRepo = criteriaRepo;
        _salaryScaleRepo = salaryScaleRepo;
        _salaryConfigRepo = salaryConfigRepo;
        _userRepo = userRepo;
    }

    public async Task<DriverEvaluationItem?> GetByIdAsync(Guid id)
    {
        // The chained includes load details down to the criteria group so that ToItem can map the
        // full breakdown in one query.
        var evaluation = await _evaluationRepo.Query()
            .Include(e => e.User)
            .Include(e => e.DeterminedSalaryScale)
            .Include(e => e.Details)
            .ThenInclude(d => d.Criteria)
            .ThenInclude(c => c.Group)
            .FirstOrDefaultAsync(e => e.Id == id);

        if (evaluation == null) return null;

        var item = evaluation.ToItem();

        // Lấy tên người đánh giá từ bảng Users
        if (evaluation.EvaluatedBy > 0)
        {
            // The evaluator name falls back from FullName to UserName to an empty string, and is
            // empty as well when no user matches the id; when EvaluatedBy is zero or less, no
            // lookup is made and the name stays as ToItem produced it.
            var evaluator = await _userRepo.Query()
                .FirstOrDefaultAsync(u => u.Id == evaluation.EvaluatedBy);
            item.EvaluatedByName = evaluator?.FullName ?? evaluator?.UserName ?? "";
        }

        return item;
    }

    public async Task<List<DriverEvaluationItem>> GetByUserIdAsync(int userId)
    {
        // Details are not loaded here, so each item carries only the header, user and salary
        // scale, newest first.
        var evaluations = await _evaluationRepo.Query()
            .Include(e => e.User)
            .Include(e => e.DeterminedSalaryScale)
            .Where(e => e.UserId == userId)
            .OrderByDescending(e => e.CreatedTime)
            .ToListAsync();

        return evaluations.Select(e =>
        {
            var item = e.ToItem();
            return item;
        }).ToList();
    }

    public async Task<BaseResult> CreateAsync(DriverEvaluationModel model, CurrentUser currentUser)
    {
        var evaluation = new DriverEvaluation
        {
            Id = Guid.NewGuid(),
            UserId = model.UserId,
            EvaluationType = model.EvaluationType,
            EvaluatedBy = currentUser.UserId,
            Status = EvaluationStatus.Draft,
            Note = model.Note,
            CreatedBy = currentUser.UserId,
            CreatedByUserName = currentUser.UserName,
            CreatedTime = DateTimeOffset.UtcNow
        };

        // Details are attached to the navigation collection rather than inserted separately, so
        // the single InsertAsync below saves them with the evaluation.
        var details = DedupeDetails(model.Details);
        foreach (var d in details)
        {
            evaluation.Details.Add(new DriverEvaluationDetail
            {
                Id = Guid.NewGuid(),
                EvaluationId = evaluation.Id,
                CriteriaId = d.CriteriaId,
                Day = d.Day,
                AchievedScore = d.AchievedScore,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.UtcNow
            });
        }

        // The percentage is computed from the in-memory details before anything is saved; only the
        // criteria MaxScore values are read from the database.
        evaluation.TotalScorePercent = await CalculateTotalScorePercent(evaluation.Details.ToList(), evaluation.EvaluationType);

        // Chỉ insert evaluation (EF cascade sẽ tự lưu Details vì là navigation property)
        await _evaluationRepo.InsertAsync(evaluation);

        return new BaseResult { Result = Result.Success, Message = "Tạo bảng đánh giá thành công" };
    }

    public async Task<BaseResult> UpdateAsync(DriverEvaluationModel model, CurrentUser currentUser)
    {
        if (!model.Id.HasValue)
            return new BaseResult { Result = Result.BadRequest, Message = "Id không hợp lệ" };

        // Details are not loaded here; they are replaced through the detail repository below.
        var evaluation = await _evaluationRepo.Query().FirstOrDefaultAsync(e => e.Id == model.Id.Value);
        if (evaluation == null)
            return new BaseResult { Result = Result.BadRequest, Message = "Không tìm thấy bảng đánh giá" };

        if (evaluation.Status == EvaluationStatus.Completed)
            return new BaseResult { Result = Result.BadRequest, Message = "Bảng đánh giá đã hoàn thành, không thể sửa" };

        // Update evaluation fields
        evaluation.UserId = model.UserId;
        // EvaluatedBy is overwritten only when the model supplies it, otherwise the original
        // evaluator is kept.
        evaluation.EvaluationType = model.EvaluationType;
        evaluation.Note = model.Note;
        if (model.EvaluatedBy.HasValue)
            evaluation.EvaluatedBy = model.EvaluatedBy.Value;

        // Audit fields
        evaluation.UpdatedBy = currentUser.UserId;
        evaluation.UpdatedByUserName = currentUser.UserName;
        evaluation.UpdatedTime = DateTimeOffset.UtcNow;

        // Delete existing details first
        var existingDetails = await _detailRepo.Query()
            .Where(d => d.EvaluationId == evaluation.Id)
            .ToListAsync();
        // Old details are soft-deleted by flag and left in the table, then a new set is inserted,
        // so the evaluation never mixes old and new rows in its score.
        foreach (var d in existingDetails)
            d.IsDeleted = true;
        if (existingDetails.Any())
            await _detailRepo.UpdateAsync(existingDetails);

        // Insert new details
        var newDetails = new List<DriverEvaluationDetail>();
        var details = DedupeDetails(model.Details);
        foreach (var d in details)
        {
            var detail = new DriverEvaluationDetail
            {
                Id = Guid.NewGuid(),
                EvaluationId = evaluation.Id,
                CriteriaId = d.CriteriaId,
                Day = d.Day,
                AchievedScore = d.AchievedScore,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.UtcNow
            };
            newDetails.Add(detail);
            await _detailRepo.InsertAsync(detail);
        }

        // The percentage is computed from the new details alone, not from anything still stored
        // for this evaluation.
        evaluation.TotalScorePercent = await CalculateTotalScorePercent(newDetails, evaluation.EvaluationType);

        await _evaluationRepo.UpdateAsync(evaluation);

        return new BaseResult { Result = Result.Success, Message = "Cập nhật bảng đánh giá thành công" };
    }

    public async Task<BaseResult> CompleteEvaluationAsync(Guid id, CurrentUser currentUser)
    {
        // Details are loaded with their criteria, although the decision below uses only the stored
        // TotalScorePercent.
        var evaluation = await _evaluationRepo.Query()
            .Include(e => e.Details)
            .ThenInclude(d => d.Criteria)
            .FirstOrDefaultAsync(e => e.Id == id);

        if (evaluation == null)
            return new BaseResult { Result = Result.BadRequest, Message = "Không tìm thấy bảng đánh giá" };

        // A completed evaluation already has a salary config, so it is not run through again.
        if (evaluation.Status == EvaluationStatus.Completed)
            return new BaseResult { Result = Result.BadRequest, Message = "Bảng đánh giá đã hoàn thành" };

        // Scores under 50 cannot be completed, and the evaluation stays editable.
        if (evaluation.TotalScorePercent < 50)
        {
            return new BaseResult { Result = Result.BadRequest, Message = "Điểm dưới 50 - Không đạt yêu cầu" };
        }

        // Tìm salary scale phù hợp theo điểm
        var salaryScale = await _salaryScaleRepo.Query()
            .Where(s => s.IsActive && 
                       evaluation.TotalScorePercent >= s.MinScore && 
                       evaluation.TotalScorePercent < s.MaxScore)
            .FirstOrDefaultAsync();

        if (salaryScale == null)
        {
            // The first lookup treats ranges as half-open [MinScore, MaxScore); this second pass
            // allows equality with MaxScore, so a score sitting on the top edge, e.g. 100 against
            // a 90–100 scale, still finds a scale.
            salaryScale = await _salaryScaleRepo.Query()
                .Where(s => s.IsActive && 
                           evaluation.TotalScorePercent >= s.MinScore && 
                           evaluation.TotalScorePercent <= s.MaxScore)
                .FirstOrDefaultAsync();
        }

        if (salaryScale == null)
        {
            return new BaseResult { Result = Result.BadRequest, Message = $"Không tìm được mức lương cho điểm {evaluation.TotalScorePercent}" };
        }

        // Cập nhật evaluation với salary scale được xác định
        evaluation.DeterminedSalaryScaleId = salaryScale.Id;
        // The evaluation is saved as Completed before the salary configs are touched.
        evaluation.Status = EvaluationStatus.Completed;
        evaluation.UpdatedBy = currentUser.UserId;
        evaluation.UpdatedByUserName = currentUser.UserName;
        evaluation.UpdatedTime = DateTimeOffset.UtcNow;
        await _evaluationRepo.UpdateAsync(evaluation);

        // Tính baseSalary theo EvaluationType:
        // - Probation (thử việc) → ProbationSalary
        // - Official (chính thức) → OfficialSalary
        var baseSalary = evaluation.EvaluationType == EvaluationType.Probation 
            ? salaryScale.ProbationSalary 
            : salaryScale.OfficialSalary;

        // Tính kipFactor theo EvaluationType:
        // - Probation (thử việc) → 15
        // - Official (chính thức) → 40
        var kipFactor = evaluation.EvaluationType == EvaluationType.Probation 
            ? 15 
            : 40;

        // Lấy salary config cũ của user để copy phụ cấp/bảo hiểm nếu có
        var oldConfig = await _salaryConfigRepo.Query()
            .Where(c => c.UserId == evaluation.UserId && c.EffectiveTo == null)
            .FirstOrDefaultAsync();

        // Đóng salary config cũ (set EffectiveTo)
        if (oldConfig != null)
        {
            // The old open config (EffectiveTo null) is closed at the moment the new one starts,
            // so the new config takes over from it.
            oldConfig.EffectiveTo = DateTime.UtcNow;
            oldConfig.UpdatedBy = currentUser.UserId;
            oldConfig.UpdatedByUserName = currentUser.UserName;
            oldConfig.UpdatedTime = DateTimeOffset.UtcNow;
            await _salaryConfigRepo.UpdateAsync(oldConfig);
        }

        // Tạo salary config mới với thông tin kỳ lương và copy lịch sử
        var salaryConfig = new EmployeeSalaryConfig
        {
            Id = Guid.NewGuid(),
            UserId = evaluation.UserId,
            SalaryMode = SalaryMode.Driver,
            BaseSalary = baseSalary,
            DriverEvaluationId = evaluation.Id,
            EffectiveFrom = DateTime.UtcNow,
            StandardShiftHours = 12, // Mặc định 12 giờ/ngày
            KipFactor = kipFactor,
            HasSocialInsurance = oldConfig?.HasSocialInsurance ?? false,
            SocialInsuranceAmount = oldConfig?.SocialInsuranceAmount ?? 0m,
            Note = $"Tự động tạo từ đánh giá {evaluation.EvaluationType.GetDescription()} - Điểm: {evaluation.TotalScorePercent}%",
            CreatedBy = currentUser.UserId,
            CreatedByUserName = currentUser.UserName,
            CreatedTime = DateTimeOffset.UtcNow
        };
        // Insurance settings are copied from the closed config, defaulting to no insurance and
        // zero amount when the user had none. For example, a Probation evaluation gets
        // ProbationSalary as BaseSalary with KipFactor 15, while an Official one gets
        // OfficialSalary with KipFactor 40.
        await _salaryConfigRepo.InsertAsync(salaryConfig);

        return new BaseResult { Result = Result.Success, Message = $"Hoàn thành đánh giá - Mức lương: {salaryScale.LevelName}" };
    }

    public async Task<BaseResult> DeleteAsync(Guid id)
    {
        var evaluation = await _evaluationRepo.Query().FirstOrDefaultAsync(e => e.Id == id);
        if (evaluation == null)
            return new BaseResult { Result = Result.BadRequest, Message = "Không tìm thấy" };

        // Completed evaluations are protected because a salary config points back to them through
        // DriverEvaluationId.
        if (evaluation.Status == EvaluationStatus.Completed)
            return new BaseResult { Result = Result.BadRequest, Message = "Đã hoàn thành, không thể xóa" };

        await _evaluationRepo.DeleteAsync(evaluation);
        return new BaseResult { Result = Result.Success, Message = "Xóa thành công" };
    }

    /// <summary>
    /// Loại trùng trong chính request: cùng CriteriaId + Day chỉ giữ 1.
    /// </summary>
    private static List<DriverEvaluationDetailModel> DedupeDetails(List<DriverEvaluationDetailModel> details)
    {
        // The first occurrence in request order wins: two rows for criterion A on day 1 scoring 5
        // and then 7 keep only the 5.
        return details
            .GroupBy(d => new { d.CriteriaId, d.Day })
            .Select(g => g.First())
            .ToList();
    }

    private async Task<decimal> CalculateTotalScorePercent(List<DriverEvaluationDetail> details, EvaluationType type)
    {
        // An empty detail list gives 0, which CompleteEvaluationAsync then rejects as below 50.
        if (!details.Any()) return 0;

        // Deduplicate: cùng CriteriaId + Day chỉ tính 1 lần
        // Đảm bảo mỗi tiêu chí chỉ được tính 1 lần cho mỗi ngày (Day=0 hoặc Day=1,2,3)
        details = details
            .GroupBy(d => new { d.CriteriaId, d.Day })
            .Select(g => g.First())
            .ToList();

        // Lấy MaxScore từ các tiêu chí
        var criteriaIds = details.Select(d => d.CriteriaId).Distinct().ToList();
        // Criteria missing from the database or with MaxScore 0 are skipped, so they add to
        // neither the achieved nor the maximum total.
        var criteria = await _criteriaRepo.Query()
            .Where(c => criteriaIds.Contains(c.Id))
            .ToListAsync();

        decimal totalAchieved = 0;
        decimal totalMaxAchieved = 0;

        foreach (var criteriaId in criteriaIds)
        {
            var crit = criteria.FirstOrDefault(c => c.Id == criteriaId);
            if (crit == null || crit.MaxScore == 0) continue;

            var criteriaDetails = details.Where(d => d.CriteriaId == criteriaId).ToList();

            // Probation: tính trung bình điểm đạt trên 3 ngày
            if (type == EvaluationType.Probation)
            {
                // The sum is always divided by 3 whatever the number of days present. Example:
                // MaxScore 10 with 8, 9 and 10 gives 9; a second criterion with MaxScore 20 and 15
                // on each day gives 15; the result is 24 / 30 * 100 = 80.00.
                var avgAchieved = criteriaDetails.Sum(d => d.AchievedScore) / 3;
                totalAchieved += avgAchieved;
            }
            else
            {
                // LongTerm: AchievedScore = điểm tuyệt đối
                totalAchieved += criteriaDetails.First().AchievedScore;
            }
            // For non-Probation types, only the first detail of the criterion counts, while its
            // MaxScore is added once per criterion in both cases.
            totalMaxAchieved += crit.MaxScore; // Lấy MaxScore từ tiêu chí
        }

        if (totalMaxAchieved <= 0) return 0;
        
        // Tính tỉ lệ đạt được
        decimal percent = totalAchieved / totalMaxAchieved * 100;
        // Math.Round with no mode rounds a midpoint to the even digit, so 66.665 becomes 66.66.
        return Math.Round(percent, 2);
    }
}
