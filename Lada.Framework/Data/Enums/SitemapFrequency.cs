namespace Lada.Framework.Data.Enums;

/// <summary>changefreq of a sitemap entry.</summary>
public enum SitemapFrequency
{
    ALWAYS = 1,
    HOURLY = 2,
    DAILY = 3,
    WEEKLY = 4,
    MONTHLY = 5,
    YEARLY = 6,
    NEVER = 7,
    SEVEN = 8
}
