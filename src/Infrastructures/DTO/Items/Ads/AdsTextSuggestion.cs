namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

/// <summary>
/// A creative text shortened to the platform limit when it is too long (cut at a word boundary).
/// </summary>
public class AdsTextSuggestion
{
    public string OriginalText { get; set; } = string.Empty;
    public string SuggestedText { get; set; } = string.Empty;
    public int OriginalLength { get; set; }
    public int MaxLength { get; set; }
    public bool IsTruncated { get; set; }
}
