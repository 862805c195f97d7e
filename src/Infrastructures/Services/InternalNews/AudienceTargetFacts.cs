using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>Facts đã load sẵn để validate đối tượng nhận mà không lặp query theo từng dòng.</summary>
public sealed record AudienceTargetFacts(
    IReadOnlyDictionary<int, (AgencyType Type, string? Name)> Agencies,
    IReadOnlyDictionary<int, string> FranchiseUsers)
{
    /// <summary>
    /// Shared empty facts: no units or users are known, so lookups find nothing.
    /// </summary>
    public static readonly AudienceTargetFacts Empty = new(
        new Dictionary<int, (AgencyType, string?)>(),
        new Dictionary<int, string>());
}
