/*
 * Recomputes chat quality scores for each staff member still in a channel, over a rolling window
 * of SoNgayCuaSo days ending at the given time. RecomputeAsync loads the active criteria and the
 * present staff. It then calls LaySoThoAsync once per criterion to fetch raw values for all staff
 * together. For each staff id it normalizes those values per criterion, merges them through
 * ChatQualityRules.Gop using the min-days, min-samples and default-score settings, and upserts
 * rows. It writes one score row per criterion for the day, plus a single summary row per staff
 * member.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;

public class ChatQualityRecomputeService : IChatQualityRecomputeService
{
    /// <summary>Số ngày của cửa sổ trượt.</summary>
    public const int SoNgayCuaSo = 30;

    private readonly IRepository<ChatQualityCriterion> _criterionRepository;
    private readonly IRepository<ChatQualityScore> _scoreRepository;
    private readonly IRepository<ChatQualitySummary> _summaryRepository;
    private readonly IRepository<ChatChannelStaff> _channelStaffRepository;
    /// <summary>
    /// Criteria are matched to these providers by ProviderCode; when several providers share a
    /// code, LaySoThoAsync takes the first one.
    /// </summary>
    private readonly IEnumerable<IChatQualityCriterionProvider> _providers;
    private readonly IChatQualitySettings _qualitySettings;
    private readonly IChatPresenceSettings _presenceSettings;
    private readonly ILogger<ChatQualityRecomputeService> _logger;

    public ChatQualityRecomputeService(
        IRepository<ChatQualityCriterion> criterionRepository,
        IRepository<ChatQualityScore> scoreRepository,
        IRepository<ChatQualitySummary> summaryRepository,
        IRepository<ChatChannelStaff> channelStaffRepository,
        IEnumerable<IChatQualityCriterionProvider> providers,
        IChatQualitySettings qualitySettings,
        IChatPresenceSettings presenceSettings,
        ILogger<ChatQualityRecomputeService> logger)
    {
        _criterionRepository = criterionRepository;
        _scoreRepository = scoreRepository;
        _summaryRepository = summaryRepository;
        _channelStaffRepository = channelStaffRepository;
        _providers = providers;
        _qualitySettings = qualitySettings;
        _presenceSettings = presenceSettings;
        _logger = logger;
    }

    public async Task<ChatQualityRecomputeResult> RecomputeAsync(DateTimeOffset now)
    {
        // From is exactly SoNgayCuaSo days before now, at the same time of day and offset, so the
        // window slides with every run rather than snapping to day boundaries.
        var window = new ChatQualityWindow
        {
            From = now.AddDays(-SoNgayCuaSo),
            To = now,
            WorkingHours = await _presenceSettings.GetWorkingHoursAsync()
        };

        // 1) Danh mục tiêu chí đang bật.
        var tieuChi = await _criterionRepository.Query()
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Id)
            .ToListAsync();

        // 2) Danh sách NV: mọi người còn trong channel (IsActive và chưa rời).
        var nguoi = await _channelStaffRepository.Query()
            .Where(s => s.IsActive && s.LeftAt == null)
            .Select(s => new { s.StaffId, s.JoinedAt })
            .ToListAsync();

        // One staff member can have several active channel rows, so ids are de-duplicated; sorting
        // fixes the order in which per-staff rows are written.
        var staffIds = nguoi.Select(x => x.StaffId).Distinct().OrderBy(x => x).ToList();
        // Nothing is written in this case: StaffCount is 0 and the row and provisional counts keep
        // their defaults, while ActiveCriteriaCount still reports what was found.
        if (staffIds.Count == 0 || tieuChi.Count == 0)
        {
            _logger.LogInformation(
                "ChatQualityRecompute: không có gì để chấm ({SoNguoi} người, {SoTieuChi} tiêu chí đang bật)",
                staffIds.Count, tieuChi.Count);
            return new ChatQualityRecomputeResult
            {
                StaffCount = 0,
                ActiveCriteriaCount = tieuChi.Count,
                WindowFrom = window.From,
                WindowTo = window.To
            };
        }

        // 3) Ngày tham gia sớm nhất của mỗi NV.
        var joinedAt = nguoi
            .GroupBy(x => x.StaffId)
            .ToDictionary(g => g.Key, g =>
                g.All(x => x.JoinedAt == null)
                    ? (DateTimeOffset?)null
                    : g.Min(x => x.JoinedAt));

        // The three settings are read once per run and shared by every staff member in the loop.
        var minDays = await _qualitySettings.GetMinDaysAsync();
        var minSamples = await _qualitySettings.GetMinSamplesAsync();
        var defaultScore = await _qualitySettings.GetDefaultScoreAsync();

        // 4) Số thô của từng tiêu chí, cả nhóm 1 lần truy vấn (F-2).
        var (soTho, hong) = await LaySoThoAsync(tieuChi, staffIds, window);

        // This is midnight of now's calendar day in now's own offset. For example, now at 14:35
        // +07:00 gives 00:00 +07:00 of the same date. Every rerun on that day therefore lands on
        // the same ScoreDate and overwrites rows instead of adding them.
        var ngayChot = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
        var soDongDiem = 0;
        var soTamTinh = 0;

        foreach (var staffId in staffIds)
        {
            var diem = ChamTungTieuChi(tieuChi, soTho, staffId);
            // Every staffId came from nguoi, so the key exists; the value is null only when all of
            // that staff member's JoinedAt values were null.
            var soNgayCoMat = SoNgayCoMat(joinedAt.GetValueOrDefault(staffId), now);
            var tong = ChatQualityRules.Gop(diem, soNgayCoMat, minDays, minSamples, defaultScore);

            // The returned count is one per active criterion, including criteria that
            // LaySoThoAsync dropped, because ChamTungTieuChi iterates the full tieuChi list.
            soDongDiem += await GhiDiemTungTieuChiAsync(staffId, ngayChot, window, diem);
            await GhiDiemTongAsync(staffId, now, window, tong);

            // Gop decides IsProvisional; this counter only tallies how many staff members received
            // a provisional overall score.
            if (tong.IsProvisional) soTamTinh++;
        }

        _logger.LogInformation(
            "ChatQualityRecompute: chấm {SoNguoi} người trên {SoTieuChi} tiêu chí, ghi {SoDong} dòng điểm, {SoTamTinh} người tạm tính (cửa sổ {Tu:dd/MM} → {Den:dd/MM})",
            staffIds.Count, tieuChi.Count, soDongDiem, soTamTinh, window.From, window.To);

        return new ChatQualityRecomputeResult
        {
            StaffCount = staffIds.Count,
            ScoreRowCount = soDongDiem,
            ProvisionalCount = soTamTinh,
            ActiveCriteriaCount = tieuChi.Count,
            FailedCriteria = hong,
            WindowFrom = window.From,
            WindowTo = window.To
        };
    }

    /// <summary>
    /// Đọc số thô cho từng tiêu chí. Một provider rã KHÔNG được làm rã cả lượt — tiêu chí đó rớt khỏi bộ chấm.
    /// </summary>
    private async Task<(Dictionary<string, IReadOnlyDictionary<int, ChatQualityRawValue>>, List<string>)> LaySoThoAsync(
        IReadOnlyCollection<ChatQualityCriterion> tieuChi, IReadOnlyCollection<int> staffIds, ChatQualityWindow window)
    {
        var ketQua = new Dictionary<string, IReadOnlyDictionary<int, ChatQualityRawValue>>();
        var hong = new List<string>();
        foreach (var c in tieuChi)
        {
            // Lookup is by exact string equality of ProviderCode; a criterion with no matching
            // provider is reported in hong rather than throwing.
            var provider = _providers.FirstOrDefault(p => p.ProviderCode == c.ProviderCode);
            if (provider is null)
            {
                _logger.LogWarning("ChatQualityRecompute: tiêu chí {Code} khai ProviderCode {Provider} nhưng không có lớp nào nhận", c.Code, c.ProviderCode);
                hong.Add(c.Code);
                continue;
            }
            try
            {
                // Each provider gets every staff id in one call and returns a map keyed by staff
                // id; missing staff ids are handled later as having no samples.
                ketQua[c.Code] = await provider.GetAsync(staffIds, window);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the run continues; the criterion code
                // ends up in FailedCriteria of the result.
                _logger.LogError(ex, "ChatQualityRecompute: provider {Provider} lỗi — tiêu chí {Code} bị loại khỏi lượt này", c.ProviderCode, c.Code);
                hong.Add(c.Code);
            }
        }
        return (ketQua, hong);
    }

    private static List<ChatQualityCriterionScore> ChamTungTieuChi(
        IReadOnlyCollection<ChatQualityCriterion> tieuChi,
        IReadOnlyDictionary<string, IReadOnlyDictionary<int, ChatQualityRawValue>> soTho,
        int staffId)
    {
        var diem = new List<ChatQualityCriterionScore>(tieuChi.Count);
        foreach (var c in tieuChi)
        {
            // The fallback applies both when the criterion failed in LaySoThoAsync and when the
            // provider returned no entry for this staff member.
            var thoCua = soTho.TryGetValue(c.Code, out var map) && map.TryGetValue(staffId, out var raw)
                ? raw
                : ChatQualityRawValue.KhongCoMau;
            // The thresholds and direction come straight from the criterion row and are used only
            // by ChuanHoa to map the raw value onto a normalized score.
            var nguong = new ChatQualityThreshold
            {
                GoodThreshold = c.GoodThreshold,
                BadThreshold = c.BadThreshold,
                Direction = c.Direction
            };
            diem.Add(new ChatQualityCriterionScore
            {
                Code = c.Code,
                Weight = c.Weight,
                RawValue = thoCua.Value,
                Sample = thoCua.Sample,
                // Không có mẫu → loại khỏi mẫu số của điểm tiêu chí này, KHÔNG chấm 0 (F-9, F-10).
                NormalizedScore = thoCua.Sample > 0 ? ChatQualityRules.ChuanHoa(thoCua.Value, nguong) : null
            });
        }
        return diem;
    }

    /// <summary>Số ngày trọn người này đã ở trong channel.</summary>
    private static int SoNgayCoMat(DateTimeOffset? joinedAt, DateTimeOffset now)
    {
        // Returning int.MaxValue makes any minDays check in Gop pass for staff members with no
        // known join date.
        if (joinedAt == null) return int.MaxValue; // không biết mốc → coi như đủ thâm niên
        // This is a fractional day count. For example, a join 2.9 days before now yields 2, and a
        // join time after now yields 0 instead of a negative number.
        var phut = (now - joinedAt.Value).TotalDays;
        return phut <= 0 ? 0 : (int)Math.Floor(phut);
    }

    /// <summary>Upsert theo (StaffId, ScoreDate, CriterionCode). Trả số dòng đã ghi.</summary>
    private async Task<int> GhiDiemTungTieuChiAsync(int staffId, DateTimeOffset ngayChot, ChatQualityWindow window,
        IReadOnlyCollection<ChatQualityCriterionScore> diem)
    {
        // Existing rows for this staff member and day are loaded in one query and then matched in
        // memory by CriterionCode.
        var cu = await _scoreRepository.Query()
            .Where(s => s.StaffId == staffId && s.ScoreDate == ngayChot)
            .ToListAsync();

        var soGhi = 0;
        foreach (var d in diem)
        {
            var hangCu = cu.FirstOrDefault(x => x.CriterionCode == d.Code);
            if (hangCu is null)
            {
                await _scoreRepository.InsertAsync(new ChatQualityScore
                {
                    StaffId = staffId,
                    ScoreDate = ngayChot,
                    CriterionCode = d.Code,
                    RawValue = d.RawValue,
                    Sample = d.Sample,
                    NormalizedScore = d.NormalizedScore ?? 0,
                    WindowFrom = window.From,
                    WindowTo = window.To
                });
            }
            else
            {
                hangCu.RawValue = d.RawValue;
                hangCu.Sample = d.Sample;
                hangCu.NormalizedScore = d.NormalizedScore ?? 0;
                hangCu.WindowFrom = window.From;
                hangCu.WindowTo = window.To;
                // The whole-window bounds are refreshed too, so an updated row always describes
                // the latest run of the day.
                await _scoreRepository.UpdateAsync(hangCu);
            }
            // Inserts and updates count the same, so the total always equals the number of
            // criterion scores passed in.
            soGhi++;
        }
        return soGhi;
    }

    private async Task GhiDiemTongAsync(int staffId, DateTimeOffset now, ChatQualityWindow window, ChatQualityOverall tong)
    {
        // The summary has no date key: each staff member keeps a single row, which every run
        // overwrites, with ComputedAt marking the latest run.
        var cu = await _summaryRepository.Query().FirstOrDefaultAsync(s => s.StaffId == staffId);
        if (cu is null)
        {
            await _summaryRepository.InsertAsync(new ChatQualitySummary
            {
                StaffId = staffId,
                ComputedAt = now,
                Score = tong.Score,
                DistributionWeight = tong.DistributionWeight,
                IsProvisional = tong.IsProvisional,
                ProvisionalReason = tong.ProvisionalReason,
                TotalSample = tong.TotalSample,
                ScoredCriteriaCount = tong.ScoredCriteriaCount,
                WindowFrom = window.From,
                WindowTo = window.To
            });
            return;
        }

        cu.ComputedAt = now;
        cu.Score = tong.Score;
        cu.DistributionWeight = tong.DistributionWeight;
        cu.IsProvisional = tong.IsProvisional;
        cu.ProvisionalReason = tong.ProvisionalReason;
        cu.TotalSample = tong.TotalSample;
        cu.ScoredCriteriaCount = tong.ScoredCriteriaCount;
        cu.WindowFrom = window.From;
        cu.WindowTo = window.To;
        await _summaryRepository.UpdateAsync(cu);
    }
}
