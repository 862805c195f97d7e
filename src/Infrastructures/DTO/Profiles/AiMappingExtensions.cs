/*
 * Extension methods that turn the AI domain entities (marketing content, prompt templates, AI
 * providers) into their item DTOs by calling the generic MapTo extension with explicit source and
 * destination types.
 */
using Lada.Framework.Data.Domains.AI;
using Soldevel.BackEnd.Infrastructures.DTO.Items.AI;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public static class AiMappingExtensions
    {
        public static MarketingContentItem ToItem(this MarketingContent entity) => entity.MapTo<MarketingContent, MarketingContentItem>();
        public static PromptTemplateItem ToItem(this PromptTemplate entity) => entity.MapTo<PromptTemplate, PromptTemplateItem>();
        public static AiProviderItem ToItem(this AiProvider entity) => entity.MapTo<AiProvider, AiProviderItem>();
    }
}
