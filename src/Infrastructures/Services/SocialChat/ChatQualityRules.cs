using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Ngưỡng chuẩn hoá một tiêu chí: ngưỡng tốt, ngưỡng xấu và chiều của tiêu chí.
/// </summary>
public readonly record struct ChatQualityThreshold(
    decimal GoodThreshold,
    decimal BadThreshold,
    ChatQualityDirection Direction);

/// <summary>
/// Công thức chấm điểm chất lượng hội thoại — phần thuần số học, không
/// chạm DB, kiểm được ngay.
/// </summary>
public static class ChatQualityRules
{
    public const decimal DiemToiThieu = 0m;

    public const decimal DiemToiDa = 100m;

    public const decimal SanTrongSo = 0.4m;

    public const decimal TranTrongSo = 1.3m;

    public const decimal HeSoDiem = 0.9m;

    public const int SoChuSoThapPhan = 2;

    /// <summary>
    /// Chuẩn hoá một giá trị thô về 0-100. <c>null</c> khi ngưỡng không khớp chiều
    /// của tiêu chí — caller coi tiêu chí đó như không chấm được.
    /// </summary>
    public static decimal? ChuanHoa(decimal rawValue, ChatQualityThreshold nguong)
    {
        var tot = nguong.GoodThreshold;
        var xau = nguong.BadThreshold;
        var tuNgua = nguong.Direction == ChatQualityDirection.TuNgua;

        // Ngưỡng mâu thuẫn không được thành điểm tuyệt đối — không chấm.
        if ((tuNgua ? tot >= xau : tot <= xau)) return null;

        // Maps the bad threshold to 0 and the good one to 100, e.g. bad 10, good 2, raw 4 gives
        // (4-10)/(2-10)*100 = 75. The guard above keeps the divisor non-zero.
        var phanTram = (rawValue - xau) / (tot - xau) * 100m;
        // Raw values past either threshold are clamped, so anything beyond good scores 100 and
        // anything beyond bad scores 0.
        return LamTron(Kep(phanTram, DiemToiThieu, DiemToiDa));
    }

    /// <summary>
    /// Điểm tổng: trung bình có trọng số trên các tiêu chí chấm được. Khi chưa có dữ
    /// liệu, chưa đủ <paramref name="minDays"/> ngày hoặc chưa đủ
    /// <paramref name="minSamples"/> lượt ghi nhận thì trả về điểm mặc định kèm lý do
    /// tạm tính.
    /// </summary>
    public static ChatQualityOverall Gop(
        IReadOnlyCollection<ChatQualityCriterionScore> criteria,
        int soNgayCoMat,
        int minDays,
        int minSamples,
        decimal defaultScore)
    {
        ArgumentNullException.ThrowIfNull(criteria);

        var cham = criteria.Where(c => c.ChamDuoc).ToList();
        var totalSample = cham.Sum(c => c.Sample);
        var tongTrongSo = cham.Sum(c => c.Weight);
        var lyDo = LyDoTamTinh(cham.Count, totalSample, soNgayCoMat, minDays, minSamples, tongTrongSo);
        if (lyDo is not null)
        {
            return new ChatQualityOverall
            {
                Score = LamTron(Kep(defaultScore, DiemToiThieu, DiemToiDa)),
                DistributionWeight = TinhTrongSoPhanPhoi(defaultScore),
                IsProvisional = true,
                ProvisionalReason = lyDo,
                TotalSample = totalSample,
                ScoredCriteriaCount = cham.Count
            };
        }

        // Only scored criteria reach here, so NormalizedScore is expected to hold a value, and the
        // provisional check has already ensured the weight total is above zero.
        var tong = cham.Sum(c => c.Weight * c.NormalizedScore!.Value);
        // Weighted mean, e.g. weights 2 and 1 with scores 80 and 50 give (160+50)/3 = 70.
        var diem = LamTron(Kep(tong / tongTrongSo, DiemToiThieu, DiemToiDa));
        return new ChatQualityOverall
        {
            Score = diem,
            DistributionWeight = TinhTrongSoPhanPhoi(diem),
            IsProvisional = false,
            ProvisionalReason = string.Empty,
            TotalSample = totalSample,
            ScoredCriteriaCount = cham.Count
        };
    }

    /// <summary>
    /// Đổi điểm 0-100 thành trọng số phân phối, tuyến tính từ <see cref="SanTrongSo"/>
    /// (0 điểm) đến <see cref="SanTrongSo"/> + <see cref="HeSoDiem"/> (100 điểm).
    /// </summary>
    public static decimal TinhTrongSoPhanPhoi(decimal score)
    {
        var diem = Kep(score, DiemToiThieu, DiemToiDa);
        // The weight runs from 0.4 at score 0 to 1.3 at score 100, e.g. score 70 gives 0.4 +
        // 0.9*0.7 = 1.03.
        return LamTron(SanTrongSo + HeSoDiem * (diem / DiemToiDa));
    }

    private static string? LyDoTamTinh(
        int soTieuChiChamDuoc,
        int tongMau,
        int soNgayCoMat,
        int minDays,
        int minSamples,
        decimal tongTrongSo)
    {
        // Checked in order, so no data wins over too few days, and too few days wins over too few
        // samples.
        if (soTieuChiChamDuoc == 0 || tongTrongSo <= 0m)
            return "Chưa có dữ liệu nào để chấm điểm. Điểm hiển thị là điểm mặc định.";
        if (soNgayCoMat < minDays)
            return $"Mới phụ trách kênh {soNgayCoMat} ngày, chưa đủ {minDays} ngày. "
                + "Điểm hiển thị là điểm mặc định của người mới.";
        if (tongMau < minSamples)
            return $"Mới có {tongMau} lượt được ghi nhận, chưa đủ {minSamples} lượt. "
                + "Điểm hiển thị là điểm mặc định.";
        return null;
    }

    public static decimal Kep(decimal giaTri, decimal can, decimal tran)
        => giaTri < can ? can : giaTri > tran ? tran : giaTri;

    public static decimal LamTron(decimal giaTri)
        => Math.Round(giaTri, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Trung vị của dãy giá trị; <c>null</c> khi dãy rỗng.
    /// </summary>
    public static decimal? TrungVi(IReadOnlyList<decimal> giaTri)
    {
        ArgumentNullException.ThrowIfNull(giaTri);
        if (giaTri.Count == 0) return null;
        var thuTu = giaTri.OrderBy(x => x).ToList();
        // For an even count, the median averages the two middle values, e.g. 1,3,5,7 gives (3+5)/2
        // = 4.
        var viTri = thuTu.Count / 2;
        return thuTu.Count % 2 == 1
            ? thuTu[viTri]
            : (thuTu[viTri - 1] + thuTu[viTri]) / 2m;
    }
}
