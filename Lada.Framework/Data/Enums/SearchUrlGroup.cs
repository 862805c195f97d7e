namespace Lada.Framework.Data.Enums;

/// <summary>Kind of page a public URL shows. The inventory writes Static, Topic (a post), Product, JobPost, TopicCategory (a CMS topic page) and Agency; the labels read the same groups as StaticPage, Article, Service, Recruitment and PostOffice.</summary>
public enum SearchUrlGroup
{
    Unknown = 0,
    Static = 1,
    StaticPage = Static,
    Topic = 3,
    TopicCategory = 4,
    Article = Topic,
    Category = 6,
    Product = 7,
    Service = Product,
    Agency = 9,
    PostOffice = Agency,
    JobPost = 11,
    Recruitment = JobPost
}
