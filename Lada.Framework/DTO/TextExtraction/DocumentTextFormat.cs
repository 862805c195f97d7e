/*
 * The kind of file an extraction reads; Unknown is the default value 0.
 */
namespace Lada.Framework.DTO.TextExtraction;

public enum DocumentTextFormat
{
    Unknown,
    Pdf,
    Docx,
    Xlsx,
    PlainText,
}
