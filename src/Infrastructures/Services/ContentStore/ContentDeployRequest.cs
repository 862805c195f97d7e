namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// Dữ liệu của một yêu cầu deploy.
/// </summary>
public sealed record ContentDeployRequest(
    string Scheme,
    string Host,
    string RemoteIp,
    string ClientIp,
    string ForwardedFor,
    string ForwardedProto,
    bool ClientIpAllowedByWhitelist);
