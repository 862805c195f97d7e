using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Backlog yaş aralığı (gün).
/// </summary>
public sealed record FranchiseLeadBacklogBucket(string Key, string Label, int MinDays, int? MaxDays);

/// <summary>
/// Backlog hesabı için sadece status/il/tarih.
/// </summary>
public sealed record FranchiseLeadBacklogRow(FranchiseLeadStatus Status, string? ProvinceCode, string? ProvinceName, DateTimeOffset? LastActivity);
