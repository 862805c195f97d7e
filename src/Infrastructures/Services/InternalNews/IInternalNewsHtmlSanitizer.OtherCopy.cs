/*
 * Declares HTML cleaning for whole HTML strings and for block payloads, the latter chosen by
 * ProductBlockType.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public interface IInternalNewsHtmlSanitizer
{
    string Sanitize(string html);

    string SanitizeBlockPayload(ProductBlockType blockType, string payload);
}
