/*
 * JSON shapes for dynamic client registration: the request a client posts, the response that
 * returns its assigned client id and settings, and an error body. JsonProperty maps each
 * PascalCase property to its snake_case name on the wire, so renaming a property leaves the JSON
 * unchanged, but editing an attribute string changes it.
 */
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

/// <summary>
/// RFC7591 — Dynamic Client Registration request body.
/// </summary>
public class McpClientRegistrationRequest
{
    [JsonProperty("client_name")]
    public string ClientName { get; set; }

    [JsonProperty("redirect_uris")]
    public List<string> RedirectUris { get; set; }

    [JsonProperty("grant_types")]
    public List<string> GrantTypes { get; set; }

    [JsonProperty("response_types")]
    public List<string> ResponseTypes { get; set; }

    [JsonProperty("token_endpoint_auth_method")]
    public string TokenEndpointAuthMethod { get; set; }

    [JsonProperty("scope")]
    public string Scope { get; set; }

    [JsonProperty("application_type")]
    public string ApplicationType { get; set; }

    [JsonProperty("client_uri")]
    public string ClientUri { get; set; }

    [JsonProperty("logo_uri")]
    public string LogoUri { get; set; }

    [JsonProperty("software_id")]
    public string SoftwareId { get; set; }

    [JsonProperty("software_version")]
    public string SoftwareVersion { get; set; }
}

/// <summary>
/// Defaults fill every field of a response: an empty client id and scope, empty lists, an auth
/// method of "none" and an application type of "web".
/// </summary>
public class McpClientRegistrationResponse
{
    [JsonProperty("client_id")]
    public string ClientId { get; set; } = string.Empty;

    [JsonProperty("redirect_uris")]
    public List<string> RedirectUris { get; set; } = new();

    [JsonProperty("grant_types")]
    public List<string> GrantTypes { get; set; } = new();

    [JsonProperty("response_types")]
    public List<string> ResponseTypes { get; set; } = new();

    [JsonProperty("token_endpoint_auth_method")]
    public string TokenEndpointAuthMethod { get; set; } = "none";

    [JsonProperty("scope")]
    public string Scope { get; set; } = string.Empty;

    /// <summary>
    /// This stays 0 unless the code building the response assigns it.
    /// </summary>
    [JsonProperty("client_id_issued_at")]
    public long ClientIdIssuedAt { get; set; }

    [JsonProperty("client_name")]
    public string ClientName { get; set; }

    [JsonProperty("application_type")]
    public string ApplicationType { get; set; } = "web";
}

/// <summary>
/// Error body with a short error code string and an optional human-readable description.
/// </summary>
public class McpClientRegistrationError
{
    [JsonProperty("error")]
    public string Error { get; set; } = string.Empty;

    [JsonProperty("error_description")]
    public string ErrorDescription { get; set; }
}
