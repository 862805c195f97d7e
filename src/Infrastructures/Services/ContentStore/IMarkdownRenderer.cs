/*
 * Declares markdown helpers: HTML rendering, heading extraction (all headings or level-two only),
 * heading slugs and word counts.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface IMarkdownRenderer
{
    string RenderHtml(string markdown);
    IReadOnlyList<MarkdownHeading> GetHeadings(string markdown);
    IReadOnlyList<MarkdownHeading> GetH2Headings(string markdown);
    string Slugify(string headingText);
    int CountWords(string markdown);
}
