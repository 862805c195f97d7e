/*
 * Stores and manages AI provider records (endpoint, type, protected API key, active and default
 * flags) and uses the default provider to list models and generate images over HTTP. Admin writes
 * go through CreateOrUpdateAsync, which vets the base URL, forces a new key when the connection
 * changes, and protects any new key before saving. After a create or a key change it calls
 * SyncModelsAsync, which caches the provider's model list as JSON on the entity; GetModelsAsync
 * and GetAllActiveModelsAsync read that cache. Image generation reads the default provider, can
 * first rewrite the prompt through a chat call, and then calls either the Responses or the Images
 * endpoint. Every outgoing call reveals the key just before sending it as a Bearer token or as the
 * client key.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Services.Ai;
using Soldevel.BackEnd.Infrastructures.DTO.Items.AI;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AI;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;
using Anthropic;

namespace Soldevel.BackEnd.Infrastructures.Services.AI;

public class AiProviderService : IAiProviderService
{
    /// <summary>
    /// Thrown by ProtectNewKey when ProtectForStorage returns null, so a key is rejected rather
    /// than saved without protection.
    /// </summary>
    public const string CannotProtectKeyMessage = "Máy chủ chưa cấu hình khoá mã hoá (Security:SecretKey) nên không lưu được API key — key không bao giờ được lưu ở dạng bản rõ.";
    private readonly IRepository<AiProvider> _repository;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISecretProtector _secretProtector;
    /// <summary>
    /// Thrown by CreateOrUpdateAsync when the type or BaseUrl changes while a key is stored and no
    /// new key was entered.
    /// </summary>
    public const string RekeyMessage = "Đổi loại hoặc địa chỉ (BaseUrl) của nhà cung cấp thì phải nhập lại API key — key cũ không được gửi tới địa chỉ mới.";
    /// <summary>
    /// Thrown when LlmProviderTypes.IsSafeBaseUrl rejects the URL, both on save and again before
    /// the OpenAI model sync sends the key.
    /// </summary>
    public const string UnsafeBaseUrlMessage = "Địa chỉ (BaseUrl) phải là URL https (http chỉ chấp nhận với máy cục bộ).";

    /// <summary>
    /// Sent as the system message by TryEnhanceImagePromptAsync; the user's raw prompt follows it
    /// as the user message.
    /// </summary>
    private const string EnhancePromptSystemMessage =
        """
        You are an expert image-generation prompt engineer for Redline Haulage, a Vietnamese intercity LTL trucking company (heavy/bulky cargo 20kg–2 tons).

        The user gives you a raw image idea — often in Vietnamese, often too short. Rewrite it into ONE detailed ENGLISH image-generation prompt of 60–100 words following this structure:
        [Subject + action] + [setting: Vietnamese intercity highway / cargo warehouse / logistics hub / loading dock] + [composition & camera angle] + [lighting: golden hour / soft daylight / warm natural light] + [style: professional commercial photography, photorealistic, high detail] + [color accents: red #E2231A and yellow #F4B400 truck livery].

        MANDATORY RULES:
        - Preserve the original subject and intent. Translate Vietnamese concepts faithfully.
        - NEVER include: text, logos, watermarks, motorbike couriers, airplanes, ships, sea containers.
        - Always end the prompt with: "no text, no logos, no watermarks".
        - Output ONLY the rewritten prompt. No explanations, no quotes, no markdown.
        """;

    public AiProviderService(
        IRepository<AiProvider> repository,
        IHttpClientFactory httpClientFactory,
        ISecretProtector secretProtector)
    {
        _repository = repository;
        _httpClientFactory = httpClientFactory;
        _secretProtector = secretProtector;
    }

    /// <summary>
    /// Reveals the stored provider API key for use in outgoing calls to the provider.
    /// </summary>
    public string? RevealApiKey(AiProvider provider) => AiProviderKeys.Reveal(_secretProtector, provider.ApiKey);

    /// <summary>
    /// Normalises a provider key submitted by the admin and protects it before storage.
    /// Never returns plaintext: if no SecretKey is configured, this throws
    /// rather than silently keeping the key in the clear.
    /// </summary>
    private string ProtectNewKey(string plain)
    {
        // The limit applies after trimming, so "  abc  " is measured as 3 characters, and a key
        // that is 301 characters after trimming is refused.
        var cleaned = plain.Trim();
        if (cleaned.Length > 300)
        {
            throw new InvalidOperationException($"API key dài quá {300} ký tự.");
        }

        // Defence in depth: never store a value that looks like ciphertext as the plaintext.
        if (cleaned.StartsWith("enc:", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("API key không hợp lệ.");
        }

        // The returned value is the protected form that gets stored in AiProvider.ApiKey;
        // RevealApiKey turns it back into plaintext for outgoing calls.
        return AiProviderKeys.ProtectForStorage(_secretProtector, cleaned) ?? throw new InvalidOperationException(CannotProtectKeyMessage);
    }

    #region CRUD

    public async Task<SmartTableResult<AiProviderItem>> SearchAsync(SmartTableParam param)
    {
        // Soft-deleted rows are excluded before any filter is applied, so deleted providers never
        // show up in search results.
        var query = _repository.Query().Where(x => !x.IsDeleted);

        if (param.Search?.PredicateObject != null)
        {
            if (param.Search.PredicateObject.Keyword != null)
            {
                // The keyword is lower-cased and trimmed, and both columns are lower-cased too, so
                // "OpenAI" matches "openai". The cast expects the keyword to be a string.
                var keyword = ((string)param.Search.PredicateObject.Keyword).Trim().ToLower();
                query = query.Where(x =>
                    x.Name.ToLower().Contains(keyword) ||
                    x.ProviderType.ToLower().Contains(keyword));
            }

            // Unlike the keyword, the provider type filter is an exact equality, with no trimming
            // or lower-casing.
            if (param.Search.PredicateObject.ProviderType != null)
            {
                var providerType = (string)param.Search.PredicateObject.ProviderType;
                query = query.Where(x => x.ProviderType == providerType);
            }

            if (param.Search.PredicateObject.IsActive != null)
            {
                // The IsActive filter value is cast to bool, so it must arrive as a boolean rather
                // than as text.
                var isActive = (bool)param.Search.PredicateObject.IsActive;
                query = query.Where(x => x.IsActive == isActive);
            }
        }

        // With no sort column given, the caller's param is changed in place to sort by Id
        // descending, so the newest providers come first.
        if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
        {
            param.Sort = new Sort { Predicate = nameof(AiProvider.Id), Reverse = true };
        }

        // Sorting and paging are applied to the filtered query, and each row is mapped to
        // AiProviderItem with ToItem.
        return await query.ToSmartTableResultAsync(param, x => x.ToItem());
    }

    /// <summary>
    /// Returns the mapped item. GetProviderEntityByIdAsync runs the same query but returns the
    /// entity itself, including its protected ApiKey.
    /// </summary>
    public async Task<AiProviderItem?> GetByIdAsync(int id)
    {
        var entity = await _repository.Query()
            .Where(x => x.Id == id && !x.IsDeleted)
            .FirstOrDefaultAsync();

        return entity?.ToItem();
    }

    public async Task<AiProvider?> GetProviderEntityByIdAsync(int id)
    {
        var entity = await _repository.Query()
            .Where(x => x.Id == id && !x.IsDeleted)
            .FirstOrDefaultAsync();

        return entity;
    }

    /// <summary>
    /// One entry point for both create and update; after saving, it may sync the model list and
    /// then returns the reloaded entity as an item.
    /// </summary>
    public async Task<AiProviderItem> CreateOrUpdateAsync(AiProviderModel model)
    {
        AiProvider entity;
        // An Id of zero or less means create; the same test (Id > 0) picks the update branch
        // below.
        bool isNew = model.Id <= 0;
        bool apiKeyChanged = false;

        // The server later sends the stored api_key to this admin-supplied base URL. Allowing a
        // private / link-local / cloud-metadata host lets an admin aim the backend at internal
        // services and steal credentials — so we refuse those targets here.
        if (!LlmProviderTypes.IsSafeBaseUrl(model.BaseUrl))
        {
            // The URL check runs before any database read, so an unsafe URL is refused for both
            // new and existing providers.
            throw new InvalidOperationException(UnsafeBaseUrlMessage);
        }

        if (model.Id > 0)
        {
            // Update
            entity = await _repository.Query()
                .Where(x => x.Id == model.Id && !x.IsDeleted)
                .FirstOrDefaultAsync()
                ?? throw new Exception("AI Provider không tồn tại");

            // A stored key is the secret to a *provider* account, not to this system.
            // Re-pointing the endpoint or switching the provider type would ship that secret to
            // whatever hostname an admin types. So when the URL or the type changes while a key
            // is on file, the admin must supply a new key.
            bool connectionChanged =
                !string.Equals(entity.ProviderType?.Trim(), model.ProviderType?.Trim(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(entity.BaseUrl?.Trim().TrimEnd('/'), model.BaseUrl?.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
            // A key containing "***" is treated as the masked value shown back to the admin, not a
            // new key; "sk-***abcd" counts as not resubmitted.
            bool keyResubmitted = !string.IsNullOrWhiteSpace(model.ApiKey) && !model.ApiKey.Contains("***");
            if (connectionChanged && AiProviderKeys.HasKey(entity.ApiKey) && !keyResubmitted)
            {
                throw new InvalidOperationException(RekeyMessage);
            }

            // These fields are always overwritten from the model. ApiKey and IsDefault follow
            // their own rules below.
            entity.Name = model.Name;
            entity.ProviderType = model.ProviderType;
            entity.Description = model.Description;
            entity.BaseUrl = model.BaseUrl;
            entity.IsActive = model.IsActive;

            // Only update API key if a new non-empty key is provided (not placeholder/masked)
            if (!string.IsNullOrWhiteSpace(model.ApiKey) && !model.ApiKey.Contains("***"))
            {
                // Protection can throw (too long, "enc:" prefix, or no secret configured), which
                // aborts the update before anything is saved.
                entity.ApiKey = ProtectNewKey(model.ApiKey);
                apiKeyChanged = true;
            }
            // Three cases: asking for default on a non-default provider clears every other default
            // first; asking for default on one that already is default changes nothing; not asking
            // unsets the flag.
            if (model.IsDefault && !entity.IsDefault)
            {
                await ClearDefaultAsync();
                entity.IsDefault = true;
            }
            else if (!model.IsDefault)
            {
                entity.IsDefault = false;
            }

            // UpdateAsync persists the entity here; the default-clearing updates have already been
            // saved by then.
            await _repository.UpdateAsync(entity);
        }
        else
        {
            // Create
            entity = new AiProvider
            {
                Name = model.Name,
                ProviderType = model.ProviderType,
                Description = model.Description,
                ApiKey = string.IsNullOrWhiteSpace(model.ApiKey)
                    ? string.Empty
                    : ProtectNewKey(model.ApiKey),
                BaseUrl = model.BaseUrl,
                IsActive = model.IsActive,
                IsDefault = model.IsDefault
            };

            if (model.IsDefault)
            {
                // Existing defaults are cleared before the insert, so the new row ends up as the
                // only default.
                await ClearDefaultAsync();
            }

            // The insert must happen before the sync below, because SyncModelsAsync looks the
            // provider up by its new Id.
            await _repository.InsertAsync(entity);
        }

        // Auto-sync models when creating or changing API key
        if ((isNew || apiKeyChanged) && !string.IsNullOrEmpty(entity.ApiKey))
        {
            // Sync runs only on create or a key change with a stored key. SyncModelsAsync returns
            // its own failure result rather than throwing, and the catch also covers the reload,
            // so a failed sync never fails the save.
            try
            {
                await SyncModelsAsync(entity.Id);
                // Refresh entity to get SyncedModelsJson
                entity = await _repository.Query()
                    .Where(x => x.Id == entity.Id)
                    .FirstOrDefaultAsync();
            }
            catch { /* sync failure is non-blocking */ }
        }

        return entity.ToItem();
    }

    public async Task<bool> DeleteAsync(int id)
    {
        // Deletion is soft: the row stays and only its IsDeleted flag is set. A missing or already
        // deleted id returns false.
        var entity = await _repository.Query()
            .Where(x => x.Id == id && !x.IsDeleted)
            .FirstOrDefaultAsync();

        if (entity == null)
        {
            return false;
        }

        entity.IsDeleted = true;
        await _repository.UpdateAsync(entity);
        return true;
    }

    #endregion

    #region Actions

    public async Task<bool> ToggleActiveAsync(int id)
    {
        var entity = await _repository.Query()
            .Where(x => x.Id == id && !x.IsDeleted)
            .FirstOrDefaultAsync();

        if (entity == null)
        {
            return false;
        }

        // The flag flips on each call, so calling this twice returns the provider to its first
        // state.
        entity.IsActive = !entity.IsActive;
        await _repository.UpdateAsync(entity);
        return true;
    }

    public async Task<bool> SetDefaultAsync(int id)
    {
        var entity = await _repository.Query()
            .Where(x => x.Id == id && !x.IsDeleted)
            .FirstOrDefaultAsync();

        if (entity == null)
        {
            return false;
        }

        // ClearDefaultAsync also clears this provider if it was already default; the next line
        // sets it again, and both writes are saved separately.
        await ClearDefaultAsync();

        entity.IsDefault = true;
        await _repository.UpdateAsync(entity);
        return true;
    }

    public async Task<SyncModelsResult> SyncModelsAsync(int id)
    {
        var entity = await _repository.Query()
            .Where(x => x.Id == id && !x.IsDeleted)
            .FirstOrDefaultAsync();

        if (entity == null)
        {
            // An unknown or deleted id is reported in the result rather than thrown, matching how
            // every other failure here is returned.
            return new SyncModelsResult { Success = false, Error = "Provider không tồn tại" };
        }

        try
        {
            // Branch by providerType to fetch models
            List<AiModelInfo> models;
            // The type is matched case-insensitively, so "OpenAI" and "openai" both go to the
            // OpenAI-compatible path.
            switch (entity.ProviderType.ToLower())
            {
                case "anthropic":
                    models = await SyncAnthropicModelsAsync(entity);
                    break;
                case "openai":
                    models = await SyncOpenAiModelsAsync(entity);
                    break;
                default:
                    // An unsupported type throws here, and the catch below turns it into a failed
                    // result whose Error is this message.
                    throw new NotSupportedException(
                        $"Chưa hỗ trợ sync models cho provider type: {entity.ProviderType}");
            }

            // The whole cached list is replaced on each successful sync; a failed sync leaves the
            // previous list and LastSyncedAt untouched.
            entity.SyncedModelsJson = JsonSerializer.Serialize(models);
            entity.LastSyncedAt = DateTimeOffset.UtcNow;

            await _repository.UpdateAsync(entity);

            return new SyncModelsResult
            {
                Success = true,
                ModelCount = models.Count,
                SyncedAt = entity.LastSyncedAt.Value
            };
        }
        catch (Exception ex)
        {
            // Any error is turned into a failed result with the exception message, including HTTP
            // status errors, JSON errors and unsafe URLs.
            return new SyncModelsResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    public async Task<List<AiModelInfo>> GetModelsAsync(int providerId)
    {
        // Only active, non-deleted providers are read, so an inactive provider returns an empty
        // list even if it has a cached model list.
        var entity = await _repository.Query()
            .Where(x => x.Id == providerId && !x.IsDeleted && x.IsActive)
            .FirstOrDefaultAsync();

        if (entity == null || string.IsNullOrEmpty(entity.SyncedModelsJson))
        {
            return new List<AiModelInfo>();
        }

        return DeserializeModels(entity);
    }

    public async Task<List<AiModelInfo>> GetAllActiveModelsAsync()
    {
        // Rows with null JSON are filtered in the database; an empty string still passes and
        // DeserializeModels turns it into an empty list.
        var providers = await _repository.Query()
            .Where(x => !x.IsDeleted && x.IsActive && x.SyncedModelsJson != null)
            .ToListAsync();

        var allModels = new List<AiModelInfo>();

        foreach (var provider in providers)
        {
            allModels.AddRange(DeserializeModels(provider));
        }

        // Models from all providers are merged and sorted by Id. The same model Id from two
        // providers appears twice, told apart by ProviderId.
        return allModels.OrderBy(m => m.Id).ToList();
    }

    public async Task<AiProvider?> GetDefaultProviderAsync()
    {
        // Returns null when the default provider is inactive or deleted, even if other active
        // providers exist.
        var provider = await _repository.Query()
            .Where(x => !x.IsDeleted && x.IsActive && x.IsDefault)
            .FirstOrDefaultAsync();

        return provider;
    }

    /// <summary>
    /// Returns a result object in every case. The default provider must have a key, the prompt may
    /// be rewritten first, and brandContext decides which endpoint is called.
    /// </summary>
    public async Task<AiImageResult> GenerateImageAsync(
        string prompt,
        string modelName = "gpt-4.1-mini",
        string size = "1536x1024",
        BrandContextForImageGen? brandContext = null,
        bool enhancePrompt = true)
    {
        var provider = await GetDefaultProviderAsync();
        // Revealing the key here means a provider whose key cannot be revealed is treated the same
        // as one that has no key.
        if (provider == null || string.IsNullOrEmpty(RevealApiKey(provider)))
        {
            return new AiImageResult { Success = false, ErrorMessage = "Chưa cấu hình nhà cung cấp AI mặc định." };
        }

        // The stopwatch starts before the prompt rewrite, so DurationMs includes the time spent
        // rewriting as well as generating.
        var stopwatch = Stopwatch.StartNew();

        // Pre-expand prompt via cheap chat model, skipped when sender disables it.
        string? enhancedPrompt = null;
        if (enhancePrompt)
        {
            // A null result means the rewrite was skipped or failed, and the original prompt is
            // used unchanged.
            enhancedPrompt = await TryEnhanceImagePromptAsync(provider, prompt);
        }

        var finalPrompt = enhancedPrompt ?? prompt;

        try
        {
            AiImageResult result;
            // With brand context the Responses endpoint is used, so reference images and a vector
            // store can be attached; without it the plain Images endpoint is called.
            if (brandContext != null)
            {
                result = await GenerateImageViaResponsesApiAsync(provider, finalPrompt, modelName, size, brandContext, stopwatch);
            }
            else
            {
                result = await GenerateImageViaImagesApiAsync(provider, finalPrompt, modelName, size, stopwatch);
            }

            // The rewritten prompt, or null, is attached to success and failure results alike so
            // the caller can see what was actually sent.
            result.EnhancedPrompt = enhancedPrompt;
            return result;
        }
        catch (Exception ex)
        {
            // Mainly reached through the Images path, whose EnsureSuccessStatusCode throws on an
            // HTTP error, or on a network error or timeout.
            stopwatch.Stop();
            return new AiImageResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                ModelUsed = modelName,
                DurationMs = stopwatch.ElapsedMilliseconds,
                EnhancedPrompt = enhancedPrompt
            };
        }
    }

    /// <summary>
    /// Pre-expand a short / low-signal user prompt into a richer brand-styled prompt
    /// using a cheap chat model. Returns null on any failure → caller falls back to the
    /// original prompt (no UX impact when LLM is down).
    /// </summary>
    private async Task<string?> TryEnhanceImagePromptAsync(AiProvider provider, string prompt)
    {
        try
        {
            // The request always goes to {BaseUrl}/chat/completions with a Bearer key, whatever
            // the provider's type.
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", RevealApiKey(provider));
            // A 30-second limit keeps a slow rewrite from holding up image generation; a timeout
            // throws and is caught below as null.
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            var url = provider.BaseUrl.TrimEnd('/') + "/chat/completions";
            // The model name is fixed here and not taken from the caller; max_tokens of 300 leaves
            // room for the 60–100 word rewrite asked for.
            var requestBody = new
            {
                model = "gpt-4.1-mini",
                messages = new[]
                {
                    new { role = "system", content = EnhancePromptSystemMessage },
                    new { role = "user", content = prompt }
                },
                temperature = 0.7,
                max_tokens = 300
            };

            var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(url, content);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only the first choice is read. A missing property or an empty array throws and ends
            // up as null in the catch.
            var enhanced = root.GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString()?.Trim();

            return string.IsNullOrWhiteSpace(enhanced) ? null : enhanced;
        }
        catch
        {
            return null;
        }
    }

    private async Task<AiImageResult> GenerateImageViaResponsesApiAsync(
        AiProvider provider, string prompt, string modelName, string size,
        BrandContextForImageGen brandContext, Stopwatch stopwatch)
    {
        var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", RevealApiKey(provider));
        // Five minutes, since image generation through the Responses endpoint can take far longer
        // than a chat call.
        httpClient.Timeout = TimeSpan.FromMinutes(5);

        var url = provider.BaseUrl.TrimEnd('/') + "/responses";

        // The text prompt goes first, then one input_image part for each file id in
        // brandContext.ImageFileIds.
        var userContent = new List<object>
        {
            new { type = "input_text", text = prompt }
        };
        foreach (var fileId in brandContext.ImageFileIds)
        {
            userContent.Add(new { type = "input_image", file_id = fileId });
        }

        var input = new List<object>
        {
            new { role = "developer", content = new[] { new { type = "input_text", text = brandContext.DeveloperInstructions ?? "" } } },
            new { role = "user", content = userContent }
        };

        var tools = new List<object>
        {
            new { type = "image_generation", size = size }
        };
        // file_search is added only when a vector store id is set, and it returns at most 5
        // results.
        if (!string.IsNullOrEmpty(brandContext.VectorStoreId))
        {
            tools.Add(new { type = "file_search", vector_store_ids = new[] { brandContext.VectorStoreId }, max_num_results = 5 });
        }

        var requestBody = new { model = modelName, input, tools };
        var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

        var response = await httpClient.PostAsync(url, content);
        // The body is read before the status check so that the error text from the API goes into
        // ErrorMessage.
        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            stopwatch.Stop();
            return new AiImageResult
            {
                Success = false,
                ErrorMessage = $"Responses API error ({response.StatusCode}): {json}",
                ModelUsed = modelName,
                DurationMs = stopwatch.ElapsedMilliseconds
            };
        }

        stopwatch.Stop();

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The output array is scanned for the first image_generation_call item that has a result;
        // that value is returned as base64 data.
        if (root.TryGetProperty("output", out var output))
        {
            foreach (var item in output.EnumerateArray())
            {
                var type = item.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (type == "image_generation_call" && item.TryGetProperty("result", out var base64El))
                {
                    return new AiImageResult
                    {
                        Success = true,
                        Base64Data = base64El.GetString(),
                        ModelUsed = modelName,
                        DurationMs = stopwatch.ElapsedMilliseconds
                    };
                }
            }
        }

        // Reached when the call succeeded but no image call with a result appeared, for example
        // when the model answered only in text.
        return new AiImageResult
        {
            Success = false,
            ErrorMessage = "Responses API không trả về ảnh. Model có thể chưa gọi image_generation tool.",
            ModelUsed = modelName,
            DurationMs = stopwatch.ElapsedMilliseconds
        };
    }

    private async Task<AiImageResult> GenerateImageViaImagesApiAsync(
        AiProvider provider, string prompt, string modelName, string size, Stopwatch stopwatch)
    {
        var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", RevealApiKey(provider));

        var url = provider.BaseUrl.TrimEnd('/') + "/images/generations";
        // gpt-4.1-* are chat models, not image models: fall back to gpt-image-1
        // when the caller passes a chat model name.
        var imageModel = modelName.StartsWith("gpt-4") ? "gpt-image-1" : modelName;
        // n = 1 asks for a single image; only data[0] is read below.
        var requestBody = new
        {
            model = imageModel,
            prompt,
            n = 1,
            size
        };

        var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
        var response = await httpClient.PostAsync(url, content);
        // A non-success status throws here, and GenerateImageAsync's catch turns it into a failed
        // result.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        stopwatch.Stop();

        if (root.TryGetProperty("data", out var data) && data.GetArrayLength() > 0)
        {
            var firstItem = data[0];
            // A url field is checked before b64_json, so if both are present the result carries
            // only ImageUrl.
            if (firstItem.TryGetProperty("url", out var urlElement))
            {
                return new AiImageResult
                {
                    Success = true,
                    ImageUrl = urlElement.GetString(),
                    ModelUsed = imageModel,
                    DurationMs = stopwatch.ElapsedMilliseconds
                };
            }
            if (firstItem.TryGetProperty("b64_json", out var b64Element))
            {
                return new AiImageResult
                {
                    Success = true,
                    Base64Data = b64Element.GetString(),
                    ModelUsed = imageModel,
                    DurationMs = stopwatch.ElapsedMilliseconds
                };
            }
        }

        // Reached when data is missing, empty, or its first item has neither url nor b64_json.
        return new AiImageResult
        {
            Success = false,
            ErrorMessage = "API không trả về dữ liệu ảnh.",
            ModelUsed = imageModel,
            DurationMs = stopwatch.ElapsedMilliseconds
        };
    }

    #endregion

    #region Private Helpers

    private async Task ClearDefaultAsync()
    {
        // Every non-deleted provider flagged as default is unset and saved one by one, so a caller
        // can then set a single default.
        var currentDefaults = await _repository.Query()
            .Where(x => x.IsDefault && !x.IsDeleted)
            .ToListAsync();

        foreach (var item in currentDefaults)
        {
            item.IsDefault = false;
            await _repository.UpdateAsync(item);
        }
    }

    /// <summary>
    /// Fetch models từ Anthropic API qua Anthropic SDK (chỉ page đầu tiên).
    /// </summary>
    private async Task<List<AiModelInfo>> SyncAnthropicModelsAsync(AiProvider provider)
    {
        // The named HTTP client is used with a 30-second timeout and a single retry; the revealed
        // key is passed as the client's ApiKey.
        var client = new AnthropicClient
        {
            ApiKey = RevealApiKey(provider),
            // Goes through the named LLM client. The base URL is Anthropic's fixed one here
            // (the provider passes no BaseUrl override).
            HttpClient = _httpClientFactory.CreateClient("Lada.Llm"),
            Timeout = TimeSpan.FromSeconds(30),
            MaxRetries = 1,
        };

        // ModelListParams null → default page size; only the first page is read.
        var page = await client.Models.List(null);

        // Anthropic's CreatedAt is stored as Unix seconds, the same unit the OpenAI path reads
        // from its created field.
        return page.Items.Select(m => new AiModelInfo
        {
            Id = m.ID,
            OwnedBy = "anthropic",
            Created = m.CreatedAt.ToUnixTimeSeconds(),
            ProviderId = provider.Id,
            ProviderName = provider.Name,
        }).ToList();
    }

    /// <summary>
    /// Fetch models từ OpenAI-compatible API: GET {baseUrl}/models
    /// </summary>
    private async Task<List<AiModelInfo>> SyncOpenAiModelsAsync(AiProvider provider)
    {
        // The admin may retarget an OpenAI-compatible provider's base URL — it then carries the
        // stored key — so the target is vetted before we send that key.
        if (!LlmProviderTypes.IsSafeBaseUrl(provider.BaseUrl))
        {
            // The check is repeated at send time because the stored BaseUrl is what receives the
            // key.
            throw new InvalidOperationException(UnsafeBaseUrlMessage);
        }

        var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", RevealApiKey(provider));

        var url = provider.BaseUrl.TrimEnd('/') + "/models";
        var response = await httpClient.GetAsync(url);
        // A non-success status throws here, and SyncModelsAsync turns it into a failed result.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        var models = new List<AiModelInfo>();

        if (doc.RootElement.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                // id is required, and a missing one throws and fails the whole sync; owned_by and
                // created fall back to "" and 0.
                models.Add(new AiModelInfo
                {
                    Id = item.GetProperty("id").GetString() ?? string.Empty,
                    OwnedBy = item.TryGetProperty("owned_by", out var ownedBy) ? ownedBy.GetString() ?? "" : "",
                    Created = item.TryGetProperty("created", out var created) ? created.GetInt64() : 0,
                    ProviderId = provider.Id,
                    ProviderName = provider.Name
                });
            }
        }

        // Sorted by Id so the cached list has a stable order no matter how the API returned it.
        return models.OrderBy(m => m.Id).ToList();
    }

    private static List<AiModelInfo> DeserializeModels(AiProvider provider)
    {
        // Null or empty JSON gives an empty list without attempting to parse.
        if (string.IsNullOrEmpty(provider.SyncedModelsJson))
        {
            return new List<AiModelInfo>();
        }

        try
        {
            // A JSON literal null deserializes to null, which is replaced by an empty list.
            var models = JsonSerializer.Deserialize<List<AiModelInfo>>(provider.SyncedModelsJson) ?? new List<AiModelInfo>();

            // Ensure provider info is set (in case JSON was serialized before provider knew its identity)
            foreach (var m in models)
            {
                // ProviderId and ProviderName are always overwritten from the current entity, so a
                // renamed provider shows its new name without a re-sync.
                m.ProviderId = provider.Id;
                m.ProviderName = provider.Name;
            }

            return models;
        }
        catch
        {
            // Cached JSON that cannot be parsed yields an empty list instead of an error, so one
            // bad row cannot break GetAllActiveModelsAsync.
            return new List<AiModelInfo>();
        }
    }

    #endregion
}
