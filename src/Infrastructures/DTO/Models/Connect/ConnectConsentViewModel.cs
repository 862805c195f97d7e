namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Connect;

/// <summary>The consent page: which client asks which scopes of which resource for which user.</summary>
public class ConnectConsentViewModel
{
    public string ClientName { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string ResourceName { get; set; } = string.Empty;
    public List<ConnectScopeViewModel> Scopes { get; set; } = new();
    /// <summary>The authorize request's parameters, posted back with the decision.</summary>
    public List<KeyValuePair<string, string>> Parameters { get; set; } = new();
}

public class ConnectScopeViewModel
{
    public string Code { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
