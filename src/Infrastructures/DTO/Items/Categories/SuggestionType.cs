/*
 * Lists the three administrative levels a suggestion can name, each with a display label in its
 * Description attribute.
 */
using System.ComponentModel;
using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    public enum SuggestionType
    {
        [Description("Quận / Huyện")]
        District = 1,
        [Description("Phường / xã")]
        Ward = 2,
        [Description("Tỉnh / thành phố")]
        City = 3,
    }
}
