/*
 * Declares the contracts of the social-chat staff and distribution services. They cover
 * visibility, working hours and presence, assignment journaling and distribution, queue and SLA
 * sweeps, and quick replies. They also cover attachments, quoting, history sync, media archiving,
 * the staff directory, channel staffing, and the settings readers these services consult. Two
 * enums carry the working-hours state and the visibility level. Time-dependent operations take an
 * explicit now or at instant rather than reading the clock, and every member is asynchronous
 * except FromPresences.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// NotSet is 0, so an uninitialized field of this enum reads as NotSet.
/// </summary>
public enum ChatStaffWorkingHoursState
{
    NotSet = 0,
    Own = 1,
    Invalid = 2
}

/// <summary>
/// No member is 0, so default(ChatVisibilityLevel) is not a named level. All values are written
/// explicitly, so reordering the members does not change their numbers.
/// </summary>
public enum ChatVisibilityLevel
{
    Self = 1,
    Team = 2,
    Channel = 3,
    All = 4,
    Staff = 5
}

/// <summary>
/// One user can resolve to two visibilities: a general one and one used for the queue.
/// </summary>
public interface IChatVisibilityResolver
{
    Task<ChatVisibility> ResolveAsync(int userId);

    Task<ChatVisibility> ResolveForQueueAsync(int userId);
}

/// <summary>
/// GetManyAsync and FromPresences return dictionaries keyed by staff id. FromPresences is
/// synchronous and works from presences the caller already holds, applying the given time offset.
/// </summary>
public interface IChatStaffWorkingHoursProvider
{
    Task<IReadOnlyDictionary<int, ChatStaffWorkingHours>> GetManyAsync(IReadOnlyCollection<int> staffIds);
    Task<ChatStaffWorkingHours> GetAsync(int staffId);

    IReadOnlyDictionary<int, ChatStaffWorkingHours> FromPresences(
        IReadOnlyCollection<int> staffIds,
        IReadOnlyDictionary<int, Lada.Framework.Data.Domains.SocialChat.ChatAgentPresence> presences,
        TimeSpan offset);
}

public interface IChatCustomerAlignmentService
{
    /// <summary>
    /// Returns an int and carries the actor's id and name along with the cutReadAccess choice.
    /// </summary>
    Task<int> MoveConversationsToManagerAsync(int customerId, int newManagerId, bool cutReadAccess, int actorUserId, string actorUserName);

    Task<ChatCustomerAlignment> AlignAfterLinkAsync(Lada.Framework.Data.Domains.SocialChat.ChatConversation conversation, Lada.Framework.Data.Domains.Crm.Customer customer, int actorUserId, string actorUserName);
}

public interface IChatDistributionEngine
{
    /// <summary>
    /// The source defaults to ChatDecisionSource.Inbound when the caller gives none.
    /// </summary>
    Task<ChatDistributionOutcome> TryDistributeAsync(Lada.Framework.Data.Domains.SocialChat.ChatConversation conversation, DateTimeOffset now, ChatDecisionSource source = ChatDecisionSource.Inbound);

    /// <summary>
    /// The caller supplies the staff ids to leave out of the evaluation.
    /// </summary>
    Task<ChatDistributionResult> EvaluateAsync(Lada.Framework.Data.Domains.SocialChat.ChatConversation conversation, IReadOnlyCollection<int> excludedStaffIds, DateTimeOffset now);
}

public interface IChatDistributionReplayService
{
    /// <summary>Chạy lại rule phân phối trên toàn bộ hội thoại trong khoảng thời gian.</summary>
    Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatDistributionReplayResult> ReplayAsync(DateTimeOffset from, DateTimeOffset to, int chatChannelId = 0);
}

public interface IChatDecisionQueryService
{
    /// <summary>
    /// Searches with SmartTable paging for the given current user.
    /// </summary>
    Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatAssignmentDecisionItem>> SearchAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param, int currentUserId);
}

public interface IChatQuickReplyUsageRecorder
{
    /// <summary>
    /// Takes the usage instant from the caller.
    /// </summary>
    Task RecordUseAsync(int quickReplyId, DateTimeOffset usedAt);
}

public interface IChatQuickReplyService
{
    Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatQuickReplyItem>> ForPickerAsync(int userId);
    /// <summary>
    /// Shared-reply management rights arrive as the canManageShared flag, and scope is passed as a
    /// ChatQuickReplyScope.
    /// </summary>
    Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatQuickReplyItem>> SearchAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param, ChatQuickReplyScope scope, int userId, bool canManageShared);
    Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatQuickReplyItem> GetByIdAsync(int id, int userId, bool canManageShared);
    /// <summary>
    /// Personal and shared replies have separate save and delete methods, all of which take the
    /// acting user's id and name.
    /// </summary>
    Task<Lada.Framework.DTO.BaseResult> SavePersonalAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.SaveChatQuickReplyModel model, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> SaveSharedAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.SaveChatQuickReplyModel model, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> DeletePersonalAsync(int id, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> DeleteSharedAsync(int id, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> SendAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.SendQuickReplyModel model, int userId, string userName);
}

public interface IChatAssignmentJournal
{
    Task RecordChangeAsync(ChatAssignmentChange change);

    Task ApplyChangeAsync(Lada.Framework.Data.Domains.SocialChat.ChatConversation conversation, ChatAssignmentChange change);

    /// <summary>
    /// The two Try methods report success as a bool. The release variant also names the staff id
    /// expected to hold the conversation.
    /// </summary>
    Task<bool> TryAssignUnclaimedAsync(Lada.Framework.Data.Domains.SocialChat.ChatConversation conversation, ChatAssignmentChange change, DateTimeOffset now);

    Task<bool> TryReleaseOverdueAsync(Lada.Framework.Data.Domains.SocialChat.ChatConversation conversation, ChatAssignmentChange change, int expectedStaffId, DateTimeOffset now);

    /// <summary>
    /// Works by conversation and staff ids rather than a loaded conversation, and records a
    /// ChatReleaseReason with a note.
    /// </summary>
    Task<Lada.Framework.DTO.BaseResult> RevokeReadAccessAsync(int conversationId, int staffId, Lada.Framework.Data.Enums.ChatReleaseReason reason, string note, int actorUserId, string actorUserName);

    Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatAssignmentItem>> GetHistoryAsync(int conversationId);
}

public interface IChatAgentAvailabilityResolver
{
    /// <summary>
    /// Bulk and single forms exist for statuses and working hours. The bulk forms return
    /// dictionaries keyed by staff id, and statuses are evaluated at the given instant.
    /// </summary>
    Task<IReadOnlyDictionary<int, ChatAgentStatus>> GetEffectiveStatusesAsync(IReadOnlyCollection<int> staffIds, DateTimeOffset at);
    Task<ChatAgentStatus> GetEffectiveStatusAsync(int staffId, DateTimeOffset at);

    Task<Lada.Framework.Data.Domains.SocialChat.ChatAgentPresence> GetPresenceAsync(int staffId);

    Task<ChatStaffWorkingHours> GetWorkingHoursAsync(int staffId);

    Task<IReadOnlyDictionary<int, ChatStaffWorkingHours>> GetWorkingHoursManyAsync(IReadOnlyCollection<int> staffIds);
}

public interface IChatAgentPresenceService
{
    Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatAgentPresenceItem> GetPresenceItemAsync(int staffId, DateTimeOffset at);
    /// <summary>
    /// The Staff variants take the acting user's id separately from the target, while the My
    /// variants act on the caller's own id.
    /// </summary>
    Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatAgentPresenceItem> GetStaffPresenceItemAsync(int staffId, int actorUserId, DateTimeOffset at);
    Task<Lada.Framework.DTO.BaseResult> SetMyStatusAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.ChatPresenceModel model, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> SetStaffStatusAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.ChatPresenceModel model, int actorUserId, string actorUserName);
    Task<Lada.Framework.DTO.BaseResult> SetMyWorkingHoursAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.ChatWorkingHoursModel model, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> SetStaffWorkingHoursAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.ChatWorkingHoursModel model, int actorUserId, string actorUserName);
    Task<Lada.Framework.DTO.BaseResult> SuspendAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.ChatPresenceSuspendModel model, int actorUserId, string actorUserName);
    Task<Lada.Framework.DTO.BaseResult> DelegateAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.ChatPresenceDelegateModel model, int actorUserId, string actorUserName);
    Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatPresenceDurationItem>> SearchDurationsAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param, int currentUserId);

    /// <summary>
    /// Takes now from the caller and returns a sweep result.
    /// </summary>
    Task<ChatPresenceExpirySweepResult> SweepExpiredStatusesAsync(DateTimeOffset now);
}

public interface IChatPresenceSettings
{
    /// <summary>
    /// Each setting is read asynchronously as a single value.
    /// </summary>
    Task<ChatWorkingHours> GetWorkingHoursAsync();
    Task<int> GetMaxSelfStatusMinutesAsync();
    Task<int> GetMaxLeaveDaysAsync();
    Task<int> GetDelegateOnLeaveDaysAsync();
}

public interface IChatAttachmentService
{
    /// <summary>
    /// subFolder defaults to null.
    /// </summary>
    Task<ChatAttachmentResult> SaveImageAsync(IFormFile file, string subFolder = null);
}

public interface IChatQuoteResolver
{
    Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatMessageQuoteItem> ResolveAsync(Lada.Framework.Data.Domains.SocialChat.ChatMessage message);

    /// <summary>
    /// Resolves quotes for many messages of one conversation, returned as a dictionary keyed by
    /// int.
    /// </summary>
    Task<IReadOnlyDictionary<int, Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatMessageQuoteItem>> ResolveManyAsync(int conversationId, IReadOnlyCollection<Lada.Framework.Data.Domains.SocialChat.ChatMessage> messages);
}

public interface IChatConversationWriter
{
    /// <summary>
    /// ClaimAsync and ReleaseOverdueAsync return an int. ReleaseOverdueAsync also takes the staff
    /// id expected to hold the conversation.
    /// </summary>
    Task<int> ClaimAsync(int conversationId, int staffId, DateTimeOffset now);

    Task MarkQueueAlertedAsync(int conversationId, DateTimeOffset now);
    Task MarkSlaRemindedAsync(int conversationId, DateTimeOffset now);

    Task<int> ReleaseOverdueAsync(int conversationId, int expectedStaffId, DateTimeOffset now);
}

public interface IChatQueueSweepService
{
    /// <summary>
    /// Both sweep services take the current instant from the caller.
    /// </summary>
    Task<ChatQueueSweepResult> SweepAsync(DateTimeOffset now);
}

public interface IChatSlaSettings
{
    Task<bool> IsEnabledAsync();
    Task<int> GetRemindMinutesAsync();
    Task<int> GetReclaimMinutesAsync();
}

public interface IChatSlaSweepService
{
    Task<ChatSlaSweepResult> SweepAsync(DateTimeOffset now);
}

public interface IChatWaitingContextProvider
{
    Task<ChatWaitingContext> GetAsync(IReadOnlyCollection<Lada.Framework.Data.Domains.SocialChat.ChatConversation> conversations, DateTimeOffset now);
}

public interface IChatHistorySyncService
{
    /// <summary>
    /// History sync and media archiving accept a cancellation token that defaults to none.
    /// ChatMediaArchiveService implements IChatMediaArchiveService.
    /// </summary>
    Task<ChatHistorySyncRunResult> SyncPendingAsync(CancellationToken cancellationToken = default);
    Task<Lada.Framework.DTO.BaseResult> SyncConversationAsync(int conversationId, int currentUserId, string userName, CancellationToken cancellationToken = default);
}

public interface IChatMediaArchiveService
{
    Task<ChatMediaArchiveRunResult> ArchivePendingAsync(CancellationToken cancellationToken = default);
}

public interface IChatDistributionSettings
{
    /// <summary>
    /// Distribution settings are read one value per call.
    /// </summary>
    Task<bool> IsDryRunAsync();
    Task<int> GetMaxOpenPerStaffAsync();
    Task<int> GetReleaseCooldownMinutesAsync();
    Task<int> GetQueueAlertMinutesAsync();
}

public interface IChatStaffDirectory
{
    /// <summary>
    /// Staff ids are nullable here, and names come back keyed by int.
    /// </summary>
    Task<IReadOnlyDictionary<int, string>> GetNamesAsync(IEnumerable<int?> staffIds);
    Task<string> GetNameAsync(int? staffId);

    /// <summary>
    /// SuggestAsync and IsAssignableAsync share the same optional filters: manager, self user and a
    /// restricting set of staff ids, all null when not given.
    /// </summary>
    Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatStaffOptionItem>> SuggestAsync(string keyword, int? managerId = null, int? selfUserId = null,
        IReadOnlyCollection<int> restrictToStaffIds = null);

    Task<bool> IsAssignableAsync(int staffId, int? managerId = null, int? selfUserId = null,
        IReadOnlyCollection<int> restrictToStaffIds = null);
}

public interface IChatScopeRevoker
{
    /// <summary>
    /// Revokes per user, per staff or for everyone.
    /// </summary>
    Task RevokeAsync(int userId);

    Task RevokeForStaffAsync(int staffId);

    Task RevokeAllAsync();
}

public interface IChatQualitySettings
{
    Task<bool> AffectsDistributionAsync();
    Task<int> GetMinDaysAsync();
    Task<int> GetMinSamplesAsync();
    /// <summary>
    /// The default quality score is a decimal, while the other quality settings are a bool and
    /// ints.
    /// </summary>
    Task<decimal> GetDefaultScoreAsync();
}

public interface IChatChannelCoverageService
{
    /// <summary>
    /// alsoLoadWorkingHoursOf defaults to null.
    /// </summary>
    Task<ChatCoverageBatch> LoadAsync(IReadOnlyCollection<int> chatChannelIds, DateTimeOffset from, DateTimeOffset to, IReadOnlyCollection<int> alsoLoadWorkingHoursOf = null);
}

public interface IChatChannelStaffService
{
    Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatChannelStaffItem>> GetByChannelAsync(int chatChannelId);
    /// <summary>
    /// Configuration rights are checked per channel and user.
    /// </summary>
    Task<bool> CanConfigureChannelAsync(int chatChannelId, int userId);

    Task<Lada.Framework.DTO.BaseResult> SaveAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.ChatChannelStaffModel model, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> RemoveAsync(int id, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> UpdateAssignmentSettingsAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat.ChatChannelAssignmentModel model, int userId, string userName);

    Task<bool> IsAssignableToChannelAsync(int chatChannelId, int staffId);
    Task<List<int>> GetActiveStaffIdsAsync(int chatChannelId);
    /// <summary>
    /// Read queries over one channel's staff return ids or candidate records. Only
    /// GetChannelPeerIdsOfConversationAsync starts from a conversation id.
    /// </summary>
    Task<List<ChatChannelCandidate>> GetDistributionCandidatesAsync(int chatChannelId);
    Task<List<int>> GetChannelLeaderIdsAsync(int chatChannelId);
    Task<List<int>> GetRestrictedStaffIdsAsync(int chatChannelId);
    Task<List<int>> GetChannelPeerIdsOfConversationAsync(int conversationId);
}
