/*
 * Manages KPI bonus policies. Each policy holds score tiers that turn a KPI score into either a
 * fixed amount or a factor. The read methods load a policy with its tiers and map it through
 * ToItem, which drops soft-deleted tiers and sorts by MinScore. CreateOrUpdate validates first,
 * then rejects duplicate names, saves the policy, replaces its whole tier set and writes an audit
 * entry holding before and after snapshots. Delete is refused while bonus settings still reference
 * the policy. ResolveTier looks up a score using the same half-open ranges that ValidateInput
 * enforces.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

public class KpiBonusPolicyService : IKpiBonusPolicyService
{
    private readonly IRepository<KpiBonusPolicy> _policyRepository;
    private readonly IRepository<KpiBonusPolicyTier> _tierRepository;
    /// <summary>
    /// Used only by Delete, to count the settings that still point at a policy.
    /// </summary>
    private readonly IRepository<KpiBonusSetting> _settingRepository;
    private readonly IKpiAuditService _audit;

    public KpiBonusPolicyService(
        IRepository<KpiBonusPolicy> policyRepository,
        IRepository<KpiBonusPolicyTier> tierRepository,
        IRepository<KpiBonusSetting> settingRepository,
        IKpiAuditService audit)
    {
        _policyRepository = policyRepository;
        _tierRepository = tierRepository;
        _settingRepository = settingRepository;
        _audit = audit;
    }

    public async Task<SmartTableResult<KpiBonusPolicyItem>> Search(SmartTableParam param)
    {
        var query = _policyRepository.Query()
            .Include(p => p.Tiers)
            .AsQueryable();

        if (param.Search?.PredicateObject != null)
        {
            dynamic t = param.Search.PredicateObject;
            // Keyword takes precedence and globalSearch is the fallback. A blank or
            // whitespace-only value adds no name filter.
            var keyword = ((string?)(t.Keyword ?? t.globalSearch))?.Trim();
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                query = query.Where(x => x.Name.Contains(keyword));
            }

            if (t.SalaryMode != null)
            {
                // The dynamic value is copied into a typed local because an expression tree cannot
                // contain a dynamic operation. The lambda below therefore captures a plain
                // SalaryMode.
                SalaryMode salaryMode = t.SalaryMode;
                query = query.Where(x => x.SalaryMode == salaryMode);
            }

            if (t.IsActive != null)
            {
                bool isActive = t.IsActive;
                query = query.Where(x => x.IsActive == isActive);
            }
        }

        return await query.ToSmartTableResultAsync(param, ToItem);
    }

    public async Task<KpiBonusPolicyItem?> GetById(int id)
    {
        var entity = await _policyRepository.Query()
            .Include(p => p.Tiers)
            .FirstOrDefaultAsync(p => p.Id == id);
        return entity == null ? null : ToItem(entity);
    }

    public async Task<List<KpiBonusPolicyItem>> GetActiveAsync()
    {
        var entities = await _policyRepository.Query()
            .Include(p => p.Tiers)
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync();
        return entities.Select(ToItem).ToList();
    }

    public async Task<BaseResult> CreateOrUpdate(KpiBonusPolicyModel model, CurrentUser currentUser)
    {
        // Validation runs before any database access, so a malformed model never triggers a query.
        var inputError = ValidateInput(model);
        if (inputError != null)
        {
            return Failed(inputError);
        }

        // The name is trimmed before the duplicate check, so the check compares the same form that
        // is stored. The Id filter keeps an edited policy from matching itself.
        var name = model.Name.Trim();
        var duplicate = await _policyRepository.Query()
            .AnyAsync(p => p.Name == name && p.Id != model.Id);
        if (duplicate)
        {
            return Failed($"Đã có mẫu thưởng tên '{name}'");
        }

        var now = DateTimeOffset.Now;
        KpiBonusPolicy entity;
        object? oldValue = null;
        // An Id of zero or less means create; any other Id must match an existing policy.
        var isNew = model.Id <= 0;
        if (isNew)
        {
            entity = new KpiBonusPolicy
            {
                CreatedTime = now,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
            };
        }
        else
        {
            var existing = await _policyRepository.Query()
                .Include(p => p.Tiers)
                .FirstOrDefaultAsync(p => p.Id == model.Id);
            if (existing == null)
            {
                return Failed("Không tìm thấy mẫu thưởng");
            }

            entity = existing;
            // The snapshot is taken before the fields below overwrite the loaded entity, so the
            // audit's old value reflects the stored state.
            oldValue = Snapshot(existing);
        }

        entity.Name = name;
        entity.SalaryMode = model.SalaryMode;
        // A blank or whitespace-only LevelCode is stored as null rather than as an empty string.
        entity.LevelCode = string.IsNullOrWhiteSpace(model.LevelCode) ? null : model.LevelCode!.Trim();
        entity.Mode = model.Mode;
        entity.IsActive = model.IsActive;
        entity.Note = model.Note;
        entity.UpdatedTime = now;
        entity.UpdatedBy = currentUser.UserId;
        entity.UpdatedByUserName = currentUser.UserName;

        if (isNew)
        {
            await _policyRepository.InsertAsync(entity);
        }
        else
        {
            await _policyRepository.UpdateAsync(entity);
            // Tiers are not matched by id. Every existing tier row is removed and the model's
            // tiers are inserted again, so tier ids change on each update. The Count guard below
            // skips the remove call when there is nothing to remove.
            var oldTiers = await _tierRepository.QueryAll()
                .Where(t => t.PolicyId == entity.Id)
                .ToListAsync();
            if (oldTiers.Count > 0)
            {
                await _tierRepository.RemoveAsync(oldTiers);
            }
        }

        // SortOrder follows MinScore order, starting at 0. For example, model tiers with MinScore
        // 50, 0 and 80 get SortOrder 1, 0 and 2.
        var order = 0;
        foreach (var tier in model.Tiers.OrderBy(t => t.MinScore))
        {
            await _tierRepository.InsertAsync(new KpiBonusPolicyTier
            {
                PolicyId = entity.Id,
                MinScore = tier.MinScore,
                MaxScore = tier.MaxScore,
                BonusAmount = model.Mode == KpiBonusMode.FixedAmount ? tier.BonusAmount : null,
                BonusFactor = model.Mode == KpiBonusMode.Factor ? tier.BonusFactor : null,
                SortOrder = order++,
                CreatedTime = now,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedTime = now,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName,
            });
        }

        // The new value is built from the model, not the entity. It therefore carries the
        // untrimmed LevelCode and both bonus fields exactly as sent.
        await _audit.WriteAsync(
            isNew ? "BonusPolicy.Create" : "BonusPolicy.Update",
            nameof(KpiBonusPolicy),
            entity.Id.ToString(),
            oldValue,
            SnapshotFromModel(model, entity.Id),
            currentUser,
            null);

        return new BaseResult
        {
            Result = Result.Success,
            Message = isNew ? "Đã tạo mẫu thưởng" : "Đã cập nhật mẫu thưởng",
        };
    }

    public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
    {
        var entity = await _policyRepository.Query()
            .Include(p => p.Tiers)
            .FirstOrDefaultAsync(p => p.Id == id);
        if (entity == null)
        {
            return Failed("Không tìm thấy mẫu thưởng");
        }

        // A count is used instead of Any so that the message can report how many settings block
        // the delete.
        var inUse = await _settingRepository.Query().CountAsync(s => s.BonusPolicyId == id);
        if (inUse > 0)
        {
            return Failed($"Mẫu đang được {inUse} dòng cấu hình thưởng sử dụng — gỡ các dòng đó trước, hoặc chỉ tắt hiệu lực mẫu");
        }

        // Tiers were included in the load above so that the snapshot captures them before the
        // policy is deleted.
        var oldValue = Snapshot(entity);
        await _policyRepository.DeleteAsync(entity);
        await _audit.WriteAsync("BonusPolicy.Delete", nameof(KpiBonusPolicy), id.ToString(),
            oldValue, null, currentUser, null);
        return new BaseResult { Result = Result.Success, Message = "Đã xoá mẫu thưởng" };
    }

    /// <summary>
    /// Each tier covers the range [MinScore, MaxScore), and a null MaxScore is open-ended. With
    /// tiers 0–50, 50–80 and 80–null, a score of 50 resolves to the second tier and 80 to the
    /// third. A score below the lowest MinScore returns null. The tiers are expected to be loaded
    /// on the policy.
    /// </summary>
    public KpiBonusPolicyTier? ResolveTier(KpiBonusPolicy policy, decimal score)
    {
        return policy.Tiers
            .Where(t => !t.IsDeleted)
            .OrderBy(t => t.MinScore)
            .FirstOrDefault(t => score >= t.MinScore && (t.MaxScore == null || score < t.MaxScore.Value));
    }

    #region Validation & subset

    /// <summary>
    /// Returns the first error found, or null when the model is valid. Checks run in a fixed order:
    /// name, modes, tier count, then each tier from lowest MinScore upward.
    /// </summary>
    private static string? ValidateInput(KpiBonusPolicyModel model)
    {
        if (string.IsNullOrWhiteSpace(model.Name))
        {
            return "Phải đặt tên cho mẫu thưởng";
        }

        if (model.Name.Trim().Length > 256)
        {
            return "Tên mẫu thưởng tối đa 256 ký tự";
        }

        // Enum.IsDefined rejects integer values cast into the enum that match no declared member.
        if (!Enum.IsDefined(typeof(KpiBonusMode), model.Mode))
        {
            return "Kiểu quy điểm ra tiền không hợp lệ";
        }

        if (model.SalaryMode != null && !Enum.IsDefined(typeof(SalaryMode), model.SalaryMode.Value))
        {
            return "Vị trí (chế độ lương) không hợp lệ";
        }

        if (model.Tiers.Count == 0)
        {
            return "Mẫu thưởng phải có ít nhất một bậc";
        }

        // After sorting, each tier's MaxScore must equal the next tier's MinScore exactly. For
        // example, 0–50 then 50 passes, 0–60 then 50 fails as an overlap, and 0–40 then 50 fails
        // as a gap. The first tier need not start at 0.
        var ordered = model.Tiers.OrderBy(t => t.MinScore).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var tier = ordered[i];
            if (tier.MinScore < 0)
            {
                return "Điểm từ của bậc không được âm";
            }

            if (tier.MaxScore != null && tier.MaxScore.Value <= tier.MinScore)
            {
                return $"Bậc từ {tier.MinScore} phải có điểm đến lớn hơn điểm từ";
            }

            // The bonus field required by the mode must be present and non-negative, and zero is
            // accepted. The field for the other mode is not checked here.
            if (model.Mode == KpiBonusMode.FixedAmount
                ? (tier.BonusAmount == null || tier.BonusAmount.Value < 0)
                : (tier.BonusFactor == null || tier.BonusFactor.Value < 0))
            {
                return model.Mode == KpiBonusMode.FixedAmount
                    ? $"Mẫu dùng số tiền cố định — bậc từ {tier.MinScore} phải ghi số tiền không âm"
                    : $"Mẫu dùng hệ số — bậc từ {tier.MinScore} phải ghi hệ số không âm";
            }

            // The last tier skips the adjacency checks, which is what lets only that tier leave
            // MaxScore null.
            if (i == ordered.Count - 1)
            {
                break;
            }

            var next = ordered[i + 1];
            if (tier.MaxScore == null)
            {
                return $"Chỉ bậc cuối cùng được để trống điểm đến; bậc từ {tier.MinScore} đang bỏ trống mà vẫn có bậc sau";
            }

            // Tiers that share a MinScore also fail here, because the earlier tier's MaxScore is
            // greater than that shared MinScore.
            if (tier.MaxScore.Value > next.MinScore)
            {
                return $"Hai bậc chồng khoảng: bậc từ {tier.MinScore} đến {tier.MaxScore} và bậc từ {next.MinScore} — một điểm sẽ ra hai số tiền";
            }

            if (tier.MaxScore.Value < next.MinScore)
            {
                return $"Hở khoảng giữa {tier.MaxScore} và {next.MinScore} — điểm rơi vào khe này không được thưởng mà không có lý do";
            }
        }

        return null;
    }

    /// <summary>
    /// Maps a policy to its list and detail item. Descriptions are filled from the enums, and
    /// SalaryModeName stays null when no salary mode is set.
    /// </summary>
    private static KpiBonusPolicyItem ToItem(KpiBonusPolicy entity)
    {
        return new KpiBonusPolicyItem
        {
            Id = entity.Id,
            Name = entity.Name,
            SalaryMode = entity.SalaryMode,
            SalaryModeName = entity.SalaryMode != null ? entity.SalaryMode.Value.GetDescription() : null,
            LevelCode = entity.LevelCode,
            Mode = entity.Mode,
            ModeName = entity.Mode.GetDescription(),
            IsActive = entity.IsActive,
            Note = entity.Note,
            Tiers = entity.Tiers
                .Where(t => !t.IsDeleted)
                .OrderBy(t => t.MinScore)
                .Select(t => new KpiBonusPolicyTierItem
                {
                    Id = t.Id,
                    MinScore = t.MinScore,
                    MaxScore = t.MaxScore,
                    BonusAmount = t.BonusAmount,
                    BonusFactor = t.BonusFactor,
                    SortOrder = t.SortOrder,
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Anonymous audit shape with soft-deleted tiers excluded. Its fields mirror SnapshotFromModel,
    /// so old and new audit values line up field by field.
    /// </summary>
    private static object Snapshot(KpiBonusPolicy entity) => new
    {
        Id = entity.Id,
        Name = entity.Name,
        SalaryMode = entity.SalaryMode,
        LevelCode = entity.LevelCode,
        Mode = entity.Mode,
        IsActive = entity.IsActive,
        Note = entity.Note,
        Tiers = entity.Tiers
            .Where(t => !t.IsDeleted)
            .OrderBy(t => t.MinScore)
            .Select(t => new { t.MinScore, t.MaxScore, t.BonusAmount, t.BonusFactor })
            .ToList(),
    };

    /// <summary>
    /// Unlike the saved tiers, this snapshot keeps both BonusAmount and BonusFactor as the model
    /// sent them, whatever the Mode.
    /// </summary>
    private static object SnapshotFromModel(KpiBonusPolicyModel model, int id) => new
    {
        Id = id,
        Name = model.Name.Trim(),
        SalaryMode = model.SalaryMode,
        LevelCode = model.LevelCode,
        Mode = model.Mode,
        IsActive = model.IsActive,
        Note = model.Note,
        Tiers = model.Tiers
            .OrderBy(t => t.MinScore)
            .Select(t => new { t.MinScore, t.MaxScore, t.BonusAmount, t.BonusFactor })
            .ToList(),
    };

    /// <summary>
    /// Shared helper that wraps a message in a failed BaseResult. Every rejection in this class
    /// goes through it.
    /// </summary>
    private static BaseResult Failed(string message)
    {
        return new BaseResult { Result = Result.Fail, Message = message };
    }

    #endregion
}
