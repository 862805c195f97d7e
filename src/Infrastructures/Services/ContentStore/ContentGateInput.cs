using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// Các phần text cần kiểm cho một bài nháp. Mọi mục là tùy chọn —
/// Check bỏ qua mục null.
///
/// MaskPlaceholders — mặc định true: placeholder còn sót được thay bằng khoảng
/// trắng cùng độ dài trước khi kiểm.
/// </summary>
public class ContentGateInput
{
    /// <summary>
    /// When false, leftover placeholders are scanned as ordinary text and can trigger rules.
    /// </summary>
    public bool MaskPlaceholders
    {
        get;
        set;
    } = true;

    public string Title
    {
        get;
        set;
    }

    public IReadOnlyList<string> AltTitles
    {
        get;
        set;
    }

    public string MetaDescription
    {
        get;
        set;
    }

    public string Cta
    {
        get;
        set;
    }

    public string BodyMarkdown
    {
        get;
        set;
    }

    /// <summary>
    /// Null items in this list are skipped, and empty Q or A values are not scanned.
    /// </summary>
    public IReadOnlyList<ContentFaqModel> Faq
    {
        get;
        set;
    }

    /// <summary>
    /// Key là tên cột brief, Value là text của cột đó. Được kiểm như ghi chú nội bộ.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> BriefTexts
    {
        // This is a list of pairs, not a dictionary, so order is kept and the same key may appear
        // more than once.
        get;
        set;
    }
}
