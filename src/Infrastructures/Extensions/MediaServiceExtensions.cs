/*
 * Registers the media stack in dependency injection and adds a forwarding service over it.
 * AddNewMediaServices binds the MediaProcessingSettings section and registers scoped image, video
 * and unified media services. The other two entry points call it first and may then add
 * BackwardCompatibleMediaService, which hands every call straight to IUnifiedMediaService. Every
 * registration is scoped, so one request shares one instance of each service.
 */
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Extensions;

public static class MediaServiceExtensions
{
    public static IServiceCollection AddNewMediaServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Cấu hình MediaProcessingSettings
        services.Configure<Lada.Framework.Infrastructures.AppSettings.MediaProcessingSettings>(
            configuration.GetSection("MediaProcessingSettings"));

        // Đăng ký Image Service mới
        services.AddScoped<Lada.Framework.Infrastructures.Services.IImageService>(provider => 
            new Lada.Framework.Infrastructures.Services.ImageService(
                provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<Lada.Framework.Infrastructures.AppSettings.MediaProcessingSettings>>(),
                provider.GetService<Lada.Framework.Infrastructures.Services.IAppConfigService>(),
                provider.GetService<Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Medias.Media>>()));

        // Đăng ký Video Service mới
        services.AddScoped<Lada.Framework.Infrastructures.Services.IVideoService>(provider => 
            new Lada.Framework.Infrastructures.Services.VideoService(
                provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<Lada.Framework.Infrastructures.AppSettings.MediaProcessingSettings>>(),
                provider.GetService<Lada.Framework.Infrastructures.Services.IAppConfigService>(),
                provider.GetService<Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Medias.Media>>()));

        // Đăng ký Unified Media Service
        services.AddScoped<Lada.Framework.Infrastructures.Services.IUnifiedMediaService, Lada.Framework.Infrastructures.Services.UnifiedMediaService>();

        return services;
    }

    /// <summary>
    /// Đăng ký dịch vụ mới cùng bridge service để đảm bảo backward compatibility
    /// </summary>
    public static IServiceCollection AddMediaServicesWithBackwardCompatibility(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Đăng ký dịch vụ mới
        services.AddNewMediaServices(configuration);

        // Đăng ký bridge service để đảm bảo backward compatibility
        services.AddScoped<IBackwardCompatibleMediaService, BackwardCompatibleMediaService>();

        return services;
    }

    /// <summary>
    /// Cấu hình trong file Startup.cs hoặc Program.cs
    /// </summary>
    public static IServiceCollection AddMediaServicesMigration(
        this IServiceCollection services,
        IConfiguration configuration,
        bool enableLegacyServices = true)
    {
        // Đăng ký dịch vụ mới
        services.AddNewMediaServices(configuration);

        // With the default of true, this registers exactly what
        // AddMediaServicesWithBackwardCompatibility does. With false, only the new services are
        // registered, so anything that needs IBackwardCompatibleMediaService fails to resolve.
        if (enableLegacyServices)
        {
            // Thêm bridge service để đảm bảo tính tương thích ngược
            services.AddScoped<IBackwardCompatibleMediaService, BackwardCompatibleMediaService>();
        }

        return services;
    }
}

/// <summary>
/// Backward compatibility service để đảm bảo không ảnh hưởng đến mã đang hoạt động
/// </summary>
public class BackwardCompatibleMediaService : IBackwardCompatibleMediaService
{
    private readonly IUnifiedMediaService _unifiedMediaService;

    public BackwardCompatibleMediaService(
        IUnifiedMediaService unifiedMediaService)
    {
        _unifiedMediaService = unifiedMediaService;
    }

    /// <summary>
    /// Each method awaits the unified service and returns its result unchanged, so the results and
    /// exceptions are exactly those of IUnifiedMediaService.
    /// </summary>
    public async Task<Lada.Framework.DTO.Results.Media.UploadPictureResult> UploadPictureAsync(IFormFile file, string picType)
    {
        var result = await _unifiedMediaService.UploadPictureAsync(file, picType);

        return result;
    }

    public async Task<Lada.Framework.DTO.Results.Media.UploadMediaResult> UploadMediaAsync(IFormFile file)
    {
        var result = await _unifiedMediaService.UploadMediaAsync(file);

        return result;
    }

    /// <summary>
    /// This keeps the older name without the Async suffix while it calls GetUrlBySystemPathAsync.
    /// </summary>
    public async Task<string> GetUrlBySystemPath(string systemPath)
    {
        var result = await _unifiedMediaService.GetUrlBySystemPathAsync(systemPath);

        return result;
    } 
} 
