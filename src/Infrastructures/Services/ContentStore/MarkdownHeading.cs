/*
 * Holds one heading found in markdown: its level, cleaned text, slug, 1-based line number and line
 * start offset.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    public class MarkdownHeading
    {
        public int Level { get; set; }
        public string Text { get; set; }
        public string Slug { get; set; }
        public int LineNumber { get; set; }
        public int CharIndex { get; set; }
    }
}
