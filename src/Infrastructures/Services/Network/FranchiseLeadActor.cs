namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Nguoi chiu trach nhiem (phu trach chinh) cua mot khach hang/lead.
/// </summary>
public sealed record FranchiseLeadActor(int UserId, string UserName);
