/*
 * Carries two integer SEO length limits, for meta title and meta description, nested under
 * SeoSetting.
 */
namespace Soldevel.BackEnd.Infrastructures.AppSettings
{
    public class CmsSetting
    {
        public SeoSetting SeoSetting { get; set; }
    }

    public class SeoSetting
    {
        public int MetaTitleLength { get; set; }
        public int MetaDescriptionLength { get; set; }
    }
}
