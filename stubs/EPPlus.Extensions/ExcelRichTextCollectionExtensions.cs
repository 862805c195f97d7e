// Stand-in for EPPlus 7's RichText.Add(text, newParagraph), handed on to EPPlus 4.5.3.3's Add(text).
using OfficeOpenXml.Style;

namespace OfficeOpenXml;

public static class ExcelRichTextCollectionExtensions
{
    /// <summary>
    /// Adds a run of text; with newParagraph the run ends in a line break, so the next run starts
    /// on a new line, as in EPPlus 7.
    /// </summary>
    public static ExcelRichText Add(this ExcelRichTextCollection richText, string text, bool newParagraph)
        => richText.Add(newParagraph ? text + "\n" : text);
}
