using AutoMapper;
using Lada.Framework.Data.Domains.AI;
using Soldevel.BackEnd.Infrastructures.DTO.Items.AI;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AI;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    /// <summary>
    /// AutoMapper profile for AI records; the item maps shape output and the model maps feed create
    /// and update.
    /// </summary>
    public class AiMappingProfile : Profile
    {
        public AiMappingProfile()
        {
            CreateMap<MarketingContent, MarketingContentItem>()
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.ToString()));

            // [VN] AI Provider — Item map: mask apiKey ở tầng mapping.
            // [EN] Item map: mask the API key here so no other layer/serializer sees it.
            // [JA] AI プロバイダー Item マップ: API キーのマスクはマッピングで行う。
            CreateMap<AiProvider, AiProviderItem>()
                .ForMember(dest => dest.MaskedApiKey, opt => opt.MapFrom(src => MaskApiKey(src.ApiKey)))
                .ForMember(dest => dest.ModelCount, opt => opt.MapFrom(src => CountModels(src.SyncedModelsJson)));

            // Model → Entity: dùng cho create/update. Các trường hệ thống (Created/Updated/IsDeleted...)
            // được service set thủ công, mapping bỏ qua để không ghi đè.
            // Model → entity for create/update; system fields are set by the service, not by mapping.
            CreateMap<AiProviderModel, AiProvider>()
                .ForMember(dest => dest.CreatedTime, opt => opt.Ignore())
                .ForMember(dest => dest.UpdatedTime, opt => opt.Ignore())
                .ForMember(dest => dest.IsDeleted, opt => opt.Ignore())
                .ForMember(dest => dest.SyncedModelsJson, opt => opt.Ignore())
                .ForMember(dest => dest.LastSyncedAt, opt => opt.Ignore());
            // [VN] Template prompt
            // [EN] Prompt template
            CreateMap<PromptTemplate, PromptTemplateItem>();
            // Same rule as the provider map: timestamps and the delete flag stay as the service
            // set them.
            CreateMap<PromptTemplateModel, PromptTemplate>()
                .ForMember(dest => dest.CreatedTime, opt => opt.Ignore())
                .ForMember(dest => dest.UpdatedTime, opt => opt.Ignore())
                .ForMember(dest => dest.IsDeleted, opt => opt.Ignore());
        }

        // [VN] Tạo chuỗi mask từ apiKey
        // [EN] Build the masked key string
        // [JA] API キーからマスク文字列を作る
        private static string MaskApiKey(string? apiKey) => Lada.Framework.Infrastructures.Services.Ai.AiProviderKeys.Describe(apiKey);

        // [VN] Đếm số model trong cache catalog
        // [EN] Count models in the cached catalog
        // [JA] キャッシュされたカタログ内のモデル数を数える
        private static int CountModels(string? modelsJson)
        {
            // Null or empty catalog counts as zero models.
            if (string.IsNullOrEmpty(modelsJson)) return 0;
            try
            {
                // Elements are read as plain objects, so only the top-level array length matters,
                // not the element shape.
                var list = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<object>>(modelsJson);
                // A JSON literal null deserializes to null and counts as zero.
                return list?.Count ?? 0;
            }
            catch { return 0; }
        }
    }
}
