/*
 * Lets users with the configure right read, save and try out the settings of the access-code
 * portal's AI assistant. The settings live as seven app-config keys. SaveConfigAsync checks them
 * and writes them, ReadSettingsAsync reads and parses them into a Settings record, and
 * GetConfigAsync and AskTestAsync both start from that record. A provider "pin" computed from the
 * chosen provider row is stored next to its id; if the row later changes so the pin no longer
 * matches, the config screen flags it and test questions are refused. Each public method first
 * resolves the actor's roles once and checks CanConfigure before touching any data.
 */
using System.Text.RegularExpressions;
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Ai;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Cấu hình và thử nghiệm trợ lý AI của cổng mã truy cập.
/// </summary>
public class FranchisePortalAssistantService : IFranchisePortalAssistantService
{
    /// <summary>
    /// These texts go back to callers inside results: ForbiddenMessage and NotFoundMessage from the
    /// permission and scope checks, and the provider and model messages from saving and from the
    /// test question.
    /// </summary>
    public const string ForbiddenMessage = "Bạn không có quyền cấu hình trợ lý.";
    public const string NotFoundMessage = "Không tìm thấy mã truy cập.";
    public const string NoProviderMessage = "Chưa chọn nhà cung cấp AI cho trợ lý, hoặc nhà cung cấp đã chọn"
        + " đang tắt / chưa có API key / không thuộc loại Anthropic hay OpenAI — chọn lại ở màn Cấu hình trợ lý.";
    public const string NoModelMessage = "Nhà cung cấp kiểu OpenAI phải có tên model — nhập ở màn Cấu hình trợ lý.";
    /// <summary>
    /// ProviderChangedMessage is used at ask time, when the pin saved with the config no longer
    /// matches the current provider row. ProviderChangedWhileEditingMessage is used at save time,
    /// when the pin the editor submitted differs from the row as it is now.
    /// </summary>
    public const string ProviderChangedMessage = "Nhà cung cấp AI đã chọn vừa bị sửa (loại, địa chỉ gọi hoặc API key)"
        + " sau lần lưu cấu hình — trợ lý tạm tắt. Tải lại màn Cấu hình trợ lý, kiểm tra rồi bấm Lưu để dùng lại.";
    public const string ProviderChangedWhileEditingMessage = "Nhà cung cấp AI bạn chọn vừa bị sửa (loại, địa chỉ gọi"
        + " hoặc API key) sau khi bạn mở màn này — chưa lưu gì. Tải lại nhà cung cấp, kiểm tra rồi bấm Lưu lại.";
    /// <summary>
    /// The limit applies after trimming, so "  gpt-4o  " counts as 6 characters.
    /// </summary>
    public const int MaxModelLength = 100;

    /// <summary>
    /// Chỉ chữ, số và vài ký tự hay có trong mã model (claude-opus-4-7, gpt-4o, nhà cung cấp thêm nhãn...) —
    /// không cho ký tự có nghĩa khi nhúng vào URL từ API.
    /// </summary>
    private static readonly Regex ModelPattern = new(@"^[A-Za-z0-9._:/\-]+$", RegexOptions.Compiled);

    /// <summary>
    /// The code and lead repositories are only queried together, through
    /// FranchisePortalNavPermissions.ApplyScope, to limit which access codes an actor may test
    /// against.
    /// </summary>
    private readonly IRepository<FranchisePortalAccessCode> _codeRepository;
    private readonly IRepository<FranchiseLead> _leadRepository;
    private readonly IRepository<AiProvider> _providerRepository;
    private readonly IUserRoleResolver _roleResolver;
    private readonly IAppConfigService _appConfigService;
    /// <summary>
    /// Handed to LlmEndpoint.FromProvider so the endpoint can be built from the provider's stored
    /// API key.
    /// </summary>
    private readonly ISecretProtector _secretProtector;
    private readonly ILlmClientFactory _llmClientFactory;
    private readonly IFranchisePortalAiContextLoader _contextLoader;
    private readonly ILogger<FranchisePortalAssistantService> _logger;

    public FranchisePortalAssistantService(IRepository<FranchisePortalAccessCode> codeRepository,
        IRepository<FranchiseLead> leadRepository,
        IRepository<AiProvider> providerRepository, IUserRoleResolver roleResolver,
        IAppConfigService appConfigService, ISecretProtector secretProtector,
        ILlmClientFactory llmClientFactory, IFranchisePortalAiContextLoader contextLoader,
        ILogger<FranchisePortalAssistantService> logger)
    {
        _codeRepository = codeRepository;
        _leadRepository = leadRepository;
        _providerRepository = providerRepository;
        _roleResolver = roleResolver;
        _appConfigService = appConfigService;
        _secretProtector = secretProtector;
        _llmClientFactory = llmClientFactory;
        _contextLoader = contextLoader;
        _logger = logger;
    }

    /// <summary>
    /// Các nhóm quyền của tài khoản, tra một lần cho mỗi lần gọi.
    /// </summary>
    private async Task<IReadOnlyCollection<string>> RolesAsync(FranchisePortalActor actor) =>
        await _roleResolver.GetRolesAsync(actor.UserId);

    /// <summary>
    /// Cấu hình trả về cho màn Cấu hình trợ lý. Provider chọn nhưng không còn dùng được vẫn được trả về (để
    /// admin thấy mà chọn lại).
    /// </summary>
    public async Task<FranchisePortalAssistantConfigItem> GetConfigAsync(FranchisePortalActor actor)
    {
        // Unlike the other public methods, a forbidden caller gets null here rather than a failed
        // result.
        var roles = await RolesAsync(actor);
        if (!CanConfigure(roles))
            return null;

        var settings = await ReadSettingsAsync();
        // Every provider row is listed, inactive or unsupported ones included, in Id order, so the
        // admin can see and replace a chosen provider that is no longer usable.
        var providers = await _providerRepository.Query().AsNoTracking().OrderBy(p => p.Id).ToListAsync();

        int? chosenId = settings.ProviderId;
        // chosenRow is null when no provider is saved or the saved id no longer exists. In that
        // case ProviderChangedSinceSave is false and ProviderChanges is empty.
        var chosenRow = chosenId is { } id ? providers.FirstOrDefault(p => p.Id == id) : null;

        // EffectiveProviderId comes from the same ChooseProvider call that AskTestAsync makes, so
        // the screen shows which provider a test question would go to. Each provider's Pin is what
        // the editor must send back to SaveConfigAsync.
        return new FranchisePortalAssistantConfigItem
        {
            ProviderId = settings.ProviderId,
            Model = settings.Model,
            DefaultModel = "claude-opus-5",
            MaxQuestionsPerDay = settings.MaxQuestionsPerDay,
            MaxContextChars = settings.MaxContextChars,
            Knowledge = settings.Knowledge,
            NotifySaleOnQuestion = settings.NotifySaleOnQuestion,
            EffectiveProviderId = FranchisePortalAiRules.ChooseProvider(providers, settings.ProviderId, settings.ProviderPin)?.Id,
            ProviderChangedSinceSave = chosenRow != null
                && !FranchisePortalAiRules.PinMatches(chosenRow, settings.ProviderPin),
            ProviderChanges = chosenRow == null ? [] : [.. FranchisePortalAiRules.PinChanges(chosenRow, settings.ProviderPin)],
            Providers = providers.Select(p => new FranchisePortalAssistantProviderItem
            {
                Id = p.Id,
                Name = p.Name,
                ProviderType = p.ProviderType,
                IsActive = p.IsActive,
                IsDefault = p.IsDefault,
                HasKey = AiProviderKeys.HasKey(p.ApiKey),
                KeyIsEncrypted = AiProviderKeys.IsProtected(p.ApiKey),
                // Anthropic giờ luôn dùng địa chỉ mặc định — để trống Địa chỉ gọi cho khỏi nhầm là có đổi được cũng như không.
                BaseUrl = LlmProviderTypes.IsAnthropic(p.ProviderType) ? null : p.BaseUrl,
                IsSupported = LlmProviderTypes.IsSupported(p.ProviderType),
                Models = ModelIds(p.SyncedModelsJson),
                UpdatedTime = p.UpdatedTime ?? p.CreatedTime,
                UpdatedByUserName = string.IsNullOrEmpty(p.UpdatedByUserName)
                    ? p.CreatedByUserName
                    : p.UpdatedByUserName,
                Pin = FranchisePortalAiRules.ProviderPin(p)
            }).ToList(),
            MaxKnowledgeLength = 20000,
            MaxQuestionLength = 1000
        };
    }

    /// <summary>
    /// Lưu bảy khóa cấu hình. Provider được chọn phải còn dùng được ngay lúc lưu.
    /// </summary>
    public async Task<FranchisePortalResult> SaveConfigAsync(FranchisePortalAssistantConfigModel model,
        FranchisePortalActor actor)
    {
        // Forbidden callers get a NotFound result that carries ForbiddenMessage.
        var roles = await RolesAsync(actor);
        if (!CanConfigure(roles))
            return FranchisePortalResult.NotFound(ForbiddenMessage);

        if (model == null)
            return FranchisePortalResult.Invalid("Thiếu dữ liệu cấu hình.");

        // A null model name becomes empty, and an empty name skips the pattern check and is
        // accepted. "gpt-4o" passes, while "gpt 4o" fails because a space is not in the pattern.
        string modelName = model.Model?.Trim() ?? string.Empty;
        if (modelName.Length > MaxModelLength || (modelName.Length > 0 && !ModelPattern.IsMatch(modelName)))
            return FranchisePortalResult.Invalid($"Tên model chỉ gồm chữ, số và . - _ : / (tối đa {MaxModelLength} ký tự).");

        // Giá trị <= 0 coi như không chọn provider nào.
        int? providerId = model.ProviderId is > 0 ? model.ProviderId : null;
        // storedPin stays empty when no provider is chosen, so saving also clears the ProviderPin
        // key along with ProviderId.
        string storedPin = string.Empty;
        if (providerId != null)
        {
            // The chosen provider is checked in this order: it exists, its type is supported, it
            // is usable, a model resolves for its type, and its pin matches. The first failure
            // returns before anything is written.
            var provider = await _providerRepository.Query().AsNoTracking().FirstOrDefaultAsync(p => p.Id == providerId);
            if (provider == null)
                return FranchisePortalResult.Invalid("Không tìm thấy nhà cung cấp AI đã chọn.");

            if (!LlmProviderTypes.IsSupported(provider.ProviderType))
                return FranchisePortalResult.Invalid("Trợ lý cổng chỉ dùng được nhà cung cấp loại Anthropic hoặc OpenAI.");

            if (!FranchisePortalAiRules.IsUsableProvider(provider))
                return FranchisePortalResult.Invalid("Nhà cung cấp AI đã chọn đang tắt hoặc chưa có API key.");

            // A null from ResolveModel means no model can be used for this provider type.
            // NoModelMessage names the OpenAI case with an empty model name.
            if (FranchisePortalAiRules.ResolveModel(modelName, provider.ProviderType) == null)
                return FranchisePortalResult.Invalid(NoModelMessage);

            storedPin = FranchisePortalAiRules.ProviderPin(provider);
            // The pin the editor received from GetConfigAsync must equal the pin computed now,
            // compared ordinally after trimming. If the provider row was edited in between, the
            // save is refused.
            if (!string.Equals(model.ProviderPin?.Trim(), storedPin, StringComparison.Ordinal))
                return FranchisePortalResult.Invalid(ProviderChangedWhileEditingMessage);
        }

        // The range is inclusive: 500 is accepted, while 0 and 501 are rejected.
        if (model.MaxQuestionsPerDay is < 1 or > 500)
            return FranchisePortalResult.Invalid(
                $"Số câu hỏi mỗi ngày phải từ 1 đến {500}.");

        // The range is inclusive, from 8,000 to 300,000 characters.
        if (model.MaxContextChars is < 8_000 or > 300_000)
            return FranchisePortalResult.Invalid(
                $"Trần ký tự ngữ cảnh phải từ {8_000:N0} đến {300_000:N0}.");

        // A null knowledge text is stored as empty. The 20000 cap matches the MaxKnowledgeLength
        // that GetConfigAsync reports.
        string knowledge = model.Knowledge ?? string.Empty;
        if (knowledge.Length > 20000)
            return FranchisePortalResult.Invalid(
                $"Văn bản nền dài quá {20000:N0} ký tự.");

        (string Key, string Value)[] values =
        [
            ("FranchisePortal.Ai.ProviderPin", storedPin),
            ("FranchisePortal.Ai.ProviderId", providerId?.ToString() ?? string.Empty),
            ("FranchisePortal.Ai.Model", modelName),
            ("FranchisePortal.Ai.MaxQuestionsPerDay", model.MaxQuestionsPerDay.ToString()),
            ("FranchisePortal.Ai.MaxContextChars", model.MaxContextChars.ToString()),
            ("FranchisePortal.Ai.Knowledge", knowledge),
            ("FranchisePortal.NotifySaleOnQuestion", model.NotifySaleOnQuestion ? "true" : "false")
        ];

        // Keys are written one by one, pin first. A failed write stops the loop, and keys already
        // written earlier in this loop stay in place.
        foreach (var (key, value) in values)
        {
            bool saved = await _appConfigService.SetConfigValueAsync(key, value);
            if (!saved)
                return FranchisePortalResult.Invalid("Không lưu được cấu hình — thử lại.");
        }

        // Only the length of the knowledge text is logged, not the text itself.
        _logger.LogInformation(
            "Cấu hình trợ lý cổng đã lưu bởi {UserId}: provider {ProviderId}, model {Model}, {MaxQuestions} câu/ngày, trần {MaxChars} ký tự, văn bản nền {KnowledgeLength} ký tự",
            actor.UserId, providerId, modelName, model.MaxQuestionsPerDay, model.MaxContextChars, knowledge.Length);

        return FranchisePortalResult.Ok(0);
    }

    /// <summary>
    /// Hỏi thử một câu bằng đúng cấu hình đang lưu, trên dữ liệu của mã truy cập được chọn.
    /// </summary>
    public async Task<FranchisePortalAssistantTestResult> AskTestAsync(
        FranchisePortalAssistantTestModel model, FranchisePortalActor actor,
        CancellationToken cancellationToken = default)
    {
        // Checks run in this order: permission, question, access-code scope, provider pin,
        // endpoint, context, model. Only after all of them pass is the provider called.
        var roles = await RolesAsync(actor);
        if (!CanConfigure(roles))
            return Fail(ForbiddenMessage, notFound: true);

        // A null model gives a null question here, so the later reads of model.AccessCodeId are
        // only reached when a model is present.
        string question = FranchisePortalAiRules.NormalizeQuestion(model?.Question);
        if (question == null)
            return Fail($"Câu hỏi không được trống và tối đa {1000:N0} ký tự.");

        // Mã nằm ngoài vùng của tài khoản coi như không tìm thấy.
        bool exists = await FranchisePortalNavPermissions.ApplyScope(_codeRepository.Query(), _leadRepository.Query(), roles, actor.UserId)
            .AsNoTracking().AnyAsync(x => x.Id == model.AccessCodeId, cancellationToken);
        // A code outside the actor's scope gets the same NotFound answer as a code that does not
        // exist.
        if (!exists)
            return Fail(NotFoundMessage, notFound: true);

        var settings = await ReadSettingsAsync();
        var providers = await _providerRepository.Query().AsNoTracking().ToListAsync(cancellationToken);
        int? chosenId = settings.ProviderId;
        var chosenRow = chosenId is { } id ? providers.FirstOrDefault(p => p.Id == id) : null;
        // The pin mismatch blocks only when the saved row still exists and is usable. A missing or
        // unusable row falls through to ChooseProvider, which decides which provider, if any, is
        // used.
        if (chosenRow != null && FranchisePortalAiRules.IsUsableProvider(chosenRow)
            && !FranchisePortalAiRules.PinMatches(chosenRow, settings.ProviderPin))
            return Fail(ProviderChangedMessage);

        // A null endpoint means no provider could be turned into a callable endpoint, which is
        // reported as NoProviderMessage.
        var endpoint = LlmEndpoint.FromProvider(
            FranchisePortalAiRules.ChooseProvider(providers, settings.ProviderId, settings.ProviderPin),
            _secretProtector);
        if (endpoint == null)
            return Fail(NoProviderMessage);

        // The context is loaded with the current time and the saved knowledge and character cap. A
        // null result, for example when the code vanished after the scope check, is reported as
        // NotFound.
        var context = await _contextLoader.LoadAsync(model.AccessCodeId, settings.Knowledge,
            settings.MaxContextChars, DateTimeOffset.Now, cancellationToken);
        if (context == null)
            return Fail(NotFoundMessage, notFound: true);

        // The model is resolved against the type of the endpoint actually chosen, not against the
        // saved provider id.
        string resolvedModel = FranchisePortalAiRules.ResolveModel(settings.Model, endpoint.ProviderType);
        if (resolvedModel == null)
            return Fail(NoModelMessage);

        // Build gives the system prompt plus per-section details. The prompt's length is reported
        // later as ContextChars.
        var context2 = FranchisePortalAiContextBuilder.Build(context);
        // Reasoning effort is set to "low" only for Anthropic endpoints. The answer is capped at
        // 4096 tokens.
        var request = new LlmRequest
        {
            Model = resolvedModel,
            System = context2.System,
            Messages = [new LlmMessage(LlmRole.User, question)],
            MaxTokens = 4096,
            Effort = LlmProviderTypes.IsAnthropic(endpoint.ProviderType) ? "low" : null,
            Timeout = FranchisePortalAiRules.Timeout
        };

        // The measured time covers creating the client and the completion call.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        LlmResult result;
        try
        {
            // Only LlmException is caught, and its message goes back to the caller. Any other
            // exception propagates out of this method.
            result = await _llmClientFactory.Create(endpoint).CompleteAsync(request, cancellationToken);
        }
        catch (LlmException ex)
        {
            _logger.LogWarning("Hỏi thử trợ lý cổng thất bại ({Kind}) — nhà cung cấp {Provider}, model {Model}",
                ex.Kind, endpoint, request.Model);
            return Fail(ex.Message);
        }
        // The stopwatch is only stopped on success, because a failed call has already returned.
        watch.Stop();

        // A refusal with no text gets a placeholder answer. LatencyMs is clamped to int.MaxValue
        // before the cast.
        return new FranchisePortalAssistantTestResult
        {
            Result = Result.Success,
            Answer = result.Stop == LlmStopKind.Refusal && string.IsNullOrWhiteSpace(result.Text)
                ? "(Mô hình từ chối trả lời câu này.)"
                : result.Text,
            Model = result.Model,
            StopReason = result.Stop.ToString(),
            InputTokens = result.InputTokens,
            OutputTokens = result.OutputTokens,
            CacheReadInputTokens = result.CacheReadInputTokens,
            LatencyMs = (int)Math.Min(watch.ElapsedMilliseconds, int.MaxValue),
            ContextChars = context2.System.Length,
            IncludesPrice = context2.IncludesPrice,
            AccessCodeIsAlive = context2.AccessCodeIsAlive,
            Sections = context2.Sections.Select(s => new FranchisePortalAiSectionUseItem
            {
                SectionId = s.SectionId,
                Title = s.Title,
                IsUnlocked = s.IsUnlocked,
                Chars = s.Chars,
                Truncated = s.Truncated
            }).ToList()
        };
    }

    /// <summary>
    /// The configure right comes solely from the content permissions that ResolveContent derives
    /// from the roles.
    /// </summary>
    private static bool CanConfigure(IReadOnlyCollection<string> roles) =>
        FranchisePortalNavPermissions.ResolveContent(roles).CanConfigure;

    /// <summary>
    /// notFound marks permission and scope failures, as opposed to configuration or provider
    /// errors.
    /// </summary>
    private static FranchisePortalAssistantTestResult Fail(string message, bool notFound = false) => new()
    {
        Result = Result.Failed,
        IsNotFound = notFound,
        Message = message
    };

    /// <summary>
    /// Takes the stored model list, keeps the objects in the array, reads "Id" or else "id", then
    /// drops blanks, removes duplicates and sorts. For example,
    /// [{"Id":"b"},{"id":"a"},{"Id":"a"},5] gives ["a","b"].
    /// </summary>
    private static List<string> ModelIds(string syncedModelsJson)
    {
        if (string.IsNullOrWhiteSpace(syncedModelsJson))
            return [];

        try
        {
            return JArray.Parse(syncedModelsJson)
                .OfType<JObject>()
                .Select(m => (string)m["Id"] ?? (string)m["id"])
                .Where(modelId => !string.IsNullOrWhiteSpace(modelId))
                .Distinct()
                .OrderBy(modelId => modelId)
                .ToList();
        }
        catch (JsonReaderException)
        {
            // Malformed JSON gives an empty model list instead of failing the whole config screen.
            return [];
        }
    }

    /// <summary>
    /// A typed view of the seven config keys, shared by GetConfigAsync and AskTestAsync.
    /// </summary>
    private sealed record Settings(
        int? ProviderId,
        string ProviderPin,
        string Model,
        int MaxQuestionsPerDay,
        int MaxContextChars,
        string Knowledge,
        bool NotifySaleOnQuestion);

    /// <summary>
    /// The seven keys are read one after another. The provider id, daily limit, context cap and
    /// notify switch are parsed by FranchisePortalAiRules. The pin is kept exactly as read, the
    /// model is trimmed, and null knowledge becomes empty.
    /// </summary>
    private async Task<Settings> ReadSettingsAsync()
    {
        string providerText = await _appConfigService.GetConfigValueAsync("FranchisePortal.Ai.ProviderId");
        int? providerId = FranchisePortalAiRules.ParseProviderId(providerText);

        string providerPin = await _appConfigService.GetConfigValueAsync("FranchisePortal.Ai.ProviderPin");

        string modelText = await _appConfigService.GetConfigValueAsync("FranchisePortal.Ai.Model");
        string model = modelText?.Trim() ?? string.Empty;

        string limitText = await _appConfigService.GetConfigValueAsync("FranchisePortal.Ai.MaxQuestionsPerDay");
        int limit = FranchisePortalAiRules.ParseMaxQuestionsPerDay(limitText);

        string contextText = await _appConfigService.GetConfigValueAsync("FranchisePortal.Ai.MaxContextChars");
        int contextChars = FranchisePortalAiRules.ParseMaxContextChars(contextText);

        string knowledgeText = await _appConfigService.GetConfigValueAsync("FranchisePortal.Ai.Knowledge");
        string knowledge = knowledgeText ?? string.Empty;

        string notifyText = await _appConfigService.GetConfigValueAsync("FranchisePortal.NotifySaleOnQuestion");
        // ParseSwitch is given true as its second argument.
        bool notify = FranchisePortalAiRules.ParseSwitch(notifyText, true);

        return new Settings(providerId, providerPin, model, limit, contextChars, knowledge, notify);
    }
}
