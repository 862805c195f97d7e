namespace Lada.Framework.Data.Enums;

/// <summary>A search engine the site reports to.</summary>
public enum SearchEngine
{
    Google = 1,
    GoogleSearchConsole = 2,
    Bing = 3,
    SEARCH = 4
}
