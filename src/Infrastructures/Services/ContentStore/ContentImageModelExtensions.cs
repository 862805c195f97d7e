using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>Image rows of an article from its payload (the reverse of the service's ToImageModel).</summary>
public static class ContentImageModelExtensions
{
    /// <summary>
    /// A new image row of the article, waiting for review. Role and Decision were checked by the
    /// image validator before this runs; the text on the image is kept as JSON.
    /// </summary>
    public static ContentImage ToEntity(this ContentImageModel model, int articleId)
        => new ContentImage
        {
            ArticleId = articleId,
            OrderNo = model.OrderNo,
            Role = model.Role ?? default,
            H2Key = model.H2Key,
            Decision = model.Decision ?? default,
            NoneReason = model.NoneReason,
            FrameCode = model.FrameCode,
            Lane = model.Lane,
            Tool = model.Tool,
            WidthPx = model.WidthPx,
            HeightPx = model.HeightPx,
            TextOnImageJson = ContentStoreJson.Serialize(model.TextOnImage),
            BriefVi = model.BriefVi,
            CaptionAlt = model.CaptionAlt,
            PromptEn = model.PromptEn,
            StyleBaseVersion = model.StyleBaseVersion,
            DoNotExtra = model.DoNotExtra,
            Status = ContentImageStatus.Ready,
        };
}
