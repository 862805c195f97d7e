/*
 * Keyword match modes for ads, numbered 1 to 3.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum AdsKeywordMatchType
{
    [Description("Đối sánh rộng")]
    Broad = 1,
    [Description("Đối sánh cụm từ")]
    Phrase = 2,
    [Description("Đối sánh chính xác")]
    Exact = 3,
}
