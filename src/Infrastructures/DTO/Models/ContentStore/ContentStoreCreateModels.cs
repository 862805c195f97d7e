/*
 * Two report shapes: a validation issue that names its rule, field, position and message, and the
 * status of an image with its asset URLs and a QA note.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

public class ContentStoreIssueModel
{
    public string Rule { get; set; }
    public string Field { get; set; }
    public string Position { get; set; }
    public string Message { get; set; }
}

public class ContentImageStatusModel
{
    public int ImageId { get; set; }
    public string AssetUrl { get; set; }
    public string OgAssetUrl { get; set; }
    public Lada.Framework.Data.Enums.ContentImageStatus? Status { get; set; }
    public string QaNote { get; set; }
}
