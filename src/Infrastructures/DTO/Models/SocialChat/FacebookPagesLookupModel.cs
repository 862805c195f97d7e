namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Both fields are optional.
/// </summary>
public class FacebookPagesLookupModel
{
    /// <summary>User Access Token từ FB.login</summary>
    public string? UserAccessToken { get; set; }

    public string? State { get; set; }
}
