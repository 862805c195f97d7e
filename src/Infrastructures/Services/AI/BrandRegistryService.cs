/*
 * Keeps one brand registry row and a set of brand asset rows in the database, and mirrors them on
 * the default AI provider's OpenAI-style Files and Vector Stores endpoints. An upload goes to the
 * provider first, and the returned file id is then stored on a new asset row or on the existing
 * row with the same asset key. Files that are replaced or deleted are removed from the provider on
 * a best-effort basis. SyncVectorStoreAsync uploads the text from the knowledge base service into
 * a vector store, creating the store the first time. GetBrandContextForImageGenAsync gathers the
 * instructions, the active image file ids and the vector store id for image generation.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.AI;

    /// <summary>
    /// Context đặc biệt cho Step 2 (Image Gen) — inject Developer Instructions + Image Inputs.
    /// </summary>
    public class BrandContextForImageGen
    {
        /// <summary>Developer instructions đầy đủ để inject vào prompt.</summary>
        public string DeveloperInstructions { get; set; }

        /// <summary>Danh sách OpenAI File IDs cho asset hình ảnh (image/logo) — dùng làm image inputs.</summary>
        public List<string> ImageFileIds { get; set; } = new();

        /// <summary>Vector Store ID cho file_search tool.</summary>
        public string VectorStoreId { get; set; }
    }

/// <summary>
/// Quản lý brand registry: OpenAI Files API upload + Vector Store knowledge base.
/// </summary>
public class BrandRegistryService : IBrandRegistryService
{
    private readonly IRepository<BrandRegistry> _registryRepository;
    private readonly IRepository<BrandAsset> _assetRepository;
    private readonly IAiProviderService _aiProviderService;
    private readonly IKnowledgeBaseService _knowledgeBase;
    /// <summary>
    /// Each HTTP helper asks this factory for a new client and sets the bearer header on that
    /// client's DefaultRequestHeaders, so the header is set separately for every call.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BrandRegistryService> _logger;

    /// <summary>
    /// This is the fallback instruction text. GetRegistryAsync writes it into a registry it
    /// creates, and GetBrandContextForImageGenAsync uses it whenever the stored instructions are
    /// null.
    /// </summary>
    private const string DefaultDeveloperInstructions = @"You are creating brand-consistent images for NORVIK Freight.
NORVIK Freight = xe tải ghép hàng liên tỉnh, hàng nặng/cồng kềnh 20kg–2 tấn.
Use the file_search tool to retrieve brand rules before generating.

MANDATORY RULES:
- Do NOT invent, redraw, or add text/logo to images.
- Do NOT show motorbike courier, airplane, ship, or sea container.
- Use NORVIK brand colors: Red #E2231A, Yellow #F4B400, Dark #23252A.
- Reference the provided truck/uniform images for visual consistency.
- Leave clean space for text overlay when requested.
- The system will overlay logo and text via code afterward.";

    public BrandRegistryService(
        IRepository<BrandRegistry> registryRepository,
        IRepository<BrandAsset> assetRepository,
        IAiProviderService aiProviderService,
        IKnowledgeBaseService knowledgeBase,
        IHttpClientFactory httpClientFactory,
        ILogger<BrandRegistryService> logger)
    {
        _registryRepository = registryRepository;
        _assetRepository = assetRepository;
        _aiProviderService = aiProviderService;
        _knowledgeBase = knowledgeBase;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Takes the first non-deleted registry the query yields, with no ordering applied. When none
    /// exists it inserts a default one, so every method below that calls this always works on a
    /// registry, and the first call on an empty table writes a row.
    /// </summary>
    public async Task<BrandRegistry> GetRegistryAsync()
    {
        var registry = await _registryRepository.Query()
            .Where(x => !x.IsDeleted)
            .FirstOrDefaultAsync();

        if (registry == null)
        {
            registry = new BrandRegistry
            {
                BrandId = "lada_express",
                BrandName = "NORVIK Freight",
                BrandVersion = "1.0",
                DeveloperInstructions = DefaultDeveloperInstructions
            };
            await _registryRepository.InsertAsync(registry);
        }

        return registry;
    }

    public async Task<BrandRegistry> UpdateDeveloperInstructionsAsync(string instructions)
    {
        // A null value is stored as given, and the image-gen context then falls back to the
        // default text. An empty string is passed through unchanged.
        var registry = await GetRegistryAsync();
        registry.DeveloperInstructions = instructions;
        await _registryRepository.UpdateAsync(registry);
        return registry;
    }

    public async Task<BrandAsset> UploadAssetAsync(
        Stream fileStream,
        string fileName,
        string assetKey,
        string displayName,
        string assetType,
        string description = null)
    {
        // Throws before anything is uploaded when no default provider is configured.
        var provider = await _aiProviderService.GetDefaultProviderAsync()
            ?? throw new InvalidOperationException("Chưa cấu hình nhà cung cấp AI mặc định.");

        var fileSize = fileStream.Length;

        // Upload to OpenAI Files API
        var fileId = await UploadToOpenAiFilesApiAsync(provider, fileStream, fileName);

        // Check if asset key already exists — replace
        var existing = await _assetRepository.Query()
            .Where(x => x.AssetKey == assetKey && !x.IsDeleted)
            .FirstOrDefaultAsync();

        // An existing key reuses its row rather than adding a second one. The new file is already
        // uploaded at this point, so the row switches to the new id even if deleting the old
        // remote file fails, because that failure is only logged. AssetType on the existing row is
        // left as it was.
        if (existing != null)
        {
            // Delete old file from OpenAI
            try
            {
                await DeleteOpenAiFileAsync(provider, existing.OpenAiFileId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Không thể xóa file cũ trên OpenAI: {FileId}", existing.OpenAiFileId);
            }

            existing.DisplayName = displayName;
            existing.OpenAiFileId = fileId;
            existing.MimeType = GetMimeType(fileName);
            // Length is read before the stream is uploaded, so the stream must
            // support Length. Streams that cannot seek throw NotSupportedException there.
            existing.FileSizeBytes = fileSize;
            existing.Description = description;
            existing.UploadedAt = DateTimeOffset.UtcNow;
            existing.IsActive = true;

            await _assetRepository.UpdateAsync(existing);
            return existing;
        }

        // This is the new-key path. If the upload above threw, execution never reaches here and
        // the database is unchanged.
        var asset = new BrandAsset
        {
            AssetKey = assetKey,
            DisplayName = displayName,
            AssetType = assetType,
            OpenAiFileId = fileId,
            MimeType = GetMimeType(fileName),
            FileSizeBytes = fileSize,
            Description = description,
            IsActive = true,
            UploadedAt = DateTimeOffset.UtcNow
        };

        await _assetRepository.InsertAsync(asset);
        _logger.LogInformation("Uploaded brand asset '{AssetKey}' → OpenAI file_id: {FileId}", assetKey, fileId);

        return asset;
    }

    /// <summary>
    /// Soft delete. It returns false when no non-deleted row has this id, so calling it twice on
    /// the same id returns false the second time. Removing the remote file is best effort: a
    /// missing provider skips it and an error is logged. The row is flagged deleted and inactive in
    /// either case.
    /// </summary>
    public async Task<bool> DeleteAssetAsync(int assetId)
    {
        var asset = await _assetRepository.Query()
            .Where(x => x.Id == assetId && !x.IsDeleted)
            .FirstOrDefaultAsync();

        if (asset == null)
        {
            return false;
        }

        // Delete from OpenAI
        try
        {
            var provider = await _aiProviderService.GetDefaultProviderAsync();
            if (provider != null)
            {
                await DeleteOpenAiFileAsync(provider, asset.OpenAiFileId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không thể xóa file trên OpenAI: {FileId}", asset.OpenAiFileId);
        }

        asset.IsDeleted = true;
        asset.IsActive = false;
        await _assetRepository.UpdateAsync(asset);
        return true;
    }

    public async Task<List<BrandAsset>> GetActiveAssetsAsync()
    {
        // Sorted by asset type, then by key within each type.
        return await _assetRepository.Query()
            .Where(x => !x.IsDeleted && x.IsActive)
            .OrderBy(x => x.AssetType)
            .ThenBy(x => x.AssetKey)
            .ToListAsync();
    }

    /// <summary>
    /// Only rows whose AssetType equals "image" are returned; their file ids become ImageFileIds in
    /// the image-gen context.
    /// </summary>
    public async Task<List<BrandAsset>> GetImageAssetsAsync()
    {
        return await _assetRepository.Query()
            .Where(x => !x.IsDeleted && x.IsActive && x.AssetType == "image")
            .OrderBy(x => x.AssetKey)
            .ToListAsync();
    }

    /// <summary>
    /// Needs a default provider and non-empty knowledge text. The knowledge service returns an
    /// empty string when its directory is missing or a read fails, which makes this method throw.
    /// </summary>
    public async Task<BrandRegistry> SyncVectorStoreAsync()
    {
        var provider = await _aiProviderService.GetDefaultProviderAsync()
            ?? throw new InvalidOperationException("Chưa cấu hình nhà cung cấp AI mặc định.");

        var registry = await GetRegistryAsync();
        var knowledgeContext = await _knowledgeBase.GetKnowledgeContextAsync();

        if (string.IsNullOrEmpty(knowledgeContext))
        {
            throw new InvalidOperationException("Knowledge base trống. Kiểm tra thư mục Soldevel.Marketing/knowledge.");
        }

        var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _aiProviderService.RevealApiKey(provider));
        var baseUrl = provider.BaseUrl.TrimEnd('/');

        // Create Vector Store if not exists
        if (string.IsNullOrEmpty(registry.VectorStoreId))
        {
            // Runs only while the registry has no store id, so after the first sync the existing
            // store is reused.
            var createVs = await client.PostAsync(
                baseUrl + "/vector_stores",
                JsonContent(new { name = "NORVIK Brand Knowledge Base" }));
            createVs.EnsureSuccessStatusCode();

            var json = await createVs.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // The new id is set only on the in-memory registry. It is written to the database by
            // the UpdateAsync further down, which runs only after the attach call succeeds.
            registry.VectorStoreId = doc.RootElement.GetProperty("id").GetString();
            registry.VectorStoreName = "NORVIK Brand Knowledge Base";

            _logger.LogInformation("Tạo Vector Store mới: {VsId}", registry.VectorStoreId);
        }

        // Upload knowledge base as file to Vector Store
        // Strategy: upload the entire knowledge base as a single consolidated file
        var contentBytes = System.Text.Encoding.UTF8.GetBytes(knowledgeContext);
        // Each sync uploads a new file built from the current knowledge text. The MemoryStream is
        // seekable, so the upload helper can send it directly.
        var uploadedFileId = await UploadToOpenAiFilesApiAsync(
            provider,
            new MemoryStream(contentBytes),
            "norvik_brand_knowledge.md");

        // Attach file to vector store
        var attachResponse = await client.PostAsync(
            baseUrl + $"/vector_stores/{registry.VectorStoreId}/files",
            JsonContent(new { file_id = uploadedFileId }));
        // A non-success status throws here, before LastSyncedAt is set or the registry is saved.
        attachResponse.EnsureSuccessStatusCode();

        registry.LastSyncedAt = DateTimeOffset.UtcNow;
        await _registryRepository.UpdateAsync(registry);

        _logger.LogInformation("Synced Vector Store '{VsId}' với knowledge base", registry.VectorStoreId);

        return registry;
    }

    public async Task<BrandContextForImageGen> GetBrandContextForImageGenAsync()
    {
        var registry = await GetRegistryAsync();
        var imageAssets = await GetImageAssetsAsync();

        // Every active image asset's file id is included, in asset key order. VectorStoreId stays
        // null until a sync or link has stored one.
        return new BrandContextForImageGen
        {
            DeveloperInstructions = registry.DeveloperInstructions ?? DefaultDeveloperInstructions,
            ImageFileIds = imageAssets.Select(a => a.OpenAiFileId).ToList(),
            VectorStoreId = registry.VectorStoreId
        };
    }

    /// <summary>
    /// Registers a file that already exists on the provider, with no upload. Unlike
    /// UploadAssetAsync, it also overwrites AssetType and does not delete the previously stored
    /// remote file. MimeType and FileSizeBytes are left as they were on an existing row and stay
    /// unset on a new one.
    /// </summary>
    public async Task<BrandAsset> RegisterAssetFromOpenAiAsync(
        string openAiFileId,
        string assetKey,
        string displayName,
        string assetType,
        string description = null)
    {
        // Check if asset key already exists — update
        var existing = await _assetRepository.Query()
            .Where(x => x.AssetKey == assetKey && !x.IsDeleted)
            .FirstOrDefaultAsync();

        if (existing != null)
        {
            existing.OpenAiFileId = openAiFileId;
            existing.DisplayName = displayName;
            existing.AssetType = assetType;
            existing.Description = description;
            existing.IsActive = true;
            existing.UploadedAt = DateTimeOffset.UtcNow;
            await _assetRepository.UpdateAsync(existing);
            return existing;
        }

        var asset = new BrandAsset
        {
            AssetKey = assetKey,
            DisplayName = displayName,
            AssetType = assetType,
            OpenAiFileId = openAiFileId,
            Description = description,
            IsActive = true,
            UploadedAt = DateTimeOffset.UtcNow
        };

        await _assetRepository.InsertAsync(asset);
        _logger.LogInformation("Registered existing OpenAI file '{FileId}' as brand asset '{AssetKey}'", openAiFileId, assetKey);

        return asset;
    }

    /// <summary>
    /// Overwrites the stored id and name without contacting the provider. The next
    /// SyncVectorStoreAsync then attaches to this store instead of creating a new one.
    /// </summary>
    public async Task<BrandRegistry> LinkVectorStoreAsync(string vectorStoreId, string vectorStoreName)
    {
        var registry = await GetRegistryAsync();
        registry.VectorStoreId = vectorStoreId;
        registry.VectorStoreName = vectorStoreName;
        await _registryRepository.UpdateAsync(registry);
        _logger.LogInformation("Linked Vector Store '{VsId}' ({VsName}) as knowledge base", vectorStoreId, vectorStoreName);
        return registry;
    }

    /// <summary>
    /// Posts multipart form data to the base URL plus "/files", with the stream under "file" and
    /// purpose "user_data". A trailing slash is trimmed first, so "base/v1/" and "base/v1" both
    /// give "base/v1/files". A non-success status throws from EnsureSuccessStatusCode, a missing
    /// "id" property throws from GetProperty, and a null id throws here.
    /// </summary>
    private async Task<string> UploadToOpenAiFilesApiAsync(AiProvider provider, Stream fileStream, string fileName)
    {
        var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _aiProviderService.RevealApiKey(provider));

        var url = provider.BaseUrl.TrimEnd('/') + "/files";

        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(fileStream), "file", fileName);
        content.Add(new StringContent("user_data"), "purpose");

        var response = await client.PostAsync(url, content);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("id").GetString()
            ?? throw new Exception("OpenAI Files API không trả về file id.");
    }

    /// <summary>
    /// A non-success status throws, and both callers above catch and log it.
    /// </summary>
    private async Task DeleteOpenAiFileAsync(AiProvider provider, string fileId)
    {
        var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _aiProviderService.RevealApiKey(provider));

        var url = provider.BaseUrl.TrimEnd('/') + $"/files/{fileId}";
        var response = await client.DeleteAsync(url);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Uses default System.Text.Json settings, so property names are sent exactly as written; for
    /// example, new { file_id = "x" } becomes {"file_id":"x"}.
    /// </summary>
    private static StringContent JsonContent(object obj)
    {
        var json = JsonSerializer.Serialize(obj);
        return new StringContent(json, System.Text.Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Maps the lower-cased extension, so "Logo.PNG" gives image/png. A name with no extension, or
    /// an unlisted one, gives application/octet-stream.
    /// </summary>
    private static string GetMimeType(string fileName)
    {
        var ext = Path.GetExtension(fileName)?.ToLower();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf",
            ".md" => "text/markdown",
            _ => "application/octet-stream"
        };
    }
}
