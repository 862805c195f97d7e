namespace Lada.Framework.Data.Enums;

/// <summary>Kind of page a public URL shows.</summary>
public enum SearchUrlGroup
{
    Unknown = 0,
    Static = 1,
    StaticPage = 2,
    Topic = 3,
    TopicCategory = 4,
    Article = 5,
    Category = 6,
    Product = 7,
    Service = 8,
    Agency = 9,
    PostOffice = 10,
    JobPost = 11,
    Recruitment = 12
}
