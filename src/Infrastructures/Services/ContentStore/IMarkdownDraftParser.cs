/*
 * Declares synchronous parsing of a named markdown draft, where options may be omitted and then
 * default to null.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface IMarkdownDraftParser
{
    MarkdownDraftParseResult Parse(string fileName, string content, MarkdownDraftParseOptions options = null);
}
