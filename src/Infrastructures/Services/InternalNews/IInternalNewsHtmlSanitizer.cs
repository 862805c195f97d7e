using Soldevel.BackEnd.Infrastructures.Services.InternalNews;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    public interface IInternalNewsHtmlSanitizer
    {
        /// <summary>پاک‌سازی HTML ویرایشگر غنی با فهرست مجاز تگ‌ها و ویژگی‌ها.</summary>
        string Sanitize(string html);

        /// <summary>محمولهٔ JSON هر بلوک: بلوک متن و HTML را پاک‌سازی می‌کند.</summary>
        string SanitizeBlockPayload(ProductBlockType blockType, string payload);
    }
}
