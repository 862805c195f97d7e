/*
 * Manages franchise portal sections, each linked through TopicId to a CMS Topic that is created
 * with it. The read paths load sections without tracking, fetch the linked topics' state in one
 * query through LoadTopicsAsync, and map both into DTOs through Fill. Each write path first runs
 * Validate, then checks that the slug is well formed and unused. It stamps audit fields with
 * Stamp, and when it changes a section and its topic together it does so inside one transaction
 * opened on the section repository. CreateAsync derives the slug from the title when none is sent,
 * then derives the section code from the slug through NewCodeAsync.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

/// <summary>Dịch vụ quản lý các mục của cổng thông tin nhượng quyền.</summary>
public class FranchisePortalSectionService : IFranchisePortalSectionService
{
    /// <summary>
    /// A title must be 2 to 256 characters long after trimming, and a summary at most 500.
    /// </summary>
    private const int MinTitleLength = 2;
    private const int MaxTitleLength = 256;
    private const int MaxSummaryLength = 500;
    private const string NotFoundMessage = "Không tìm thấy mục cổng.";

    private readonly IRepository<FranchisePortalSection> _repository;
    private readonly IRepository<Topic> _topicRepository;

    public FranchisePortalSectionService(
        IRepository<FranchisePortalSection> repository,
        IRepository<Topic> topicRepository)
    {
        _repository = repository;
        _topicRepository = topicRepository;
    }

    /// <inheritdoc />
    public async Task<List<FranchisePortalSectionItem>> ListAsync()
    {
        // Sections are sorted by SortOrder, with Id breaking ties, so that sections sharing a
        // SortOrder still come back in a fixed order.
        var sections = await _repository.Query()
            .AsNoTracking()
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Id)
            .ToListAsync();

        // One batch query covers the linked topics of every section, rather than one query per
        // section.
        var topics = await LoadTopicsAsync(sections);

        return sections
            .Select(x => Fill(new FranchisePortalSectionItem(), x, topics))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<FranchisePortalSectionDetailItem?> GetByIdAsync(int id)
    {
        var section = await _repository.Query()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);

        if (section == null)
        {
            return null;
        }

        // A one-element array lets the single-item path reuse the batch topic loader.
        var topics = await LoadTopicsAsync(new[] { section });
        var item = Fill(new FranchisePortalSectionDetailItem(), section, topics);

        // TopicSystemName is read straight from the topic map whatever the Kind, whereas Fill
        // ignores topic state for data sections.
        item.TopicSystemName = section.TopicId.HasValue && topics.TryGetValue(section.TopicId.Value, out var topic)
            ? topic.SystemName
            : null;
        item.PortalPath = "/thong-tin-nhuong-quyen/" + section.Slug;
        item.NarrationScript = section.NarrationScript;
        item.NarrationScriptAt = section.NarrationScriptAt;
        item.NarrationError = section.NarrationError;
        item.NarrationVoiceKey = section.NarrationVoiceKey;
        item.NarrationDurationSec = section.NarrationDurationSec;

        return item;
    }

    /// <inheritdoc />
    public async Task<FranchisePortalResult> CreateAsync(FranchisePortalSectionModel model, FranchisePortalActor actor)
    {
        var (input, error) = Validate(model, slugRequired: false);

        if (input == null)
        {
            return FranchisePortalResult.Invalid(error!);
        }

        // Đường dẫn: FE gợi ý từ tên rồi gửi về; người tạo có thể chỉnh tay.
        string slug = input.Slug ?? Truncate(BranchDirectoryService.Slugify(input.Title), 128);

        // A slug sent by the client has already been lowercased by Validate. A title-derived slug
        // has been cut to 128 characters with trailing hyphens removed. Both kinds go through the
        // same format check.
        if (!FranchisePortalSectionRules.IsValidSlug(slug))
        {
            return FranchisePortalResult.Invalid(SlugError(slug));
        }

        if (await _repository.Query().AnyAsync(x => x.Slug == slug))
        {
            return FranchisePortalResult.Invalid($"Đường dẫn '{slug}' đã có mục khác dùng.");
        }

        // Mã = phần gốc đường dẫn; hụt thì gắn hậu tố, gặp trùng bài viết CMS thì thử mã khác.
        string? code = await NewCodeAsync(slug);

        // Null means all 99 suffix attempts in NewCodeAsync collided with an existing section code
        // or topic system name.
        if (code == null)
        {
            return FranchisePortalResult.Invalid("Không sinh được mã mục từ đường dẫn này — hãy đổi đường dẫn.");
        }

        var now = DateTimeHelper.CurrentTime();
        // Max is taken over int? so that an empty table yields null, which becomes 0, and the
        // first section gets SortOrder 1. If the current maximum is 4, the new section gets 5.
        int sortOrder = await _repository.Query().MaxAsync(x => (int?)x.SortOrder) ?? 0;

        // The topic's SystemName comes from the code that NewCodeAsync has just confirmed is
        // unused. It starts as Draft status with Draft visibility.
        var topic = Stamp(new Topic
        {
            SystemName = FranchisePortalSectionRules.TopicSystemName(code),
            Title = input.Title,
            Description = string.Empty,
            Password = string.Empty,
            TOC = string.Empty,
            Status = PostStatus.Draft,
            Visibility = PostVisibility.Draft,
        }, actor, now, created: true);

        // Kind is always Data here, and Fill reports sections for which IsDataSection holds as
        // published, whatever their topic's state.
        var section = Stamp(new FranchisePortalSection
        {
            Code = code,
            Title = input.Title,
            Slug = slug,
            Summary = input.Summary,
            IconKey = input.IconKey,
            SortOrder = sortOrder + 1,
            IsActive = true,
            // Mục do người thường tạo luôn là mục dữ liệu — mục hệ thống do máy sinh.
            Kind = FranchisePortalSectionKind.Data,
            NarrationStatus = FranchisePortalNarrationStatus.NotGenerated,
        }, actor, now, created: true);

        // Bài viết CMS là khâu xuất bản: nháp + không công khai — showroom chưa nhìn thấy.
        using IDbContextTransaction transaction = _repository.BeginTransaction();

        // topic.Id is read after InsertAsync and copied into section.TopicId, so the topic has to
        // be inserted before the section.
        try
        {
            await _topicRepository.InsertAsync(topic);

            section.TopicId = topic.Id;

            await _repository.InsertAsync(section);
            transaction.Commit();
        }
        catch
        {
            // Rolling back undoes the topic insert if the section insert fails. The rethrow then
            // hands the original exception to the caller.
            transaction.Rollback();
            throw;
        }

        // section.Id is read after InsertAsync, so the id returned is the one the store assigned.
        return FranchisePortalResult.Ok(section.Id);
    }

    /// <inheritdoc />
    public async Task<FranchisePortalResult> UpdateAsync(FranchisePortalSectionModel model, FranchisePortalActor actor)
    {
        // On update the slug is required, so Input.Slug is non-null whenever Input is.
        var (input, error) = Validate(model, slugRequired: true);

        if (input == null)
        {
            return FranchisePortalResult.Invalid(error!);
        }

        var section = await _repository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);

        if (section == null)
        {
            return FranchisePortalResult.NotFound(NotFoundMessage);
        }

        string slug = input.Slug!;

        if (!FranchisePortalSectionRules.IsValidSlug(slug))
        {
            return FranchisePortalResult.Invalid(SlugError(slug));
        }

        // The uniqueness query is skipped when the slug is unchanged. The query excludes this
        // section's own Id, so the section never conflicts with itself.
        if (slug != section.Slug
            && await _repository.Query().AnyAsync(x => x.Slug == slug && x.Id != section.Id))
        {
            return FranchisePortalResult.Invalid($"Đường dẫn '{slug}' đã có mục khác dùng.");
        }

        // This comparison is captured before Title is overwritten, because it decides whether the
        // linked topic must be renamed.
        bool titleChanged = section.Title != input.Title;

        section.Title = input.Title;
        section.Slug = slug;
        section.Summary = input.Summary;
        section.IconKey = input.IconKey;

        var now = DateTimeHelper.CurrentTime();

        Stamp(section, actor, now);

        Topic? topic = null;

        // The topic is loaded only when the title changed and a link exists, so other edits never
        // touch the topic table.
        if (titleChanged && section.TopicId != null)
        {
            int topicId = section.TopicId.Value;

            topic = await _topicRepository.Query().FirstOrDefaultAsync(t => t.Id == topicId);
        }

        // Đổi tên mục thì tên bài viết CMS liên kết đổi theo.
        if (topic == null)
        {
            // This path runs when no rename is needed, and also when TopicId points to a row that
            // was not found. It is a single update with no transaction.
            await _repository.UpdateAsync(section);

            return FranchisePortalResult.Ok(section.Id);
        }

        topic.Title = input.Title;

        Stamp(topic, actor, now);

        using IDbContextTransaction transaction = _repository.BeginTransaction();

        // The section update and the topic title update either commit together or roll back
        // together.
        try
        {
            await _repository.UpdateAsync(section);
            await _topicRepository.UpdateAsync(topic);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }

        return FranchisePortalResult.Ok(section.Id);
    }

    /// <inheritdoc />
    public async Task<FranchisePortalResult> ReorderAsync(IReadOnlyList<int> ids, FranchisePortalActor actor)
    {
        // Sections are loaded with tracking, because their SortOrder is modified and saved below.
        var sections = await _repository.Query().ToListAsync();

        // DnD hạ ở FE gửi lên đủ mã theo thứ tự mới — lệch là bảng đã đổi, yêu cầu phải bỏ.
        if (ids == null
            || ids.Count != sections.Count
            || ids.Distinct().Count() != ids.Count
            || ids.Any(id => sections.All(s => s.Id != id)))
        {
            // Together these four checks require ids to be exactly a permutation of the current
            // section ids. With sections {3, 5, 8}, the list [8, 3, 5] passes, while [8, 3, 3]
            // fails the duplicate check and [8, 3, 9] fails the membership check.
            return FranchisePortalResult.Invalid("Danh sách mục đã thay đổi — tải lại trang rồi sắp xếp lại.");
        }

        var now = DateTimeHelper.CurrentTime();
        var changed = new List<FranchisePortalSection>();

        // Position i in the list becomes SortOrder i + 1. For [8, 3, 5], section 8 gets 1, section
        // 3 gets 2 and section 5 gets 3. Sections already at their new order are skipped and not
        // stamped.
        for (int i = 0; i < ids.Count; i++)
        {
            var section = sections.First(s => s.Id == ids[i]);
            int order = i + 1;

            if (section.SortOrder == order)
            {
                continue;
            }

            section.SortOrder = order;

            Stamp(section, actor, now);

            changed.Add(section);
        }

        if (changed.Count > 0)
        {
            // A single batch update is sent, and only when at least one order actually changed.
            await _repository.UpdateAsync(changed);
        }

        // Reordering covers many sections, so 0 is returned in place of an id.
        return FranchisePortalResult.Ok(0);
    }

    /// <inheritdoc />
    public async Task<FranchisePortalResult> SetActiveAsync(int id, bool isActive, FranchisePortalActor actor)
    {
        var section = await _repository.Query().FirstOrDefaultAsync(x => x.Id == id);

        if (section == null)
        {
            return FranchisePortalResult.NotFound(NotFoundMessage);
        }

        // When the section is already in the requested state, nothing is written and the audit
        // stamp is left alone, but the call still returns Ok.
        if (section.IsActive != isActive)
        {
            section.IsActive = isActive;

            Stamp(section, actor, DateTimeHelper.CurrentTime());

            await _repository.UpdateAsync(section);
        }

        return FranchisePortalResult.Ok(section.Id);
    }

    /// <summary>Chuẩn hóa và kiểm form tên mục; slugRequired tắt cho lúc tạo — để null thì dịch vụ gợi ý từ tên.</summary>
    private static (SectionInput? Input, string Error) Validate(FranchisePortalSectionModel model, bool slugRequired)
    {
        // A null model is a validation error and never throws.
        if (model == null)
        {
            return (null, "Thiếu thông tin mục.");
        }

        // A null title is treated as empty, so it fails the minimum-length check.
        string title = (model.Title ?? string.Empty).Trim();

        if (title.Length < MinTitleLength || title.Length > MaxTitleLength)
        {
            return (null, $"Tiêu đề mục cần từ {MinTitleLength} đến {MaxTitleLength} ký tự.");
        }

        // A whitespace-only slug becomes null. Any other slug is trimmed and lowercased before the
        // format check runs.
        string? slug = TrimToNull(model.Slug)?.ToLowerInvariant();

        if (slug == null && slugRequired)
        {
            return (null, "Thiếu đường dẫn của mục.");
        }

        string? summary = TrimToNull(model.Summary);

        if (summary != null && summary.Length > MaxSummaryLength)
        {
            return (null, $"Tóm tắt tối đa {MaxSummaryLength} ký tự.");
        }

        string? iconKey = TrimToNull(model.IconKey);

        // The icon key must exactly match, case-sensitively, the Key of an entry in
        // BlockIconCatalog.All.
        if (iconKey != null && BlockIconCatalog.All.All(i => i.Key != iconKey))
        {
            return (null, "Icon không có trong bộ icon của hệ thống.");
        }

        // On success Error is empty. Callers branch on Input being null, never on Error.
        return (new SectionInput(title, slug, summary, iconKey), string.Empty);
    }

    /// <summary>Gom lỗi đường dẫn: đường dẫn dành riêng cho cổng → báo đã dành; còn lại → báo sai định dạng.</summary>
    private static string SlugError(string slug)
    {
        // Reserved slugs get their own message. Any other slug that fails IsValidSlug gets the
        // generic format message.
        if (FranchisePortalSectionRules.ReservedSlugs.Contains(slug))
        {
            return $"Đường dẫn '{slug}' đã dành cho chức năng của cổng — hãy chọn đường dẫn khác.";
        }

        return "Đường dẫn chỉ gồm chữ thường không dấu, số và gạch nối (ví dụ ho-so-cong-ty).";
    }

    /// <summary>Tìm mã chưa dùng; bài viết CMS còn sót với mã đó thì phải đổi hậu tố chứ không ghi đè được.</summary>
    private async Task<string?> NewCodeAsync(string slug)
    {
        // Attempts run from 1 to 99. The first uses no suffix and later ones append "-n".
        int attempt = 1;

        while (attempt < 100)
        {
            string suffix = attempt == 1 ? string.Empty : $"-{attempt}";
            // The code is kept within 50 characters. For a 60-character slug on attempt 2, the
            // suffix "-2" leaves room for 48 slug characters. Truncate may then strip trailing
            // hyphens, so the result can be shorter still.
            string code = Truncate(slug, 50 - suffix.Length) + suffix;
            string systemName = FranchisePortalSectionRules.TopicSystemName(code);

            bool sectionTaken = await _repository.QueryAll().AnyAsync(x => x.Code == code);
            // The topic lookup is skipped once the section code is already taken, since that
            // attempt fails either way. Both checks go through QueryAll, unlike the Query used
            // elsewhere.
            bool topicTaken = !sectionTaken && await _topicRepository.QueryAll().AnyAsync(t => t.SystemName == systemName);

            if (!sectionTaken && !topicTaken)
            {
                return code;
            }

            attempt++;
        }

        return null;
    }

    /// <summary>Nạp trạng thái bài viết CMS liên kết của các mục — trong một lần truy vấn duy nhất.</summary>
    private async Task<Dictionary<int, TopicState>> LoadTopicsAsync(IEnumerable<FranchisePortalSection> sections)
    {
        // Sections without a TopicId are dropped and repeated ids are collapsed. When nothing is
        // left, an empty map is returned without querying.
        var ids = sections.Where(s => s.TopicId != null).Select(s => s.TopicId!.Value).Distinct().ToList();

        if (ids.Count == 0)
        {
            return new Dictionary<int, TopicState>();
        }

        // Only the needed columns are projected. A topic counts as published when
        // PublishedBlocksJson is non-null.
        var rows = await _topicRepository.Query()
            .AsNoTracking()
            .Where(t => ids.Contains(t.Id))
            .Select(t => new
            {
                t.Id,
                t.SystemName,
                IsPublished = t.PublishedBlocksJson != null,
                t.PublishedAt,
                t.PublishedByUserName,
            })
            .ToListAsync();

        // The map is keyed by topic Id, matching the lookups by TopicId in Fill and GetByIdAsync.
        return rows.ToDictionary(t => t.Id, t => new TopicState(t.SystemName, t.IsPublished, t.PublishedAt, t.PublishedByUserName));
    }

    private static T Fill<T>(T item, FranchisePortalSection x, IReadOnlyDictionary<int, TopicState> topics)
        where T : FranchisePortalSectionItem
    {
        // Topic state is used only for non-data sections whose linked topic was actually loaded.
        // Otherwise it is null and the publish fields stay empty.
        TopicState? topic = !FranchisePortalSectionRules.IsDataSection(x.Kind)
                            && x.TopicId != null
                            && topics.TryGetValue(x.TopicId.Value, out var state)
            ? state
            : null;

        item.Id = x.Id;
        item.Code = x.Code;
        item.Title = x.Title;
        item.Slug = x.Slug;
        item.Summary = x.Summary;
        item.IconKey = x.IconKey;
        item.SortOrder = x.SortOrder;
        item.IsActive = x.IsActive;
        item.Kind = x.Kind;
        item.KindName = EnumHelper.GetDescription(x.Kind);
        item.TopicId = x.TopicId;
        // Data sections are always reported as published. Any other section is published only when
        // its loaded topic says so.
        item.IsPublished = FranchisePortalSectionRules.IsDataSection(x.Kind) || (topic != null && topic.IsPublished);
        item.PublishedAt = topic?.PublishedAt;
        item.PublishedByUserName = topic?.PublishedByUserName;
        item.NarrationStatus = x.NarrationStatus;
        item.NarrationStatusName = EnumHelper.GetDescription(x.NarrationStatus);
        item.NarrationAudioAt = x.NarrationAudioAt;
        item.UpdatedTime = x.UpdatedTime;
        item.UpdatedByUserName = x.UpdatedByUserName;

        return item;
    }

    /// <summary>Cập nhật created/updated stamps cho cả mục và bài viết CMS liên kết.</summary>
    private static T Stamp<T>(T entity, FranchisePortalActor actor, DateTimeOffset now, bool created = false) where T : Lada.Framework.Data.Domains.BaseEntities.BaseEntity
    {
        // Creation fields are set only when created is true. The update fields are always set, so
        // a new entity starts with matching created and updated stamps.
        if (created)
        {
            entity.CreatedTime = now;
            entity.CreatedBy = actor.UserId;
            entity.CreatedByUserName = actor.UserName;
        }

        entity.UpdatedTime = now;
        entity.UpdatedBy = actor.UserId;
        entity.UpdatedByUserName = actor.UserName;

        return entity;
    }

    private static string Truncate(string value, int max)
    {
        // The value is cut to max characters and then stripped of trailing hyphens, so the result
        // may be shorter than max. For example, "ab-cd" with max 3 gives "ab-" and then "ab". A
        // value already within max is returned unchanged.
        return value.Length > max ? value[..max].TrimEnd('-') : value;
    }

    private static string? TrimToNull(string? value)
    {
        // Null, empty and whitespace-only values all become null. Any other value is trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Form tên mục đã chuẩn hóa — bài viết CMS lấy lại Title từ đây, đổi tên mục là bài viết đổi theo.</summary>
    private sealed record SectionInput(string Title, string? Slug, string? Summary, string? IconKey);

    /// <summary>Trạng thái bài viết CMS của một mục — nguồn duy nhất cho IsPublished và dấu chân xuất bản.</summary>
    private sealed record TopicState(string SystemName, bool IsPublished, DateTimeOffset? PublishedAt, string? PublishedByUserName);
}
