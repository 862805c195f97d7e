/*
 * Data-only request shapes for the franchise portal, covering sections, content blocks,
 * publishing, access codes, price scope, revocation, assistant settings and price export. None of
 * them holds logic or checks its values. Every reference-typed property is nullable, so any code
 * that reads one must handle null.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

public class FranchisePortalSectionModel
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? Slug { get; set; }
    public string? Summary { get; set; }
    public string? IconKey { get; set; }
}

/// <summary>
/// After binding, an omitted list and an empty list are different values, and consumers must handle
/// both.
/// </summary>
public class FranchisePortalReorderModel
{
    public List<int>? Ids { get; set; }
}

public class FranchisePortalSectionBlocksModel
{
    public List<ProductBlockModel>? Blocks { get; set; }
    public string? Version { get; set; }
}

public class FranchisePortalPublishModel
{
    public string? Version { get; set; }
}

public class FranchisePortalAccessCodeCreateModel
{
    public int? FranchiseLeadId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    /// <summary>
    /// Provinces are given as string codes, while wards elsewhere in this file are given as int
    /// ids.
    /// </summary>
    public List<string>? ProvinceCodes { get; set; }
    public string? Note { get; set; }
}

public class FranchisePortalSectionIdsModel
{
    public List<int>? SectionIds { get; set; }
}

public class FranchisePortalPriceScopeModel
{
    public int? PackageId { get; set; }
    public List<int>? WardIds { get; set; }
}

public class FranchisePortalRevokeModel
{
    public string? Reason { get; set; }
}

public class FranchisePortalAssistantConfigModel
{
    public int? ProviderId { get; set; }
    public string? ProviderPin { get; set; }
    public string? Model { get; set; }
    /// <summary>
    /// Neither limit is nullable, so a payload that omits one binds it as 0.
    /// </summary>
    public int MaxQuestionsPerDay { get; set; }
    public int MaxContextChars { get; set; }
    public string? Knowledge { get; set; }
    public bool NotifySaleOnQuestion { get; set; }
}

public class FranchisePortalAssistantTestModel
{
    /// <summary>
    /// An omitted id binds as 0, not null.
    /// </summary>
    public int AccessCodeId { get; set; }
    public string? Question { get; set; }
}

public class FranchisePriceExportModel
{
    public int ProvinceId { get; set; }
    /// <summary>
    /// The list starts out empty, but a payload that sends an explicit null still leaves it null.
    /// </summary>
    public List<int>? WardIds { get; set; } = new();
    public int VehicleCount { get; set; }
}
