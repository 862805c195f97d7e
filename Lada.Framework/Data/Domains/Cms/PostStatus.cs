namespace Lada.Framework.Data.Domains.Cms;

/// <summary>Workflow state of a post or topic.</summary>
public enum PostStatus
{
    Draft = 0,
    PendingPublish = 1,
    Approved = 2,
    Published = 3,
    Rejected = 4
}
