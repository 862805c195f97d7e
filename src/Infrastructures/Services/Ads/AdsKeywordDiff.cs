using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

/// <summary>
/// Từ khoá, một dòng trong bảng tính LADA. Đây là từ khoá nằm ở <em>một</em> cấp
/// — hoặc từ khoá phủ định của chiến dịch, hoặc từ khoá của nhóm quảng cáo.
/// Hai từ khoá "cùng từ khoá" khi trùng <see cref="IdentityKey"/>.
/// </summary>
public class AdsKeywordEntry
{
    /// <summary>
    /// Cấp nền tảng của từ khoá. Mặc định là cấp nhóm. Cấp chiến dịch chỉ nhận
    /// từ khoá phủ định.
    /// </summary>
    public AdsEntityLevel Level { get; set; } = AdsEntityLevel.AdGroup;

    /// <summary>Nội dung từ khoá.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Kiểu khớp. Nội dung từ khoá không được chứa dấu ngoặc vuông hay ngoặc kép.
    /// Mặc định là <see cref="AdsKeywordMatchType.Phrase"/>.
    /// </summary>
    public AdsKeywordMatchType MatchType { get; set; } = AdsKeywordMatchType.Phrase;

    /// <summary>Guid nội bộ của từ khoá.</summary>
    public Guid? LocalId { get; set; }

    /// <summary>ID của từ khoá trên nền tảng.</summary>
    public string? ExternalId { get; set; }

    /// <summary>
    /// <see langword="true"/> nếu là từ khoá <strong>phủ định</strong> — loại trừ
    /// truy vấn khỏi chạy.
    /// </summary>
    public bool IsNegative { get; set; }

    /// <summary>
    /// Giá thầu CPC. <see langword="null"/> = dùng giá thầu của nhóm quảng cáo chứa
    /// nó.
    /// </summary>
    public decimal? CpcBid { get; set; }

    /// <summary>
    /// Nội dung đã chuẩn hoá để so khớp: gộp khoảng trắng thừa, hạ chữ thường.
    /// Từ khoá đưa lên vẫn giữ nguyên chữ hoa/thường người dùng gõ.
    /// </summary>
    public string NormalizedText => string.Join(' ', (Text ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>Số từ của từ khoá, dùng cho giới hạn số từ mỗi từ khoá.</summary>
    public int WordCount => (Text ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Khoá nhận dạng: cấp + phủ định + kiểu khớp + nội dung đã hạ chữ.
    /// </summary>
    public string IdentityKey => $"{(int)Level}|{(IsNegative ? 1 : 0)}|{(int)MatchType}|{NormalizedText}";

    /// <summary>Nhãn hiển thị để ghép thông báo.</summary>
    public string Label => "“" + Text + "” (" + AdsKeywordDiff.DescribeMatchType(MatchType) + (IsNegative ? ", phủ định" : string.Empty) + ")";
}

/// <summary>Một thao tác đã tính xong, sẵn sàng trình cho người dùng duyệt.</summary>
public class AdsKeywordOperation
{
    /// <summary>Thêm, đổi giá thầu hay xoá.</summary>
    public AdsKeywordOperationKind Kind { get; set; }

    /// <summary>Nhãn hiển thị của loại thao tác.</summary>
    public string KindStr => Kind switch
    {
        AdsKeywordOperationKind.Create => "Thêm",
        AdsKeywordOperationKind.Update => "Đổi giá thầu",
        _ => "Xoá",
    };

    /// <summary>Guid nội bộ của từ khoá.</summary>
    public Guid? LocalId { get; set; }

    /// <summary>ID thực thể trên nền tảng.</summary>
    public string? ExternalId { get; set; }

    /// <summary>Từ khoá.</summary>
    public AdsKeywordEntry Keyword { get; set; } = new();

    /// <summary>Khoá nhận dạng, lặp lại từ <see cref="Keyword"/> để phía hiển thị không phải tách chuỗi.</summary>
    public string IdentityKey => Keyword.IdentityKey;

    /// <summary>Giá thầu trên nền tảng trước thay đổi.</summary>
    public decimal? PreviousCpcBid { get; set; }

    /// <summary>
    /// Giá thầu gửi đi: <see langword="null"/> để đi theo giá nhóm, có giá trị để
    /// đặt giá thầu riêng.
    /// </summary>
    public decimal? CpcBid { get; set; }

    /// <summary><see langword="true"/> khi có giá thầu riêng.</summary>
    public bool SetCpcBid => CpcBid.HasValue;

    /// <summary>Tên trường cần cập nhật.</summary>
    public List<string> FieldMaskPaths { get; set; } = new();

    /// <summary>Mô tả hiển thị cho người dùng duyệt.</summary>
    public string Description { get; set; } = string.Empty;
}

/// <summary>Kế hoạch thay đổi từ khoá, hoặc lỗi kiểm tra bảng tính.</summary>
public class AdsKeywordDiffResult
{
    /// <summary><see langword="true"/> khi không có lỗi kiểm tra.</summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>Tổng số thao tác.</summary>
    public int OperationCount => Creates.Count + Updates.Count + Removes.Count;

    /// <summary><see langword="true"/> khi có ít nhất một thao tác.</summary>
    public bool HasChanges => OperationCount > 0;

    /// <summary>Số từ khoá phủ định sẽ bị xoá.</summary>
    public int NegativeRemoveCount => Removes.Count(x => x.Keyword.IsNegative);

    /// <summary>Mọi thao tác: xoá, thêm rồi đổi giá thầu.</summary>
    public List<AdsKeywordOperation> AllOperations => Removes.Concat(Creates).Concat(Updates).ToList();

    /// <summary>Mô tả từng thao tác.</summary>
    public List<string> Descriptions => AllOperations.Select(x => x.Description).ToList();

    /// <summary>Dòng tóm tắt kế hoạch.</summary>
    public string Summary
    {
        get
        {
            // No changes means every sheet row matched a remote keyword with the same bid and
            // nothing remote was left over.
            if (!HasChanges)
            {
                return "Từ khoá trên nền tảng đã khớp với LADA, không có gì để đẩy lên.";
            }
            // The warning about removed negatives is appended only when at least one negative
            // keyword is in Removes.
            return $"Sẽ thêm {Creates.Count}, đổi giá thầu {Updates.Count}, xoá {Removes.Count} từ khoá."
                + (NegativeRemoveCount > 0
                    ? $" Trong đó xoá {NegativeRemoveCount} từ khoá phủ định — "
                      + "các truy vấn đang bị loại trừ sẽ được phép chạy lại và tiêu tiền."
                    : string.Empty);
        }
    }

    /// <summary>Lỗi kiểm tra bảng tính.</summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>Thao tác thêm.</summary>
    public List<AdsKeywordOperation> Creates { get; set; } = new();

    /// <summary>Thao tác đổi giá thầu.</summary>
    public List<AdsKeywordOperation> Updates { get; set; } = new();

    /// <summary>Thao tác xoá.</summary>
    public List<AdsKeywordOperation> Removes { get; set; } = new();

    /// <summary>Từ khoá đã khớp, không cần thay đổi.</summary>
    public List<AdsKeywordEntry> Unchanged { get; set; } = new();
}

/// <summary>
/// Tiền kiểm tra bảng tính từ khoá và so sánh với trạng thái trên nền tảng để
/// dựng kế hoạch thêm, đổi giá thầu và xoá.
/// </summary>
public static class AdsKeywordDiff
{
    /// <summary>Giới hạn độ dài một từ khoá, tính theo ký tự.</summary>
    public const int MaxTextLength = 80;

    /// <summary>Giới hạn số từ một từ khoá.</summary>
    public const int MaxWordCount = 10;

    /// <summary>Tên trường giá thầu dùng trong <see cref="AdsKeywordOperation.FieldMaskPaths"/>.</summary>
    public const string CpcBidFieldPath = "cpc_bid_micros";

    /// <summary>
    /// Both straight and curly double quotes are listed alongside the square brackets.
    /// </summary>
    private static readonly char[] MatchTypeMarkers = { '[', ']', '"', '“', '”' };

    /// <summary>Nhãn hiển thị của kiểu khớp.</summary>
    public static string DescribeMatchType(AdsKeywordMatchType matchType) => matchType switch
    {
        AdsKeywordMatchType.Exact => "Khớp chính xác",
        AdsKeywordMatchType.Phrase => "Khớp cụm từ",
        AdsKeywordMatchType.Broad => "Khớp rộng",
        _ => $"Kiểu khớp không xác định ({(int)matchType})",
    };

    /// <summary>
    /// Kiểm tra bảng tính từ khoá trước khi dựng kế hoạch; trả danh sách lỗi.
    /// </summary>
    public static List<string> Validate(IEnumerable<AdsKeywordEntry>? desired, int maxKeywords = 0)
    {
        var errors = new List<string>();
        var list = desired?.ToList() ?? new List<AdsKeywordEntry>();

        foreach (var k in list)
        {
            var text = (k.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(text))
            {
                errors.Add("Nội dung từ khoá không được để trống.");
                // A blank row skips the remaining checks. It still counts toward duplicates and
                // the keyword limit. Blank rows at the same level, flag and match type share one
                // identity key, so several of them also raise a duplicate error.
                continue;
            }
            // Length is measured after trimming the ends, but spaces inside the text still count.
            // For example, "a  b" is 4 characters even though it normalises to "a b".
            if (text.Length > MaxTextLength)
            {
                errors.Add($"{k.Label}: dài {text.Length} ký tự, vượt giới hạn {MaxTextLength} ký tự của nền tảng.");
            }
            // Word count splits on whitespace and drops empty pieces, so leading, trailing and
            // repeated spaces do not add words.
            if (k.WordCount > MaxWordCount)
            {
                errors.Add($"{k.Label}: có {k.WordCount} từ, vượt giới hạn {MaxWordCount} từ của nền tảng.");
            }
            // Curly quotes are rejected as well as straight ones, because pasted text often
            // carries them.
            if (text.IndexOfAny(MatchTypeMarkers) >= 0)
            {
                errors.Add($"{k.Label}: nội dung không được chứa dấu ngoặc [ ] hoặc \" — kiểu khớp đã " +
                    "chọn ở cột riêng, gõ thêm dấu ngoặc sẽ thành một phần của từ khoá.");
            }

            if (k.Level == AdsEntityLevel.Campaign && !k.IsNegative)
            {
                errors.Add($"{k.Label}: cấp chiến dịch chỉ nhận từ khoá phủ định. Từ khoá nhắm chọn " +
                    "phải đặt trong một nhóm quảng cáo cụ thể.");
            }
            // Rows at any level other than campaign or ad group are reported, but they still go
            // through the bid and duplicate checks.
            if (k.Level != AdsEntityLevel.Campaign && k.Level != AdsEntityLevel.AdGroup)
            {
                errors.Add($"{k.Label}: từ khoá chỉ tồn tại ở cấp chiến dịch hoặc cấp nhóm, " +
                    $"không có ở cấp {k.Level}.");
            }

            // Phủ định loại trừ truy vấn; nó không có giá thầu, nên cột giá thầu
            // trên dòng phủ định chỉ có thể là nhầm lẫn.
            if (k.IsNegative && k.CpcBid.HasValue)
            {
                errors.Add($"{k.Label}: từ khoá phủ định không có giá thầu — nó chỉ loại trừ truy vấn, không bao giờ chạy.");
            }
            // A negative row with a bid of 0 or less gets both this error and the one above.
            if (k.CpcBid.HasValue && k.CpcBid.Value <= 0)
            {
                errors.Add($"{k.Label}: giá thầu phải lớn hơn 0. Muốn dùng giá thầu của nhóm thì để " +
                    "trống, đừng đặt 0.");
            }
        }

        errors.AddRange(FindDuplicates(list));

        // A limit of 0 or less switches this check off. The count includes negatives and
        // campaign-level rows, not only targeted ad group keywords.
        if (maxKeywords > 0 && list.Count > maxKeywords)
        {
            errors.Add($"Có {list.Count} từ khoá, vượt giới hạn {maxKeywords} từ khoá " +
                "một nhóm của nền tảng.");
        }

        return errors;
    }

    private static List<string> FindDuplicates(List<AdsKeywordEntry> list)
    {
        var errors = new List<string>();
        // Ordinal comparison is enough because the key already holds lowercased,
        // whitespace-collapsed text. "Giày  Nam" and "giày nam" fall in the same group.
        foreach (var group in list.GroupBy(x => x.IdentityKey, StringComparer.Ordinal)
            .Where(g => g.Count() > 1))
        {
            var first = group.First();
            errors.Add($"{first.Label} bị khai {group.Count()} lần. Nền tảng không nhận hai từ khoá " +
                "giống nhau trong cùng một phạm vi (chữ hoa/thường được coi là như nhau).");
        }
        return errors;
    }

    /// <summary>
    /// Hiệu giữa hai phía. <paramref name="desired"/> là bảng tính LADA, còn
    /// <paramref name="remote"/> là trạng thái trên nền tảng. Từ khoá chưa có thì
    /// thêm, khác giá thầu thì đổi giá thầu, còn trên nền tảng mà bảng tính không
    /// nhắc tới thì xoá.
    /// </summary>
    public static AdsKeywordDiffResult Compare(
        IEnumerable<AdsKeywordEntry>? desired,
        IEnumerable<AdsKeywordEntry>? remote)
    {
        var result = new AdsKeywordDiffResult();
        // A null or empty sheet is not an error here. Every remote keyword then becomes a remove,
        // so passing nothing plans a full wipe of the scope.
        var desiredList = desired?.ToList() ?? new List<AdsKeywordEntry>();
        // A null remote list turns every sheet row into a create.
        var remoteList = remote?.ToList() ?? new List<AdsKeywordEntry>();

        // The key covers level, negative flag, match type and text. Changing only the match type
        // or the negative flag therefore gives a remove plus a create, never an update.
        var remoteByIdentity = new Dictionary<string, AdsKeywordEntry>(StringComparer.Ordinal);
        foreach (var src in remoteList)
        {
            // When the platform holds two keywords with the same identity key, only the first one
            // goes into the lookup. Later copies are left out on purpose so the removal pass below
            // deletes them.
            remoteByIdentity.TryAdd(src.IdentityKey, src);
        }

        var consumed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ad in desiredList)
        {
            // Compare does not reject duplicate sheet rows. Two identical new rows would give two
            // creates, so callers should go through Build, whose validation refuses duplicates.
            if (!remoteByIdentity.TryGetValue(ad.IdentityKey, out var existing))
            {
                // A create carries no ExternalId and no field mask, since the platform has not
                // assigned one yet.
                result.Creates.Add(BuildCreate(ad));
                continue;
            }
            // Marking the key consumed before comparing bids protects both unchanged and updated
            // keywords from the removal pass.
            consumed.Add(ad.IdentityKey);

            // This uses nullable decimal equality. Null against null counts as unchanged, and null
            // against a value is an update back to the ad group bid. 1.0 and 1.00 compare equal,
            // so scale alone never triggers an update.
            var unchanged = ad.CpcBid == existing.CpcBid;
            if (unchanged)
            {
                result.Unchanged.Add(ad);
                continue;
            }
            // The bid and LocalId come from the sheet row, while the ExternalId comes from the
            // matched remote keyword.
            result.Updates.Add(BuildUpdate(ad, existing));
        }

        // Phần còn lại trên nền tảng, mà bảng tính không còn nhắc tới, thì bị xoá.
        foreach (var stale in remoteList)
        {
            // An entry is skipped only if it is the exact instance kept in the lookup and some
            // sheet row matched it. Any duplicate remote copy fails the ReferenceEquals check and
            // is queued for removal.
            if (consumed.Contains(stale.IdentityKey)
                && remoteByIdentity.TryGetValue(stale.IdentityKey, out var kept)
                && ReferenceEquals(kept, stale))
            {
                continue;
            }
            // A remove takes its ExternalId from the remote entry and sets no bid or field mask.
            result.Removes.Add(BuildRemove(stale));
        }

        return result;
    }

    /// <summary>
    /// Tiền kiểm tra rồi mới diff. Trả
    /// <see cref="AdsKeywordDiffResult.Errors"/> ngay khi bảng tính chưa
    /// hợp lệ.
    /// </summary>
    public static AdsKeywordDiffResult Build(
        IEnumerable<AdsKeywordEntry>? desired,
        IEnumerable<AdsKeywordEntry>? remote,
        int maxKeywords = 0)
    {
        // The sheet is enumerated twice, once here and once in Compare, so it should be a
        // materialised collection.
        var errors = Validate(desired, maxKeywords);
        if (errors.Count > 0)
        {
            // When any row is invalid, no plan is built at all, and Creates, Updates and Removes
            // stay empty.
            return new AdsKeywordDiffResult { Errors = errors };
        }

        return Compare(desired, remote);
    }

    private static AdsKeywordOperation BuildCreate(AdsKeywordEntry entry)
    {
        return new AdsKeywordOperation
        {
            Kind = AdsKeywordOperationKind.Create,
            LocalId = entry.LocalId,
            Keyword = entry,
            CpcBid = entry.CpcBid,
            Description = (entry.IsNegative ? "Thêm từ khoá phủ định " : "Thêm từ khoá ")
                + entry.Label + DescribeScope(entry) + DescribeBid(entry.CpcBid),
        };
    }

    private static AdsKeywordOperation BuildUpdate(AdsKeywordEntry entry, AdsKeywordEntry existing)
    {
        return new AdsKeywordOperation
        {
            Kind = AdsKeywordOperationKind.Update,
            LocalId = entry.LocalId,
            ExternalId = existing.ExternalId,
            Keyword = entry,
            CpcBid = entry.CpcBid,
            PreviousCpcBid = existing.CpcBid,
            FieldMaskPaths = new List<string> { CpcBidFieldPath },
            Description = $"Đổi giá thầu {entry.Label}: {FormatBid(existing.CpcBid)} → {FormatBid(entry.CpcBid)}"
                + (entry.CpcBid.HasValue ? string.Empty : " (bỏ giá thầu riêng, quay về giá thầu nhóm)"),
        };
    }

    private static AdsKeywordOperation BuildRemove(AdsKeywordEntry entry)
    {
        return new AdsKeywordOperation
        {
            Kind = AdsKeywordOperationKind.Remove,
            LocalId = entry.LocalId,
            ExternalId = entry.ExternalId,
            Keyword = entry,
            Description = entry.IsNegative
                ? "Xoá từ khoá phủ định " + entry.Label + DescribeScope(entry)
                  + " — các truy vấn đang bị loại trừ sẽ được phép chạy lại và tiêu tiền"
                : "Xoá từ khoá " + entry.Label + DescribeScope(entry),
        };
    }

    private static string DescribeBid(decimal? cpcBid)
    {
        return cpcBid.HasValue ? ", giá thầu " + FormatBid(cpcBid) : string.Empty;
    }

    private static string FormatBid(decimal? cpcBid)
    {
        // Formatting follows the current culture and shows at most four decimals without trailing
        // zeros. For example, 1234.50 shows as "1,234.5" under an English culture.
        return cpcBid.HasValue ? cpcBid.Value.ToString("#,##0.####") : "theo nhóm";
    }

    /// <summary>Ghi chú rằng từ khoá nằm ở cấp chiến dịch và sẽ áp cho mọi nhóm bên trong.</summary>
    private static string DescribeScope(AdsKeywordEntry entry)
    {
        // Only campaign-level rows get the scope note, and ad group rows describe themselves
        // without it.
        return entry.Level == AdsEntityLevel.Campaign
            ? " (cấp chiến dịch — áp cho mọi nhóm bên trong)"
            : string.Empty;
    }
}
