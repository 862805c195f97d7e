/*
 * Generates marketing blog and social posts and manages their review. Each generation fills the
 * newest active prompt template for its category with knowledge-base context, then sends a system
 * and a user message through CallLlmAsync. It strips any markdown fence from the reply, reads
 * title and content fields out of its JSON and stores the result as pending-review content.
 * CallLlmAsync picks a chat service from the database-configured provider or the kernel's default,
 * and inserts one call log per attempt whose Id is linked to the saved content. Approve, reject,
 * search and lookup methods work on the same content repository.
 */
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.AI;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using System.Diagnostics;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.AI;

public class MarketingAgentService : IMarketingAgentService
{
    private readonly Kernel _kernel;
    private readonly IRepository<MarketingContent> _contentRepository;
    private readonly IRepository<AiCallLog> _callLogRepository;
    private readonly IRepository<PromptTemplate> _templateRepository;
    private readonly IKnowledgeBaseService _knowledgeBase;
    private readonly IAiProviderService _aiProviderService;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Applied only to the HttpClient built for provider-configured calls; the kernel fallback path
    /// in CallLlmAsync does not get this timeout.
    /// </summary>
    private static readonly TimeSpan LlmTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Used when the caller passes a null or whitespace model, and the only model name CallLlmAsync
    /// accepts when no provider with a key is configured.
    /// </summary>
    private const string DefaultModel = "gpt-4o";

    public MarketingAgentService(
        Kernel kernel,
        IRepository<MarketingContent> contentRepository,
        IRepository<AiCallLog> callLogRepository,
        IRepository<PromptTemplate> templateRepository,
        IKnowledgeBaseService knowledgeBase,
        IAiProviderService aiProviderService,
        System.Net.Http.IHttpClientFactory httpClientFactory)
    {
        _kernel = kernel;
        _contentRepository = contentRepository;
        _callLogRepository = callLogRepository;
        _templateRepository = templateRepository;
        _knowledgeBase = knowledgeBase;
        _aiProviderService = aiProviderService;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Takes the highest Id among active, non-deleted templates of the category, so older active
    /// templates are never used. With no match it throws before any model call, so no call log or
    /// content row is written.
    /// </summary>
    private async Task<string> LoadPromptAsync(string category)
    {
        var template = await _templateRepository.Query()
            .Where(x => x.Category == category && x.IsActive && !x.IsDeleted)
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync();

        if (template is null)
            throw new InvalidOperationException($"Không tìm thấy prompt template active cho category '{category}'. Vui lòng vào Quản lý Prompt Template để khởi tạo dữ liệu.");

        return template.Template;
    }

    public async Task<MarketingContent> GenerateBlogPostAsync(string brief, string? tone = null, string? modelName = null)
    {
        var resolvedModel = ResolveModel(modelName);
        var knowledgeContext = await _knowledgeBase.GetKnowledgeContextAsync();
        // Only null or empty tone falls back to the fixed brand tone text; a whitespace-only tone
        // is not empty and is inserted as given.
        var toneGuideline = !string.IsNullOrEmpty(tone)
            ? $"Giọng điệu yêu cầu: {tone}."
            : "Giọng điệu: Chuyên nghiệp, tin cậy, gần gũi - đúng văn phong thương hiệu FENLELIX Express theo tài liệu.";

        var basePrompt = await LoadPromptAsync("blog");
        // Plain string substitution: placeholders missing from the template are ignored, and the
        // brief appears both here and in the user message.
        var systemPrompt = basePrompt
            .Replace("{{knowledgeContext}}", knowledgeContext)
            .Replace("{{toneGuideline}}", toneGuideline)
            .Replace("{{brief}}", brief);

        var userMessage = $"Brief từ khách hàng: {brief}";
        var (response, log) = await CallLlmAsync(systemPrompt, userMessage, "MarketingAgent", "generate_blog_post", resolvedModel);
        // If the reply is not valid JSON or lacks a field, ExtractJsonField returns the whole
        // cleaned reply, so Title, Content and MetaDescription can each hold the full text.
        var cleanedResponse = CleanJsonResponse(response);

        var content = new MarketingContent
        {
            Title = ExtractJsonField(cleanedResponse, "title"),
            Content = ExtractJsonField(cleanedResponse, "content"),
            MetaDescription = ExtractJsonField(cleanedResponse, "metaDescription"),
            ContentType = "blog",
            Brief = brief,
            Status = MarketingContentStatus.PendingReview,
            AiCallLogId = log.Id
        }.UpdateCommonGuid();
        // Every generated item gets a fresh random Guid here, just before insert.
        content.Id = Guid.NewGuid();
        await _contentRepository.InsertAsync(content);

        return content;
    }

    public async Task<MarketingContent> GenerateSocialPostAsync(string brief, string platform, string? modelName = null)
    {
        var resolvedModel = ResolveModel(modelName);
        var knowledgeContext = await _knowledgeBase.GetKnowledgeContextAsync();
        
        // The platform is matched case-insensitively; any other value gets a generic rule that
        // embeds the platform name as written.
        var platformRules = platform.ToLower() switch
        {
            "facebook" => @"FACEBOOK POST:
- Do dai: 150-400 ky tu cho caption chinh (ly tuong de khong bi truncate).
- Cau truc: Cau hook 1-2 dong dau (quan trong nhat), sau do body, cuoi cung hashtags.
- Hashtags: 5-10 hashtag tieng Viet va tieng Anh, dat o cuoi. Vi du: #vanchuyenhangnang #ladaexpress #ghepxetai
- Dung emoji de tang cam xuc: (xe tai) (suc manh) (hang hoa) (ok) (fire)
- CTA cuoi bai: Inbox hoac goi hotline.",

            "zalo" => @"ZALO POST (Zalo OA / Zalo cá nhân):
- Độ dài: 200–500 ký tự. Zalo không cắt bớt nội dung như Facebook.
- Cấu trúc: Tiêu đề in đậm đầu bài (dùng ký tự đặc biệt như ▶ hoặc ✅ thay thế bold), body rõ ràng theo bullet points.
- Ít dùng hashtag hơn Facebook (3–5 tag là đủ).
- Tone: Trực tiếp, thực dụng, tập trung vào lợi ích và giá cước.
- CTA: Nhắn tin Zalo, hotline, hoặc link web.",

            "instagram" => @"INSTAGRAM POST:
- Caption: 150–300 ký tự trước 'Xem thêm' (phần hook), sau đó thêm nội dung dài hơn nếu cần.
- Hashtags: 20–25 hashtag nhưng tách riêng xuống dưới cùng bằng dòng trống.
- Dùng nhiều emoji để tạo rhythm và cảm xúc trực quan.
- Tone: Trẻ trung hơn, storytelling, gắn kết cộng đồng.
- CTA: Link in bio, Story swipe-up, comment để được tư vấn.",

            _ => $"POST cho {platform}: Viết ngắn gọn, thu hút, phù hợp nền tảng. Có hashtags, emoji, CTA rõ ràng."
        };

        var basePrompt = await LoadPromptAsync("social");
        var systemPrompt = basePrompt
            .Replace("{{knowledgeContext}}", knowledgeContext)
            .Replace("{{platformRules}}", platformRules);

        // The platform keeps its original casing both here and in PublishPlatform.
        var userMessage = $"Brief: {brief}\nNền tảng: {platform}";
        var (response, log) = await CallLlmAsync(systemPrompt, userMessage, "MarketingAgent", "generate_social_post", resolvedModel);
        var cleanedResponse = CleanJsonResponse(response);

        var content = new MarketingContent
        {
            Title = ExtractJsonField(cleanedResponse, "title"),
            Content = ExtractJsonField(cleanedResponse, "content"),
            ContentType = "social_post",
            Brief = brief,
            PublishPlatform = platform,
            Status = MarketingContentStatus.PendingReview,
            AiCallLogId = log.Id
        }.UpdateCommonGuid();
        content.Id = Guid.NewGuid();
        await _contentRepository.InsertAsync(content);

        return content;
    }

    /// <summary>
    /// Sets Approved whatever the current status is, including an already rejected item; a missing
    /// Id throws a plain Exception, and a null note is stored as an empty string.
    /// </summary>
    public async Task<MarketingContent> ApproveContentAsync(Guid contentId, int reviewerId, string? note = null)
    {
        var content = await _contentRepository.GetByIdAsync(contentId) 
            ?? throw new Exception($"Content {contentId} không tìm thấy");
        
        content.Status = MarketingContentStatus.Approved;
        content.ReviewedByUserId = reviewerId;
        content.ReviewedAt = DateTime.UtcNow;
        content.ReviewNote = note ?? string.Empty;
        await _contentRepository.UpdateAsync(content);

        return content;
    }

    /// <summary>
    /// Unlike approval, the note is stored exactly as passed, with no null substitution.
    /// </summary>
    public async Task<MarketingContent> RejectContentAsync(Guid contentId, int reviewerId, string note)
    {
        var content = await _contentRepository.GetByIdAsync(contentId)
            ?? throw new Exception($"Content {contentId} không tìm thấy");

        content.Status = MarketingContentStatus.Rejected;
        content.ReviewedByUserId = reviewerId;
        content.ReviewedAt = DateTime.UtcNow;
        content.ReviewNote = note;
        await _contentRepository.UpdateAsync(content);

        return content;
    }

    public async Task<SmartTableResult<MarketingContentItem>> SearchAsync(SmartTableParam param)
    {
        var query = _contentRepository.Query().Where(x => !x.IsDeleted);

        if (param.Search?.PredicateObject is not null)
        {
            // The predicate object is read dynamically; each present field adds one AND condition,
            // and a value that cannot convert to the target type throws at runtime.
            dynamic filter = param.Search.PredicateObject;

            // 1. Handle Keyword (Search)
            if (filter.Keyword != null)
            {
                // Trimmed and lowercased, then matched as a substring of the lowercased title or
                // brief, so "  Xe " finds "xe tải".
                string keyword = ((string)filter.Keyword).Trim().ToLower();
                query = query.Where(x => x.Title.ToLower().Contains(keyword) || x.Brief.ToLower().Contains(keyword));
            }

            // 2. Filters
            if (filter.ContentType != null)
            {
                string contentType = filter.ContentType;
                query = query.Where(x => x.ContentType == contentType);
            }

            if (filter.Status != null)
            {
                MarketingContentStatus status = filter.Status;
                query = query.Where(x => x.Status == status);
            }

            if (filter.CreatedStart != null)
            {
                DateTime startDate = filter.CreatedStart;
                // Inclusive lower bound from midnight of the given day, ignoring its time part.
                var startOfDay = startDate.Date;
                query = query.Where(x => x.CreatedTime >= (DateTimeOffset)startOfDay);
            }

            if (filter.CreatedEnd != null)
            {
                DateTime endDate = filter.CreatedEnd;
                // Upper bound is one tick before the next midnight, so equal start and end days
                // cover that whole day, from 00:00:00 to 23:59:59.9999999.
                var endOfDay = endDate.Date.AddDays(1).AddTicks(-1);
                query = query.Where(x => x.CreatedTime <= (DateTimeOffset)endOfDay);
            }
        }

        // 3. Default sorting
        param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };

        // Each entity is mapped to a MarketingContentItem through ToItem.
        return await query.ToSmartTableResultAsync(param, entity => entity.ToItem());
    }

    public async Task<List<MarketingContent>> GetPendingReviewAsync()
    {
        // Query() already leaves out deleted rows, and the query runs synchronously
        // inside the task.
        return await Task.FromResult(_contentRepository.Query()
            .Where(c => c.Status == MarketingContentStatus.PendingReview)
            .OrderByDescending(c => c.CreatedTime)
            .ToList());
    }

    /// <summary>
    /// A missing Id throws a plain Exception rather than returning null.
    /// </summary>
    public async Task<MarketingContent> GetByIdAsync(Guid id)
    {
        return await _contentRepository.GetByIdAsync(id)
            ?? throw new Exception($"Content {id} không tìm thấy");
    }

    /// <summary>
    /// Returns the reply together with the log already inserted, so callers can store log.Id on the
    /// content they create.
    /// </summary>
    private async Task<(string response, AiCallLog log)> CallLlmAsync(string systemPrompt, string userMessage, string agentName, string toolName, string modelName = DefaultModel)
    {
        // Resolve provider: prefer DB-configured provider, fallback to the default Kernel service
        var provider = await _aiProviderService.GetDefaultProviderAsync();
        // The key is revealed only when a default provider exists; otherwise it is empty and the
        // provider branch is skipped.
        var apiKey = provider != null ? _aiProviderService.RevealApiKey(provider) : string.Empty;

        IChatCompletionService chatService;
        // A new OpenAI connector is built for each call with the requested model name, so any
        // selected model is sent to the configured provider.
        if (provider != null && !string.IsNullOrEmpty(apiKey))
        {
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = LlmTimeout;
            chatService = new Microsoft.SemanticKernel.Connectors.OpenAI.OpenAIChatCompletionService(
                modelId: modelName,
                apiKey: apiKey,
                organization: null,
                httpClient: httpClient);
        }
        else if (modelName == DefaultModel)
        {
            // Fallback: dùng Kernel mặc định nếu chưa có provider DB
            chatService = _kernel.GetRequiredService<IChatCompletionService>();
        }
        else
        {
            // Thrown before the log is created, so this case leaves no call log.
            throw new InvalidOperationException("Chưa cấu hình nhà cung cấp AI mặc định. Vui lòng vào Quản lý nhà cung cấp AI để cấu hình.");
        }

        var chatHistory = new ChatHistory();
        chatHistory.AddSystemMessage(systemPrompt);
        chatHistory.AddUserMessage(userMessage);

        // The stored prompt joins both messages with [System] and [User] markers.
        var log = new AiCallLog
        {
            Prompt = $"[System] {systemPrompt}\n[User] {userMessage}",
            AgentName = agentName,
            ToolName = toolName,
            ModelName = modelName
        };

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var result = await chatService.GetChatMessageContentAsync(chatHistory);
            stopwatch.Stop();
            // A null message content becomes an empty string, which the parsing helpers then
            // return unchanged.
            var responseText = result.Content ?? string.Empty;
            log.Response = responseText;
            log.Status = AiCallStatus.Success;
            log.DurationMs = stopwatch.ElapsedMilliseconds;

            await _callLogRepository.InsertAsync(log);
            return (responseText, log);
        }
        catch (Exception ex)
        {
            // A failed call is still logged with its error message and elapsed time, then rethrown
            // unchanged, so the calling generator saves no content.
            stopwatch.Stop();
            log.Status = AiCallStatus.Failed;
            log.ErrorMessage = ex.Message;
            log.DurationMs = stopwatch.ElapsedMilliseconds;
            await _callLogRepository.InsertAsync(log);
            throw;
        }
    }

    // ---- Helpers ----

    public List<string> GetAvailableModels()
    {
        // Blocks on the asynchronous provider lookup and returns only the Ids of active models.
        var models = _aiProviderService.GetAllActiveModelsAsync().GetAwaiter().GetResult();
        return models.Select(m => m.Id).ToList();
    }

    /// <summary>
    /// Trả về model name nếu người dùng chọn model cụ thể, hoặc DefaultModel nếu null/trống.
    /// </summary>
    private static string ResolveModel(string? modelName) => string.IsNullOrWhiteSpace(modelName) ? DefaultModel : modelName;

    /// <summary>
    /// Drops the first line of a leading fence, such as its json tag, and a trailing fence if
    /// present. For example, the text "```json", a newline, {"title":"A"}, a newline and "```"
    /// becomes {"title":"A"}. A fenced reply with no newline keeps its opening fence, and null or
    /// whitespace input is returned as is.
    /// </summary>
    private static string CleanJsonResponse(string response)
    {
        if (string.IsNullOrWhiteSpace(response)) return response;

        // Loại bỏ markdown code blocks nếu có (` `json ... ` `)
        var trimmed = response.Trim();
        if (trimmed.StartsWith("```"))
        {
            var firstNewLine = trimmed.IndexOf('\n');
            if (firstNewLine > 0)
                trimmed = trimmed[(firstNewLine + 1)..];
            if (trimmed.EndsWith("```"))
                trimmed = trimmed[..^3].TrimEnd();
        }
        return trimmed;
    }

    /// <summary>
    /// A parse error, or a non-string value on which GetString throws, is swallowed and the input
    /// JSON is returned. A missing property also returns the whole input, while an explicit JSON
    /// null yields an empty string.
    /// </summary>
    private static string ExtractJsonField(string json, string fieldName)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty(fieldName, out var prop))
                return prop.GetString() ?? string.Empty;
        }
        catch { }
        return json;
    }
}
