/*
 * Groups ad issues of one type for display: severity, action, title, hint, counts and capped lists
 * of affected entity ids and entries. AdsIssueEntryItem describes one affected entity within a
 * group. Only SeverityStr has logic; every other value is set by the builder.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsIssueGroupItem
{
    public AdsIssueType Type { get; set; }
    public string TypeStr { get; set; } = string.Empty;
    public AdsIssueSeverity Severity { get; set; }
    /// <summary>
    /// Getter-only and computed from Severity on each read through EnumHelper.GetDescription, so it
    /// cannot drift, unlike TypeStr and ActionStr, which must be set by hand.
    /// </summary>
    public string SeverityStr => EnumHelper.GetDescription(Severity);
    public AdsIssueEntityType EntityType { get; set; }
    public AdsIssueAction Action { get; set; }
    public string ActionStr { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Hint { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>
    /// DismissedCount is stored separately from Count; nothing here relates the two.
    /// </summary>
    public int DismissedCount { get; set; }
    public List<string> EntityIds { get; set; } = [];
    /// <summary>
    /// These truncation flags travel with their lists but are not set here, so whoever trims
    /// EntityIds or Items must set them.
    /// </summary>
    public bool EntityIdsTruncated { get; set; }
    public List<AdsIssueEntryItem> Items { get; set; } = [];
    public bool ItemsTruncated { get; set; }
}

/// <summary>
/// One affected entity; Platform, AdsAccountId and ParentId are nullable, so an entry can lack any
/// of them.
/// </summary>
public class AdsIssueEntryItem
{
    public string EntityId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AdsIssueEntityType EntityType { get; set; }
    public string Detail { get; set; } = string.Empty;
    public DateTimeOffset? Since { get; set; }
    public AdsPlatform? Platform { get; set; }
    public int? AdsAccountId { get; set; }
    public string? AdsAccountName { get; set; }
    public int? ParentId { get; set; }
}
