/*
 * Holds the QC rule set that drafts are scanned against. Each GateRule carries a code, a regex
 * built once with the shared options, a hard or soft flag, a kind that picks an extra context
 * filter, and a message. ContentGateRules.All is built when the static class is first used, so
 * each pattern is compiled once and reused for every check. ContentGateText walks All in list
 * order for each text field, so findings come out grouped by rule in that order. A rule with
 * isHard false only ever yields warnings.
 */
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// A rule with pre-compiled regex compiled once.
/// </summary>
public sealed class GateRule
{
    /// <summary>
    /// A null, empty or whitespace-only code or pattern throws ArgumentException. Since every rule
    /// is built inside the static initializer of All, such a throw surfaces as a
    /// TypeInitializationException the first time ContentGateRules.All is read.
    /// </summary>
    public GateRule(string code, string pattern, bool isHard, GateRuleKind kind, string message)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("Mã luật không được rỗng", nameof(code));
        }

        if (string.IsNullOrWhiteSpace(pattern))
        {
            throw new ArgumentException("Pattern không được rỗng", nameof(pattern));
        }

        Code = code;
        // Uses ContentGateRules.Options, so matching ignores case and culture; for example, the
        // \brẻ nhất\b pattern also matches "Rẻ Nhất". A pattern that fails to parse throws
        // ArgumentException here, at construction time rather than at match time.
        Pattern = new Regex(pattern, ContentGateRules.Options);
        IsHard = isHard;
        Kind = kind;
        // A null message becomes empty, so ContentGateText can append InternalFieldNote or build a
        // finding without a null check.
        Message = message ?? string.Empty;
    }

    /// <summary>Mã luật.</summary>
    public string Code
    {
        // Reported as the rule code of each finding. For a hard error it appears beside the fixed
        // CONTENT_GATE_FAILED code.
        get;
    }

    /// <summary>Pattern regex đã compile.</summary>
    public Regex Pattern
    {
        get;
    }

    /// <summary>
    /// true = luật HARD: khớp bị xem là lỗi chặn lưu.
    /// false = soft: chỉ cảnh báo, vẫn lưu bình thường.
    /// </summary>
    public bool IsHard
    {
        // Hard only blocks saving when the field is not internal; a match in a Brief.* column is
        // downgraded to a warning even when this is true.
        get;
    }

    /// <summary>
    /// Selects the filter in ContentGateText.IsReportable. Plain reports every match.
    /// LadaSubjectSameSentence needs the brand word earlier in the same sentence, with no negation
    /// word between it and the match. NoDigitInSentence reports only when the sentence has no
    /// digit. For example, "giao hàng nhanh chóng" is reported, but "giao nhanh chóng trong 2 ngày"
    /// is skipped.
    /// </summary>
    public GateRuleKind Kind
    {
        get;
    }

    /// <summary>
    /// Used as the finding text. For internal fields, ContentGateText adds InternalFieldNote to the
    /// end of it.
    /// </summary>
    public string Message
    {
        get;
    }
}

/// <summary>
/// Danh sách luật QC Gate, tạo và compile một lần ở cấp class.
/// </summary>
public static class ContentGateRules
{
    /// <summary>IgnoreCase, Compiled và CultureInvariant.</summary>
    public const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// Độ dài tối đa khuyến nghị của meta description; vượt quá chỉ sinh cảnh báo.
    /// </summary>
    public const int MetaDescriptionSoftMax = 155;


    /// <summary>Tập luật QC Gate.</summary>
    public static readonly IReadOnlyList<GateRule> All = new List<GateRule>
    {
        // GATE_01 - Hotline
        new GateRule(
            "GATE_01_HOTLINE_CU",
            @"1900\s*\.?\s*0000",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Hotline cũ 1900 0000 — hotline đúng là 1900.111.222"),

        // GATE_02 - Định vị thương hiệu
        new GateRule(
            "GATE_02A_LADA_LA_CHUYEN_PHAT",
            @"\bNORTHWAY(\s+Express)?\s*(là|—|-)\s*(dịch vụ\s+)?chuyển phát",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Sai định vị: NORTHWAY là vận tải hàng hoá đường bộ, không gọi là 'dịch vụ chuyển phát'"),
        new GateRule(
            "GATE_02B_PHU_63_TINH",
            @"phủ\s+(sóng\s+)?(63\s+tỉnh|toàn quốc)",
            isHard: true,
            kind: GateRuleKind.LadaSubjectSameSentence,
            message: "Sai định vị: NORTHWAY không phủ 63 tỉnh / toàn quốc — chỉ nêu tuyến thật đang chạy"),
        new GateRule(
            "GATE_02C_SHIPPER_LADA",
            @"shipper\s+(của\s+)?NORTHWAY\b",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Sai định vị: NORTHWAY không có 'shipper' — dùng 'tài xế' hoặc 'nhân viên giao nhận'"),

        // GATE_03 - Tuyệt đối hoá / cam kết giả
        new GateRule(
            "GATE_03A_RE_NHAT",
            @"\brẻ nhất\b",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Tuyệt đối hoá cấm dùng: 'rẻ nhất'"),
        new GateRule(
            "GATE_03B_SO_1",
            @"\bsố\s*1\b",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Tuyệt đối hoá cấm dùng: 'số 1'"),
        new GateRule(
            "GATE_03C_DUY_NHAT",
            @"\bduy nhất\b",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Tuyệt đối hoá cấm dùng: 'duy nhất'"),
        new GateRule(
            "GATE_03D_TOT_NHAT_THI_TRUONG",
            @"tốt nhất thị trường",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Tuyệt đối hoá cấm dùng: 'tốt nhất thị trường'"),
        new GateRule(
            "GATE_03E_CAM_KET_KHONG_HU",
            @"cam kết không (hư|hỏng|vỡ)",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Cam kết không có thật: 'cam kết không hư/hỏng/vỡ' — chỉ nêu cách đóng gói và chính sách bồi thường"),
        new GateRule(
            "GATE_03F_DEN_100",
            @"đền\s+100\s*%",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Cam kết không có thật: 'đền 100%' — mức đền bù theo chính sách, không hứa 100%"),
        new GateRule(
            "GATE_03G_GIAO_TRONG_NGAY_MOI_TUYEN",
            @"giao trong ngày mọi tuyến",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Cam kết không có thật: 'giao trong ngày mọi tuyến'"),

        // GATE_04 - Sáo ngữ quảng cáo
        new GateRule(
            "GATE_04A_GIA_CANH_TRANH_NHAT",
            @"giá\s+(cả\s+)?cạnh tranh nhất",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Sáo ngữ quảng cáo: 'giá (cả) cạnh tranh nhất'"),
        new GateRule(
            "GATE_04B_DOI_NGU_CHUYEN_NGHIEP_TAN_TAM",
            @"đội ngũ[^.!?\n]*chuyên nghiệp[^.!?\n]*tận tâm",
            isHard: true,
            kind: GateRuleKind.Plain,
            message: "Sáo ngữ quảng cáo: 'đội ngũ … chuyên nghiệp … tận tâm'"),
        new GateRule(
            "GATE_04C_NHANH_CHONG_KHONG_SO",
            @"\b(giao|vận chuyển)\b[^.!?\n]*nhanh chóng",
            isHard: true,
            kind: GateRuleKind.NoDigitInSentence,
            message: "Sáo ngữ 'nhanh chóng' không kèm con số — nêu thời gian cụ thể hoặc bỏ"),

        // GATE_05 - Số liệu cần đối chiếu (chỉ cảnh báo)
        new GateRule(
            "GATE_05A_TIEN_TE",
            @"\d[\d.,]*\s*(đ|đồng|VNĐ|k)\b",
            isHard: false,
            kind: GateRuleKind.Plain,
            message: "Số tiền cụ thể trong bài — đối chiếu nguồn, nên đặt trong ô [[CẦN SỐ THẬT]]"),

        new GateRule(
            "GATE_05B_THOI_GIAN_GIAO",
            @"giao trong \d+\s*(giờ|ngày)",
            isHard: false,
            kind: GateRuleKind.Plain,
            message: "Thời gian giao cụ thể trong bài — đối chiếu nguồn, nên đặt trong ô [[CẦN SỐ THẬT]]")
    }.AsReadOnly();
}
