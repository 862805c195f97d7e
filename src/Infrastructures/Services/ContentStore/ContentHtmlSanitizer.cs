/*
 * Cleans untrusted HTML against allow-lists and reports what it stripped. Sanitize applies a broad
 * content profile that drops disallowed elements together with their children. SanitizeRichText
 * allows only basic formatting tags with no attributes, and keeps the text inside removed tags.
 * Both build fresh options and a fresh sanitizer on each call, then hand off to Run. Run hooks the
 * removal events into a list, sanitizes, and turns that list into a count and grouped labels.
 */
using AngleSharp;
using AngleSharp.Css.Dom;
using Ganss.Xss;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public class ContentHtmlSanitizer : IContentHtmlSanitizer
{
    private static readonly string[] TheChoPhep =
    [
        "p", "strong", "em", "a", "code", "hr", "blockquote",
        "h1", "h2", "h3", "h4", "ul", "ol", "li",
        "table", "thead", "tbody", "tr", "th", "td",
        "h5", "h6", "br", "pre", "dl", "dt", "dd",
        "abbr", "del", "ins", "sub", "sup", "mark",
        "col", "colgroup", "caption", "tfoot",
        "div", "section", "input",
        "figure", "figcaption",
        "img"
    ];

    private static readonly string[] ThuocTinhChoPhep =
    [
        "href", "src", "alt", "title",
        "id", "class", "style",
        "colspan", "rowspan", "align", "start",
        "width", "height", "loading",
        "type", "checked", "disabled", "rel"
    ];

    /// <summary>
    /// Only text-align survives inside an allowed style attribute; every other declaration is
    /// removed and logged through RemovingStyle.
    /// </summary>
    private static readonly string[] ThuocTinhCss = ["text-align"];

    /// <summary>
    /// These schemes are checked on href and src, the attributes listed in UriAttributes below.
    /// </summary>
    private static readonly string[] SchemeChoPhep =
    [
        "http", "https", "mailto", "tel"
    ];

    // Subset allowed for the rich text profile.
    private static readonly string[] TextFormattingTags =
    [
        "p", "br", "strong", "b", "em", "i", "u",
        "ul", "ol", "li", "h2", "h3", "h4", "blockquote"
    ];

    /// <summary>
    /// Used only by the rich text profile. There child nodes are kept, so without clearing them the
    /// body of a removed script or style element would be left behind as text.
    /// </summary>
    private static readonly HashSet<string> TagsDroppedWithContent = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "iframe", "frame", "frameset", "object", "embed", "applet",
        "noscript", "noembed", "noframes", "template", "svg", "math",
        "textarea", "select", "option", "button",
        "head", "title", "xml"
    };

    public ContentHtmlSanitizeResult Sanitize(string html)
    {
        var result = new ContentHtmlSanitizeResult();
        // Null, empty or whitespace input returns a new result without running the sanitizer, so
        // nothing is counted as removed.
        if (string.IsNullOrWhiteSpace(html)) return result;

        var daCat = new List<string>();
        // The empty AllowedAtRules set means any CSS @-rule is removed and reported.
        var options = new HtmlSanitizerOptions
        {
            AllowedTags = new HashSet<string>(TheChoPhep, StringComparer.OrdinalIgnoreCase),
            AllowedAttributes = new HashSet<string>(ThuocTinhChoPhep, StringComparer.OrdinalIgnoreCase),
            AllowedCssProperties = new HashSet<string>(ThuocTinhCss, StringComparer.OrdinalIgnoreCase),
            AllowedSchemes = new HashSet<string>(SchemeChoPhep, StringComparer.OrdinalIgnoreCase),
            AllowedAtRules = new HashSet<CssRuleType>(),
            UriAttributes = new HashSet<string>(["href", "src"], StringComparer.OrdinalIgnoreCase),
        };

        // With KeepChildNodes false, a removed element takes its descendants with it, so the text
        // inside a disallowed span is lost too.
        var sanitizer = new HtmlSanitizer(options)
        {
            KeepChildNodes = false,
        };

        return Run(sanitizer, html, daCat, result);
    }

    public ContentHtmlSanitizeResult SanitizeRichText(string html)
    {
        var result = new ContentHtmlSanitizeResult();
        if (string.IsNullOrWhiteSpace(html)) return result;

        var daCat = new List<string>();
        var options = new HtmlSanitizerOptions
        {
            AllowedTags = new HashSet<string>(TextFormattingTags, StringComparer.OrdinalIgnoreCase),
            AllowedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            AllowedCssProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            AllowedSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            AllowedAtRules = new HashSet<CssRuleType>(),
            UriAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        };

        // With KeepChildNodes true, a disallowed wrapper is unwrapped: <span>hi</span> becomes hi.
        var sanitizer = new HtmlSanitizer(options)
        {
            KeepChildNodes = true,
        };

        // This handler is subscribed before Run adds its logging handler, so for each removed tag
        // it runs first.
        sanitizer.RemovingTag += (_, e) =>
        {
            // Child nodes are kept for removed tags, so clear the content of dangerous elements.
            if (TagsDroppedWithContent.Contains(e.Tag.LocalName))
            {
                e.Tag.InnerHtml = string.Empty;
            }
        };

        return Run(sanitizer, html, daCat, result);
    }

    /// <summary>
    /// The handlers close over daCat. Because every call builds a new sanitizer, subscriptions and
    /// entries never carry over between calls.
    /// </summary>
    private static ContentHtmlSanitizeResult Run
    (
        HtmlSanitizer sanitizer,
        string html,
        List<string> daCat,
        ContentHtmlSanitizeResult result
    )
    {
        // data-* attributes are removed and logged under both profiles.
        sanitizer.AllowDataAttributes = false;

        sanitizer.RemovingTag += (_, e) =>
        {
            daCat.Add($"thẻ <{e.Tag.NodeName.ToLowerInvariant()}>");
        };

        sanitizer.RemovingAttribute += (_, e) =>
        {
            daCat.Add($"thuộc tính {e.Attribute.Name.ToLowerInvariant()} trên <{e.Tag.NodeName.ToLowerInvariant()}>");
        };

        sanitizer.RemovingStyle += (_, e) =>
        {
            daCat.Add($"kiểu {e.Style.Name.ToLowerInvariant()} trên <{e.Tag.NodeName.ToLowerInvariant()}>");
        };

        sanitizer.RemovingAtRule += (_, _) =>
        {
            daCat.Add("khối CSS @-rule");
        };

        sanitizer.RemovingComment += (_, _) =>
        {
            daCat.Add("chú thích HTML");
        };

        sanitizer.RemovingCssClass += (_, e) =>
        {
            daCat.Add($"lớp CSS {e.CssClass}");
        };

        result.Html = sanitizer.Sanitize(html);
        // RemovedCount counts every event, duplicates included, so it can exceed the number of
        // entries in Removed.
        result.RemovedCount = daCat.Count;
        // Example: two script tags and one onclick attribute removed give RemovedCount 3. Removed
        // then has two entries, with the script label suffixed ×2 listed first. Equal counts keep
        // their first-seen order.
        result.Removed = daCat
            .GroupBy(x => x, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key)
            .ToList();
        return result;
    }
}
