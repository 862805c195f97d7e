/*
 * Contracts for chat quality scoring: criterion providers, identified by ProviderCode, return a
 * raw value per staff id for a time window. The query and recompute services expose personal and
 * team scores and a recompute run at a given time.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;

public interface IChatQualityCriterionProvider
{
    string ProviderCode { get; }
    Task<IReadOnlyDictionary<int, ChatQualityRawValue>> GetAsync(IReadOnlyCollection<int> staffIds, ChatQualityWindow window);
}

public interface IChatQualityQueryService
{
    Task<ChatQualityMyScoreItem> GetMyScoreAsync(int userId, DateTimeOffset now);
    Task<List<ChatQualityTeamItem>> GetTeamAsync(int userId);
}

public interface IChatQualityRecomputeService
{
    Task<ChatQualityRecomputeResult> RecomputeAsync(DateTimeOffset now);
}
