namespace Lada.Framework.Data.Enums;

public enum AdsKeywordMatchType
{
    Broad = 1,
    Exact = 2,
    Phrase = 3,
}
