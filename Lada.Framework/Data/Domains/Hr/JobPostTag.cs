using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Thẻ gắn với tin tuyển dụng.
/// </summary>
public class JobPostTag : BaseEntityWithKey<int>
{
    public int JobPostId { get; set; }
    public int TagId { get; set; }
    public virtual JobPost? JobPost { get; set; }
    public virtual Tag? Tag { get; set; }
}
