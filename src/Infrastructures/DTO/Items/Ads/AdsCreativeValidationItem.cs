namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

/// <summary>
/// Result of checking a creative against the platform limits: errors block saving, warnings do not.
/// </summary>
public class AdsCreativeValidationItem
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}
