/*
 * Models for checking whether an article is ready to publish, and a request to import content from
 * a folder path, optionally as a dry run.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

public class ContentPublishCheckModel
{
    public int ArticleId { get; set; }
    public Lada.Framework.Data.Enums.ContentArticleStatus Status { get; set; }
    public string StatusStr { get; set; }
    public bool Ready { get; set; }
    /// <summary>
    /// Both lists start empty, so a check result with nothing missing holds empty lists rather than
    /// null.
    /// </summary>
    public List<ContentPublishCheckItemModel> Checks { get; set; } = new();
    public List<string> Missing { get; set; } = new();
}

public class ContentPublishCheckItemModel
{
    public string Rule { get; set; }
    public string Label { get; set; }
    public bool Passed { get; set; }
    public string Detail { get; set; }
}

public class ContentImportFolderModel
{
    public string Path { get; set; } = string.Empty;
    public bool DryRun { get; set; }
}
