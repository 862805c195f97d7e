namespace Lada.Framework.DTO.Results.Media;

/// <summary>Answer of a picture upload: the stored media's id and URL.</summary>
public class UploadPictureResult : BaseResult
{
    public Guid Id { get; set; }
    public string? Url { get; set; }
    public string? OgImageUrl { get; set; }
}
