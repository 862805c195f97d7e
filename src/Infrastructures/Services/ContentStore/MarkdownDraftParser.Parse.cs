/*
 * Reads a Markdown draft into a ContentArticleModel plus a validation report, and records problems
 * as errors or warnings in that report instead of throwing. Parse normalizes the text, finds the
 * closing checklist line, and splits the lines before it into the four lettered sections by
 * heading. Each section's line Range then goes to its own parser, and all of them write into one
 * shared MarkdownDraftParseResult. Most parsers rely on ReadLabeledBlock, which maps "label:
 * value" lines and table rows to canonical keys through alias tables and keeps lines without a
 * label as orphans. Once every section is read, Parse fills the derived fields and compares the
 * declared counts with the parsed ones.
 */
using System.Text;
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// Đọc file draft .md theo khuôn W2 (dòng 1 và các phần (a) brief, (b) bài nháp, (c) bộ ảnh,
/// (d) tự chấm) thành <see cref="ContentArticleModel"/>.
///
/// <para>Tên heading và nhãn được nhận diện bằng từ khóa tiếng Việt không dấu, nhiều biến thể.
/// Nhãn lạ và dòng không thuộc nhãn nào không bị bỏ im lặng: chúng đi vào Brief.Extra /
/// Footer.Notes hoặc thành cảnh báo. Thiếu trường chỉ sinh lỗi hoặc cảnh báo trong kết quả kiểm tra.</para>
///
/// <para>Khối (d) được đọc đúng như file ghi; tổng chỉ được cộng từ các mục khi file không ghi tổng.</para>
/// </summary>
public class MarkdownDraftParser : IMarkdownDraftParser
{
    /// <summary>Mã lỗi chung cho file nhập sai khuôn; lỗi cụ thể phân biệt bằng mã phụ MD_*.</summary>
    private const string Code = "VALIDATION_ERROR";

    /// <summary>
    /// Upper bound for generated slugs. BuildSlug cuts at this length and then trims dashes again,
    /// so a cut slug can end up shorter than 200.
    /// </summary>
    private const int SlugMaxLength = 200;

    private readonly IMarkdownRenderer _renderer;

    public MarkdownDraftParser(IMarkdownRenderer renderer)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
    }

    /// <inheritdoc />
    public MarkdownDraftParseResult Parse(string fileName, string content,
        MarkdownDraftParseOptions options = null)
    {
        // ParseBrief stores a slug label from the brief in this options object, and the slug step
        // below reads it back from there. A caller's own instance still holds that value after
        // Parse returns.
        options ??= new MarkdownDraftParseOptions();
        // A null file name is stored as empty, so FileName in the result is never null.
        var result = new MarkdownDraftParseResult { FileName = fileName ?? string.Empty };
        var v = result.Validation;

        // Blank content returns straight away with MD_FILE_EMPTY as its only entry. No section or
        // header errors are added in that case.
        if (string.IsNullOrWhiteSpace(content))
        {
            v.AddError(Code, "MD_FILE_EMPTY", "File", "File rỗng, không có gì để đọc");
            return result;
        }

        // FormC turns decomposed accented letters into single code points, so they match the
        // precomposed letters written in patterns such as ImageBlockStart and ImageCount. All
        // three line-ending styles become "\n" before the split, so "x\r\ny\rz" gives the three
        // lines x, y and z.
        var lines = content.Normalize(NormalizationForm.FormC)
            .Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n');

        // The checklist line must be found before the sections are split. Headings at or after it
        // are ignored, and it becomes the exclusive end of the last section.
        var checklistLine = FindChecklistLine(lines);
        var sections = SplitSections(lines, checklistLine);

        // ParseHeader runs first because it only looks at lines above the earliest section
        // heading. ParseBrief must run before the slug is built below, because it can set
        // options.SlugOverride.
        ParseHeader(result, lines, sections);
        // A missing section is passed in as a null range. ParseBrief and ParseSelfScore return
        // quietly on null, while ParseDraft and ParseImages add their own errors, which then sit
        // alongside the MD_SECTION_MISSING error from the loop below.
        ParseBrief(result, lines, sections.TryGetValue(DraftSection.Brief, out var brief) ? brief : null, options);
        ParseDraft(result, lines, sections.TryGetValue(DraftSection.Draft, out var draftSection) ? draftSection : null);
        ParseImages(result, lines, sections.TryGetValue(DraftSection.Images, out var images) ? images : null);
        ParseSelfScore(result, lines, sections.TryGetValue(DraftSection.SelfScore, out var score) ? score : null);
        ParseChecklist(result, lines, checklistLine);

        // Every lettered section absent from the split adds one MD_SECTION_MISSING error that
        // names its expected level-1 heading.
        foreach (var (section, label) in new[]
        {
            (DraftSection.Brief, "(a) BRIEF"),
            (DraftSection.Draft, "(b) BÀI NHÁP"),
            (DraftSection.Images, "(c) BỘ ẢNH"),
            (DraftSection.SelfScore, "(d) TỰ CHẤM"),
        })
        {
            if (!sections.ContainsKey(section))
            {
                v.AddError(Code, "MD_SECTION_MISSING", "File",
                    "Thiếu phần \"" + label + "\" (tiêu đề cấp 1 \"# " + label + "\")");
            }
        }

        result.Article.TopicCode = result.Header.TopicCode;
        result.Article.DraftedBy = options.DraftedBy;
        // A slug from the caller or from the brief wins. Otherwise the slug comes from the title,
        // and an empty title gives an empty slug.
        result.Article.Slug = options.SlugOverride ?? BuildSlug(result.Article.Title);
        // Counting runs last because it reads the body, meta description, FAQ, brief and footer,
        // all filled by the section parsers above.
        result.ParsedPlaceholderCount = CountPlaceholders(result.Article);

        // The comparison counts every parsed image block, including blocks that end with the None
        // decision.
        if (result.Header.DeclaredImageCount.HasValue
            && result.Header.DeclaredImageCount.Value != result.Article.Images.Count)
        {
            v.AddWarning("MD_IMAGE_COUNT_MISMATCH", "Images",
                "Dòng 1 khai " + result.Header.DeclaredImageCount.Value + " ảnh nhưng phần (c) đọc được " +
                result.Article.Images.Count + " khối");
        }

        // A difference of one is tolerated. Declared 5 against parsed 6 gives no warning, while 5
        // against 7 warns. The check only runs when ParseChecklist produced a number.
        if (result.DeclaredPlaceholderCount.HasValue
            && Math.Abs(result.DeclaredPlaceholderCount.Value - result.ParsedPlaceholderCount) > 1)
        {
            v.AddWarning("MD_PLACEHOLDER_COUNT_MISMATCH", "File",
                "Dòng \"Danh sách ô cần điền\" ghi " + result.DeclaredPlaceholderCount.Value +
                " ô nhưng đọc được " + result.ParsedPlaceholderCount + " ô (lệch > 1)");
        }

        return result;
    }

    #region Chia phần

    /// <summary>Heading cấp 1 ("# ...") là tiêu đề phần. Heading cấp 2 (##) chỉ được xem là
    /// tiêu đề phần khi chứa "(a)"…"(d)"; các heading khác không mở phần mới.</summary>
    private static Dictionary<DraftSection, Range> SplitSections(string[] lines, int checklistLine)
    {
        // Without a checklist line the body runs to the end of the file.
        var bodyEnd = checklistLine >= 0 ? checklistLine : lines.Length;
        var headings = new List<(DraftSection Section, int Line)>();
        for (var i = 0; i < bodyEnd; i++)
        {
            var match = MarkdownDraftText.Heading.Match(lines[i]);
            // The heading level is the length of the first captured group. Anything other than
            // level 1 or 2, including a line that is not a heading, is skipped.
            var level = match.Success ? match.Groups[1].Value.Length : 0;
            if (level != 1 && level != 2)
            {
                continue;
            }
            // Matching below uses the Key form of the heading text, so the section letters and
            // names are compared in that normalized form.
            var text = MarkdownDraftText.Key(match.Groups[2].Value);
            var isSectionTitle = text.Contains("(a)")
                || text.Contains("(b)")
                || text.Contains("(c)")
                || text.Contains("(d)");
            // Level-2 headings count only when they carry "(a)" to "(d)". Level-1 headings carry
            // on and can still match by name.
            if (level == 2 && !isSectionTitle)
            {
                continue;
            }
            DraftSection? section = null;
            // Names only count when the heading carries no section letter.
            var named = !isSectionTitle && !Regex.IsMatch(text, @"^[a-d]\)");
            // The checks run in order, so a heading that contains both "(a)" and "(b)" maps to
            // Brief. The SelfScore test accepts "tu cham" even next to a letter, but only after
            // the three earlier tests have failed.
            if (text.Contains("(a)") || text.StartsWith("a)") || (named && text.Contains("brief")))
            {
                section = DraftSection.Brief;
            }
            else if (text.Contains("(b)") || text.StartsWith("b)") || (named && text.Contains("bai nhap")))
            {
                section = DraftSection.Draft;
            }
            else if (text.Contains("(c)") || text.StartsWith("c)") || (named && text.Contains("bo anh")))
            {
                section = DraftSection.Images;
            }
            else if (text.Contains("(d)") || text.StartsWith("d)") || text.Contains("tu cham"))
            {
                section = DraftSection.SelfScore;
            }
            // Unrecognised headings are not recorded, so they do not end the current section and
            // their lines stay inside it.
            if (section.HasValue)
            {
                headings.Add((section.Value, i));
            }
        }

        var result = new Dictionary<DraftSection, Range>();
        for (var i = 0; i < headings.Count; i++)
        {
            // Each range ends at the next recognised heading, even one for the same section again,
            // and the last range ends at bodyEnd.
            var end = i + 1 < headings.Count ? headings[i + 1].Line : bodyEnd;
            if (!result.ContainsKey(headings[i].Section))
            {
                // Start is the line after the heading and End is exclusive. HeadingLine is kept so
                // ParseHeader can find the earliest heading.
                result[headings[i].Section] = new Range { HeadingLine = headings[i].Line, Start = headings[i].Line + 1, End = end };
            }
        }
        return result;
    }

    /// <summary>Dòng chốt cuối file: "Danh sách ô cần điền" hoặc các biến thể "Đếm ô…", "Tổng ô…".</summary>
    private static int FindChecklistLine(string[] lines)
    {
        // The first matching line anywhere in the file wins, even one inside a section. Everything
        // from that line on is then excluded from the sections.
        for (var i = 0; i < lines.Length; i++)
        {
            // Markers are stripped before the prefix test, so a bold or bulleted checklist line
            // still matches.
            var text = MarkdownDraftText.Key(MarkdownDraftText.StripMarkers(lines[i]));
            if (text.StartsWith("danh sach o can dien")
                || text.StartsWith("dem o cho dien")
                || text.StartsWith("dem o can dien")
                || text.StartsWith("tong o can dien")
                || text.StartsWith("tong o cho dien"))
            {
                return i;
            }
        }
        // -1 means there is no checklist line. SplitSections then reads to the end of the file,
        // and ParseChecklist warns.
        return -1;
    }

    #endregion

    #region Dòng 1 của File 1

    private static void ParseHeader(MarkdownDraftParseResult result, string[] lines,
        Dictionary<DraftSection, Range> sections)
    {
        var v = result.Validation;
        // The header is searched for only above the earliest section heading, or in the whole file
        // when no section was found.
        var limit = sections.Count > 0 ? sections.Values.Min(r => r.HeadingLine) : lines.Length;

        var headerLine = -1;
        for (var i = 0; i < limit; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }
            headerLine = i;
            break;
        }
        // Without a header line the method stops after one error. The topic, category and
        // page-type errors below are therefore not added, and PageType stays unset.
        if (headerLine < 0)
        {
            v.AddError(Code, "MD_HEADER_MISSING", "File",
                "Không tìm thấy dòng 1 (mã đề · nhánh L2 · loại trang · ngày · số ảnh · trạng thái)");
            return;
        }

        var header = result.Header;
        header.RawLine = MarkdownDraftText.StripMarkers(lines[headerLine]);
        // Line numbers in messages are 1-based, while headerLine is a 0-based index.
        var line = "dòng " + (headerLine + 1);
        // The line is split on middle dots, pipes and bullets, and empty pieces are dropped. For
        // example, "W2-01 · A2 · Blog huong dan · 5 ảnh" gives four parts.
        var parts = header.RawLine
            .Split(new[] { '·', '|', '•' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToList();
        foreach (var part in parts)
        {
            // A labelled part with a non-empty value tries the label branches first. An unknown
            // label, or a topic label whose value fails IsValid, falls through to the unlabelled
            // checks below with the whole part text.
            if (MarkdownDraftText.TrySplitLabel(part, out var label, out _, out var value) && value.Length > 0)
            {
                var key = MarkdownDraftText.Key(label);
                if (key.StartsWith("trang thai"))
                {
                    header.StatusText = value;
                    continue;
                }
                if (key.StartsWith("ma de"))
                {
                    // Only the first whitespace-separated token is used, uppercased, so "w2-01
                    // (blog)" is tested as "W2-01".
                    var topic = (value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty).ToUpperInvariant();
                    if (ContentTopicCode.IsValid(topic))
                    {
                        header.TopicCode = topic;
                        continue;
                    }
                }
                if (key.StartsWith("cap 2") || key.StartsWith("nhanh"))
                {
                    var code = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
                    // The category must be one letter A to F followed by one digit. "a2" is stored
                    // as "A2", and any other value is skipped without falling through.
                    if (!CategoryL2Pattern.IsMatch(code.ToUpperInvariant()))
                    {
                        continue;
                    }
                    header.CategoryL2 = code.ToUpperInvariant();
                    continue;
                }
                if (key.StartsWith("loai trang"))
                {
                    header.PageTypeText = value;
                    continue;
                }
                if (key.StartsWith("ngay"))
                {
                    // A date label whose value does not parse is still consumed, so no warning is
                    // raised and the date stays unset.
                    if (TryParseDate(value, out var date))
                    {
                        header.DraftDate = date;
                    }
                    continue;
                }
                if (key.StartsWith("bo anh")
                    || key.StartsWith("so anh"))
                {
                    // The first run of up to three digits anywhere in the value becomes the
                    // declared count, so "6 khối" gives 6.
                    var m = FirstIntPattern.Match(value);
                    if (m.Success)
                    {
                        header.DeclaredImageCount = int.Parse(m.Groups[1].Value);
                    }
                    continue;
                }
            }

            // Unlabelled parts are tried in a fixed order: topic, category, date, image count,
            // page type. Each only fills an empty slot, so the first fitting part wins.
            var token = part.ToUpperInvariant();
            if (header.TopicCode.Length == 0 && ContentTopicCode.IsValid(token))
            {
                header.TopicCode = token;
                continue;
            }
            if (header.CategoryL2.Length == 0 && CategoryL2Pattern.IsMatch(token))
            {
                header.CategoryL2 = token;
                continue;
            }
            // TryParseDate is anchored, so a part with extra words around a date is not taken as a
            // date.
            if (!header.DraftDate.HasValue && TryParseDate(part, out var loose))
            {
                header.DraftDate = loose;
                continue;
            }
            if (!header.DeclaredImageCount.HasValue)
            {
                // ImageCount requires the number at the very start, as in "5 ảnh".
                var m = ImageCount.Match(part);
                if (m.Success)
                {
                    header.DeclaredImageCount = int.Parse(m.Groups[1].Value);
                    continue;
                }
            }
            // Any leftover part fills the page type if it is still empty. A stray part placed
            // before the real page type would be taken instead.
            if (header.PageTypeText.Length == 0)
            {
                header.PageTypeText = part;
            }
        }

        // Missing fields become errors that quote the stripped line and its 1-based number.
        if (header.TopicCode.Length == 0)
        {
            v.AddError(Code, "MD_TOPIC_CODE_MISSING", "TopicCode",
                "Dòng 1 không có mã đề dạng W2-01: \"" + header.RawLine + "\"", line);
        }
        if (header.CategoryL2.Length == 0)
        {
            v.AddError(Code, "MD_CATEGORY_L2_MISSING", "CategoryL2",
                "Dòng 1 không có nhánh L2 dạng A2: \"" + header.RawLine + "\"", line);
        }
        if (header.PageTypeText.Length == 0)
        {
            v.AddError(Code, "MD_PAGE_TYPE_MISSING", "PageType",
                "Dòng 1 không có tên loại trang: \"" + header.RawLine + "\"", line);
        }
        else if (TryResolvePageType(header.PageTypeText, out var type))
        {
            header.PageType = type;
        }
        else
        {
            v.AddError(Code, "MD_PAGE_TYPE_UNKNOWN", "PageType",
                "Không tra được loại trang \"" + header.PageTypeText + "\" trong 16 loại đã biết",
                line);
        }
    }

    private static bool TryParseDate(string text, out DateTime date)
    {
        date = default;
        // The year-month-day form is tried first, then day/month/year with "/" or "." separators.
        // Both patterns are anchored to the whole string.
        var iso = IsoDate.Match(text);
        if (iso.Success)
        {
            return TryBuildDate(int.Parse(iso.Groups[1].Value), int.Parse(iso.Groups[2].Value),
                int.Parse(iso.Groups[3].Value), out date);
        }
        var vi = ViDate.Match(text);
        // ViDate captures day, month and year in that order, so the groups are passed in reverse
        // to fit TryBuildDate's year, month, day parameters.
        return vi.Success && TryBuildDate(int.Parse(vi.Groups[3].Value), int.Parse(vi.Groups[2].Value),
            int.Parse(vi.Groups[1].Value), out date);
    }

    private static bool TryBuildDate(int year, int month, int day, out DateTime date)
    {
        date = default;
        // The month is checked first because DaysInMonth throws for a month outside 1 to 12. Day
        // 31 in month 2 then fails the day test and returns false.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return false;
        }
        date = new DateTime(year, month, day);
        return true;
    }

    #endregion

    #region (a) Brief

    private static void ParseBrief(MarkdownDraftParseResult result, string[] lines, Range range,
        MarkdownDraftParseOptions options)
    {
        var article = result.Article;
        // A fresh brief is attached even when section (a) is missing, so later steps such as
        // CountPlaceholders always find a Brief object.
        var brief = new ContentArticleBriefModel();
        article.Brief = brief;
        if (range == null)
        {
            return;
        }

        // The whole section is read as a labelled block, with BriefLabels mapping aliases to
        // canonical keys.
        var block = ReadLabeledBlock(lines, range.Start, range.End, BriefLabels);
        WarnOrphans(block, result.Validation, "Brief");

        foreach (var entry in block.Entries)
        {
            // entry.Key is the canonical key from BriefLabels, or empty for an unknown label at
            // the start of the block, which lands in default.
            switch (entry.Key)
            {
                case "audience":
                    brief.Audience = entry.Value;
                    break;
                case "pillar":
                    // The first path, URL or topic code found in the value is used. When none is
                    // found, the first token of the value is used instead.
                    brief.PillarLink = ExtractLinks(entry.Value).FirstOrDefault() ?? FirstToken(entry.Value);
                    break;
                case "lateral":
                {
                    var links = ExtractLinks(entry.Value);
                    // When the value holds no recognisable link, it is split on list separators
                    // instead.
                    brief.LateralLinks = links.Count > 0 ? links : SplitList(entry.Value);
                    break;
                }
                case "data":
                    brief.DataNeeded = SplitList(entry.Value);
                    break;
                case "notes":
                    brief.EditorialNotes = entry.Value;
                    break;
                case "primary":
                    article.PrimaryKeyword = entry.Value;
                    break;
                case "secondary":
                    article.SecondaryKeywords = SplitList(entry.Value);
                    break;
                case "cta":
                    article.Cta = entry.Value;
                    break;
                case "slug":
                    // A slug from the caller takes precedence. The brief's value is turned into
                    // its Key form with spaces replaced by dashes.
                    if (options.SlugOverride == null)
                    {
                        options.SlugOverride = MarkdownDraftText.Key(entry.Value).Replace(' ', '-');
                    }
                    break;
                case "branch_name":
                    // Branch creates the branch model on first use, so Brief.Branch stays null
                    // unless one of the four branch labels appears.
                    Branch(brief).Name = entry.Value;
                    break;
                case "branch_address":
                    Branch(brief).Address = entry.Value;
                    break;
                case "branch_phone":
                    Branch(brief).Phone = entry.Value;
                    break;
                case "branch_hours":
                    Branch(brief).OpeningHours = entry.Value;
                    break;
                case "consent":
                    // Only yes-like keys give true. Any other value, including an empty one, gives
                    // false.
                    brief.SubjectConsent = IsYes(entry.Value);
                    break;
                case "intent":
                    // Thử phần trước dấu phân tách đầu tiên, rồi mới thử nguyên giá trị.
                    var intentHead = Regex.Split(entry.Value, @"\s*[—–(/,;:]|\s+-\s+")[0];
                    if (SearchIntents.TryGetValue(MarkdownDraftText.Key(intentHead), out var intent)
                        || SearchIntents.TryGetValue(MarkdownDraftText.Key(entry.Value), out intent))
                    {
                        article.SearchIntent = intent;
                    }
                    else
                    {
                        result.Validation.AddWarning("MD_SEARCH_INTENT_UNKNOWN", "SearchIntent",
                            "Không tra được ý định tìm kiếm \"" + entry.Value + "\"", "dòng " + entry.LineNo);
                    }
                    break;
                // Header fields repeated in the brief, and the schema label, are consumed here so
                // they do not raise unknown-label warnings.
                case "header_echo":
                    break;
                default:
                    // Nhãn lạ: giữ nguyên giá trị trong Brief.Extra.
                    brief.Extra ??= new Dictionary<string, JToken>();
                    // Extra is keyed by the label as written, so a repeated unknown label
                    // overwrites the earlier value.
                    brief.Extra[entry.Label] = JToken.FromObject(entry.Value);
                    result.Validation.AddWarning("MD_BRIEF_LABEL_UNKNOWN", "Brief",
                        "Nhãn brief \"" + entry.Label + "\" không thuộc bảng đã biết — giữ nguyên trong Brief.Extra",
                        "dòng " + entry.LineNo);
                    break;
            }
        }

        // An intent label that could not be resolved leaves SearchIntent empty. That file gets
        // both MD_SEARCH_INTENT_UNKNOWN and this warning.
        if (!article.SearchIntent.HasValue)
        {
            result.Validation.AddWarning("MD_SEARCH_INTENT_MISSING", "SearchIntent",
                "Brief không ghi ý định tìm kiếm");
        }
    }

    private static ContentBranchModel Branch(ContentArticleBriefModel brief) => brief.Branch ??= new ContentBranchModel();

    #endregion

    #region (b) Bài nháp

    private static void ParseDraft(MarkdownDraftParseResult result, string[] lines, Range range)
    {
        var v = result.Validation;
        var article = result.Article;
        // The footer is created before the range check, so Article.Footer is non-null even when
        // section (b) is missing.
        article.Footer = new ContentArticleFooterModel();
        if (range == null)
        {
            v.AddError(Code, "MD_BODY_EMPTY", "BodyMarkdown", "Không có phần (b) nên không có thân bài");
            return;
        }

        // Các dòng nhãn đầu phần (b) kết thúc ở heading đầu tiên của bài.
        var boundary = range.End;
        // The first heading of any level ends the label lines. A section with no heading is read
        // entirely as labels, which leaves the body empty and leads to MD_BODY_EMPTY below.
        for (var i = range.Start; i < range.End; i++)
        {
            if (MarkdownDraftText.Heading.IsMatch(lines[i]))
            {
                boundary = i;
                break;
            }
        }

        var block = ReadLabeledBlock(lines, range.Start, boundary, DraftLabels);
        WarnOrphans(block, v, "BodyMarkdown");

        foreach (var entry in block.Entries)
        {
            switch (entry.Key)
            {
                case "title":
                    // Only the first line of a multi-line value is kept for the title, the
                    // alternate titles and the meta description.
                    article.Title = FirstLine(entry.Value);
                    break;
                case "alt1":
                    // alt1 and alt2 go to fixed indexes 0 and 1, whatever order they appear in.
                    SetAlt(article, 0, FirstLine(entry.Value));
                    break;
                case "alt2":
                    SetAlt(article, 1, FirstLine(entry.Value));
                    break;
                case "alts":
                    // A list of alternate titles fills indexes from 0 upward, overwriting any alt1
                    // or alt2 that came before it in the file.
                    var alts = SplitList(entry.Value);
                    for (var i = 0; i < alts.Count; i++)
                    {
                        SetAlt(article, i, alts[i]);
                    }
                    break;
                case "meta":
                    article.MetaDescription = FirstLine(entry.Value);
                    break;
                // A slug label in section (b) is consumed but ignored. Only the brief's slug or
                // the caller's override reaches Article.Slug.
                case "slug":
                    break;
                default:
                    v.AddWarning("MD_DRAFT_LABEL_UNKNOWN", "BodyMarkdown",
                        "Dòng \"" + entry.Label + "\" ở đầu phần (b) không thuộc bảng nhãn đã biết — bỏ qua",
                        "dòng " + entry.LineNo);
                    break;
            }
        }

        // The body is read from the first heading to the end of the section, with the label lines
        // before it left out.
        SplitBodyFaqFooter(result, lines, boundary, range.End);

        if (string.IsNullOrWhiteSpace(article.Title))
        {
            v.AddError(Code, "MD_TITLE_MISSING", "Title",
                "Phần (b) không có dòng \"Tiêu đề:\"", "dòng " + (range.Start + 1));
        }
        if (string.IsNullOrWhiteSpace(article.MetaDescription))
        {
            v.AddError(Code, "MD_META_MISSING", "MetaDescription",
                "Phần (b) không có dòng \"Meta description:\"", "dòng " + (range.Start + 1));
        }
        if (string.IsNullOrWhiteSpace(article.BodyMarkdown))
        {
            v.AddError(Code, "MD_BODY_EMPTY", "BodyMarkdown",
                "Phần (b) không có nội dung sau các dòng tiêu đề", "dòng " + (range.Start + 1));
        }
        // Only non-blank alternate titles count. If only alt2 is set, the list is ["", x], the
        // count is 1, and the warning fires.
        if (article.AltTitles.Count(a => !string.IsNullOrWhiteSpace(a)) != 2)
        {
            v.AddWarning("MD_ALT_TITLES_COUNT", "AltTitles",
                "Đọc được " + article.AltTitles.Count(a => !string.IsNullOrWhiteSpace(a)) + " tiêu đề thay thế, đặc tả cần đúng 2");
        }
    }

    private static void SetAlt(ContentArticleModel article, int index, string value)
    {
        // The list is padded with empty strings so that any index can be written. Setting index 1
        // on an empty list gives ["", value].
        while (article.AltTitles.Count <= index)
        {
            article.AltTitles.Add(string.Empty);
        }
        article.AltTitles[index] = value;
    }

    private static void SplitBodyFaqFooter(MarkdownDraftParseResult result, string[] lines, int start, int end)
    {
        // Heading cấp 1–2 chia thân bài, FAQ và chân trang; tiền tố cấp trong tiêu đề
        // (HeadingLevelPrefix) quyết định số dấu # khi heading được giữ lại trong thân bài.
        var body = new StringBuilder();
        var faqLines = new List<(int LineNo, string Text)>();
        var footerLines = new List<(int LineNo, string Text)>();
        // Mode 0 collects body lines, 1 collects FAQ lines and 2 collects footer lines. The mode
        // only changes at level 1 or 2 headings.
        var section = 0;
        for (var i = start; i < end; i++)
        {
            var raw = lines[i];
            var heading = MarkdownDraftText.Heading.Match(raw);
            // Headings of level 3 and deeper do not switch mode. They pass through as raw lines
            // into whatever part is current.
            if (heading.Success && heading.Groups[1].Value.Length <= 2)
            {
                var title = heading.Groups[2].Value.Trim();
                var depth = heading.Groups[1].Value.Length;
                var inner = MarkdownDraftText.HeadingLevelPrefix.Match(title);
                // When the title carries a prefix matched by HeadingLevelPrefix, its number
                // replaces the count of # characters and the prefix is removed from the title.
                if (inner.Success)
                {
                    depth = int.Parse(inner.Groups[1].Value);
                    title = inner.Groups[2].Value.Trim();
                }
                var key = MarkdownDraftText.Key(title);
                // FAQ starts at a title whose Key form is exactly "faq" or contains "cau hoi
                // thuong gap".
                if (key.Contains("cau hoi thuong gap")
                    || key == "faq")
                {
                    section = 1;
                }
                else if (key.Contains("chan trang"))
                {
                    section = 2;
                }
                else
                {
                    section = 0;
                    // Only body headings are written out, rebuilt as "#" repeated depth times
                    // followed by the title. FAQ and footer titles are dropped, and any later body
                    // heading switches back to the body.
                    body.Append('#', depth).Append(' ').Append(title).Append('\n');
                }
                continue;
            }
            switch (section)
            {
                case 0:
                    body.Append(raw).Append('\n');
                    break;
                case 1:
                    // FAQ and footer lines keep their 1-based line numbers. ParseFooter passes
                    // them on to ReadLabeledBlock.
                    faqLines.Add((i + 1, raw));
                    break;
                default:
                    footerLines.Add((i + 1, raw));
                    break;
            }
        }

        // Only leading and trailing newlines are trimmed, so indentation at the start of the first
        // body line is kept.
        result.Article.BodyMarkdown = body.ToString().Trim('\n');
        result.Article.Faq = ParseFaq(faqLines);
        ParseFooter(result, footerLines);
    }

    private static List<ContentFaqModel> ParseFaq(List<(int LineNo, string Text)> lines)
    {
        var faq = new List<ContentFaqModel>();
        var answer = new StringBuilder();

        void Flush()
        {
            // Flush does nothing before the first question, and text before the first question is
            // never collected.
            if (faq.Count == 0)
            {
                return;
            }
            // The answer parts were joined with spaces, and CollapseWhitespace evens out the
            // spacing between them.
            faq[^1].A = ContentStoreText.CollapseWhitespace(answer.ToString());
            answer.Clear();
        }

        foreach (var (_, raw) in lines)
        {
            // Any heading left here, which is level 3 or deeper, starts a new question with an
            // empty answer.
            var heading = MarkdownDraftText.Heading.Match(raw);
            if (heading.Success)
            {
                Flush();
                faq.Add(new ContentFaqModel { Q = heading.Groups[2].Value.Trim(), A = string.Empty });
                continue;
            }
            // A line led by bold text is an inline question. "- **Price?** From two days" gives Q
            // "Price?" and starts the answer with "From two days". A trailing colon inside the
            // bold text is removed from Q.
            var inline = Regex.Match(raw, @"^\s*[-*+]?\s*\*\*(?<q>[^*]+?)\*\*\s*(?<a>.*)$");
            if (inline.Success)
            {
                Flush();
                faq.Add(new ContentFaqModel { Q = inline.Groups["q"].Value.Trim().TrimEnd(':'), A = string.Empty });
                answer.Append(inline.Groups["a"].Value.Trim()).Append(' ');
                continue;
            }
            // A non-blank line after a question adds to that question's answer.
            if (faq.Count > 0 && !string.IsNullOrWhiteSpace(raw))
            {
                answer.Append(raw.Trim()).Append(' ');
            }
        }
        Flush();
        return faq;
    }

    private static void ParseFooter(MarkdownDraftParseResult result, List<(int LineNo, string Text)> lines)
    {
        // ParseDraft has already set the footer. The ??= only matters if this method is reached
        // without that.
        var footer = result.Article.Footer ??= new ContentArticleFooterModel();
        if (lines.Count == 0)
        {
            return;
        }

        // This overload keeps the source line numbers, so entries still carry their file line
        // numbers.
        var block = ReadLabeledBlock(lines, FooterLabels);
        foreach (var entry in block.Entries)
        {
            switch (entry.Key)
            {
                case "internal":
                    footer.InternalLinks.AddRange(SplitList(entry.Value));
                    break;
                case "schema":
                    footer.SchemaSuggestion.AddRange(SplitList(entry.Value));
                    break;
                case "author":
                    footer.AuthorPlaceholder = entry.Value;
                    break;
                case "checker":
                    footer.CheckerPlaceholder = entry.Value;
                    break;
                // An unknown label at the top of the footer is kept in Notes as "label: value".
                default:
                    (footer.Notes ??= new List<string>()).Add(entry.Label + ": " + entry.Value);
                    break;
            }
        }

        // Footer orphans are sorted here and raise no MD_ORPHAN_LINE warning, unlike orphans in
        // the brief, draft and image blocks.
        foreach (var (_, raw) in block.Orphans)
        {
            var text = MarkdownDraftText.StripMarkers(raw);
            if (text.Length == 0)
            {
                continue;
            }
            // Lines asking for an author profile fill AuthorPlaceholder first, then
            // CheckerPlaceholder, and any further ones go to Notes.
            if (MarkdownDraftText.Key(text).Contains("can ho so tac gia"))
            {
                if (string.IsNullOrWhiteSpace(footer.AuthorPlaceholder))
                {
                    footer.AuthorPlaceholder = text;
                }
                else if (string.IsNullOrWhiteSpace(footer.CheckerPlaceholder))
                {
                    footer.CheckerPlaceholder = text;
                }
                else
                {
                    (footer.Notes ??= new List<string>()).Add(text);
                }
                continue;
            }
            // A line starting with "/" or "http" counts as an internal link. Every other leftover
            // line goes to Notes.
            if (text.StartsWith("/", StringComparison.Ordinal) || text.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                footer.InternalLinks.Add(text);
                continue;
            }
            (footer.Notes ??= new List<string>()).Add(text);
        }
    }

    #endregion

    #region (c) Bộ ảnh

    private static void ParseImages(MarkdownDraftParseResult result, string[] lines, Range range)
    {
        var v = result.Validation;
        if (range == null)
        {
            v.AddError(Code, "MD_IMAGES_MISSING", "Images", "Không có phần (c) nên không có bộ ảnh");
            return;
        }

        // Khối bắt đầu bằng "Ảnh <số>" đứng đầu dòng; số có thể có hai chữ số.
        var blocks = new List<(int Start, int End, int OrderNo, string RestOfHeader, int HeaderLineNo)>();
        for (var i = range.Start; i < range.End; i++)
        {
            var raw = MarkdownDraftText.StripMarkers(lines[i]);
            // Markers are stripped before matching, so a bold line such as "**Ảnh 2 — map**" still
            // opens block 2 with rest "map".
            var match = ImageBlockStart.Match(raw);
            if (!match.Success)
            {
                continue;
            }
            // Each new header closes the previous block at its own index. The last block keeps
            // range.End.
            if (blocks.Count > 0)
            {
                var prev = blocks[^1];
                blocks[^1] = (prev.Start, i, prev.OrderNo, prev.RestOfHeader, prev.HeaderLineNo);
            }
            // Start is the 0-based index of the line after the header, and HeaderLineNo is the
            // header's 1-based number. The two are the same integer.
            blocks.Add((i + 1, range.End, int.Parse(match.Groups[1].Value), match.Groups[2].Value.Trim(), i + 1));
        }

        if (blocks.Count == 0)
        {
            v.AddError(Code, "MD_IMAGES_EMPTY", "Images",
                "Phần (c) không có khối nào dạng \"**Ảnh 1 — …**\"", "dòng " + (range.Start + 1));
            return;
        }
        // Only when the lowest number is 0 are all numbers shifted, so blocks 0, 1, 2 become 1, 2,
        // 3.
        if (blocks.Min(b => b.OrderNo) == 0)
        {
            // Đánh số từ 0: dịch lên để thứ tự bắt đầu từ 1.
            blocks = blocks.Select(b => (b.Start, b.End, b.OrderNo + 1, b.RestOfHeader, b.HeaderLineNo)).ToList();
        }

        // Làn và khổ web ghi trước khối ảnh đầu tiên là mặc định cho các khối cần sinh ảnh.
        string defaultLane = null;
        (int Width, int Height)? defaultSize = null;
        // blocks[0].Start - 1 is the first header's index, so only lines above the first block are
        // scanned. The first lane and the first size found are kept.
        for (var i = range.Start; i < blocks[0].Start - 1 && i < range.End; i++)
        {
            var text = lines[i];
            // The lane is matched on the raw line, so "LÀN A" or "lan b" gives "A" or "B".
            var lane = Regex.Match(text, @"\bL[ÀA]N\s*([AB])\b", RegexOptions.IgnoreCase);
            if (lane.Success && defaultLane == null)
            {
                defaultLane = lane.Groups[1].Value.ToUpperInvariant();
            }
            // The size needs "khổ web" or "khổ ảnh web" followed by a 3- or 4-digit width ×
            // height, so "Khổ web 1200×675" gives (1200, 675).
            var size = Regex.Match(MarkdownDraftText.StripMarkers(lines[i]),
                @"kh[ổo]\s*(?:[aả]nh\s*)?web\s*(\d{3,4})\s*[×x]\s*(\d{3,4})", RegexOptions.IgnoreCase);
            if (size.Success && !defaultSize.HasValue)
            {
                defaultSize = (int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value));
            }
        }

        // Blocks are parsed in file order with the defaults found above, and each image is
        // appended to Article.Images.
        foreach (var block in blocks)
        {
            result.Article.Images.Add(ParseImageBlock(result, lines, block.Start, block.End,
                block.OrderNo, block.RestOfHeader, block.HeaderLineNo, defaultLane, defaultSize));
        }

        // At least one block exists at this point, so Images[0] is valid.
        if (result.Article.Images.All(i => i.Role != ContentImageRole.Thumbnail))
        {
            result.Article.Images[0].Role = ContentImageRole.Thumbnail;
            v.AddWarning("MD_IMAGE_THUMBNAIL_GUESSED", "Images[0].Role",
                "Không khối ảnh nào ghi rõ là ảnh đại diện/OG — lấy khối đầu tiên làm ảnh đại diện");
        }
    }

    /// <summary>Viết hoa chữ đầu, giữ nguyên ký tự thứ hai và viết thường phần còn lại
    /// (ví dụ "e2A" thành "E2a").</summary>
    private static string NormalizeFrameCode(string raw)
    {
        // Trailing punctuation is removed before the case is adjusted. An input shorter than two
        // characters is only uppercased.
        var letters = (raw ?? string.Empty).Trim().TrimEnd('.', ',', ';', ':');
        if (letters.Length < 2)
        {
            return letters.ToUpperInvariant();
        }
        var first = char.ToUpperInvariant(letters[0]);
        return first + letters.Substring(1, 1) + letters.Substring(2).ToLowerInvariant();
    }

    /// <summary>Đọc một khối ảnh. Nhãn tiếng Việt không dấu; nhãn lạ thành cảnh báo.
    /// "Không ảnh" trong tiêu đề khối hoặc đầu một dòng thì không giữ prompt.</summary>
    private static ContentImageModel ParseImageBlock(MarkdownDraftParseResult result, string[] lines,
        int start, int end, int orderNo, string headerRest, int headerLineNo, string defaultLane = null,
        (int Width, int Height)? defaultSize = null)
    {
        var v = result.Validation;
        // The first role comes from the header text, and a later role label can override it.
        var image = new ContentImageModel { OrderNo = orderNo, Role = IsThumbnailText(headerRest) ? ContentImageRole.Thumbnail : ContentImageRole.Content };

        // The raw block text starts with the header's rest and then all body lines. DecideImage
        // and ExtractNoneReason both read it.
        var rawBlock = new StringBuilder(headerRest).Append('\n');
        for (var i = start; i < end; i++)
        {
            rawBlock.Append(lines[i]).Append('\n');
        }
        // The whole block, including the prompt, is turned into one Key form so DecideImage can
        // search it for keywords.
        var blockKey = MarkdownDraftText.Key(rawBlock.ToString());

        var block = ReadLabeledBlock(lines, start, end, ImageLabels);
        // Warnings use a zero-based image index derived from the order number.
        WarnOrphans(block, v, $"Images[{orderNo - 1}]");

        foreach (var entry in block.Entries)
        {
            switch (entry.Key)
            {
                case "frame":
                    // Mã khuôn: chữ A–E, số 1–6, chữ phụ a–d tùy chọn, đứng riêng.
                    var frame = Regex.Match(MarkdownDraftText.StripMarkers(entry.Value),
                        @"(?<![A-Za-z0-9])([A-Ea-e][1-6][a-dA-D]?)(?![A-Za-z0-9])");
                    // A frame value without a code resets FrameCode to null, even if an earlier
                    // frame line had set one.
                    image.FrameCode = frame.Success ? NormalizeFrameCode(frame.Groups[1].Value) : null;
                    ApplySize(image, entry.Value);
                    break;
                case "lane":
                    // The lane is the first token uppercased. No A or B check is made here.
                    image.Lane = FirstToken(entry.Value).ToUpperInvariant();
                    break;
                case "h2":
                    image.H2Key = FirstToken(entry.Value);
                    break;
                case "alt":
                    image.CaptionAlt = entry.Value;
                    break;
                case "brief":
                    image.BriefVi = entry.Value;
                    break;
                case "prompt":
                    image.PromptEn = entry.Value;
                    break;
                case "text":
                    image.TextOnImage = ParseTextOnImage(entry.Value);
                    break;
                case "donot":
                    image.DoNotExtra = entry.Value;
                    break;
                case "style":
                    image.StyleBaseVersion = FirstToken(entry.Value);
                    break;
                case "reason":
                    image.NoneReason = entry.Value;
                    break;
                case "size":
                    ApplySize(image, entry.Value);
                    break;
                case "role":
                    image.Role = IsThumbnailText(entry.Value) ? ContentImageRole.Thumbnail : ContentImageRole.Content;
                    break;
                case "tool":
                    ApplyTool(image, entry.Value);
                    break;
                case "position":
                    // Vị trí đặt ảnh không lưu riêng.
                    break;
                case "decision":
                    // Quyết định được suy ra từ nội dung khối (DecideImage), không lấy từ dòng này.
                    break;
                default:
                    result.Validation.AddWarning("MD_IMAGE_LABEL_UNKNOWN", $"Images[{orderNo - 1}]",
                        $"Nhãn \"{entry.Label}\" trong khối ảnh {orderNo} không thuộc bảng đã biết — bỏ qua",
                        "dòng " + entry.LineNo);
                    break;
            }

            // Paren holds the label's bracketed text and any words that followed a known label. A
            // tool, a size or a lane can be declared there, as in "Prompt (làn B, 1024x1024): …".
            // Each only fills a value that is still empty.
            if (entry.Paren.Length > 0)
            {
                ApplyTool(image, entry.Paren);
                ApplySize(image, entry.Paren);
                var laneInParen = Regex.Match(entry.Paren, @"l[àa]n\s*([AB])", RegexOptions.IgnoreCase);
                if (laneInParen.Success && string.IsNullOrEmpty(image.Lane))
                {
                    image.Lane = laneInParen.Groups[1].Value.ToUpperInvariant();
                }
            }
        }

        // "Không ảnh" anywhere in the header rest, or at the start of any stripped block line,
        // declares the image as None.
        var declaredNone = MarkdownDraftText.Key(headerRest).Contains("khong anh")
            || Enumerable.Range(start, Math.Max(0, end - start)).Any(i =>
                MarkdownDraftText.Key(MarkdownDraftText.StripMarkers(lines[i])).StartsWith("khong anh"));
        image.Decision = DecideImage(image, blockKey, declaredNone);

        // For generated images the lane is looked for in the prompt, then taken from the section
        // default. The default size is applied only when no width was read.
        if (image.Decision == ContentImageDecision.Generate)
        {
            if (string.IsNullOrEmpty(image.Lane) && !string.IsNullOrEmpty(image.PromptEn))
            {
                var lane = Regex.Match(image.PromptEn, @"\bl[àa]n\s*([AB])\b", RegexOptions.IgnoreCase);
                if (lane.Success)
                {
                    image.Lane = lane.Groups[1].Value.ToUpperInvariant();
                }
            }
            if (string.IsNullOrEmpty(image.Lane) && defaultLane != null)
            {
                image.Lane = defaultLane;
            }
            if (!image.WidthPx.HasValue && defaultSize.HasValue)
            {
                image.WidthPx = defaultSize.Value.Width;
                image.HeightPx = defaultSize.Value.Height;
            }
        }
        // When there is no reason label, the reason is searched for in the raw block. A warning is
        // raised only if that search finds nothing as well.
        if (image.Decision == ContentImageDecision.None && string.IsNullOrWhiteSpace(image.NoneReason))
        {
            image.NoneReason = ExtractNoneReason(rawBlock.ToString());
            if (string.IsNullOrWhiteSpace(image.NoneReason))
            {
                v.AddWarning("MD_IMAGE_NONE_REASON_MISSING", $"Images[{orderNo - 1}].NoneReason",
                    $"Khối ảnh {orderNo} ghi \"không ảnh\" nhưng không nêu lý do", "dòng " + headerLineNo);
            }
        }
        // The tool gets a default only for Generate and only when none was read. Overlay and
        // Original always replace any tool that was read, and None clears both the tool and the
        // prompt.
        if (image.Decision == ContentImageDecision.Generate && !image.Tool.HasValue)
        {
            image.Tool = ContentImageTool.Gptimage2;
        }
        if (image.Decision == ContentImageDecision.Overlay)
        {
            image.Tool = ContentImageTool.Canva;
        }
        if (image.Decision == ContentImageDecision.Original)
        {
            image.Tool = ContentImageTool.Camera;
        }
        if (image.Decision is ContentImageDecision.Overlay or ContentImageDecision.Original)
        {
            image.PromptEn = null;
        }
        if (image.Decision == ContentImageDecision.None)
        {
            image.PromptEn = null;
            image.Tool = null;
        }
        // Thumbnails are exempt. Only content images must name the H2 they belong to.
        if (image.Role == ContentImageRole.Content && string.IsNullOrWhiteSpace(image.H2Key))
        {
            v.AddWarning("MD_IMAGE_H2_MISSING", $"Images[{orderNo - 1}].H2Key",
                $"Khối ảnh {orderNo} là ảnh trong bài nhưng không ghi H2 nào", "dòng " + headerLineNo);
        }

        return image;
    }

    /// <summary>Ảnh đại diện khi có "dai dien", "thumbnail", "open graph" hoặc "og" đứng riêng.</summary>
    private static bool IsThumbnailText(string text)
    {
        // Blank text is never a thumbnail.
        var key = MarkdownDraftText.Key(text);
        if (key.Length == 0)
        {
            return false;
        }
        if (key.Contains("dai dien") || key.Contains("thumbnail") || key.Contains("open graph"))
        {
            return true;
        }
        // "og" must stand alone. "anh og" matches, while "blog" does not because a letter comes
        // before "og".
        return Regex.IsMatch(key, @"(?<![a-z0-9])og(?![a-z0-9])");
    }

    /// <summary>"Không ảnh" thì không sinh ảnh; "dùng tay"/Canva là ảnh chèn chữ; chụp thật/ảnh thật
    /// là ảnh gốc; có prompt thì sinh ảnh; khuôn E2a–E2d/E3 hoặc chỉ có chữ trên ảnh là ảnh chèn chữ.</summary>
    private static ContentImageDecision DecideImage(ContentImageModel image, string blockKey, bool noneDeclared)
    {
        // The order of the tests sets precedence: declared none, then manual/overlay keywords,
        // then real-photo keywords, then prompt, then frame code, then text only. A block that
        // mentions "canva" anywhere, even inside its prompt, becomes Overlay.
        if (noneDeclared)
        {
            return ContentImageDecision.None;
        }
        if (blockKey.Contains("dung tay", StringComparison.Ordinal) || blockKey.Contains("canva", StringComparison.Ordinal))
        {
            return ContentImageDecision.Overlay;
        }
        if (blockKey.Contains("chup that", StringComparison.Ordinal) || blockKey.Contains("anh that", StringComparison.Ordinal) || blockKey.Contains("[[can anh", StringComparison.Ordinal))
        {
            return ContentImageDecision.Original;
        }
        // The word "prompt" anywhere in the block is enough for Generate, even with an empty
        // prompt value.
        if (blockKey.Contains("prompt", StringComparison.Ordinal) || !string.IsNullOrWhiteSpace(image.PromptEn))
        {
            return ContentImageDecision.Generate;
        }
        // Only exact codes E2a to E2d or E3 count, so "E2" on its own does not.
        if (!string.IsNullOrEmpty(image.FrameCode) && Regex.IsMatch(image.FrameCode, @"^E(?:2[a-d]|3)$"))
        {
            return ContentImageDecision.Overlay;
        }
        // Text on the image with no brief counts as an overlay. A block with a brief and no prompt
        // falls through to None.
        if (image.TextOnImage != null && image.TextOnImage.Count > 0
            && string.IsNullOrWhiteSpace(image.BriefVi))
        {
            return ContentImageDecision.Overlay;
        }
        return ContentImageDecision.None;
    }

    private static string ExtractNoneReason(string blockText)
    {
        // Lines are stripped of markers and blank ones are dropped, so "the next line" below means
        // the next non-empty line.
        var lines = blockText.Split('\n').Select(MarkdownDraftText.StripMarkers).Where(l => l.Length > 0).ToList();
        for (var i = 0; i < lines.Count; i++)
        {
            // The reason is the text after "không ảnh" and an optional dash or colon. It must be
            // longer than three characters, so a bare "Không ảnh:" falls to the next-line rule.
            var m = Regex.Match(lines[i], @"kh[oô]ng\s*[aả]nh\b\s*(?:[—–\-:]\s*)?(.+)$", RegexOptions.IgnoreCase);
            if (m.Success && m.Groups[1].Value.Trim().Length > 3)
            {
                return m.Groups[1].Value.Trim(' ', '—', '–', '-', ':', '*');
            }
            // The first line is the header's rest, so a header reading "Không ảnh" takes the
            // block's first non-empty line as its reason.
            if (MarkdownDraftText.Key(lines[i]).Contains("khong anh") && i + 1 < lines.Count)
            {
                // Lý do nằm ở dòng kế.
                return lines[i + 1];
            }
        }
        return null;
    }

    private static void ApplyTool(ContentImageModel image, string text)
    {
        // The first tool found wins. Later labels and parentheses cannot replace it.
        if (image.Tool.HasValue || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // Tool keys contain no spaces and are searched for as substrings of the TightKey form of
        // the text.
        var key = MarkdownDraftText.TightKey(text);
        foreach (var kv in ImageTools)
        {
            if (key.Contains(kv.Key, StringComparison.Ordinal))
            {
                image.Tool = kv.Value;
                break;
            }
        }
    }

    private static void ApplySize(ContentImageModel image, string text)
    {
        // The first size found wins, and width and height are always set together.
        if (image.WidthPx.HasValue || string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // Kích thước dạng 1024×1024 / 1024x1024.
        var size = MarkdownDraftText.Size.Match(text);
        if (!size.Success)
        {
            return;
        }
        image.WidthPx = int.Parse(size.Groups[1].Value);
        image.HeightPx = int.Parse(size.Groups[2].Value);
    }

    private static List<ContentTextOnImageModel> ParseTextOnImage(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var key = MarkdownDraftText.Key(value);
        // Values that mean "none" give null rather than an empty list.
        if (key == "khong" || key == "none" || key == "khong co" || key == "null")
        {
            return null;
        }
        var results = new List<ContentTextOnImageModel>();
        foreach (var raw in value.Split('\n'))
        {
            var line = MarkdownDraftText.StripMarkers(raw);
            if (line.Length == 0)
            {
                continue;
            }
            // Each non-blank line is one item. `Top: "Fast delivery" (≤ 20 chars)` gives Zone
            // "Top", Text "Fast delivery" and MaxChars 20. A line that does not match is kept
            // whole as Text.
            var match = TextOnImageLine.Match(line);
            var item = new ContentTextOnImageModel
            {
                Zone = match.Success && match.Groups["zone"].Success ? match.Groups["zone"].Value.Trim() : null,
                Text = match.Success ? match.Groups["text"].Value.Trim() : line,
                MaxChars = match.Success && match.Groups["max"].Success ? int.Parse(match.Groups["max"].Value) : (int?)null,
            };
            if (!string.IsNullOrWhiteSpace(item.Text))
            {
                results.Add(item);
            }
        }
        // An empty result becomes null, so DecideImage's text-only test sees no text.
        return results.Count > 0 ? results : null;
    }

    #endregion

    #region (d) Tự chấm

    /// <summary>Đọc bảng điểm, cổng chặn, tổng, kết luận và danh sách việc cho người duyệt của phần (d).</summary>
    private static void ParseSelfScore(MarkdownDraftParseResult result, string[] lines, Range range)
    {
        var v = result.Validation;
        var score = new ContentSelfScoreModel();
        // SelfScore is attached even without section (d), so callers always find an object.
        result.Article.SelfScore = score;
        if (range == null)
        {
            return;
        }

        var todosStart = -1;
        // Column positions from a table header row apply to every later row in the section,
        // including rows of a second table.
        var cols = new ScoreColumns();
        for (var i = range.Start; i < range.End; i++)
        {
            var raw = lines[i];
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var text = MarkdownDraftText.StripMarkers(raw);
            var key = MarkdownDraftText.Key(text);

            if (todosStart < 0 && text.Length < 80
                && ((key.Contains("nguoi duyet")
                    && (key.Contains("sua") || key.Contains("lam")))
                    || key.Contains("reviewer todo")))
            {
                todosStart = i + 1;
                continue;
            }

            // A line starting with a pipe is treated as a table row and never as a label.
            if (raw.TrimStart().StartsWith("|", StringComparison.Ordinal))
            {
                ReadScoreRow(score, raw, cols);
                continue;
            }

            if (MarkdownDraftText.TrySplitLabel(raw, out var label, out _, out var rest))
            {
                var labelKey = MarkdownDraftText.Key(label);
                if (labelKey.Contains("cong chan") || labelKey.Contains("gate"))
                {
                    // GatePassed is null when ParseGateResult cannot decide. GateNotes keeps the
                    // full text either way.
                    score.GatePassed = ParseGateResult(rest);
                    score.GateNotes = rest;
                }
                else if (labelKey.StartsWith("tong"))
                {
                    // A labelled total and a table total row both set Total, and whichever comes
                    // later in the file wins.
                    score.Total = MarkdownDraftText.FirstInt(rest);
                }
                else if (labelKey.Contains("ket luan") || labelKey.Contains("verdict"))
                {
                    score.Verdict = ParseVerdict(rest);
                    score.VerdictNote = rest;
                    if (!score.Verdict.HasValue)
                    {
                        v.AddWarning("MD_VERDICT_UNKNOWN", "SelfScore.Verdict",
                            "Không tra được kết luận \"" + rest + "\"", "dòng " + (i + 1));
                    }
                }
            }
        }

        if (todosStart >= 0)
        {
            // Every bullet or numbered line from the to-do heading to the end of the section is
            // taken. Other non-blank lines are skipped.
            for (var i = todosStart; i < range.End; i++)
            {
                var raw = lines[i];
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                if (Regex.IsMatch(raw, @"^\s*(?:[-*+]|\d{1,2}[.)])\s+"))
                {
                    score.ReviewerTodos.Add(MarkdownDraftText.StripMarkers(raw));
                }
            }
        }

        // The sum is used only when the file gave no total, and sections without a score count as
        // 0. Scores 18, 20 and 15 give a total of 53.
        score.Total ??= score.Sections.Values.Sum(s => s.Score ?? 0);
        if (!score.GatePassed.HasValue)
        {
            v.AddWarning("MD_GATE_PASSED_MISSING", "SelfScore.GatePassed", "Phần (d) không ghi kết quả cổng chặn");
        }
        // A complete table fills all six ScoreSections keys. Rows that map to the same key
        // overwrite each other and count once.
        if (score.Sections.Count != ScoreSections.Length)
        {
            v.AddWarning("MD_SCORE_SECTIONS_INCOMPLETE", "SelfScore.Sections",
                "Bảng điểm đọc được " + score.Sections.Count + "/" + ScoreSections.Length + " mục");
        }
        if (score.ReviewerTodos.Count != 3)
        {
            v.AddWarning("MD_REVIEWER_TODOS_COUNT", "SelfScore.ReviewerTodos",
                "Đọc được " + score.ReviewerTodos.Count + " việc cho người duyệt, đặc tả cần đúng " + 3);
        }
    }

    /// <summary>
    /// Column indexes of the score and maximum, found in a table header row. Both stay null until
    /// such a row is seen.
    /// </summary>
    private sealed class ScoreColumns
    {
        public int? Score;
        public int? Max;
    }

    private static void ReadScoreRow(ContentSelfScoreModel score, string raw, ScoreColumns cols)
    {
        // Outer pipes are trimmed before splitting, so "| A | 5 |" gives the cells "A" and "5".
        var cells = raw.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToList();
        if (cells.Count < 2)
        {
            return;
        }
        // Separator rows made only of dashes, colons and spaces are skipped.
        if (cells.All(c => c.Length == 0 || c.All(ch => ch is '-' or ':' || ch is ' ')))
        {
            return;
        }

        var label = MarkdownDraftText.StripMarkers(cells[0]);
        var labelKey = MarkdownDraftText.Key(label);
        if (labelKey.Length == 0)
        {
            return;
        }

        // Cell reads the first integer in the cell at the given index, or null when the index is
        // unknown or past the row's end.
        int? Cell(int? index) => index.HasValue && index.Value < cells.Count
            ? MarkdownDraftText.FirstInt(MarkdownDraftText.StripMarkers(cells[index.Value])) : (int?)null;

        // A header row only records column positions. For "| Muc | Toi da | Cham | Ghi chu |", Max
        // is 1 and Score is 2.
        if (labelKey == "muc" || labelKey == "hang muc" || labelKey == "tieu chi" || labelKey == "phan")
        {
            for (var i = 1; i < cells.Count; i++)
            {
                var head = MarkdownDraftText.Key(MarkdownDraftText.StripMarkers(cells[i]));
                if (head.StartsWith("toi da") || head == "max")
                {
                    cols.Max = i;
                }
                else if (head.StartsWith("cham") || head.StartsWith("diem")
                    || head == "score")
                {
                    cols.Score = i;
                }
            }
            return;
        }

        if (labelKey.StartsWith("tong"))
        {
            // The score column is read first. If it gives nothing, the first number in any cell
            // after the label is used.
            score.Total = Cell(cols.Score) ?? cells.Skip(1).Select(c => MarkdownDraftText.FirstInt(MarkdownDraftText.StripMarkers(c))).FirstOrDefault(n => n.HasValue);
            // The last cell of the total row may hold the verdict. It is used only when no verdict
            // is set yet and the row has more than two cells.
            if (!score.Verdict.HasValue && cells.Count > 2)
            {
                var verdict = MarkdownDraftText.StripMarkers(cells[^1]);
                var parsed = ParseVerdict(verdict);
                if (parsed.HasValue)
                {
                    score.Verdict = parsed;
                    score.VerdictNote = verdict;
                }
            }
            return;
        }

        // The first ScoreSections entry with a matching marker wins. A label with both "van hanh"
        // and "so lieu" maps to A_facts, because A is checked first.
        var section = ScoreSections.FirstOrDefault(s => s.Markers.Any(m => labelKey.Contains(m, StringComparison.Ordinal)));
        if (section.Key == null)
        {
            return;
        }
        int? points = null;
        int? max = null;
        // Known column positions are used first.
        if (cols.Score.HasValue || cols.Max.HasValue)
        {
            points = Cell(cols.Score);
            max = Cell(cols.Max);
        }
        // The fallback reads cells that are only "n" or "n/m". "| Facts | 18/25 | ok |" gives 18
        // out of 25, and "| SEO | 12 | 15 |" gives 12 out of 15.
        if (!points.HasValue)
        {
            var numbers = new List<int>();
            foreach (var cell in cells.Skip(1))
            {
                var m = Regex.Match(MarkdownDraftText.StripMarkers(cell), @"^(\d{1,3})\s*(?:/\s*(\d{1,3}))?$");
                if (m.Success)
                {
                    numbers.Add(int.Parse(m.Groups[1].Value));
                    if (m.Groups[2].Success)
                    {
                        numbers.Add(int.Parse(m.Groups[2].Value));
                    }
                }
            }
            if (numbers.Count == 0)
            {
                return;
            }
            points = numbers[0];
            max ??= numbers.Count > 1 ? numbers[1] : (int?)null;
        }
        // A maximum may also be written in parentheses inside the label, such as "(25)".
        if (!max.HasValue)
        {
            var paren = Regex.Match(label, @"\((\d{1,3})\)");
            if (paren.Success)
            {
                max = int.Parse(paren.Groups[1].Value);
            }
        }
        // When no maximum was found, the key is looked up in MaxByKey directly. The last cell
        // becomes the note, and in a two-cell row that is the score cell.
        score.Sections[section.Key] = new ContentSelfScoreSectionModel
        {
            Score = points,
            Max = max ?? SelfScoreSections.MaxByKey[section.Key],
            Note = cells.Count > 1 ? MarkdownDraftText.StripMarkers(cells[^1]) : null,
        };
    }

    private static bool? ParseGateResult(string value)
    {
        var text = value ?? string.Empty;
        // Only the text after the last "→", "=>" or "->" is judged. For "3/3 → qua", the text
        // "qua" gives true. TrimStart removes the ">" that remains after the two-character arrows.
        var cut = Math.Max(text.LastIndexOf('→'), Math.Max(text.LastIndexOf("=>", StringComparison.Ordinal), text.LastIndexOf("->", StringComparison.Ordinal)));
        if (cut >= 0)
        {
            text = text[(cut + 1)..].TrimStart('>', ' ');
        }
        var key = MarkdownDraftText.Key(text);
        if (key.Length == 0)
        {
            return null;
        }
        // Negative words are tested before positive ones, so "khong dat" gives false even though
        // it contains "dat".
        if (key.StartsWith("khong") || key.StartsWith("truot")
            || key.StartsWith("fail") || key.StartsWith("chua"))
        {
            return false;
        }
        if (key.StartsWith("qua") || key.StartsWith("dat")
            || key.StartsWith("pass") || key.StartsWith("co") || key.StartsWith("ok"))
        {
            return true;
        }
        return null;
    }

    private static ContentSelfScoreVerdict? ParseVerdict(string value)
    {
        // Tests run from most specific to least. The key "dat sau khi dien so" gives
        // PassAfterData, "dat" alone gives Pass, and "pass_after_data" is caught before the plain
        // "pass" test.
        var key = MarkdownDraftText.Key(value);
        if (key.Contains("pass_after_data") || key.Contains("passafterdata"))
        {
            return ContentSelfScoreVerdict.PassAfterData;
        }
        if (key.Contains("viet lai") || key.Contains("rewrite"))
        {
            return ContentSelfScoreVerdict.Rewrite;
        }
        if (key.Contains("tam giu") || key.Contains("hold"))
        {
            return ContentSelfScoreVerdict.Hold;
        }
        if (key.StartsWith("dat"))
        {
            if (key.Contains("sau khi") || key.Contains("khi dien")
                || key.Contains("khi chot") || key.Contains("khi co"))
            {
                return ContentSelfScoreVerdict.PassAfterData;
            }
        }
        if (key.StartsWith("cho du lieu") || key.StartsWith("cho so lieu"))
        {
            return ContentSelfScoreVerdict.PassAfterData;
        }
        if (key.StartsWith("sua") || key.Contains("can sua") || key.Contains("revise"))
        {
            return ContentSelfScoreVerdict.Revise;
        }
        if (key.StartsWith("dat") || key.Contains("pass"))
        {
            return ContentSelfScoreVerdict.Pass;
        }
        return null;
    }

    #endregion

    #region Checklist và đếm ô

    private static void ParseChecklist(MarkdownDraftParseResult result, string[] lines, int checklistLine)
    {
        // Without a checklist line, no declared count is set and the count check in Parse is
        // skipped.
        if (checklistLine < 0)
        {
            result.Validation.AddWarning("MD_CHECKLIST_MISSING", "File",
                "File không có dòng \"Danh sách ô cần điền\" — không đối chiếu được số ô");
            return;
        }
        var text = MarkdownDraftText.StripMarkers(lines[checklistLine]);
        var sum = 0;
        var anyBreakdown = false;
        // Each match is a count followed by an optional unit and "[[reason". For "3 ô [[so lieu]],
        // 2 ô [[can anh]]" the sum is 3, because reasons about photos or about a featured person
        // are not counted.
        foreach (Match match in DeclaredBreakdown.Matches(text))
        {
            anyBreakdown = true;
            var reason = MarkdownDraftText.Key(match.Groups[2].Value);
            if (reason.StartsWith("can anh") || reason.Contains("cho nhan vat"))
            {
                continue;
            }
            sum += int.Parse(match.Groups[1].Value);
        }
        // Once any breakdown matched, its sum is used even when every item was excluded and the
        // sum is 0.
        if (anyBreakdown)
        {
            result.DeclaredPlaceholderCount = sum;
            return;
        }
        // Next, the first number after the first colon is used. Without a colon, an empty string
        // is searched.
        var total = MarkdownDraftText.FirstInt(text.Contains(':') ? text[(text.IndexOf(':') + 1)..] : string.Empty);
        if (total.HasValue)
        {
            result.DeclaredPlaceholderCount = total;
            return;
        }
        // Last, every list item after the checklist line up to the end of the file is counted.
        var itemCount = 0;
        for (var i = checklistLine + 1; i < lines.Length; i++)
        {
            if (Regex.IsMatch(lines[i], @"^\s*(?:[-*+]|\d{1,2}[.)])\s+"))
            {
                itemCount++;
            }
        }
        if (itemCount > 0)
        {
            result.DeclaredPlaceholderCount = itemCount;
        }
    }

    /// <summary>Đếm ô cần điền trong thân bài, meta description, câu hỏi và đáp của FAQ,
    /// và mọi chuỗi của Brief/Footer.</summary>
    private static int CountPlaceholders(ContentArticleModel article)
    {
        // Every match of the placeholder pattern is counted. Titles, alternate titles, images and
        // the self-score are not searched.
        var count = ContentLegacyPlaceholder.Pattern.Matches(article.BodyMarkdown ?? string.Empty).Count
            + ContentLegacyPlaceholder.Pattern.Matches(article.MetaDescription ?? string.Empty).Count;
        foreach (var faq in article.Faq ?? new List<ContentFaqModel>())
        {
            count += ContentLegacyPlaceholder.Pattern.Matches(faq?.Q ?? string.Empty).Count;
            count += ContentLegacyPlaceholder.Pattern.Matches(faq?.A ?? string.Empty).Count;
        }
        // FlattenStrings yields the string values inside the brief and the footer, so brief extras
        // and footer notes are counted too.
        foreach (var kv in ContentStoreJson.FlattenStrings(article.Brief))
        {
            count += ContentLegacyPlaceholder.Pattern.Matches(kv.Value).Count;
        }
        foreach (var kv in ContentStoreJson.FlattenStrings(article.Footer))
        {
            count += ContentLegacyPlaceholder.Pattern.Matches(kv.Value).Count;
        }
        return count;
    }

    #endregion

    #region Đọc khối "nhãn: giá trị"

    private static LabeledBlock ReadLabeledBlock(string[] lines, int start, int end,
        Dictionary<string, string> labels)
    {
        var source = new List<(int LineNo, string Text)>();
        // The range is clamped to the array, and line numbers are stored 1-based.
        for (var i = Math.Max(0, start); i < end && i < lines.Length; i++)
        {
            source.Add((i + 1, lines[i]));
        }
        return ReadLabeledBlock(source, labels);
    }

    private static LabeledBlock ReadLabeledBlock(IReadOnlyList<(int LineNo, string Text)> lines,
        Dictionary<string, string> labels)
    {
        var block = new LabeledBlock();
        var buffer = new StringBuilder();
        LabeledEntry current = null;

        // Flush stores the trimmed buffer as the entry's value and clears the current entry.
        void Flush()
        {
            if (current == null)
            {
                return;
            }
            current.Value = buffer.ToString().Trim();
            block.Entries.Add(current);
            buffer.Clear();
            current = null;
        }

        foreach (var (lineNo, raw) in lines)
        {
            // Blank lines are skipped without ending the current entry, so a value can run across
            // paragraphs.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var text = TableRowToLabelLine(raw);
            // Table rows arrive as "label: value" lines, and TableRowToLabelLine returns null for
            // separator and header rows. Code fence lines are dropped while the lines between them
            // still add to the current value.
            if (text == null || Regex.IsMatch(text.Trim(), @"^`{3,}\s*\w*\s*$"))
            {
                continue;
            }
            if (MarkdownDraftText.TrySplitLabel(text, out var label, out var paren, out var value))
            {
                var key = MarkdownDraftText.Key(label);
                // If the whole key is not an alias, its first word is tried. For the key "prompt
                // chinh", the label becomes its first word, "prompt", and the remaining "chinh" is
                // put in front of Paren.
                if (!labels.TryGetValue(key, out var canonical))
                {
                    var i = key.IndexOf(' ');
                    if (i > 0 && labels.TryGetValue(key[..i], out canonical))
                    {
                        // Nhãn đã biết theo sau là chữ phụ: phần phụ được ghép vào Paren.
                        var pos = label.IndexOfAny(new[] { ' ', '—', '–' });
                        var rest = pos > 0 ? label[pos..].Trim(' ', '—', '–', '-') : string.Empty;
                        paren = (rest + " " + paren).Trim();
                        label = pos > 0 ? label[..pos] : label;
                    }
                }
                // A known label always starts a new entry, after storing the previous one.
                if (canonical != null)
                {
                    Flush();
                    current = new LabeledEntry { Key = canonical, Label = label, Paren = paren };
                    current.LineNos.Add(lineNo);
                    buffer.Append(value);
                    continue;
                }
                // An unknown label opens an entry only at the start of the block. After that it is
                // handled like any other line below, either as a continuation or as an orphan.
                if (current == null)
                {
                    // Nhãn không quen nằm ở đầu khối: giữ nguyên để nơi gọi cảnh báo, không vứt.
                    current = new LabeledEntry { Key = string.Empty, Label = label, Paren = paren };
                    current.LineNos.Add(lineNo);
                    buffer.Append(value);
                    continue;
                }
            }

            // A bullet at column 0 ends the current entry and becomes an orphan, so list values
            // must be indented to stay attached to their label.
            if (current == null || IsTopLevelBullet(text))
            {
                Flush();
                block.Orphans.Add((lineNo, text));
            }
            else
            {
                current.LineNos.Add(lineNo);
                // Continuation lines are stripped and joined to the value with "\n".
                buffer.Append('\n').Append(MarkdownDraftText.StripMarkers(text));
            }
        }
        Flush();
        return block;
    }

    /// <summary>
    /// Only unindented "-", "*", "+" or "1." style items count, because the pattern is anchored
    /// with no leading whitespace.
    /// </summary>
    private static bool IsTopLevelBullet(string line) =>
        System.Text.RegularExpressions.Regex.IsMatch(line, @"^(?:[-*+]|\d{1,2}[.)])\s+");

    /// <summary>Hàng bảng markdown: cột đầu là nhãn, các cột còn lại ghép bằng " | " thành giá trị.
    /// Trả null cho dòng phân cách cột, dòng tiêu đề bảng và hàng thiếu cột; dòng không phải
    /// bảng được trả nguyên.</summary>
    private static string TableRowToLabelLine(string line)
    {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith("|", StringComparison.Ordinal))
        {
            // Lines that are not table rows are returned unchanged and untrimmed.
            return line;
        }
        var cells = trimmed.Trim('|').Split('|').Select(c => c.Trim()).ToList();
        if (cells.Count < 2)
        {
            return null;
        }
        // Rows whose cells are all empty or look like "---" and ":--:" are column separators.
        if (cells.All(c => c.Length == 0 || Regex.IsMatch(c, @"^:?-{2,}:?$")))
        {
            return null;
        }
        var first = MarkdownDraftText.StripMarkers(cells[0]);
        if (first.Length == 0)
        {
            return null;
        }
        var firstKey = MarkdownDraftText.Key(first);
        // A first cell naming a generic column heading marks the table's header row, which is
        // skipped.
        if (firstKey == "hang muc" || firstKey == "muc" || firstKey == "truong" || firstKey == "noi dung")
        {
            return null;
        }
        // "| Audience | shop owners | new |" gives "Audience: shop owners | new". Trailing colons
        // in the label, including the full-width colon, are removed, and empty cells are left out.
        return first.TrimEnd(':', '：') + ": "
            + string.Join(" | ", cells.Skip(1).Where(c => c.Length > 0));
    }

    #endregion

    #region Trích link nội bộ

    private static List<string> ExtractLinks(string value)
    {
        var text = MarkdownDraftText.StripMarkers(value ?? string.Empty);
        var links = new List<string>();
        // Three kinds of match are collected: site-relative paths starting with "/" and a letter
        // or digit, topic codes shaped like letter W, digits, dash and two digits, and http or
        // https URLs.
        foreach (Match match in LinkOrTopicCode.Matches(text))
        {
            var link = match.Value.TrimEnd('.', ',', ';', ')');
            // Duplicates are dropped ignoring case, and the first spelling is kept.
            if (!links.Contains(link, StringComparer.OrdinalIgnoreCase))
            {
                links.Add(link);
            }
        }
        return links;
    }

    #endregion

    #region Cảnh báo dòng orphan

    private static void WarnOrphans(LabeledBlock block, ContentStoreValidationResult v, string field)
    {
        foreach (var (lineNo, text) in block.Orphans)
        {
            // Each orphan line gets one warning with its line number and a shortened copy of its
            // text.
            v.AddWarning("MD_ORPHAN_LINE", field, "Dòng không có nhãn và không thuộc mục nào — bỏ qua: \"" + Shorten(text) + "\"",
                "dòng " + lineNo);
        }
    }

    /// <summary>Rút gọn dòng trong cảnh báo còn tối đa 60 ký tự.</summary>
    private static string Shorten(string text)
    {
        var single = ContentStoreText.CollapseWhitespace(text);
        // Whitespace is collapsed first. Text longer than 60 characters is cut to 60 and gets an
        // ellipsis.
        return single.Length > 60 ? single[..60] + "…" : single;
    }

    #endregion

    #region Trợ thủ

    private static List<string> SplitList(string value)
    {
        // The value is split on newlines, commas, semicolons and middle dots, and empty items are
        // dropped, so "a, b; c" gives three items.
        return (value ?? string.Empty)
            .Split(new[] { '\n', ',', ';', '·' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => MarkdownDraftText.StripMarkers(x))
            .Where(x => x.Length > 0)
            .ToList();
    }

    private static string FirstLine(string value)
    {
        var text = value ?? string.Empty;
        var cut = text.IndexOf('\n');
        // A null value gives an empty string.
        return (cut < 0 ? text : text[..cut]).Trim();
    }

    private static string FirstToken(string value)
    {
        var text = ContentStoreText.CollapseWhitespace(value);
        var cut = text.IndexOf(' ');
        return cut < 0 ? text : text[..cut];
    }

    private static bool IsYes(string value)
    {
        var key = MarkdownDraftText.Key(value);
        // Yes-like keys are those starting with "co" or "dong y", plus exactly "true", "yes" or
        // "x".
        return key.StartsWith("co") || key.StartsWith("dong y")
            || key == "true" || key == "yes" || key == "x";
    }

    /// <summary>Dựng slug từ tiêu đề chính, tối đa 200 ký tự.</summary>
    private static string BuildSlug(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }
        // Dashes are trimmed after NormalizeUrl, and again after truncation, so a cut that lands
        // on a dash leaves no trailing dash.
        var slug = StringHelper.NormalizeUrl(title).Trim('-');
        return slug.Length > SlugMaxLength ? slug[..SlugMaxLength].Trim('-') : slug;
    }

    #endregion

    #region Bảng tra

    private static Dictionary<string, string> BuildLabels(IEnumerable<(string Key, string[] Aliases)> definitions)
    {
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, aliases) in definitions)
        {
            foreach (var alias in aliases)
            {
                // Aliases are stored in their Key form, the same form ReadLabeledBlock looks up. A
                // later alias with the same key replaces the earlier mapping.
                labels[MarkdownDraftText.Key(alias)] = key;
            }
        }
        return labels;
    }

    private static bool TryResolvePageType(string text, out ContentPageType pageType)
    {
        // Three tries are made: the whole text, then the part before a parenthesis or dash, then
        // the longest alias that is a prefix.
        if (PageTypes.TryGetValue(MarkdownDraftText.Key(text), out pageType))
        {
            return true;
        }
        var head = Regex.Split(text, @"\s*[(—–]|\s+[-–—]\s+")[0].Trim();
        if (head.Length > 0 && PageTypes.TryGetValue(MarkdownDraftText.Key(head), out pageType))
        {
            return true;
        }
        var key = MarkdownDraftText.Key(head.Length > 0 ? head : text);
        // Prefix matching uses plain StartsWith on the keys. "blog huong dan nang cao" resolves to
        // BlogHowTo through the "blog huong dan" alias, and the longest matching alias wins.
        var prefixMatches = PageTypes
            .Where(kv => key.StartsWith(kv.Key, StringComparison.Ordinal))
            .OrderByDescending(kv => kv.Key.Length)
            .ToList();
        if (prefixMatches.Count > 0)
        {
            pageType = prefixMatches[0].Value;
            return true;
        }
        pageType = default;
        return false;
    }

    private static Dictionary<string, ContentPageType> BuildPageTypes()
    {
        // The map produced by DescriptionMap is the base. Each alias below is added on top and
        // replaces any entry with the same key.
        var map = MarkdownDraftText.DescriptionMap<ContentPageType>();

        void Alias(string name, ContentPageType type)
        {
            map[MarkdownDraftText.Key(name)] = type;
        }

        Alias("trang tru", ContentPageType.Pillar);
        Alias("trang loai hang", ContentPageType.CategoryHub);
        Alias("ve tinh tuyen", ContentPageType.SatelliteRoute);
        Alias("ve tinh huyen", ContentPageType.SatelliteDistrict);
        Alias("blog huong dan", ContentPageType.BlogHowTo);
        Alias("blog so sanh", ContentPageType.BlogComparison);
        Alias("blog so lieu", ContentPageType.BlogData);
        Alias("blog b2b", ContentPageType.BlogB2B);
        Alias("blog chu shop", ContentPageType.BlogShopOwner);
        Alias("blog tai xe", ContentPageType.BlogDriver);
        Alias("blog phap ly", ContentPageType.BlogLegal);
        Alias("tin buu cuc", ContentPageType.BranchNews);
        Alias("tin dich vu", ContentPageType.ServiceNews);
        Alias("phong su", ContentPageType.Feature);
        Alias("trang thuong hieu", ContentPageType.Brand);
        Alias("blog how-to", ContentPageType.BlogHowTo);
        Alias("how-to", ContentPageType.BlogHowTo);
        Alias("blog du lieu", ContentPageType.BlogData);
        Alias("trang du lieu", ContentPageType.BlogData);
        Alias("blog shop", ContentPageType.BlogShopOwner);
        Alias("blog phap luat", ContentPageType.BlogLegal);
        Alias("blog bac tai", ContentPageType.BlogDriver);
        return map;
    }

    private static Dictionary<string, ContentSearchIntent> BuildSearchIntents()
    {
        // Intent phrases are added on top of the DescriptionMap entries, with several phrases
        // mapping to one intent.
        var map = MarkdownDraftText.DescriptionMap<ContentSearchIntent>();
        map[MarkdownDraftText.Key("huong dan")] = ContentSearchIntent.HowTo;
        map[MarkdownDraftText.Key("giai dap")] = ContentSearchIntent.Informational;
        map[MarkdownDraftText.Key("tra cuu")] = ContentSearchIntent.Informational;
        map[MarkdownDraftText.Key("dia phuong")] = ContentSearchIntent.Local;
        map[MarkdownDraftText.Key("tuyen dung")] = ContentSearchIntent.Recruitment;
        map[MarkdownDraftText.Key("nha dau tu")] = ContentSearchIntent.Investor;
        return map;
    }

    private static Dictionary<string, ContentImageTool> BuildImageTools()
    {
        // Keys are searched for as substrings of the TightKey form of the text, so they contain no
        // spaces.
        return new Dictionary<string, ContentImageTool>(StringComparer.Ordinal)
        {
            ["gptimage2"] = ContentImageTool.Gptimage2,
            ["gptimage"] = ContentImageTool.Gptimage2,
            ["nanobanana"] = ContentImageTool.Nanobanana,
            ["higgsfield"] = ContentImageTool.Higgsfield,
            ["canva"] = ContentImageTool.Canva,
            ["mayanh"] = ContentImageTool.Camera,
            ["camera"] = ContentImageTool.Camera,
        };
    }

    /// <summary>
    /// "Ảnh" at the start of the line, a one- or two-digit number and a word boundary. "Ảnh 12: …"
    /// matches, while a three-digit number fails the boundary check.
    /// </summary>
    private static readonly Regex ImageBlockStart = new(@"^Ảnh\s*(\d{1,2})\b\s*[—–\-:]?\s*(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex IsoDate = new(@"^(\d{4})-(\d{1,2})-(\d{1,2})$", RegexOptions.Compiled);

    private static readonly Regex ViDate = new(@"^(\d{1,2})[/.](\d{1,2})[/.](\d{4})$", RegexOptions.Compiled);

    /// <summary>
    /// The count must open the part, so "5 ảnh" matches but "ảnh: 5" does not.
    /// </summary>
    private static readonly Regex ImageCount = new(@"^(\d{1,2})\s*ảnh\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex FirstIntPattern = new(@"(\d{1,3})", RegexOptions.Compiled);

    private static readonly Regex DeclaredBreakdown = new(
        @"(\d{1,3})\s*(?:ô|×|x|khối|hạng\s*mục)?\s*[`]?\[\[\s*([^\]\r\n:]{1,40})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Exactly one letter A to F followed by one digit, such as "A2".
    /// </summary>
    private static readonly Regex CategoryL2Pattern = new(@"^[A-F][0-9]$", RegexOptions.Compiled);

    /// <summary>
    /// Optional zone before a colon, optionally quoted text, and an optional bracketed character
    /// limit. ParseTextOnImage fills its model from these groups.
    /// </summary>
    private static readonly Regex TextOnImageLine = new(
        @"^(?:(?<zone>[^:""“”]{1,40})\s*:\s*)?[""“']?(?<text>.*?)[""”']?\s*(?:[(（]\s*[≤<=]*\s*(?<max>\d{1,3})\s*(?:ký\s*tự|chars?|characters?)\s*[)）])?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// The lookup tables are built once when the type is first used.
    /// </summary>
    private static readonly Dictionary<string, ContentPageType> PageTypes = BuildPageTypes();

    private static readonly Dictionary<string, ContentSearchIntent> SearchIntents = BuildSearchIntents();

    private static readonly Dictionary<string, ContentImageTool> ImageTools = BuildImageTools();

    private static readonly Dictionary<string, string> BriefLabels = BuildLabels(new (string, string[])[]
    {
        ("audience", new[] { "doi tuong doc", "doi tuong", "nguoi doc", "audience" }),
        ("pillar", new[] { "link trang tru", "trang tru", "link tru", "pillar link", "pillar_link", "trang tru link len", "link len trang tru", "trang tru link" }),
        ("lateral", new[] { "link ngang hang", "lien ket ngang hang", "link lien quan", "lateral links", "lateral_links", "2 link ngang", "link ngang", "hai link ngang" }),
        ("data", new[] { "du lieu can", "du lieu can co", "so lieu can", "data needed", "data_needed", "so lieu can co", "so lieu can co truoc khi dang", "du lieu can co truoc khi dang" }),
        ("notes", new[] { "ghi chu bien tap", "ghi chu", "luu y bien tap", "editorial notes", "editorial_notes", "vi sao viet", "ly do viet" }),
        ("header_echo", new[] { "ma de bai", "ma de", "cap 2", "loai trang", "schema", "schema goi y", "schema de xuat" }),
        ("intent", new[] { "y dinh tim kiem", "y dinh", "search intent", "search_intent" }),
        ("primary", new[] { "tu khoa chinh", "primary keyword", "primary_keyword" }),
        ("secondary", new[] { "tu khoa phu", "tu khoa lien quan", "secondary keywords", "secondary_keywords" }),
        ("cta", new[] { "cta", "keu goi hanh dong", "loi keu goi hanh dong" }),
        ("slug", new[] { "slug", "duong dan", "url" }),
        ("branch_name", new[] { "ten buu cuc", "buu cuc" }),
        ("branch_address", new[] { "dia chi", "dia chi buu cuc" }),
        ("branch_phone", new[] { "dien thoai", "so dien thoai", "hotline buu cuc" }),
        ("branch_hours", new[] { "gio mo cua", "gio lam viec" }),
        ("consent", new[] { "dong y cua nhan vat", "nhan vat dong y", "subject consent", "subject_consent" }),
    });

    private static readonly Dictionary<string, string> DraftLabels = BuildLabels(new (string, string[])[]
    {
        ("title", new[] { "tieu de", "tieu de chinh", "tieu de bai", "title", "h1" }),
        ("alt1", new[] { "tieu de thay the 1", "tieu de phu 1", "alt title 1", "alt 1" }),
        ("alt2", new[] { "tieu de thay the 2", "tieu de phu 2", "alt title 2", "alt 2" }),
        ("alts", new[] { "tieu de thay the", "tieu de phu", "alt titles", "alt_titles" }),
        ("meta", new[] { "meta description", "meta_description", "mo ta meta", "meta" }),
        ("slug", new[] { "slug", "duong dan" }),
    });

    private static readonly Dictionary<string, string> FooterLabels = BuildLabels(new (string, string[])[]
    {
        ("internal", new[] { "lien ket noi bo", "link noi bo", "internal links", "internal_links" }),
        ("schema", new[] { "schema goi y", "schema suggestion", "schema_suggestion", "schema" }),
        ("author", new[] { "ho so tac gia", "tac gia", "bai viet boi", "author" }),
        ("checker", new[] { "nguoi kiem tra", "kiem tra boi", "checker" }),
    });

    private static readonly Dictionary<string, string> ImageLabels = BuildLabels(new (string, string[])[]
    {
        ("frame", new[] { "khuon", "khung", "frame", "frame code", "frame_code" }),
        ("lane", new[] { "lan", "lane", "lan anh" }),
        ("role", new[] { "vai tro", "role" }),
        ("h2", new[] { "h2", "khoi h2", "h2 key", "h2_key", "thuoc h2" }),
        ("alt", new[] { "alt", "caption", "chu thich", "caption alt", "caption_alt", "caption/alt", "captionalt", "caption / alt" }),
        ("brief", new[] { "brief", "mo ta", "brief vi", "brief_vi", "y tuong", "brief anh", "mo ta anh" }),
        ("position", new[] { "vi tri", "dat o", "cho dat" }),
        ("prompt", new[] { "prompt", "prompt en", "prompt_en" }),
        ("text", new[] { "chu tren anh", "text on image", "text_on_image", "chu" }),
        ("donot", new[] { "khong", "tranh", "do not", "do_not", "khong duoc" }),
        ("style", new[] { "style", "phien ban style", "style base version", "style_base_version" }),
        ("reason", new[] { "ly do", "ly do khong anh", "none reason", "none_reason" }),
        ("tool", new[] { "cong cu", "tool" }),
        ("size", new[] { "kich thuoc", "size" }),
        ("decision", new[] { "quyet dinh", "decision" }),
    });

    /// <summary>
    /// The order sets precedence when a label matches markers of more than one section. Every Key
    /// must exist in SelfScoreSections.MaxByKey, because ReadScoreRow indexes it directly when no
    /// maximum is found.
    /// </summary>
    private static readonly (string Key, string[] Markers)[] ScoreSections =
    {
        ("A_facts", new[] { "a_facts", "du kien", "su that", "so lieu", "facts" }),
        ("B_operations", new[] { "b_operations", "van hanh", "bang chung", "nghiep vu", "operations" }),
        ("C_structure", new[] { "c_structure", "cau truc", "trai nghiem", "structure" }),
        ("D_conversion", new[] { "d_conversion", "chuyen doi", "conversion" }),
        ("E_seo", new[] { "e_seo", "seo" }),
        ("F_language", new[] { "f_language", "ngon ngu", "van phong", "language" }),
    };

    /// <summary>
    /// Used by ExtractLinks. The lookbehinds keep paths from starting in the middle of a word or
    /// URL, and keep topic codes from matching inside longer tokens.
    /// </summary>
    private static readonly Regex LinkOrTopicCode = new(
        @"(?<![\w/])/[a-z0-9][a-z0-9\-/]*|(?<![\w-])W\d{1,2}-\d{2}(?![\w-])|https?://[^\s`)\]]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Line span of one section: HeadingLine is the heading's 0-based index, Start is the first
    /// content line, and End is exclusive.
    /// </summary>
    private sealed class Range
    {
        public int HeadingLine;
        public int Start;
        public int End;
    }

    private sealed class LabeledEntry
    {
        /// <summary>
        /// The 1-based line where the entry began, or 0 when none was recorded.
        /// </summary>
        public int LineNo => LineNos.Count > 0 ? LineNos[0] : 0;
        public string Key = string.Empty;
        public string Label = string.Empty;
        public string Paren = string.Empty;
        public string Value = string.Empty;
        public List<int> LineNos = new();
    }

    /// <summary>
    /// Result of ReadLabeledBlock: entries in file order and orphan lines with their 1-based
    /// numbers.
    /// </summary>
    private sealed class LabeledBlock
    {
        public List<LabeledEntry> Entries = new();
        public List<(int LineNo, string Text)> Orphans = new();
    }

    private enum DraftSection
    {
        Brief = 0,
        Draft = 1,
        Images = 2,
        SelfScore = 3,
    }

    #endregion
}
