/*
 * Reads chat quality scores that were already computed and stored, and shapes them for display
 * without recomputing anything. GetMyScoreAsync combines the active criteria, the viewer's stored
 * summary, the viewer's per-criterion scores from the latest scored day up to today, and a rank
 * among colleagues who share an active channel with the viewer. GetTeamAsync asks the visibility
 * resolver for the viewer's scope, turns that scope into a list of staff ids, and returns those
 * staff members' summaries with display names, highest score first. Channel membership only counts
 * rows that are active and have no LeftAt value.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;

/// <summary>
/// Đọc điểm chất lượng để trả về cho màn FE.
/// Điểm đã được chốt sẵn, nên ở đây CHỈ ĐỌC – không tính lại.
/// </summary>
public class ChatQualityQueryService : IChatQualityQueryService
{
    private readonly IRepository<ChatQualitySummary> _summaryRepository;
    private readonly IRepository<ChatQualityScore> _scoreRepository;
    private readonly IRepository<ChatQualityCriterion> _criterionRepository;
    private readonly IRepository<ChatChannelStaff> _channelStaffRepository;
    private readonly IUserRepository<User> _userRepository;
    private readonly IChatQualitySettings _qualitySettings;
    private readonly IChatVisibilityResolver _visibilityResolver;

    public ChatQualityQueryService(
        IRepository<ChatQualitySummary> summaryRepository,
        IRepository<ChatQualityScore> scoreRepository,
        IRepository<ChatQualityCriterion> criterionRepository,
        IRepository<ChatChannelStaff> channelStaffRepository,
        IUserRepository<User> userRepository,
        IChatQualitySettings qualitySettings,
        IChatVisibilityResolver visibilityResolver)
    {
        _summaryRepository = summaryRepository;
        _scoreRepository = scoreRepository;
        _criterionRepository = criterionRepository;
        _channelStaffRepository = channelStaffRepository;
        _userRepository = userRepository;
        _qualitySettings = qualitySettings;
        _visibilityResolver = visibilityResolver;
    }

    // ------------------------------------------------------------------
    // GET /me  –  màn "Điểm của tôi"
    // ------------------------------------------------------------------
    public async Task<ChatQualityMyScoreItem> GetMyScoreAsync(int userId, DateTimeOffset now)
    {
        // Danh sách tiêu chí đang bật (cấu hình hiện tại) – là khung hiển thị.
        var tieuChi = await _criterionRepository.Query()
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Id)
            .ToListAsync();

        // This setting is read even when the viewer has no summary, so the screen can show it for
        // every viewer.
        var affectsDistribution = await _qualitySettings.AffectsDistributionAsync();

        // Điểm tổng đã được chốt sẵn.
        var tong = await _summaryRepository.Query()
            .FirstOrDefaultAsync(s => s.StaffId == userId);

        // If no summary exists, only HasScore, ActiveCriteriaCount and AffectsDistribution are
        // set, and every other field keeps its default.
        var ketQua = new ChatQualityMyScoreItem
        {
            HasScore = tong != null,
            ActiveCriteriaCount = tieuChi.Count,
            AffectsDistribution = affectsDistribution
        };

        if (tong == null) return ketQua;

        ketQua.Score = tong.Score;
        ketQua.DistributionWeight = tong.DistributionWeight;
        ketQua.IsProvisional = tong.IsProvisional;
        ketQua.ProvisionalReason = tong.ProvisionalReason;
        ketQua.TotalSample = tong.TotalSample;
        ketQua.ScoredCriteriaCount = tong.ScoredCriteriaCount;
        ketQua.ComputedAt = tong.ComputedAt;
        ketQua.WindowFrom = tong.WindowFrom;
        ketQua.WindowTo = tong.WindowTo;
        // The rows follow the active criteria list. Stored scores for inactive criteria are
        // dropped, and an active criterion with no stored score still gets a row.
        ketQua.Criteria = await LayDiemTungTieuChiAsync(userId, tieuChi, now);

        // Xếp hạng chỉ tính trên điểm đã chốt – điểm tạm tính không được xếp hạng.
        (ketQua.Rank, ketQua.RankTotal) = await XepHangAsync(userId, tong.Score);

        return ketQua;
    }

    /// <summary>
    /// Finds the latest ScoreDate no later than midnight of the day in now's own offset, then
    /// returns that day's scores for each active criterion. For example, with now at 15:30 +07:00,
    /// the cutoff is 00:00 +07:00 on the same day, and DateTimeOffset compares the two as instants.
    /// </summary>
    private async Task<List<ChatQualityCriterionScoreItem>> LayDiemTungTieuChiAsync(
        int userId, IReadOnlyCollection<ChatQualityCriterion> tieuChi, DateTimeOffset now)
    {
        var ngayHomNay = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
        var ngayGanNhat = await _scoreRepository.Query()
            .Where(s => s.StaffId == userId && s.ScoreDate <= ngayHomNay)
            .OrderByDescending(s => s.ScoreDate)
            .Select(s => s.ScoreDate)
            .FirstOrDefaultAsync();

        // FirstOrDefaultAsync on a DateTimeOffset gives default when no row matches, so a viewer
        // with no scores gets an empty list instead of null.
        if (ngayGanNhat == default)
            return new List<ChatQualityCriterionScoreItem>();

        var diemTungTieuChi = await _scoreRepository.Query()
            .Where(s => s.StaffId == userId && s.ScoreDate == ngayGanNhat)
            .ToListAsync();

        // This expects one row per criterion code for the chosen day. A repeated code makes
        // ToDictionary throw.
        var mapDiem = diemTungTieuChi.ToDictionary(x => x.CriterionCode);

        return tieuChi.Select(c =>
        {
            // When the lookup misses, diem stays null. The row then gets a null Score, false flags
            // and a SampleCount of 0.
            mapDiem.TryGetValue(c.Code, out var diem);
            return new ChatQualityCriterionScoreItem
            {
                CriterionCode = c.Code,
                CriterionName = c.Name,
                ColorCode = c.ColorCode,
                WeightPercent = c.WeightPercent,
                SortOrder = c.SortOrder,
                Score = diem?.Score,
                IsSlipping = diem?.IsSlipping ?? false,
                IsProvisional = diem?.IsProvisional ?? false,
                SampleCount = diem?.SampleCount ?? 0
            };
        }).ToList();
    }

    /// <summary>
    /// Xếp hạng giữa các đồng nghiệp đang cùng kênh với người xem.
    /// Chỉ tính những người đã có điểm chốt (không tạm tính).
    /// </summary>
    private async Task<(int? rank, int? rankTotal)> XepHangAsync(int userId, decimal diemCuaToi)
    {
        // Only channels the viewer currently belongs to define who counts as a colleague.
        var kenhCuaToi = await _channelStaffRepository.Query()
            .Where(s => s.StaffId == userId && s.IsActive && s.LeftAt == null)
            .Select(s => s.ChatChannelId)
            .ToListAsync();
        // A viewer with no active channel gets no rank, even if they have a summary.
        if (kenhCuaToi.Count == 0) return (null, null);

        var dongNghiep = await _channelStaffRepository.Query()
            .Where(s => kenhCuaToi.Contains(s.ChatChannelId) && s.IsActive && s.LeftAt == null)
            .Select(s => s.StaffId)
            .Distinct()
            .ToListAsync();

        // Provisional summaries are left out, so only settled scores compete in the ranking.
        var tong = await _summaryRepository.Query()
            .Where(s => dongNghiep.Contains(s.StaffId) && !s.IsProvisional)
            .Select(s => new { s.StaffId, s.Score })
            .ToListAsync();

        // If the viewer's own summary is provisional, it is not in the list, so no rank is
        // returned.
        if (tong.All(x => x.StaffId != userId)) return (null, null);

        // Ties share a rank. With scores 90, 85, 85 and 70 and a viewer on 85, hon is 1, so the
        // result is rank 2 of 4, and the other 85 is also rank 2.
        var hon = tong.Count(x => x.Score > diemCuaToi);
        return (hon + 1, tong.Count);
    }

    // ------------------------------------------------------------------
    // GET /team  –  bảng team + leaderboard toàn team
    // ------------------------------------------------------------------
    public async Task<List<ChatQualityTeamItem>> GetTeamAsync(int userId)
    {
        // The resolved scope decides which staff the viewer may see. An empty result ends the call
        // before any summary query runs.
        var phamVi = await _visibilityResolver.ResolveAsync(userId);
        var dienXem = await DienXemDuocAsync(userId, phamVi);
        if (dienXem.Count == 0) return new List<ChatQualityTeamItem>();

        // Staff in scope who have no summary are left out. Unlike the ranking, provisional
        // summaries are included here.
        var tong = await _summaryRepository.Query()
            .Where(s => dienXem.Contains(s.StaffId))
            .ToListAsync();

        var ten = await LayTenAsync(dienXem);

        return tong
            .Select(s => new ChatQualityTeamItem
            {
                StaffId = s.StaffId,
                StaffName = ten.GetValueOrDefault(s.StaffId, $"#{s.StaffId}"),
                Score = s.Score,
                DistributionWeight = s.DistributionWeight,
                IsProvisional = s.IsProvisional,
                ProvisionalReason = s.ProvisionalReason,
                TotalSample = s.TotalSample,
                ScoredCriteriaCount = s.ScoredCriteriaCount,
                ComputedAt = s.ComputedAt
            })
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.StaffName)
            .ToList();
    }

    // ------------------------------------------------------------------
    // Danh sách staff mà người xem được phép thấy, theo phạm vi hiển thị.
    // ------------------------------------------------------------------
    private async Task<List<int>> DienXemDuocAsync(int userId, ChatVisibility phamVi)
    {
        // All three scopes start from current channel memberships, so staff who have left every
        // channel are never returned.
        var baseQuery = _channelStaffRepository.Query()
            .Where(s => s.IsActive && s.LeftAt == null);

        // The All level returns every staff member with at least one active membership, in any
        // channel.
        if (phamVi.Level == ChatVisibilityLevel.All)
        {
            return await baseQuery.Select(s => s.StaffId).Distinct().ToListAsync();
        }

        // The Channel level with an empty channel list does not widen the view. It falls through
        // and ends with an empty result.
        if (phamVi.Level == ChatVisibilityLevel.Channel && phamVi.VisibleChannelIds.Count > 0)
        {
            var kenh = phamVi.VisibleChannelIds.ToList();
            return await baseQuery.Where(s => kenh.Contains(s.ChatChannelId))
                .Select(s => s.StaffId).Distinct().ToListAsync();
        }

        // The Team level keeps only listed staff who still have an active membership somewhere.
        if (phamVi.Level == ChatVisibilityLevel.Team && phamVi.VisibleStaffIds.Count > 0)
        {
            var trongPhamVi = phamVi.VisibleStaffIds.ToList();
            return await baseQuery.Where(s => trongPhamVi.Contains(s.StaffId))
                .Select(s => s.StaffId).Distinct().ToListAsync();
        }

        // Any other level, or a scope with an empty id list, lets the viewer see nobody.
        return new List<int>();
    }

    private async Task<Dictionary<int, string>> LayTenAsync(
        IReadOnlyCollection<int> staffIds)
    {
        // The ids are copied to a list before the query that filters on them.
        var ds = staffIds.ToList();
        var users = await _userRepository.Query()
            .Where(u => ds.Contains(u.Id))
            .Select(u => new { u.Id, u.FullName, u.UserName })
            .ToListAsync();

        // The name is FullName when it is not blank, otherwise UserName, otherwise "#id". Ids with
        // no user row are absent from the dictionary.
        return users.ToDictionary(x => x.Id,
            x => string.IsNullOrWhiteSpace(x.FullName) ? (x.UserName ?? $"#{x.Id}") : x.FullName);
    }
}
