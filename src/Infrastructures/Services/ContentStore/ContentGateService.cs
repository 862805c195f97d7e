using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// QC Gate — gom text của một bài nháp rồi chạy ContentGateText trên từng phần.
///
/// Các phần được kiểm: Title, AltTitles[i], MetaDescription, Cta, BodyMarkdown,
/// Faq[i].Q, Faq[i].A, và Brief.* (các cột brief, coi là ghi chú nội bộ).
///
/// Finding GATE_06_META_DAI luôn là WARNING, không bao giờ chặn lưu.
/// </summary>
public class ContentGateService : IContentGateService
{
    /// <summary>
    /// Số issue tối đa báo cho mỗi (quy tắc, cột). Một bài có thể lặp cùng một lỗi
    /// hàng chục lần; không cap thì danh sách lỗi phình to và vô nghĩa với người đọc.
    /// </summary>
    public const int MaxIssuesPerRuleAndField = 20;

    /// <summary>
    /// Đuôi gắn vào Message của cảnh báo sinh ra từ cột nội bộ (Brief.*):
    /// dữ liệu không hiển thị ra trang, chỉ cảnh báo, không chặn lưu.
    /// </summary>
    public const string InternalFieldNote =
        " (ghi chú nội bộ, không lên website — chỉ cảnh báo, không chặn lưu)";

    /// <summary> Mã finding độ dài meta — luôn WARNING, không chặn lưu. </summary>
    public const string MetaTooLongRule = "GATE_06_META_DAI";

    /// <summary>
    /// Null input returns an empty result with no errors and no warnings. Texts are checked in
    /// collection order, and then the meta length check runs once on the unmasked meta.
    /// </summary>
    public ContentStoreValidationResult Check(ContentGateInput input)
    {
        ContentStoreValidationResult result = new ContentStoreValidationResult();

        if (input == null)
        {
            return result;
        }

        List<GateText> texts = CollectTexts(input);

        foreach (GateText gateText in texts)
        {
            // Masking runs after CollectTexts has applied NFC, so placeholders are found in the
            // normalized text. Their length is kept, so match positions stay valid.
            string scanned = input.MaskPlaceholders ? MaskPlaceholders(gateText.Text) : gateText.Text;

            // Each text is checked on its own, so the per-rule cap applies per entry. Two brief
            // entries with the same key each get their own MaxIssuesPerRuleAndField.
            ContentGateText.Check(gateText.Field, scanned, gateText.IsInternal, result);
        }

        CheckSoftLimits(input, result);

        return result;
    }

    /// <summary>
    /// Gom các phần cần kiểm, tất cả đã chuẩn hoá Unicode NFC. Phần null/rỗng bị bỏ qua.
    /// </summary>
    private static List<GateText> CollectTexts(ContentGateInput input)
    {
        List<GateText> result = new List<GateText>();

        Add(result, nameof(input.Title), input.Title);

        if (input.AltTitles != null)
        {
            for (int index = 0; index < input.AltTitles.Count; index += 1)
            {
                Add(result, $"{nameof(input.AltTitles)}[{index}]", input.AltTitles[index]);
            }
        }

        Add(result, nameof(input.MetaDescription), input.MetaDescription);
        Add(result, nameof(input.Cta), input.Cta);
        Add(result, nameof(input.BodyMarkdown), input.BodyMarkdown);

        if (input.Faq != null)
        {
            for (int index = 0; index < input.Faq.Count; index += 1)
            {
                ContentFaqModel faq = input.Faq[index];

                // A null FAQ item is skipped, but the index still advances, so a name like
                // Faq[2].Q still matches the list position.
                if (faq == null)
                {
                    continue;
                }

                Add(result, $"{nameof(input.Faq)}[{index}].{nameof(ContentFaqModel.Q)}", faq.Q);
                Add(result, $"{nameof(input.Faq)}[{index}].{nameof(ContentFaqModel.A)}", faq.A);
            }
        }

        if (input.BriefTexts != null)
        {
            // Các cột brief là ghi chú nội bộ: finding từ đây chỉ là cảnh báo.
            List<(string Key, string Value)> briefEntries = input.BriefTexts
                .Select(entry => (Key: entry.Key, Value: entry.Value))
                .ToList();
            // Brief entries keep their order. Duplicate keys are not merged and produce repeated
            // Brief.{key} field names.
            foreach ((string key, string value) in briefEntries)
            {
                Add(result, $"Brief.{key}", value, isInternal: true);
            }
        }

        return result;
    }

    private static void Add(List<GateText> list, string field, string text, bool isInternal = false)
    {
        // Only null and empty strings are dropped. Whitespace-only text is kept and still scanned.
        if (!string.IsNullOrEmpty(text))
        {
            // Chuẩn Unicode NFC để matcher khớp cả text dạng NFD.
            list.Add(new GateText(field, ContentGateText.NormalizeUnicode(text), isInternal));
        }
    }

    /// <summary>
    /// Thay mọi placeholder còn sót bằng khoảng trắng GIỮ NGUYÊN ĐỘ DÀI
    /// (xuống dòng vẫn là xuống dòng), chứ không xoá, để vị trí khớp và số dòng
    /// trong finding vẫn đúng với văn bản gốc.
    /// </summary>
    private static string MaskPlaceholders(string text)
    {
        return ContentLegacyPlaceholder.Pattern.Replace(text, match => Blank(match.Value));
    }

    private static string Blank(string s)
    {
        char[] chars = s.ToCharArray();

        for (int i = 0; i < chars.Length; i += 1)
        {
            // Keeping \n and \r leaves line numbers from ContentStoreText.LineNumberAt unchanged.
            // Every other character, tabs included, becomes a space, so a 40-char placeholder over
            // 3 lines stays 40 chars over 3 lines.
            if (chars[i] != '\n' && chars[i] != '\r')
            {
                chars[i] = ' ';
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Meta description dài hơn ContentGateRules.MetaDescriptionSoftMax chỉ sinh cảnh báo
    /// GATE_06_META_DAI, không chặn lưu. Chuẩn hoá NFC trước khi đếm (khớp CollectTexts).
    /// </summary>
    private static void CheckSoftLimits(ContentGateInput input, ContentStoreValidationResult result)
    {
        // Length counts UTF-16 units after NFC. An "ế" typed in NFD is 3 units but counts as 1
        // once composed. A null meta gives length 0 and no warning.
        string meta = ContentGateText.NormalizeUnicode(input.MetaDescription);
        int max = ContentGateRules.MetaDescriptionSoftMax;

        // The comparison is strict, so a meta of exactly 155 characters produces no warning.
        if (meta.Length > max)
        {
            result.AddWarning(
                MetaTooLongRule,
                nameof(input.MetaDescription),
                $"Meta description dài {meta.Length} ký tự (> {max})");
        }
    }

    private readonly record struct GateText(string Field, string Text, bool IsInternal);
}
