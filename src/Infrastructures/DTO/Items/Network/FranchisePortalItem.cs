/*
 * Data shapes for the franchise portal: section lists, form options and content blocks, access
 * codes with their price scope, unlocked sections and history, visitor event logs with per-section
 * totals, chat messages, and the assistant's configuration and test output. FranchisePortalResult
 * is the shared BaseResult base, and its draft, preview, access-code-create, assistant-test and
 * file subtypes add fields for their own operation. Enum values travel next to a separate
 * display-name string. Collections start as empty lists, so they are never null unless a caller
 * assigns null.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>
/// Base outcome for portal operations. Both failure factories return BadRequest, and only
/// IsNotFound separates a missing record from invalid input.
/// </summary>
public class FranchisePortalResult : BaseResult
{
    public bool IsNotFound { get; set; }
    public int Id { get; set; }

    /// <summary>
    /// Id defaults to 0 when there is no record to report; for example, Ok() yields Success with Id
    /// 0.
    /// </summary>
    public static FranchisePortalResult Ok(int id = 0) => new() { Result = Result.Success, Id = id };
    public static FranchisePortalResult NotFound(string message) => new() { Result = Result.BadRequest, IsNotFound = true, Message = message };
    /// <summary>
    /// These factories return the base type, so subtypes that have no factories of their own, such
    /// as the draft or preview results, must be built directly.
    /// </summary>
    public static FranchisePortalResult Invalid(string message) => new() { Result = Result.BadRequest, Message = message };
}

public class FranchisePortalSectionItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? IconKey { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Kind and KindName are set separately; the class does not derive the name from the enum, so
    /// both must be filled together.
    /// </summary>
    public Lada.Framework.Data.Enums.FranchisePortalSectionKind Kind { get; set; }
    public string KindName { get; set; } = string.Empty;
    public int? TopicId { get; set; }
    public bool IsPublished { get; set; }
    public System.DateTimeOffset? PublishedAt { get; set; }
    public string? PublishedByUserName { get; set; }
    /// <summary>
    /// Same pairing as Kind: NarrationStatusName is not computed from NarrationStatus.
    /// </summary>
    public Lada.Framework.Data.Enums.FranchisePortalNarrationStatus NarrationStatus { get; set; }
    public string NarrationStatusName { get; set; } = string.Empty;
    public System.DateTimeOffset? NarrationAudioAt { get; set; }
    public System.DateTimeOffset? UpdatedTime { get; set; }
    public string? UpdatedByUserName { get; set; }
}

public class FranchisePortalSectionDetailItem : FranchisePortalSectionItem
{
    public string? TopicSystemName { get; set; }
    public string? NarrationScript { get; set; }
    public System.DateTimeOffset? NarrationScriptAt { get; set; }
    public string? NarrationError { get; set; }
    public string? NarrationVoiceKey { get; set; }
    public int? NarrationDurationSec { get; set; }
    public string PortalPath { get; set; } = string.Empty;
}

public class FranchisePortalSectionFormOptionsItem
{
    public System.Collections.Generic.List<FranchisePortalIconOption> Icons { get; set; } = new();
    /// <summary>
    /// ReservedSlugs is a plain list; checking a slug against it falls to the code that uses these
    /// options.
    /// </summary>
    public System.Collections.Generic.List<string> ReservedSlugs { get; set; } = new();
    public string BasePath { get; set; } = string.Empty;
}

public class FranchisePortalSectionBlocksItem
{
    public int SectionId { get; set; }
    public string Title { get; set; } = string.Empty;
    public Lada.Framework.Data.Enums.FranchisePortalSectionKind Kind { get; set; }
    public bool HasBlocks { get; set; }
    public string? Notice { get; set; }
    public BlockProfileItem Profile { get; set; } = new();
    /// <summary>
    /// Blocks and Profile reuse the CMS block types, so a portal section's content has the same
    /// shape as CMS product blocks.
    /// </summary>
    public System.Collections.Generic.List<ProductBlockModel> Blocks { get; set; } = new();
    /// <summary>
    /// Two independent warning lists are carried, FileWarnings and PublishedFileWarnings, and
    /// neither is derived from the other.
    /// </summary>
    public System.Collections.Generic.List<FranchisePortalBlockFileWarning> FileWarnings { get; set; } = new();
    public string? DraftVersion { get; set; }
    public bool HasUnpublishedChanges { get; set; }
    public bool IsPublished { get; set; }
    public System.DateTimeOffset? PublishedAt { get; set; }
    public string? PublishedByUserName { get; set; }
    public System.Collections.Generic.List<FranchisePortalBlockFileWarning> PublishedFileWarnings { get; set; } = new();
}

public class FranchisePortalBlockFileWarning
{
    public int BlockNumber { get; set; }
    public string? BlockTitle { get; set; }
    public string BlockTypeName { get; set; } = string.Empty;
    public int FileId { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Adds DraftChanged to the base result; with no factory here, it starts false unless set.
/// </summary>
public class FranchisePortalDraftResult : FranchisePortalResult
{
    public bool DraftChanged { get; set; }
}

public class FranchisePortalPreviewResult : FranchisePortalResult
{
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// ExpiresAt is nullable, so a preview result can carry a path with no expiry.
    /// </summary>
    public System.DateTimeOffset? ExpiresAt { get; set; }
}

public class FranchisePortalAccessCodeItem
{
    public int Id { get; set; }
    /// <summary>
    /// The list item exposes only CodePrefix; the full Code is on the detail subclass and on the
    /// create result.
    /// </summary>
    public string CodePrefix { get; set; } = string.Empty;
    public int? FranchiseLeadId { get; set; }
    public string? FranchiseLeadCode { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerPhone { get; set; }
    public string State { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
    /// <summary>
    /// ExpiresAt is required but RevokedAt is nullable; State and StateName are plain strings whose
    /// values come from the code that fills them.
    /// </summary>
    public System.DateTimeOffset ExpiresAt { get; set; }
    public System.DateTimeOffset? RevokedAt { get; set; }
    public string? RevokedByUserName { get; set; }
    public string? RevokedReason { get; set; }
    public string? Note { get; set; }
    public System.Collections.Generic.List<string> ProvinceCodes { get; set; } = new();
    /// <summary>
    /// PriceScopeState starts as the string "none" rather than empty, so an unset item still
    /// reports a state.
    /// </summary>
    public string PriceScopeState { get; set; } = "none";
    public string? PriceScopeLabel { get; set; }
    public string? PriceScopeProvinceName { get; set; }
    public System.DateTimeOffset? LastAccessAt { get; set; }
    public int AccessCount { get; set; }
    public int QuestionCount { get; set; }
    public int UnlockedCount { get; set; }
    public int ActiveSectionCount { get; set; }
    public System.DateTimeOffset? CreatedTime { get; set; }
    public string? CreatedByUserName { get; set; }
}

public class FranchisePortalPriceProvinceOption
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class FranchisePortalAccessCodeDetailItem : FranchisePortalAccessCodeItem
{
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// PriceScope is nullable while Sections and RecentHistory start empty, so a code without a
    /// price scope still has usable lists.
    /// </summary>
    public FranchisePortalAccessPriceScopeItem? PriceScope { get; set; }
    public System.Collections.Generic.List<FranchisePortalAccessSectionItem> Sections { get; set; } = new();
    public System.Collections.Generic.List<FranchisePortalAccessHistoryItem> RecentHistory { get; set; } = new();
}

public class FranchisePortalAccessPriceScopeItem
{
    public string ProvinceName { get; set; } = string.Empty;
    public string? TierName { get; set; }
    public string? TierLabel { get; set; }
    public string? TierMessage { get; set; }
    public System.Collections.Generic.List<FranchisePortalAccessPriceWardItem> Wards { get; set; } = new();
}

public class FranchisePortalAccessSectionItem
{
    public int SectionId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? IconKey { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Unlocked, UnlockedAt and UnlockedByUserName are independent fields; nothing here requires
    /// UnlockedAt to be set when Unlocked is true.
    /// </summary>
    public bool IsDataSection { get; set; }
    public bool Unlocked { get; set; }
    public System.DateTimeOffset? UnlockedAt { get; set; }
    public string? UnlockedByUserName { get; set; }
}

public class FranchisePortalAccessHistoryItem
{
    public int Id { get; set; }
    public Lada.Framework.Data.Enums.FranchisePortalAccessHistoryAction Action { get; set; }
    public string ActionName { get; set; } = string.Empty;
    public string? Detail { get; set; }
    /// <summary>
    /// ByUserId is non-nullable, so each history entry carries an acting user id, while At may be
    /// null.
    /// </summary>
    public int ByUserId { get; set; }
    public string ByUserName { get; set; } = string.Empty;
    public System.DateTimeOffset? At { get; set; }
}

public class FranchisePortalAccessCodeCreateResult : FranchisePortalResult
{
    /// <summary>
    /// Code and ExpiresAt default to empty and null; the factories inherited from
    /// FranchisePortalResult return the base type and cannot fill them.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public System.DateTimeOffset? ExpiresAt { get; set; }
}

public class FranchisePortalEventItem
{
    /// <summary>
    /// Id is a long, unlike the int ids elsewhere, while VisitId stays an int and SectionId is
    /// nullable.
    /// </summary>
    public long Id { get; set; }
    public int VisitId { get; set; }
    public int? SectionId { get; set; }
    public string? SectionTitle { get; set; }
    public Lada.Framework.Data.Enums.FranchisePortalEventType EventType { get; set; }
    public string EventTypeName { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public int? DurationSec { get; set; }
    public System.DateTimeOffset At { get; set; }
}

public class FranchisePortalSectionTotalItem
{
    public int SectionId { get; set; }
    public string? SectionTitle { get; set; }
    /// <summary>
    /// DurationSec here is a non-nullable total, whereas each event's DurationSec may be null; how
    /// nulls are summed is up to the producer.
    /// </summary>
    public int DurationSec { get; set; }
    public int OpenCount { get; set; }
}

public class FranchisePortalEventsItem
{
    /// <summary>
    /// TotalRecord is set independently of Items.Count and, with PageIndex and PageSize, describes
    /// paging, so Items can hold fewer rows than TotalRecord.
    /// </summary>
    public int TotalRecord { get; set; }
    public System.Collections.Generic.List<FranchisePortalEventItem> Items { get; set; } = new();
    public System.Collections.Generic.List<FranchisePortalSectionTotalItem> SectionTotals { get; set; } = new();
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}

public class FranchisePortalChatMessageItem
{
    public int Id { get; set; }
    public Lada.Framework.Data.Enums.FranchisePortalChatRole Role { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public Lada.Framework.Data.Enums.FranchisePortalChatStatus Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public int? AnswerToId { get; set; }
    public string? Model { get; set; }
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public int? LatencyMs { get; set; }
    public System.DateTimeOffset At { get; set; }
}

public class FranchisePortalAssistantConfigItem
{
    /// <summary>
    /// ProviderId and EffectiveProviderId are separate nullable fields; ProviderChangedSinceSave
    /// and the ProviderChanges list are set alongside them rather than computed here.
    /// </summary>
    public int? ProviderId { get; set; }
    public string Model { get; set; } = string.Empty;
    public string DefaultModel { get; set; } = string.Empty;
    public string Knowledge { get; set; } = string.Empty;
    public int MaxQuestionsPerDay { get; set; }
    public int MaxContextChars { get; set; }
    public bool NotifySaleOnQuestion { get; set; }
    public int? EffectiveProviderId { get; set; }
    public bool ProviderChangedSinceSave { get; set; }
    public System.Collections.Generic.List<string> ProviderChanges { get; set; } = new();
    /// <summary>
    /// These length and count limits are plain values; nothing in this class enforces them on
    /// Knowledge or on questions.
    /// </summary>
    public int MaxKnowledgeLength { get; set; }
    public int MaxQuestionLength { get; set; }
    public System.Collections.Generic.List<FranchisePortalAssistantProviderItem> Providers { get; set; } = new();
}

public class FranchisePortalAssistantTestResult : FranchisePortalResult
{
    public string Answer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string StopReason { get; set; } = string.Empty;
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public int? CacheReadInputTokens { get; set; }
    /// <summary>
    /// LatencyMs is non-nullable here, unlike on chat messages, while the token counts, including
    /// cache reads, stay nullable.
    /// </summary>
    public int LatencyMs { get; set; }
    /// <summary>
    /// Sections holds per-section entries with their own Chars and Truncated values beside the
    /// overall ContextChars; no total is computed from them here.
    /// </summary>
    public System.Collections.Generic.List<FranchisePortalAiSectionUseItem> Sections { get; set; } = new();
    public int ContextChars { get; set; }
    public bool IncludesPrice { get; set; }
    public bool AccessCodeIsAlive { get; set; }
}

public class FranchisePortalAiSectionUseItem
{
    public int SectionId { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool IsUnlocked { get; set; }
    public int Chars { get; set; }
    public bool Truncated { get; set; }
}

public class FranchisePortalFileResult : FranchisePortalResult
{
    public FranchisePortalFileItem? File { get; set; }

    /// <summary>
    /// Copies file.Id into Id so the base Id matches the file; a null file throws a
    /// NullReferenceException here.
    /// </summary>
    public static FranchisePortalFileResult Ok(FranchisePortalFileItem file) => new()
    {
        Result = Result.Success, Id = file.Id, File = file
    };

    /// <summary>
    /// Declared with new to hide the base Invalid and return this subtype; when called through
    /// FranchisePortalResult, it still yields the base type.
    /// </summary>
    public static new FranchisePortalFileResult Invalid(string message) => new()
    {
        Result = Result.BadRequest, Message = message
    };
}
