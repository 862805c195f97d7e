using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Adds the chosen page id to the token and state used for the page lookup.
/// </summary>
public class ConnectFacebookPageModel : FacebookPagesLookupModel
{
    /// <summary>Facebook Page Id user chọn trong dropdown</summary>
    [Required]
    public string PageId { get; set; } = string.Empty;
}
