namespace Lada.Framework.Data.Enums;

/// <summary>A search engine the site reports to; GoogleSearchConsole and SEARCH are the dashboard providers' names for Google, under which the clients store.</summary>
public enum SearchEngine
{
    Google = 1,
    GoogleSearchConsole = Google,
    Bing = 3,
    SEARCH = Google
}
