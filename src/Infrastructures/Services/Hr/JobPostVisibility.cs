using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

/// <summary>
/// Whether a job post shows on the public site, and what search engines must be told when a save
/// changes that. A post is public while it is approved, not deleted and inside its posting dates.
/// </summary>
public static class JobPostVisibility
{
    public static bool IsPubliclyListed(JobPost? post, DateTimeOffset now)
    {
        if (post == null || post.IsDeleted)
            return false;
        return post.JobStatus == JobStatus.Approved
            && post.StartDate <= now
            && post.EndDate >= now;
    }

    /// <summary>
    /// Updated when the post is public now and was not, or is public and its content changed;
    /// Deleted when it was public and no longer is; null when search engines see no change.
    /// </summary>
    public static SearchNotificationType? DecideNotification(JobPost? post, bool wasPubliclyListed,
        bool contentChanged, bool isDeleted, DateTimeOffset now)
    {
        var isPubliclyListed = !isDeleted && IsPubliclyListed(post, now);
        if (isPubliclyListed)
            return !wasPubliclyListed || contentChanged ? SearchNotificationType.Updated : null;
        return wasPubliclyListed ? SearchNotificationType.Deleted : null;
    }
}
