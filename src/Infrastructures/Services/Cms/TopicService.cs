using AutoMapper;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Trang nội dung quản trị được — kiến trúc "mẫu + khối":
    ///   • <see cref="Topic"/> = thông tin từng trang (tiêu đề, SEO, vị trí footer) — lưu bảng Topic.
    ///   • Trang dùng <i>MẪU</i> (<see cref="BlockHostProfiles.ForTopic"/>): nội dung soạn = các
    ///     <b>khối</b> (bảng TopicBlock, bản soạn); bấm <b>Xuất bản</b> chốt thành bản đăng ghi trên
    ///     Topic (<c>Topic.PublishedBlocksJson</c>).
    ///   • <b>Xem trước</b> = liên kết có hạn cấp theo từng lần bấm.
    ///   Topic không có mẫu giữ quy trình soạn cũ, không có khối.
    ///
    ///   <b>Cổng nhượng quyền</b> (FranchisePortalSection): mục loại Topic dùng một topic vật chủ
    ///   (FranchisePortalSection.TopicId, tên hệ thống "FranchisePortal.…") và dùng lại khối + xuất bản
    ///   + xem trước của topic. Nội dung cổng không lộ và không sửa được qua các đường của màn topic.
    /// </summary>
    public class TopicService : ITopicService, IFranchisePortalSectionContentService
    {
        private readonly IRepository<Topic> _topicRepository;
        private readonly IRepository<UrlRecord> _urlRecordRepository;
        private readonly IRepository<TopicBlock> _topicBlockRepository;
        private readonly IUrlRecordService _urlRecordService;
        private CmsSetting _cmsSettings;
        private readonly IBlockValidationContextFactory _blockValidationContextFactory;
        private readonly ITopicPublishStore _publishStore;
        private readonly IRepository<FranchisePortalSection> _portalSectionRepository;
        private readonly IRepository<FranchisePortalFile> _portalFileRepository;
        private readonly IUserRoleResolver _roleResolver;

        private const string NotFoundMessage = "Không tìm thấy topic";

        private const string UpdateNotFoundMessage = "Không tìm thấy dịch vụ yêu cầu!";

        private const string SectionNotFoundMessage = "Không tìm thấy mục cổng.";
        private const string SectionWithoutBlocksMessage = "Mục này không có khối nội dung.";
        private const string MissingVersionMessage = "Thiếu phiên bản bản đang sửa — tải lại màn hình rồi thử lại.";
        private const string SectionContentBrokenMessage = "Nội dung của mục này đang lệch (topic vật chủ không còn hoặc sai tên hệ thống) — báo quản trị hệ thống.";

        public TopicService(
            IOptions<CmsSetting> cmsSettings,
            IRepository<Topic> topicRepository,
            IUrlRecordService urlRecordService,
            IRepository<UrlRecord> urlRecordRepository,
            IRepository<TopicBlock> topicBlockRepository,
            IBlockValidationContextFactory blockValidationContextFactory,
            ITopicPublishStore publishStore,
            IRepository<FranchisePortalSection> portalSectionRepository,
            IUserRoleResolver roleResolver,
            IRepository<FranchisePortalFile> portalFileRepository)
        {
            _publishStore = publishStore;
            _portalSectionRepository = portalSectionRepository;
            _portalFileRepository = portalFileRepository;
            _roleResolver = roleResolver;
            _topicRepository = topicRepository;
            _urlRecordService = urlRecordService;
            _cmsSettings = cmsSettings.Value;
            _urlRecordRepository = urlRecordRepository;
            _topicBlockRepository = topicBlockRepository;
            _blockValidationContextFactory = blockValidationContextFactory;
        }

        public async Task<SmartTableResult<TopicItem>> Search(SmartTableParam param)
        {
            // Topic vật chủ của mục Cổng nhượng quyền (FranchisePortalSection.TopicId) và topic mang tên
            // phần cổng là nội dung của CỔNG — không hiện ở lưới topic.
            var hostedTopicIds = _portalSectionRepository.Query().Where(s => s.TopicId != null).Select(s => s.TopicId);
            // Topics hosted by a franchise-portal section, or named with the "FranchisePortal."
            // prefix, belong to the portal and are filtered out here so the topic grid never lists
            // them; a topic with no system name is still shown.
            var data = _topicRepository.Query().Where(t =>
                (t.SystemName == null || !t.SystemName.StartsWith("FranchisePortal."))
                && !hostedTopicIds.Contains(t.Id));
            if (param.Search.PredicateObject != null)
            {
                // Kiểm tra thuộc tính Keyword có tồn tại trước khi truy cập giá trị
                if (param.Search.PredicateObject.Keyword != null)
                {
                    string keyword = param.Search.PredicateObject.Keyword;
                    keyword = keyword.Trim().ToLower();
                    // The keyword is trimmed and lower-cased, and the title is lower-cased in the
                    // query, so the match ignores case; an empty keyword after trimming matches
                    // every title.
                    data = data.Where(x => x.Title.ToLower().Contains(keyword));
                }
                if (param.Search.PredicateObject.CreatedStart != null
                    && param.Search.PredicateObject.CreatedEnd != null)
                {
                    // Kiểm tra CreatedStart và CreatedEnd trước khi sử dụng
                    DateTimeOffset createdStart = param.Search.PredicateObject.CreatedStart;
                    DateTimeOffset createdEnd = param.Search.PredicateObject.CreatedEnd;

                    // The start is moved to the start of its local day, so a range picked as one
                    // calendar day covers that whole day.
                    DateTimeOffset startParam = DateTimeHelper.StartOfDay(createdStart.ToLocalTime());
                    // The end is pushed to the end of its day, converted to local time, then
                    // pushed to the end of that local day again; the filter only applies when both
                    // ends are given.
                    DateTimeOffset endParam = DateTimeHelper.EndOfDay(DateTimeHelper.EndOfDay(createdEnd).ToLocalTime());

                    data = data.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }
            }
            // Đảm bảo tham số Sort.Predicate là hợp lệ
            param.Sort = new Sort
            {
                Predicate = "Id",
                Reverse = true
            };

            var result = await data.Include(p => p.UrlRecord).ToSmartTableResultAsync(param, x => x.ToItem());
            return result;
        }
        public async Task<TopicModel> GetById(int topicId)
        {
            var model = new TopicModel();
            // Zero or a negative id returns an empty model, which callers treat as a new, unsaved
            // topic.
            if (topicId <= 0)
            {
                return model;    //default model
            }

            var topic = await _topicRepository.Query().FirstOrDefaultAsync(c => c.Id == topicId);
            // Nội dung của cổng không lộ ở GetById của màn topic — trả rỗng (= không thấy).
            if (topic != null && await IsPortalContentAsync(topic.Id, topic.SystemName))
            {
                return model;
            }
            if (topic != null && topic.Id > 0)
            {
                model = topic.ToModel();  //chi tiết của topic
                // Trang dùng mẫu soạn theo khối (topic không có mẫu thì Blocks để trống → editor giữ cách cũ)
                if (BlockHostProfiles.ForTopic(topic.SystemName) != null)
                {
                    var blocks = await LoadBlockModelsAsync(topic.Id);
                    // An empty draft is sent as null rather than an empty list, which the editor
                    // reads the same way as a topic without a template.
                    model.Blocks = blocks.Count > 0 ? blocks : null;
                    model.HasUnpublishedChanges = HasUnpublishedChanges(blocks, topic.PublishedBlocksJson);
                    // The editor must send this fingerprint back when publishing; if the draft
                    // changed in between, the publish is refused.
                    model.DraftVersion = PublishedBlocks.Fingerprint(blocks.Select(ToPublished));
                }
            }

            return model;
        }
        public async Task<int> GetIdBySystemName(string systemName)
        {
            if (string.IsNullOrWhiteSpace(systemName))
            {
                return 0;
            }
            var name = systemName.Trim();
            // If several topics share a system name, the lowest id wins.
            var id = await _topicRepository.Query()
                .Where(t => t.SystemName == name)
                .OrderBy(t => t.Id)
                .Select(t => t.Id)
                .FirstOrDefaultAsync();
            // Nội dung của cổng không lộ qua tên hệ thống.
            return id > 0 && !await IsPortalContentAsync(id, name) ? id : 0;
        }
        public async Task<TopicResult> CreateOrUpdate(TopicModel model)
        {
            var profile = BlockHostProfiles.ForTopic(model.SystemName);
            // A name that maps to a template is replaced by the template's canonical key; any
            // other name is trimmed, and null becomes an empty string.
            model.SystemName = profile?.Key ?? (model.SystemName?.Trim() ?? string.Empty);

            // Guard phân loại: tên phần cổng dành cho mục cổng — không tạo/đổi từ màn topic, và
            // nội dung của cổng không sửa được qua màn topic (kể cả khi gửi id của nó).
            var portalTopicError = await CheckPortalTopicAsync(model);
            if (portalTopicError != null)
            {
                return new TopicResult
                {
                    Result = Result.Fail,
                    Message = portalTopicError
                };
            }
            var systemNameError = await CheckSystemNameAsync(model, profile);
            // Block validation only runs when the system name passed, so at most one error message
            // comes back.
            var blockError = systemNameError ?? await ValidateBlocksAsync(model, profile);
            if (blockError != null)
            {
                return new TopicResult
                {
                    Result = Result.Fail,
                    Message = blockError,
                };
            }

            if (profile != null && model.Blocks != null)
            {
                // Blocks are normalized only after they pass validation, so validation always sees
                // the payload exactly as the client sent it.
                NormalizeBlocks(model.Blocks);
            }

            var entity = model.ToEntity();
            if (entity.Id > 0)
            {
                return await Update(model);
            }

            return await Create(model);
        }
        private async Task<TopicResult> Update(TopicModel model)
        {
            var result = new TopicResult { Result = Result.Success };

            var topicForUpdate = await _topicRepository.Query().Include(p => p.UrlRecord).FirstOrDefaultAsync(c => c.Id == model.Id);
            var currentTime = DateTimeHelper.CurrentTime();
            // A topic removed after CheckPortalTopicAsync passed (it returns null for unknown ids)
            // ends up here.
            if (topicForUpdate is null || model.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = UpdateNotFoundMessage;
                return result;
            }
            try
            {
                using (var dbTransaction = _topicRepository.BeginTransaction())
                {
                    var urlRecordId = topicForUpdate.UrlRecord is not null && topicForUpdate.UrlRecord.Id > 0
                        ? topicForUpdate.UrlRecord.Id
                        : 0;
                    // The slug comes from the title on every update, so renaming a topic changes
                    // its URL; the current record id is passed in so the topic does not clash with
                    // its own slug.
                    var alias = StringHelper.NormalizeUrl(model.Title);
                    alias = await _urlRecordService.GenerateUrlRecord(alias, UrlEntityType.Topic, urlRecordId);
                    if (urlRecordId > 0)
                    {
                        // The slug is only assigned when it differs, so an unchanged title does
                        // not mark the URL record as modified.
                        if (topicForUpdate.UrlRecord!.Slug != alias)
                        {
                            topicForUpdate.UrlRecord.Slug = alias;
                        }
                    }
                    else
                    {
                        // A topic that has no URL record yet gets one here. Its meta fields use
                        // the full title, unlike Create, which cuts them to the SEO length.
                        topicForUpdate.UrlRecord = new UrlRecord()
                        {
                            MetaTitle = model.Title,
                            MetaDescription = model.Title,
                            MetaKeywords = "",
                            Slug = alias,
                            CreatedBy = model.UpdatedBy,
                            CreatedByUserName = model.UpdatedByUserName,
                            UpdatedBy = model.UpdatedBy,
                            UpdatedByUserName = model.UpdatedByUserName,
                            CreatedTime = currentTime,
                            UpdatedTime = currentTime,
                            EntityName = nameof(Topic),
                            EntityDescription = "",
                        };
                    }
                    topicForUpdate.Title = model.Title.Trim();
                    topicForUpdate.SystemName = model.SystemName?.Trim() ?? string.Empty;
                    topicForUpdate.Description = model.Description.Trim();
                    topicForUpdate.TOC = model.TOC;
                    topicForUpdate.IncludeInFooterBottom = model.IncludeInFooterBottom;
                    topicForUpdate.IncludeInFooterColumn1 = model.IncludeInFooterColumn1;
                    topicForUpdate.IncludeInFooterColumn2 = model.IncludeInFooterColumn2;
                    topicForUpdate.IncludeInFooterColumn3 = model.IncludeInFooterColumn3;
                    //common
                    topicForUpdate = topicForUpdate.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                    await _topicRepository.UpdateAsync(topicForUpdate);
                    // Blocks are replaced inside the same transaction as the topic row, so a
                    // failing block write leaves the topic unchanged too.
                    await ReplaceBlocksAsync(topicForUpdate.Id, model, currentTime);

                    dbTransaction.Commit();
                    result.Id = topicForUpdate.Id;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                // On any exception the full exception text, stack trace included, is put into the
                // result message.
                result.Message = ex.ToString();
            }

            return result;
        }
        private async Task<TopicResult> Create(TopicModel model)
        {
            var result = new TopicResult();
            var currentTime = DateTimeHelper.CurrentTime();
            try
            {
                using (var dbTransaction = _topicRepository.BeginTransaction())
                {
                    var topic = model.ToEntity().UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                    var alias = StringHelper.NormalizeUrl(model.Title);
                    // A new topic has no record of its own yet, so 0 is passed as the current URL
                    // record id.
                    alias = await _urlRecordService.GenerateUrlRecord(alias, UrlEntityType.Topic, 0);
                    topic.UrlRecord = new UrlRecord()
                    {
                        MetaTitle = StringHelper.CutWordByLength(topic.Title, _cmsSettings.SeoSetting.MetaTitleLength),
                        MetaDescription = StringHelper.CutWordByLength(topic.Title, _cmsSettings.SeoSetting.MetaDescriptionLength),
                        MetaKeywords = "",
                        Slug = alias,
                        CreatedBy = topic.CreatedBy,
                        CreatedByUserName = topic.CreatedByUserName,
                        UpdatedBy = topic.UpdatedBy,
                        UpdatedByUserName = topic.UpdatedByUserName,
                        CreatedTime = topic.CreatedTime,
                        UpdatedTime = topic.UpdatedTime,
                        EntityName = nameof(Topic),
                        EntityDescription = "",
                    };
                    await _topicRepository.InsertAsync(topic);
                    // The topic is inserted first so that topic.Id is assigned before it is used
                    // as the blocks' foreign key.
                    await ReplaceBlocksAsync(topic.Id, model, currentTime);
                    dbTransaction.Commit();
                    result.Id = topic.Id;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }
        // ===================== Block API (cho admin editor) =====================

        /// <summary>Các loại khối + giới hạn số của một trang — editor dựng nút thêm khối; giới hạn
        /// thuộc TRANG (mẫu quyết định).</summary>
        public BlockProfileItem GetBlockProfile(string systemName)
        {
            // If the name has no template, From receives null.
            return BlockProfileItem.From(BlockHostProfiles.ForTopic(systemName));
        }

        /// <summary>
        /// Bấm Xuất bản: chốt bản đăng từ bản soạn (+ fingerprint bản soạn lúc mở màn — chặn ghi đè).
        /// Nội dung cổng không xuất bản được từ đây.
        /// </summary>
        public async Task<TopicPublishResult> PublishBlocksAsync(int topicId, int userId, string userName, string expectedDraftVersion = null)
        {
            var topic = topicId > 0
                ? await _topicRepository.Query().AsNoTracking().FirstOrDefaultAsync(t => t.Id == topicId)
                : null;
            // Portal content is reported as not found, the same as a missing topic, rather than as
            // forbidden.
            if (topic is null || await IsPortalContentAsync(topic.Id, topic.SystemName))
            {
                return new TopicPublishResult
                {
                    Result = Result.Fail,
                    Message = NotFoundMessage,
                };
            }
            var profile = BlockHostProfiles.ForTopic(topic.SystemName);
            if (profile is null)
            {
                return new TopicPublishResult
                {
                    Result = Result.Fail,
                    Message = $"Topic '{topic.SystemName}' không dùng khối nội dung",
                };
            }

            // Here the fingerprint is optional; the portal path always requires one.
            return await PublishDraftAsync(topic.Id, profile, userId, userName, expectedDraftVersion);
        }

        /// <summary>
        /// Fingerprint lệch = bản soạn vừa được lưu ở nơi khác sau khi người này mở màn → từ chối
        /// (không ghi đè); null = bỏ qua kiểm. Kiểm khối, bố cục theo mẫu và tham chiếu tệp rồi ghi
        /// bản chốt (JSON) qua <see cref="ITopicPublishStore"/>.
        /// </summary>
        private async Task<TopicPublishResult> PublishDraftAsync(int topicId, BlockHostProfile profile,
            int userId, string userName, string expectedDraftVersion)
        {
            var blocks = await LoadBlockModelsAsync(topicId);
            var snapshot = blocks.Select(ToPublished).ToList();
            // A null expected version skips the concurrency check completely, and the topic screen
            // is allowed to pass null.
            if (expectedDraftVersion != null
                && !string.Equals(expectedDraftVersion, PublishedBlocks.Fingerprint(snapshot), StringComparison.Ordinal))
            {
                return new TopicPublishResult
                {
                    Result = Result.Fail,
                    DraftChanged = true,
                    Message = "Bản đang sửa vừa được lưu lại sau khi bạn mở màn này — chưa xuất bản. "
                        + "Tải lại, xem lại rồi mới bấm Xuất bản.",
                };
            }
            var validationContext = await _blockValidationContextFactory.CreateAsync(profile);
            var fileRefs = new List<(int Index, ProductBlockFileRef FileRef)>();
            // Checks run in order and the first error wins: payloads, then the template's publish
            // composition, then file references. File refs are only collected by ValidateAll.
            var error = ProductBlockPayloadValidator.ValidateAll(blocks, validationContext, fileRefs: fileRefs)
                ?? profile.ValidatePublishComposition(blocks.Select(b => b.BlockType))
                ?? await CheckFileRefsAsync(topicId, fileRefs);
            if (error != null)
            {
                return new TopicPublishResult
                {
                    Result = Result.Fail,
                    Message = "Chưa xuất bản được — " + error,
                };
            }

            // The snapshot is serialized from the same list that was fingerprinted above, so what
            // gets published is exactly the version that was checked.
            var json = PublishedBlocks.Serialize(snapshot);
            var saved = await _publishStore.SavePublishedAsync(
                topicId, json, DateTimeHelper.CurrentTime(), userId, userName);
            // A false return from the store is shown as "not found", on the assumption that the
            // topic disappeared before the write.
            return !saved
                ? new TopicPublishResult { Result = Result.Fail, Message = NotFoundMessage }
                : new TopicPublishResult { Result = Result.Success, Message = "Đã xuất bản" };
        }

        /// <summary>
        /// Xem trước: mỗi lần bấm phát MỘT liên kết có hạn cho topic; đường dẫn theo
        /// <see cref="BlockHostProfile.PublicPath"/> của mẫu. Nội dung cổng xem trước ở màn cổng.
        /// </summary>
        public async Task<TopicPreviewResult> IssuePreviewTokenAsync(int topicId, int userId, string userName)
        {
            // Only the system name is loaded; null means the topic is missing, because Create and
            // Update always store a non-null name.
            var systemName = topicId > 0
                ? await _topicRepository.Query().Where(t => t.Id == topicId).Select(t => t.SystemName).FirstOrDefaultAsync()
                : null;
            // Trang cổng: xem thử ở màn cổng, không ở đây.
            if (systemName is null || await IsPortalContentAsync(topicId, systemName))
            {
                return new TopicPreviewResult
                {
                    Result = Result.Fail,
                    Message = NotFoundMessage,
                };
            }
            var profile = BlockHostProfiles.ForTopic(systemName);
            // A template without a public path cannot be previewed, and neither can a topic with
            // no template.
            if (profile?.PublicPath is null)
            {
                return new TopicPreviewResult
                {
                    Result = Result.Fail,
                    Message = $"Topic '{systemName}' không có trang xem trước",
                };
            }

            var (token, expiresAt) = await AddPreviewLinkAsync(topicId, userId, userName);
            return new TopicPreviewResult
            {
                Result = Result.Success,
                Path = $"{profile.PublicPath}?xem-truoc={token}",
                ExpiresAt = expiresAt,
            };
        }

        /// <summary>
        /// Cấp liên kết xem trước có hạn — DÙNG CHUNG màn topic và màn cổng
        /// (<see cref="IssuePreviewTokenAsync(int, FranchisePortalActor)"/>); lưu bản băm của mã.
        /// </summary>
        private async Task<(string Token, DateTimeOffset ExpiresAt)> AddPreviewLinkAsync(int topicId, int userId, string userName)
        {
            // Only the token's hash is stored; the raw token goes back to the caller once and
            // cannot be recovered later.
            var token = TopicPreviewToken.NewToken();
            var now = DateTimeHelper.CurrentTime();
            // The expiry counts from the moment the link is issued, and every click creates a
            // separate link with its own expiry.
            var expiresAt = now.Add(TopicPreviewToken.Lifetime);
            await _publishStore.AddPreviewLinkAsync(
                topicId, TopicPreviewToken.Hash(token), expiresAt, now, userId, userName);
            return (token, expiresAt);
        }

        private static PublishedBlock ToPublished(ProductBlockModel block)
        {
            return PublishedBlock.FromDraft(block.Id, block.BlockType, block.Title, block.Payload, block.SortOrder);
        }

        /// <summary>
        /// Bản soạn lệch bản đăng: bản đăng không đọc được + vẫn có khối = khác; ngoài ra so theo
        /// NỘI DUNG, không so định dạng thô.
        /// </summary>
        internal static bool HasUnpublishedChanges(IReadOnlyList<ProductBlockModel> blocks, string publishedBlocksJson)
        {
            var published = PublishedBlocks.TryDeserialize(publishedBlocksJson);
            // If the published JSON is missing or cannot be read, any draft block counts as a
            // change, while an empty draft counts as no change.
            return published is null
                ? blocks.Count > 0
                : !PublishedBlocks.SameContent(blocks.Select(ToPublished), published);
        }

        // ===================== Block editor (MẪU + KHỐI) =====================
        // Bản đăng ghi trên Topic.PublishedBlocksJson; bảng TopicBlock là BẢN SOẠN.

        /// <summary>Khối của một trang, sắp theo thứ tự hiển thị.</summary>
        private async Task<List<ProductBlockModel>> LoadBlockModelsAsync(int topicId)
        {
            return await _topicBlockRepository.Query()
                .Where(b => b.TopicId == topicId)
                .OrderBy(b => b.SortOrder).ThenBy(b => b.Id)
                .Select(b => new ProductBlockModel
                {
                    Id = b.Id,
                    BlockType = b.BlockType,
                    Title = b.Title ?? string.Empty,
                    Payload = b.Payload,
                    SortOrder = b.SortOrder,
                })
                .ToListAsync();
        }

        /// <summary>Người dùng có quyền quản lý nội dung cổng.</summary>
        private async Task<bool> CanAccessPortalContentAsync(int userId)
        {
            // User ids of zero or below are refused before any roles are looked up.
            return userId > 0
                && FranchisePortalNavPermissions.ResolveContent(await _roleResolver.GetRolesAsync(userId)).CanManageContent;
        }

        /// <summary>Mục cổng mà topic vật chủ thuộc — null nếu không có.</summary>
        private async Task<FranchisePortalSection> FindHostedSectionAsync(int topicId)
        {
            return topicId <= 0 ? null
                : await _portalSectionRepository.Query().AsNoTracking().FirstOrDefaultAsync(s => s.TopicId == topicId);
        }

        /// <summary>
        /// Nội dung của cổng: mang tên phần cổng hoặc là topic vật chủ của mục cổng. Chặn ở các
        /// đường đọc/xem trước/xuất bản/sửa/xoá của màn topic.
        /// </summary>
        private async Task<bool> IsPortalContentAsync(int topicId, string systemName)
        {
            // Either condition is enough: the reserved name alone, or being hosted by a section
            // under any name.
            return BlockHostProfiles.IsPortalTopic(systemName)
                || await FindHostedSectionAsync(topicId) != null;
        }

        /// <summary>
        /// Topic của cổng <b>không tạo, không đổi tên</b> từ màn topic — chặn ở đây, trước mọi nhánh
        /// update/create.
        /// </summary>
        private async Task<string> CheckPortalTopicAsync(TopicModel model)
        {
            var isPortalName = BlockHostProfiles.IsPortalTopic(model.SystemName);
            // Ids of zero or below are treated as a create, so only the requested name is checked.
            if (model.Id <= 0)
            {
                // Tạo mới: tên phần cổng không tạo được từ màn topic.
                return isPortalName
                    ? "Tên hệ thống 'FranchisePortal.…' dành cho mục Cổng nhượng quyền — "
                      + "tạo mục ở màn Nội dung cổng, không tạo ở màn topic"
                    : null;
            }
            var existing = await _topicRepository.Query().AsNoTracking()
                .Where(t => t.Id == model.Id).Select(t => new { t.SystemName }).FirstOrDefaultAsync();
            if (existing is null)
            {
                // An unknown id passes this check; Update then reports it as not found.
                return null;
            }
            // An existing portal topic gets the generic not-found message, so this screen does not
            // reveal that it exists.
            return await IsPortalContentAsync(model.Id, existing.SystemName)
                ? UpdateNotFoundMessage
                : isPortalName
                    ? "Tên hệ thống 'FranchisePortal.…' dành cho mục Cổng nhượng quyền — không đặt cho topic thường"
                    : null;
        }

        /// <summary>
        /// Ràng buộc tên hệ thống theo mẫu: không cho hai topic cùng mang tên chuẩn của một mẫu.
        /// </summary>
        private async Task<string> CheckSystemNameAsync(TopicModel model, BlockHostProfile profile)
        {
            if (profile is null)
            {
                return null;
            }
            // The topic's own id is excluded, so saving a template topic again under its key is
            // not a collision. New topics have Id 0 and therefore compare against every topic.
            var collision = await _topicRepository.Query()
                .AnyAsync(t => t.Id != model.Id && t.SystemName == profile.Key);
            return collision
                ? $"Đã có topic khác mang tên hệ thống '{profile.Key}' — mỗi trang chỉ được một topic"
                : null;
        }

        /// <summary>Lưu khối phải KHỚP mẫu; topic không có mẫu thì không được có khối.</summary>
        private Task<string> ValidateBlocksAsync(TopicModel model, BlockHostProfile profile)
        {
            if (model.Blocks is null)
            {
                // Null blocks means "keep the stored draft", while an empty list means "clear it";
                // the two must stay distinct.
                return Task.FromResult<string>(null);       // không gửi khối = giữ nguyên
            }
            return profile is null
                ? Task.FromResult(model.Blocks.Count == 0
                    ? null : $"Topic '{model.SystemName}' không dùng khối nội dung — bỏ phần khối hoặc kiểm lại tên hệ thống")
                : ValidateBlockListAsync(model.Id, model.Blocks, profile);
        }

        private async Task<string> ValidateBlockListAsync(
            int topicId, IEnumerable<ProductBlockModel> blocks, BlockHostProfile profile)
        {
            var validationContext = await _blockValidationContextFactory.CreateAsync(profile);
            var fileRefs = new List<(int Index, ProductBlockFileRef FileRef)>();
            var error = ProductBlockPayloadValidator.ValidateAll(
                blocks.OrderBy(b => b?.SortOrder ?? 0).ToList(), validationContext, fileRefs: fileRefs);
            return error ?? await CheckFileRefsAsync(topicId, fileRefs);
        }

        /// <summary>Chuẩn hoá payload của từng khối trước khi lưu.</summary>
        private static void NormalizeBlocks(IEnumerable<ProductBlockModel> blocks)
        {
            foreach (var b in blocks)
            {
                b.Payload = ProductBlockPayloadValidator.Normalize(b.BlockType, b.Payload);
            }
        }

        /// <summary>
        /// Tệp trong khối là tệp RIÊNG TƯ (fileId) — mỗi tham chiếu kiểm ngay lúc lưu/xuất bản:
        /// còn nguyên vẹn (chưa xoá), ĐÚNG LOẠI khối, và thuộc CHÍNH mục của trang.
        /// </summary>
        private async Task<string> CheckFileRefsAsync(int topicId, List<(int Index, ProductBlockFileRef FileRef)> fileRefs)
        {
            if (fileRefs.Count == 0)
            {
                return null;
            }
            // Chỉ topic vật chủ của một mục cổng mới gắn được tệp.
            var section = await FindHostedSectionAsync(topicId);
            if (section is null)
            {
                // The index is zero-based in the list and one-based in the message, so index 0 is
                // shown as "block 1".
                return $"Khối nội dung thứ {fileRefs[0].Index + 1}: tệp riêng tư chỉ gắn được vào nội dung của một mục Cổng nhượng quyền đã tạo";
            }
            // Deleted files are left out when loading, so a reference to a deleted file reaches
            // CheckFileRef as null.
            var files = await LoadPortalFileFactsAsync(fileRefs.Select(r => r.FileRef.FileId));
            foreach (var (index, fileRef) in fileRefs)
            {
                var error = CheckFileRef(fileRef, files.FirstOrDefault(f => f.Id == fileRef.FileId), section.Id);
                if (error != null)
                {
                    // Only the first bad reference is reported.
                    return $"Khối nội dung thứ {index + 1}: {error}";
                }
            }
            return null;
        }

        /// <summary>Dữ kiện của các tệp cổng còn nguyên (chưa xoá) theo id.</summary>
        private async Task<List<PortalFileFact>> LoadPortalFileFactsAsync(IEnumerable<int> fileIds)
        {
            // Duplicate ids are removed, so a file that several blocks use is loaded once.
            var ids = fileIds.Distinct().ToList();
            return await _portalFileRepository.Query().AsNoTracking()
                .Where(f => ids.Contains(f.Id) && !f.IsDeleted)
                .Select(f => new PortalFileFact(f.Id, f.Kind, f.SectionId, f.ContentType))
                .ToListAsync();
        }

        /// <summary>
        /// Tham chiếu một tệp: còn nguyên vẹn (chưa xoá), đúng LOẠI khối, thuộc CHÍNH MỤC của trang,
        /// và tài liệu phải tới tay khách được (xem <see cref="FranchisePortalFileViewRules"/>). Null = ổn.
        /// Dùng CHUNG cho kiểm lúc lưu và cảnh báo ở <see cref="GetBlocksAsync"/>.
        /// </summary>
        internal static string CheckFileRef(ProductBlockFileRef fileRef, PortalFileFact file, int sectionId)
        {
            // The checks are ordered: existence, kind, section, then reachability, and only the
            // first failure is returned.
            if (file is null)
            {
                return $"tệp (fileId={fileRef.FileId}) không có hoặc đã xoá";
            }
            if (file.Kind != fileRef.Kind)
            {
                return $"tệp (fileId={fileRef.FileId}) không phải {(fileRef.Kind == FranchisePortalFileKind.Video ? "video" : "tài liệu")}";
            }
            if (file.SectionId != sectionId)
            {
                return $"tệp (fileId={fileRef.FileId}) không thuộc mục này — tải tệp lên đúng mục rồi chọn lại";
            }
            // Reachability is only checked for documents; videos skip this step.
            if (fileRef.Kind == FranchisePortalFileKind.Document
                && !FranchisePortalFileViewRules.IsDocumentReachable(file.ContentType, fileRef.AllowDownload))
            {
                return $"tệp (fileId={fileRef.FileId}) không phải PDF nên khách chỉ xem được bằng cách tải về — "
                    + $"bật cho tải, hoặc đổi sang tệp PDF";
            }
            return null;
        }

        /// <summary>
        /// Những gì của <see cref="FranchisePortalFile"/> mà <see cref="CheckFileRef"/> cần.
        /// </summary>
        internal sealed record PortalFileFact(int Id, FranchisePortalFileKind Kind, int? SectionId, string ContentType);

        /// <summary>
        /// Cập nhật: KHÔNG gửi Blocks → bỏ qua (giữ bản soạn cũ). Gửi (kể cả rỗng) → thay 1:1 bản soạn.
        /// Chỉ trang dùng mẫu được dùng khối.
        /// </summary>
        private async Task ReplaceBlocksAsync(int topicId, TopicModel model, DateTimeOffset currentTime)
        {
            // The template is looked up again from the model's system name, which CreateOrUpdate
            // has already normalized to the key.
            if (model.Blocks is null || BlockHostProfiles.ForTopic(model.SystemName) is null)
            {
                return;
            }
            await ReplaceBlockListAsync(topicId, model.Blocks, model.UpdatedBy, model.UpdatedByUserName, currentTime);
        }

        private async Task ReplaceBlockListAsync(
            int topicId, IEnumerable<ProductBlockModel> blocks, int userId, string userName, DateTimeOffset currentTime)
        {
            // SortOrder is renumbered to the position after sorting, so client values such as 5,
            // 10 and 10 are stored as 0, 1 and 2. Duplicate values keep the order they arrived in.
            var newBlocks = blocks.OrderBy(b => b.SortOrder)
                .Select((b, index) => new TopicBlock
                {
                    TopicId = topicId,
                    BlockType = b.BlockType,
                    Title = string.IsNullOrWhiteSpace(b.Title) ? null : b.Title.Trim(),
                    Payload = b.Payload,
                    SortOrder = index,
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = userId,
                    CreatedByUserName = userName,
                    UpdatedBy = userId,
                    UpdatedByUserName = userName,
                })
                .ToList();

            // QueryAll is used rather than Query, so every row for the topic is replaced,
            // including rows that Query might filter out.
            var oldBlocks = await _topicBlockRepository.QueryAll()
                .Where(b => b.TopicId == topicId).ToListAsync();
            if (oldBlocks.Any())
            {
                // Old rows are removed and new rows inserted, so block ids change on every save.
                // Callers must not hold block ids across saves.
                await _topicBlockRepository.RemoveAsync(oldBlocks);
            }
            if (newBlocks.Any())
            {
                await _topicBlockRepository.InsertAsync(newBlocks);
            }
        }

        /// <summary>
        /// Xóa topic ở màn topic — nội dung của cổng (tên phần cổng hoặc topic vật chủ của mục cổng)
        /// không xoá được ở đây.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(int topicId)
        {
            var result = new BaseResult();
            if (topicId <= 0)
            {
                return result;
            }
            var post = await _topicRepository.Query().FirstOrDefaultAsync(c => c.Id == topicId);
            // Portal content is refused with an explicit message here, unlike the read paths,
            // which hide it as not found.
            if (post != null && await IsPortalContentAsync(post.Id, post.SystemName))
            {
                result.Result = Result.Fail;
                result.Message = "Đây là nội dung của một mục Cổng nhượng quyền — không xoá ở màn topic. Muốn ẩn mục thì tắt ở màn Nội dung cổng.";
                return result;
            }
            if (post != null && post.Id > 0)
            {
                // Xoá luôn urlRecord của topic để dựng lại topic cùng đường dẫn không bị chặn.
                var deleteRow = await _topicRepository.DeleteAsync(post);
                if (deleteRow <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Không thể xóa được";
                }
                // The URL record is looked up by TopicId separately, because the topic was loaded
                // without it.
                var urlRecord = await _urlRecordRepository.Query().FirstOrDefaultAsync(u => u.TopicId == topicId);
                if (urlRecord != null && urlRecord.Id > 0)
                {
                    var deleteUrlRow = await _urlRecordRepository.DeleteAsync(urlRecord);
                    if (deleteUrlRow <= 0)
                    {
                        result.Result = Result.Error;
                        result.Message = "Không thể xóa urlrecord";
                    }
                }
            }
            else
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy bài viết yêu cầu";
            }

            return result;
        }
        // ================= Nội dung của cổng nhượng quyền =================
        //
        // Màn Nội dung cổng dùng lại khối + xuất bản + xem trước của topic vật chủ.

        /// <summary>
        /// Đường vào dữ liệu của một mục: mục loại Topic có topic vật chủ (mang tên phần cổng) thì
        /// mở được khối; mục khác chỉ-tham-chiếu. Không có quyền hoặc không có mục = Section null.
        /// </summary>
        private async Task<PortalSectionDoor> OpenPortalSectionAsync(int sectionId, int userId)
        {
            // A caller without permission gets the same empty door as a missing section, so this
            // response does not reveal whether a section exists.
            if (!await CanAccessPortalContentAsync(userId))
            {
                // Không có quyền = không thấy, không lộ mục có tồn tại hay không
                return new PortalSectionDoor(null, null, null);
            }
            // Không lọc IsDeleted: mục đã xoá mềm vẫn mở được.
            var section = sectionId > 0
                ? await _portalSectionRepository.Query().AsNoTracking().FirstOrDefaultAsync(s => s.Id == sectionId)
                : null;
            if (section is null)
            {
                return new PortalSectionDoor(null, null, null);
            }
            switch (section.Kind)
            {
                case FranchisePortalSectionKind.Topic:
                    // A topic-kind section with no host topic is returned with no topic and no
                    // error, and callers report it as having no blocks.
                    if (!section.TopicId.HasValue)
                    {
                        return new PortalSectionDoor(section, null, null);
                    }
                    var topicId = section.TopicId.Value;
                    var topic = await _topicRepository.Query().AsNoTracking()
                        .Where(t => t.Id == topicId)
                        .Select(t => new { t.Id, t.SystemName, t.PublishedBlocksJson, t.PublishedAt, t.PublishedByUserName })
                        .FirstOrDefaultAsync();
                    // Topic vật chủ không còn hoặc không mang tên phần cổng = nội dung mục đang lệch.
                    var profile = topic != null && BlockHostProfiles.IsPortalTopic(topic.SystemName)
                        ? BlockHostProfiles.ForTopic(topic.SystemName)
                        : null;
                    return profile is null
                        ? new PortalSectionDoor(section, null, SectionContentBrokenMessage)
                        : new PortalSectionDoor(section, new PortalSectionTopic(topic.Id, profile,
                            topic.PublishedBlocksJson, topic.PublishedAt, topic.PublishedByUserName), null);
                default:
                    // Chỉ-tham-chiếu: không nạp topic.
                    return new PortalSectionDoor(section, null, null);
            }
        }

        /// <summary>
        /// Nội dung của một mục (chỉ mục có topic vật chủ mới có khối). <c>HasBlocks</c> false =
        /// chỉ-tham-chiếu; null = không có mục hoặc không được xem.
        /// </summary>
        public async Task<FranchisePortalSectionBlocksItem> GetBlocksAsync(int sectionId, int userId)
        {
            var door = await OpenPortalSectionAsync(sectionId, userId);
            if (door.Section is null)
            {
                return null;
            }
            var section = door.Section;
            var item = new FranchisePortalSectionBlocksItem
            {
                SectionId = section.Id,
                Title = section.Title,
                Kind = section.Kind,
                HasBlocks = door.Topic is not null,
                Notice = door.Error,
                IsPublished = FranchisePortalSectionRules.IsDataSection(section.Kind),
            };
            if (door.Topic is null)
            {
                return item;
            }
            var topic = door.Topic;
            var blocks = await LoadBlockModelsAsync(topic.Id);
            var published = PublishedBlocks.TryDeserialize(topic.PublishedBlocksJson);
            item.Profile = BlockProfileItem.From(topic.Profile);
            item.Blocks = blocks;
            item.DraftVersion = PublishedBlocks.Fingerprint(blocks.Select(ToPublished));
            item.HasUnpublishedChanges = HasUnpublishedChanges(blocks, topic.PublishedBlocksJson);
            item.IsPublished = topic.PublishedBlocksJson != null;
            item.PublishedAt = topic.PublishedAt;
            item.PublishedByUserName = topic.PublishedByUserName;
            // Cảnh báo tệp cho cả bản soạn và bản đang hiện trên cổng — cùng bộ luật lúc lưu.
            item.FileWarnings = await FindFileWarningsAsync(section.Id, blocks.Select(
                b => new BlockFileSource(b.BlockType, b.Title, b.Payload)).ToList());
            // Published blocks are reordered by SortOrder so that warning numbers match their
            // display positions.
            item.PublishedFileWarnings = published is null ? [] : await FindFileWarningsAsync(
                section.Id, published.OrderBy(b => b.SortOrder).Select(
                    b => new BlockFileSource(b.BlockType, b.Title, b.Payload)).ToList());
            return item;
        }

        /// <summary>
        /// Lưu bản soạn của topic vật chủ: chỉ thay các khối (TopicBlock), bản đang đăng không đổi.
        /// Bắt buộc mang phiên bản bản soạn lúc mở màn.
        /// </summary>
        public async Task<FranchisePortalDraftResult> SaveBlocksAsync(
            int sectionId, IReadOnlyList<ProductBlockModel> blocks, string expectedDraftVersion,
            FranchisePortalActor actor)
        {
            var door = await OpenPortalSectionAsync(sectionId, actor.UserId);
            if (door.Section is null)
            {
                return Fail<FranchisePortalDraftResult>(SectionNotFoundMessage, notFound: true);
            }
            if (door.Topic is null)
            {
                return Fail<FranchisePortalDraftResult>(door.Error ?? SectionWithoutBlocksMessage);
            }
            if (blocks is null)
            {
                return Fail<FranchisePortalDraftResult>("Thiếu danh sách khối nội dung.");
            }
            // Unlike the topic screen, saving from the portal always requires a version, so a
            // stale editor cannot silently overwrite a newer draft.
            if (string.IsNullOrWhiteSpace(expectedDraftVersion))
            {
                // Lưu không mang phiên bản có thể ghi đè bản vừa lưu nơi khác.
                return Fail<FranchisePortalDraftResult>(MissingVersionMessage);
            }
            // The fingerprint is rebuilt from the stored draft in display order, the same way
            // GetBlocksAsync builds DraftVersion.
            var current = await LoadBlockModelsAsync(door.Topic.Id);
            if (!string.Equals(expectedDraftVersion,
                PublishedBlocks.Fingerprint(current.Select(ToPublished)), StringComparison.Ordinal))
            {
                return new FranchisePortalDraftResult
                {
                    Result = Result.Fail,
                    DraftChanged = true,
                    Message = "Có người vừa lưu nội dung mục này sau khi bạn mở màn — chưa lưu bản của bạn. "
                        + "Chép lại phần vừa soạn, tải lại trang để lấy bản mới nhất rồi sửa tiếp.",
                };
            }
            var error = await ValidateBlockListAsync(door.Topic.Id, blocks, door.Topic.Profile);
            if (error != null)
            {
                return Fail<FranchisePortalDraftResult>(error);
            }
            // Normalization runs after validation and before the write, the same order
            // CreateOrUpdate uses.
            NormalizeBlocks(blocks);
            using var transaction = _topicRepository.BeginTransaction();
            try
            {
                await ReplaceBlockListAsync(door.Topic.Id, blocks,
                    actor.UserId, actor.UserName, DateTimeHelper.CurrentTime());
                transaction.Commit();
            }
            catch
            {
                // The exception is rethrown after the rollback, so callers receive the exception
                // rather than a failed result.
                transaction.Rollback();
                throw;
            }
            return new FranchisePortalDraftResult { Result = Result.Success, Id = door.Section.Id };
        }

        /// <summary>
        /// Xuất bản topic vật chủ — dùng lại đường xuất bản của topic (<see cref="PublishDraftAsync"/>)
        /// với fingerprint bản soạn bắt buộc.
        /// </summary>
        public async Task<FranchisePortalDraftResult> PublishAsync(int sectionId, string expectedDraftVersion, FranchisePortalActor actor)
        {
            var door = await OpenPortalSectionAsync(sectionId, actor.UserId);
            if (door.Section is null)
            {
                return Fail<FranchisePortalDraftResult>(SectionNotFoundMessage, notFound: true);
            }
            if (door.Topic is null)
            {
                return Fail<FranchisePortalDraftResult>(door.Error ?? SectionWithoutBlocksMessage);
            }
            // A blank version is refused here, so the portal never reaches PublishDraftAsync's
            // null path that skips the check.
            if (string.IsNullOrWhiteSpace(expectedDraftVersion))
            {
                return Fail<FranchisePortalDraftResult>(MissingVersionMessage);
            }
            var result = await PublishDraftAsync(door.Topic.Id, door.Topic.Profile,
                actor.UserId, actor.UserName, expectedDraftVersion);
            return new FranchisePortalDraftResult
            {
                Result = result.Result,
                Message = result.Message,
                DraftChanged = result.DraftChanged,
                Id = door.Section.Id,
            };
        }

        /// <summary>
        /// Liên kết xem trước có hạn cho một mục cổng; đường dẫn do
        /// <see cref="FranchisePortalSectionRules.PreviewPath"/> dựng.
        /// </summary>
        public async Task<FranchisePortalPreviewResult> IssuePreviewTokenAsync(int sectionId, FranchisePortalActor actor)
        {
            var door = await OpenPortalSectionAsync(sectionId, actor.UserId);
            if (door.Section is null)
            {
                return Fail<FranchisePortalPreviewResult>(SectionNotFoundMessage, notFound: true);
            }
            if (door.Topic is null)
            {
                return Fail<FranchisePortalPreviewResult>(door.Error ?? SectionWithoutBlocksMessage);
            }
            var (token, expiresAt) = await AddPreviewLinkAsync(door.Topic.Id, actor.UserId, actor.UserName);
            return new FranchisePortalPreviewResult
            {
                Result = Result.Success,
                Id = door.Section.Id,
                Path = FranchisePortalSectionRules.PreviewPath(token),
                ExpiresAt = expiresAt,
            };
        }

        private static T Fail<T>(string message, bool notFound = false) where T : FranchisePortalResult, new()
        {
            return new T { Result = Result.Fail, IsNotFound = notFound, Message = message };
        }

        /// <summary>
        /// Rà tham chiếu tệp trong các khối: tệp không có, đã xoá, sai loại hoặc sai mục đều hiện
        /// thành cảnh báo gắn với đúng khối.
        /// </summary>
        private async Task<List<FranchisePortalBlockFileWarning>> FindFileWarningsAsync(
            int sectionId, IReadOnlyList<BlockFileSource> blocks)
        {
            // The index is the block's position in the given list, which is why callers pass the
            // blocks already in display order.
            var refs = blocks.SelectMany((block, index) =>
                ProductBlockPayloadValidator.CollectFileRefs(block.BlockType, block.Payload)
                    .Select(fileRef => (Index: index, Block: block, FileRef: fileRef))).ToList();
            var warnings = new List<FranchisePortalBlockFileWarning>();
            if (refs.Count == 0)
            {
                return warnings;
            }
            var files = await LoadPortalFileFactsAsync(refs.Select(r => r.FileRef.FileId));
            foreach (var (index, block, fileRef) in refs)
            {
                var message = CheckFileRef(fileRef, files.FirstOrDefault(f => f.Id == fileRef.FileId), sectionId);
                if (message != null)
                {
                    warnings.Add(new FranchisePortalBlockFileWarning
                    {
                        BlockNumber = index + 1,
                        BlockTypeName = EnumHelper.GetDescription(block.BlockType),
                        BlockTitle = string.IsNullOrWhiteSpace(block.Title) ? null : block.Title.Trim(),
                        FileId = fileRef.FileId,
                        Message = message,
                    });
                }
            }
            return warnings;
        }

        /// <summary>Khối lấy từ BẢN SOẠN hay BẢN ĐĂNG — DÙNG CHUNG cho cả hai đường cảnh báo.</summary>
        private sealed record BlockFileSource(ProductBlockType BlockType, string Title, string Payload);

        /// <summary>Mục đã mở + topic vật chủ (nếu có) + lỗi nội dung (nếu có).</summary>
        private sealed record PortalSectionDoor(
            FranchisePortalSection Section, PortalSectionTopic Topic, string Error);

        /// <summary>
        /// Topic vật chủ đã tải (<c>PublishedBlocksJson</c> là bản ĐĂNG — null = chưa xuất bản).
        /// </summary>
        private sealed record PortalSectionTopic(int Id, BlockHostProfile Profile,
            string PublishedBlocksJson, DateTimeOffset? PublishedAt, string PublishedByUserName);
    }
}
