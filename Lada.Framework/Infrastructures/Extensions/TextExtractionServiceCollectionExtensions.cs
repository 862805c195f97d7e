using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Lada.Framework.Infrastructures.Services.TextExtraction;

// The start imports Lada.Framework.Infrastructures.Extensions for its registration helpers.
namespace Lada.Framework.Infrastructures.Extensions;

public static class TextExtractionServiceCollectionExtensions
{
    /// <summary>The document text extractor and the PDF page renderer, with settings from "TextExtractionSettings".</summary>
    public static IServiceCollection AddDocumentTextExtraction(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<TextExtractionSettings>(configuration.GetSection("TextExtractionSettings"));
        services.AddSingleton<IDocumentTextExtractor, DocumentTextExtractor>();
        services.AddSingleton<IPdfRenderer, DocnetPdfRenderer>();
        return services;
    }
}
