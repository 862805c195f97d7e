using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// Input kiểm tra ảnh của một bài — sheet ImageSpec.
/// </summary>
public class ImageSpecInput
{
    /// <summary>Loại bài — để cảnh báo ảnh nên là chụp thật với nhóm trải nghiệm.</summary>
    public ContentPageType PageType { get; set; }

    /// <summary>Các dòng ImageSpec, dòng rỗng (null) vẫn lỗi riêng dòng.</summary>
    public IReadOnlyList<ContentImageModel?> Images { get; set; } = new List<ContentImageModel?>();

    /// <summary>Slug của các H2 trong thân bài — để nhắn H2 chưa có dòng ảnh.</summary>
    public IReadOnlyList<string?> H2Slugs { get; set; } = new List<string?>();
}

/// <summary>
/// Kiểm tra bộ ảnh của một bài: khung theo lưới A1→E6, kích thước theo công cụ GPT Image / Nano Banana,
/// prompt làn A không được loại bỏ thương hiệu. Mã lỗi: <c>IMAGE_SPEC_INVALID</c>.
/// </summary>
public class ImageSpecValidator : IImageSpecValidator
{
    /// <summary>
    /// This is the error code shared by every error this validator adds; warnings carry only their
    /// own sub-code.
    /// </summary>
    private const string Code = "IMAGE_SPEC_INVALID";

    // Khung = tỷ lệ (A–E) × kích thước (1–6), kèm biến thể a–d tùy chọn.
    private static readonly Regex FrameCodePattern = new(@"^[A-E][1-6][a-d]?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Làn A là "brand kit". Những cụm dưới đây yêu cầu model loại bỏ thương hiệu; đưa vào lane A là
    // mâu thuẫn với phần brand của chính lane đó → IMG_LANE_A_UNBRANDED. Làn B (nền trơn) thì vô hại
    // nên chỉ quét Lane = "A".
    public static readonly IReadOnlyList<string> LaneAForbiddenPhrases = new[]
    {
        "unbranded",
        "no logos",
        "no text of any kind",
        "render no text",
    };

    // Số điện thoại (+84/0 với 9–10 chữ số, hoặc tổng đài 1900). Hotline in vào ảnh thì không sửa được khi đổi số.
    private static readonly Regex PhonePattern = new(
        @"(?<!\d)(?:(?:\+84|0)(?:[\s.]?\d){9,10}|1900(?:[\s.]?\d){4,6})(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Các loại bài nên dùng ảnh chụp thật — ảnh AI trong bài trên các trang này là cảnh báo.
    private static readonly HashSet<ContentPageType> RealPhotoPageTypes = new()
    {
        ContentPageType.StoryLinesFeedSummary,
        ContentPageType.TetAssistantExperience,
        ContentPageType.StoryLinesFeed,
    };

    public ContentStoreValidationResult Validate(ImageSpecInput? input)
    {
        var result = new ContentStoreValidationResult();
        // A null input is treated as an empty image list with the default page type, so validation
        // still runs and reports the thumbnail-count error.
        var images = input?.Images ?? new List<ContentImageModel?>();
        var pageType = input?.PageType ?? default;

        // ── Quy tắc riêng bộ: mỗi bài chính xác một ảnh đại diện ──
        int thumbnailCount = images.Count(x => x?.Role == ContentImageRole.ThumbnailOg);
        // Both zero and more than one ThumbnailOg rows are errors. An empty or null image list
        // therefore always yields this error.
        if (thumbnailCount != 1)
        {
            result.AddError(Code, "IMG_THUMBNAIL_COUNT",
                nameof(ImageSpecInput.Images),
                $"Bộ ảnh phải có đúng 1 ảnh đại diện (ThumbnailOg), hiện có {thumbnailCount}");
        }

        // ── Từng dòng ──
        var seenOrders = new HashSet<int>();
        for (var i = 0; i < images.Count; i++)
        {
            var img = images[i];
            // A null row gets its own error and is skipped, so it takes no OrderNo and adds no
            // thumbnail count.
            if (img is null)
            {
                result.AddError(Code, "IMG_ROLE_DECISION_MISSING", $"{nameof(ImageSpecInput.Images)}[{i}]", "Dòng ảnh rỗng (null)");
                continue;
            }

            ValidateRow(result, img, i, pageType, seenOrders);
        }

        // ── Mỗi H2 có ít nhất một dòng role=Inline ──
        ValidateH2Coverage(result, images, input?.H2Slugs);

        return result;
    }

    private static void ValidateRow(
        ContentStoreValidationResult result,
        ContentImageModel img,
        int i,
        ContentPageType pageType,
        HashSet<int> seenOrders)
    {
        var field = $"{nameof(ImageSpecInput.Images)}[{i}]";
        var pos = $"OrderNo {img.OrderNo}";

        // OrderNo dương và không trùng
        if (img.OrderNo < 1)
        {
            // When OrderNo is below 1, it is never added to seenOrders, so several non-positive
            // rows each get this error and no duplicate error.
            result.AddError(Code, "IMG_ORDER_DUP", field + "." + nameof(ContentImageModel.OrderNo), $"OrderNo phải ≥ 1, nhận {img.OrderNo}", pos);
        }
        else if (!seenOrders.Add(img.OrderNo))
        {
            result.AddError(Code, "IMG_ORDER_DUP", field + "." + nameof(ContentImageModel.OrderNo), $"OrderNo {img.OrderNo} trùng với dòng ảnh khác", pos);
        }

        // Role + Decision bắt buộc
        if (img.Role is null)
            result.AddError(Code, "IMG_ROLE_DECISION_MISSING", field + "." + nameof(ContentImageModel.Role), "Thiếu Role (ThumbnailOg / Inline)", pos);
        if (img.Decision is null)
            result.AddError(Code, "IMG_ROLE_DECISION_MISSING", field + "." + nameof(ContentImageModel.Decision), "Thiếu Decision (AiPrompt / ManualCanva / RealPhoto / None)", pos);

        // FrameCode đúng lưới và, với AiPrompt, bắt buộc có.
        var frameCode = (img.FrameCode ?? string.Empty).Trim();
        // An empty FrameCode passes here; it is required only for AiPrompt rows, below.
        if (frameCode.Length > 0 && !FrameCodePattern.IsMatch(frameCode))
        {
            result.AddError(Code, "IMG_FRAME_CODE", field + "." + nameof(ContentImageModel.FrameCode), $"FrameCode '{img.FrameCode}' không đúng dạng E1, E2a… (^[A-E][1-6][a-d]?$)", pos);
        }

        // Lane: "A" (brand kit) hoặc "B" (nền trơn).
        var lane = (img.Lane ?? string.Empty).Trim();
        if (lane.Length > 0 && lane != "A" && lane != "B")
        {
            result.AddError(Code, "IMG_LANE", field + "." + nameof(ContentImageModel.Lane), $"Lane '{img.Lane}' không hợp lệ — chỉ nhận \"A\" (brand kit) hoặc \"B\" (nền trơn)", pos);
        }

        var requiredMissing = new List<string>();
        // Each missing field gets its own error, so an AiPrompt row with nothing filled in yields
        // eight errors.
        if (img.Decision is ContentImageDecision.AiPrompt)
        {
            if (frameCode.Length == 0) requiredMissing.Add(nameof(ContentImageModel.FrameCode));
            if (lane.Length == 0) requiredMissing.Add(nameof(ContentImageModel.Lane));
            if (img.Tool is null) requiredMissing.Add(nameof(ContentImageModel.Tool));
            if (img.WidthPx is null) requiredMissing.Add(nameof(ContentImageModel.WidthPx));
            if (img.HeightPx is null) requiredMissing.Add(nameof(ContentImageModel.HeightPx));
            if (string.IsNullOrWhiteSpace(img.BriefVi)) requiredMissing.Add(nameof(ContentImageModel.BriefVi));
            if (string.IsNullOrWhiteSpace(img.CaptionAlt)) requiredMissing.Add(nameof(ContentImageModel.CaptionAlt));
            if (string.IsNullOrWhiteSpace(img.PromptEn)) requiredMissing.Add(nameof(ContentImageModel.PromptEn));

            foreach (var f in requiredMissing)
            {
                result.AddError(Code, "IMG_AIPROMPT_MISSING", $"{field}.{f}", $"Ảnh AiPrompt thiếu {f}", pos);
            }
        }
        else if (img.Decision is ContentImageDecision.ManualCanva or ContentImageDecision.RealPhoto)
        {
            // Prompt chỉ dành cho AiPrompt, các nguồn khác để trống.
            if (!string.IsNullOrWhiteSpace(img.PromptEn))
            {
                result.AddError(Code, "IMG_PROMPT_NOT_ALLOWED", field + "." + nameof(ContentImageModel.PromptEn), $"Ảnh {img.Decision} không được kèm PromptEn — prompt chỉ dành cho AiPrompt", pos);
            }
        }
        else if (img.Decision is ContentImageDecision.None)
        {
            // None phải gắn lý do.
            if (string.IsNullOrWhiteSpace(img.NoneReason))
            {
                result.AddError(Code, "IMG_NONE_REASON", field + "." + nameof(ContentImageModel.NoneReason), "Quyết định None phải kèm NoneReason (vì sao khối này không cần ảnh)", pos);
            }
        }

        // Tool GPT-Image/Nano Banana ⇒ WidthPx/HeightPx là bội số 16.
        bool isRaster = img.Tool is ContentImageTool.GptImage or ContentImageTool.NanoBanana;
        if (isRaster)
        {
            // requiredMissing is passed so that a missing WidthPx already reported as
            // IMG_AIPROMPT_MISSING is not reported again as IMG_SIZE_NOT_16; for non-AiPrompt rows
            // the list is empty, so a missing size is reported here.
            KiemKichThuoc(result, img.WidthPx, field + "." + nameof(ContentImageModel.WidthPx), nameof(ContentImageModel.WidthPx), pos, requiredMissing.Contains(nameof(ContentImageModel.WidthPx)));
            KiemKichThuoc(result, img.HeightPx, field + "." + nameof(ContentImageModel.HeightPx), nameof(ContentImageModel.HeightPx), pos, requiredMissing.Contains(nameof(ContentImageModel.HeightPx)));
        }

        // Prompt làn A (brand kit) không được chứa cụm loại bỏ thương hiệu. Làn B hợp lệ.
        if (string.Equals(lane, "A", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(img.PromptEn))
        {
            foreach (var phrase in LaneAForbiddenPhrases)
            {
                // Only the first occurrence of each phrase is located, so a phrase repeated in the
                // prompt yields one error. Different phrases each yield their own error, with an
                // 80-character excerpt around the hit.
                var hit = img.PromptEn.IndexOf(phrase, StringComparison.OrdinalIgnoreCase);
                if (hit < 0) continue;

                result.AddError(
                    Code,
                    "IMG_LANE_A_UNBRANDED",
                    field + "." + nameof(ContentImageModel.PromptEn),
                    $"Prompt làn A (brand kit) chứa cụm \"{phrase}\" — làn A phải giữ nhận diện thương hiệu; bỏ cụm này hoặc chuyển Lane = \"B\"",
                    pos,
                    excerpt: ContentStoreText.ExcerptAround(img.PromptEn, hit, phrase.Length, 80));
            }
        }

        // Ảnh đại diện AiPrompt / ManualCanva nên là khung E1 1200×800 (cảnh báo, không phải lỗi).
        if (img.Role is ContentImageRole.ThumbnailOg
            && img.Decision is ContentImageDecision.AiPrompt or ContentImageDecision.ManualCanva
            && (frameCode != "E1" || img.WidthPx != 1200 || img.HeightPx != 800))
        {
            result.AddWarning("IMG_THUMB_SPEC", field,
                $"Ảnh đại diện nên là khung E1 1200×800, hiện là {(frameCode.Length > 0 ? frameCode : "?")} {img.WidthPx?.ToString() ?? "?"}×{img.HeightPx?.ToString() ?? "?"}",
                pos);
        }

        // Only Inline AiPrompt rows on the listed page types warn; thumbnails are not affected.
        if (img.Role == ContentImageRole.Inline && img.Decision == ContentImageDecision.AiPrompt
            && RealPhotoPageTypes.Contains(pageType))
        {
            result.AddWarning("IMG_REAL_PHOTO_EXPECTED", field + "." + nameof(ContentImageModel.Decision), $"Bài {pageType} nên dùng ảnh chụp thật cho ảnh trong bài thay vì prompt AI", pos);
        }

        // Text trên ảnh thường là hotline in cứng — cảnh báo để người viết đối chiếu (không phải lỗi).
        if (img.TextOnImage is not null)
        {
            for (var ti = 0; ti < img.TextOnImage.Count; ti++)
            {
                var text = img.TextOnImage[ti]?.Text;
                if (string.IsNullOrEmpty(text)) continue;

                // Only the first phone match per text entry is reported. For example, "0912 345
                // 678" matches as 0 plus 9 digits, and "1900 1234" matches as 1900 plus 4 digits.
                // The lookarounds stop a match inside a longer digit run.
                var match = PhonePattern.Match(text);
                if (!match.Success) continue;

                result.AddWarning(
                    "IMG_TEXT_PHONE",
                    $"{field}.{nameof(ContentImageModel.TextOnImage)}[{ti}].Text",
                    $"Chữ trên ảnh chứa số điện thoại \"{match.Value}\" — số in vào ảnh không sửa được khi đổi hotline, nên để trong thân bài",
                    pos,
                    excerpt: ContentStoreText.ExcerptAround(text, match.Index, match.Length, 80));
            }
        }
    }

    /// <summary>
    /// Kích thước ảnh raster phải > 0 và chia hết cho 16. Thiếu kích thước chỉ báo nếu dòng chưa bị
    /// báo là thiếu trước đó (tránh báo hai mã cho một lỗi).
    /// </summary>
    /// <remarks>
    /// Chỉ raster <c>GptImage</c> và <c>NanoBanana</c> được gọi vào đây.
    /// </remarks>
    private static void KiemKichThuoc(
        ContentStoreValidationResult result,
        int? value,
        string field,
        string name,
        string pos,
        bool daBaoThieu)
    {
        if (value is null)
        {
            if (!daBaoThieu)
            {
                result.AddError(Code, "IMG_SIZE_NOT_16", field, $"Công cụ GPT Image / Nano Banana cần {name} — thiếu kích thước", pos);
            }
            return;
        }

        // Zero and negative values fail as well as non-multiples. For example, 1200 = 75×16 and
        // 800 = 50×16 pass, while 1000 leaves remainder 8 and is reported.
        if (value.Value <= 0 || value.Value % 16 != 0)
        {
            result.AddError(Code, "IMG_SIZE_NOT_16", field, $"{name} = {value.Value} phải > 0 và chia hết cho 16 (GPT Image / Nano Banana chỉ nhận bội số 16)", pos);
        }
    }

    private static void ValidateH2Coverage(
        ContentStoreValidationResult result,
        IReadOnlyList<ContentImageModel?> images,
        IReadOnlyList<string?>? h2Slugs)
    {
        // Blank slugs are dropped, and slugs differing only in case collapse into the first one
        // seen, so each H2 is warned about at most once.
        var normalized = (h2Slugs ?? new List<string?>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When no H2 slugs are given, coverage is skipped entirely, and IMG_H2_UNKNOWN is not
        // raised for any H2Key either.
        if (normalized.Count == 0) return;

        var h2Set = new HashSet<string>(normalized, StringComparer.OrdinalIgnoreCase);
        var referencedH2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < images.Count; i++)
        {
            var img = images[i];
            if (img is null) continue;

            // Only Inline rows with an H2Key count toward coverage, whatever their Decision, so an
            // Inline None row covers its H2. Keys are trimmed and matched case-insensitively.
            if (img.Role == ContentImageRole.Inline && !string.IsNullOrWhiteSpace(img.H2Key))
            {
                var key = img.H2Key!.Trim();
                if (h2Set.Contains(key)) referencedH2.Add(key);
                else result.AddWarning("IMG_H2_UNKNOWN", $"{nameof(ImageSpecInput.Images)}[{i}].{nameof(ContentImageModel.H2Key)}", $"H2Key '{key}' không khớp H2 nào trong thân bài", $"OrderNo {img.OrderNo}");
            }
        }

        foreach (var h2 in normalized)
        {
            if (!referencedH2.Contains(h2))
            {
                result.AddWarning("IMG_H2_NO_IMAGE", nameof(ImageSpecInput.Images), $"H2 '{h2}' chưa có dòng ảnh nào (kể cả None kèm lý do)", "h2:" + h2);
            }
        }
    }
}
