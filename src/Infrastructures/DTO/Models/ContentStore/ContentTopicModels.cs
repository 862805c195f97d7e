/*
 * Topic input, a filtered list request, and a batch-create result that splits topics into created
 * items and rejected codes with reasons.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

public class ContentTopicModel
{
    public string TopicCode { get; set; } = string.Empty;
    public string CategoryL2 { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int? WeekNo { get; set; }
    public Lada.Framework.Data.Enums.ContentPageType? PageType { get; set; }
    public int? SortOrder { get; set; }
    public string Notes { get; set; }
}

public class ContentTopicListRequest
{
    public Lada.Framework.Data.Enums.ContentTopicStatus? Status { get; set; }
    public List<string> ExcludeL2 { get; set; } = new();
    public int? WeekNo { get; set; }
    /// <summary>
    /// Limit defaults to 20 when the caller gives none, and ExcludeL2 starts empty.
    /// </summary>
    public int Limit { get; set; } = 20;
}

public class ContentTopicCreateResultModel
{
    /// <summary>
    /// Both counts read the Count of their list on each access, so they always match the lists, but
    /// they throw if a list has been set to null.
    /// </summary>
    public int CreatedCount => Created.Count;
    public int RejectedCount => Rejected.Count;
    public List<Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore.ContentTopicItem> Created { get; set; } = new();
    public List<ContentTopicRejectedModel> Rejected { get; set; } = new();
}

public class ContentTopicRejectedModel
{
    public string TopicCode { get; set; }
    public string Reason { get; set; }
}
