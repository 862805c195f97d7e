using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// Service quản lý tác giả (meta/authors) — CRUD hồ sơ tác giả trong danh mục đăng bài;
/// mọi ghi kèm AuditLog trong cùng transaction.
public class ContentAuthorService : IContentAuthorService
{
    private const int ListLimitMin = 1;
    private const int ListLimitMax = 200;
    private const int FullNameMaxLength = 200;
    private const int RoleTitleMaxLength = 200;
    private const int ProfileUrlMaxLength = 500;

    private readonly IRepository<ContentAuthor> _authorRepo;
    private readonly IRepository<ContentArticle> _articleRepo;
    private readonly IRepository<ContentAuditLog> _auditRepo;

    public ContentAuthorService(
        IRepository<ContentAuthor> authorRepo,
        IRepository<ContentArticle> articleRepo,
        IRepository<ContentAuditLog> auditRepo)
    {
        _authorRepo = authorRepo;
        _articleRepo = articleRepo;
        _auditRepo = auditRepo;
    }

    /// <summary>Danh sách phân trang cho ng-smart-table.
    /// Keyword lọc `FullName/RoleTitle Contains` Trim().ToLower();
    /// IsActive bool?; sort mặc định FullName tăng.</summary>
    public async Task<SmartTableResult<ContentAuthorItem>> Search(SmartTableParam param)
    {
        var query = _authorRepo.Query().AsNoTracking();

        if (param?.Search?.PredicateObject != null)
        {
            dynamic pred = param.Search.PredicateObject;

            if (pred.Keyword != null)
            {
                // The keyword is trimmed and lowercased, and both columns are lowercased, so the
                // match ignores case whatever the database collation. A blank keyword adds no
                // filter.
                var keyword = ((string)pred.Keyword ?? string.Empty).Trim().ToLower();
                if (keyword.Length > 0)
                {
                    query = query.Where(a =>
                        a.FullName.ToLower().Contains(keyword)
                        || (a.RoleTitle != null && a.RoleTitle.ToLower().Contains(keyword)));
                }
            }

            if (pred.IsActive != null)
            {
                // This cast throws if the client sends an IsActive value that is not a bool.
                var isActive = (bool)pred.IsActive;
                query = query.Where(a => a.IsActive == isActive);
            }
        }

        // param can only be null here if it was null on entry, because the filter block above is
        // skipped in that case. Falling back to a new param gives paging a default and a sort to
        // fall back on.
        param = param ?? new SmartTableParam();
        if (param.Sort == null || string.IsNullOrWhiteSpace(param.Sort.Predicate))
        {
            // Default order is FullName ascending whenever the client gives no sort column.
            param.Sort = new Sort { Predicate = nameof(ContentAuthor.FullName), Reverse = false };
        }

        var result = await query.ToSmartTableResultAsync(
            param,
            a => a.ToItem());

        // Điền ArticleCount sau khi lấy trang
        await FillArticleCounts(result.Items);

        return result;
    }

    /// <summary>Gợi ý/lọc tác giả cho autocomplete — Limit kẹp trong [1, 200];
    /// RoleTitle lọc Contains Trim().ToLower(); sort FullName tăng. Trả raw List.</summary>
    public async Task<List<ContentAuthorItem>> List(ContentAuthorListRequest request)
    {
        request = request ?? new ContentAuthorListRequest();
        // Example: Limit 0 becomes 1 and Limit 500 becomes 200, so a request never returns more
        // than 200 rows.
        var limit = Math.Clamp(request.Limit, ListLimitMin, ListLimitMax);

        var query = _authorRepo.Query().AsNoTracking();

        if (request.IsActive.HasValue)
        {
            var isActive = request.IsActive.Value;
            query = query.Where(a => a.IsActive == isActive);
        }

        // A null or blank RoleTitle adds no filter. Authors whose RoleTitle is null never match a
        // non-empty filter.
        var roleTitle = (request.RoleTitle ?? string.Empty).Trim().ToLower();
        if (roleTitle.Length > 0)
        {
            query = query.Where(a => a.RoleTitle != null && a.RoleTitle.ToLower().Contains(roleTitle));
        }

        var entities = await query
            .OrderBy(a => a.FullName)
            .Take(limit)
            .ToListAsync();

        var result = entities.Select(a => a.ToItem()).ToList();

        await FillArticleCounts(result);

        return result;
    }

    public async Task<ContentAuthorItem?> GetById(int id)
    {
        var author = await _authorRepo.Query().AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == id);
        if (author == null) return null;

        var item = author.ToItem();
        // The single item goes through the same counting path as a page, so ArticleCount means the
        // same thing everywhere.
        await FillArticleCounts(new[] { item });
        return item;
    }

    /// <summary>
    /// Thêm mới (<c>Id &lt;= 0</c>) / sửa (<c>Id &gt; 0</c>) hồ sơ tác giả.
    /// Validate: <c>FullName</c> bắt buộc, ≤ <see cref="FullNameMaxLength"/>; <c>RoleTitle</c> ≤
    /// <see cref="RoleTitleMaxLength"/> nếu có; <c>ProfileUrl</c> ≤ <see cref="ProfileUrlMaxLength"/>
    /// và phải rỗng hoặc bắt đầu bằng <c>/</c>, <c>http://</c>, <c>https://</c>.
    /// Warning (không chặn): đã tồn tại tác giả khác trùng <c>FullName</c>.
    /// Ghi kèm <see cref="ContentAuditLog"/> trong <strong>cùng</strong> transaction
    /// (Action = <c>save_author</c>, họ tên + chức danh + link hồ sơ + trạng thái qua ContentStoreJson).
    /// </summary>
    public async Task<ContentStoreResult<ContentAuthorItem>> Save(ContentAuthorModel? model, ContentActor? actor)
    {
        actor ??= new ContentActor();

        if (model == null)
        {
            return ContentStoreResult<ContentAuthorItem>.Fail(
                "VALIDATION_ERROR", "Thiếu payload tác giả");
        }

        var validation = Validate(model);
        if (!validation.IsValid)
        {
            return ContentStoreResult<ContentAuthorItem>.FromValidation(validation);
        }

        var fullName = model.FullName.Trim();
        var now = DateTimeOffset.UtcNow;

        ContentAuthor author;
        // Any Id <= 0, including negative values, means a new record.
        var isNew = model.Id <= 0;
        if (isNew)
        {
            author = new ContentAuthor();
            author.Stamp(actor, now);
        }
        else
        {
            // The entity is loaded with tracking, because it is changed in place and then passed
            // to UpdateAsync.
            var existed = await _authorRepo.Query()
                .FirstOrDefaultAsync(a => a.Id == model.Id);
            if (existed == null)
            {
                return ContentStoreResult<ContentAuthorItem>.Fail(
                    "VALIDATION_ERROR", $"Không có tác giả #{model.Id}");
            }

            author = existed;
            // CreatedBy and the other creation fields are left unchanged on edit. Stamp is used
            // only for new authors.
            author.UpdatedBy = actor.UserId;
            author.UpdatedByUserName = actor.UserName ?? string.Empty;
            author.UpdatedTime = now;
        }

        author.FullName = fullName;
        // Blank or whitespace-only RoleTitle and ProfileUrl are stored as null, not as an empty
        // string.
        author.RoleTitle = Trim(model.RoleTitle);
        author.ProfileUrl = Trim(model.ProfileUrl);
        author.IsActive = model.IsActive;
        author.UserId = model.UserId;

        // Warning (không chặn): trùng FullName với tác giả khác
        var warnings = new List<string>();
        // The duplicate check runs against model.Id rather than author.Id, so for a new author (Id
        // <= 0) no stored row is excluded. It compares the trimmed name exactly, and it only adds
        // a warning: the save still goes ahead.
        var duplicateId = await _authorRepo.Query()
            .Where(a => a.Id != model.Id && a.FullName == fullName)
            .Select(a => a.Id)
            .FirstOrDefaultAsync();
        if (duplicateId > 0)
        {
            warnings.Add($"Đã có tác giả #{duplicateId} cùng họ tên \"{fullName}\" — kiểm tra kẻo trùng người");
        }

        // Ghi trong cùng transaction
        using var tx = _authorRepo.BeginTransaction();
        try
        {
            if (isNew)
                await _authorRepo.InsertAsync(author);
            else
                await _authorRepo.UpdateAsync(author);

            // The audit row is written before commit. That means author.Id is only the new key if
            // InsertAsync has already filled it in. The JSON holds the values after the trimmed
            // fields were assigned.
            await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
                actor, "save_author", nameof(ContentAuthor), author.Id,
                ContentStoreJson.Serialize(new
                {
                    author.FullName,
                    author.RoleTitle,
                    author.ProfileUrl,
                    author.IsActive,
                    IsNew = isNew
                }), now));

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        return ContentStoreResult<ContentAuthorItem>.Ok(author.ToItem(), warnings);
    }

    /// <summary>
    /// Xoá tác giả <c>id</c> (hard delete).
    /// Chặn: còn <see cref="ContentArticle"/> trỏ <c>AuthorId</c> hoặc <c>CheckerId</c> vào
    /// người này → báo lỗi: tác giả đang đứng tên bài, đặt <c>IsActive = false</c> thay vì xoá.
    /// Không tìm thấy → <c>VALIDATION_ERROR</c>. Ghi AuditLog <c>delete_author</c> trong cùng
    /// transaction xoá.
    /// </summary>
    public async Task<ContentStoreResult<ContentAuthorItem>> Delete(int id, ContentActor? actor)
    {
        actor ??= new ContentActor();

        var author = await _authorRepo.Query()
            .FirstOrDefaultAsync(a => a.Id == id);
        if (author == null)
        {
            return ContentStoreResult<ContentAuthorItem>.Fail(
                "VALIDATION_ERROR", $"Không có tác giả #{id}");
        }

        // Deletion is blocked while any article names this id as AuthorId or CheckerId. The caller
        // is told to set IsActive = false instead, so older articles keep their author profile.
        var usedCount = await _articleRepo.Query()
            .CountAsync(a => a.AuthorId == id || a.CheckerId == id);
        if (usedCount > 0)
        {
            return ContentStoreResult<ContentAuthorItem>.Fail(
                "VALIDATION_ERROR",
                $"Tác giả \"{author.FullName}\" đang đứng tên {usedCount} bài — đặt IsActive = false thay vì xoá, để bài cũ không mất hồ sơ tác giả");
        }

        var now = DateTimeOffset.UtcNow;

        using var tx = _authorRepo.BeginTransaction();
        try
        {
            await _authorRepo.DeleteAsync(author);
            await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
                actor, "delete_author", nameof(ContentAuthor), author.Id,
                ContentStoreJson.Serialize(new { author.FullName }), now));
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        return ContentStoreResult<ContentAuthorItem>.Ok(author.ToItem());
    }

    // ----- Nội bộ -----

    /// <summary>Điền <see cref="ContentAuthorItem.ArticleCount"/>: số <see cref="ContentArticle"/>
    /// có <c>AuthorId</c> hoặc <c>CheckerId</c> trỏ vào tác giả —
    /// đếm trong bộ nhớ từ các cặp id được trả về, một truy vấn cho cả trang.</summary>
    private async Task FillArticleCounts(IEnumerable<ContentAuthorItem> items)
    {
        var list = items?.ToList() ?? new List<ContentAuthorItem>();
        // An empty page returns early and sends no query to the database.
        if (list.Count == 0) return;

        var ids = list.Select(i => i.Id).ToList();
        // This is one query for the whole page. It brings back only the (AuthorId, CheckerId)
        // pairs and counts them in memory, so there is no separate count query per author.
        var refs = await _articleRepo.Query()
            .AsNoTracking()
            .Where(a => (a.AuthorId != null && ids.Contains(a.AuthorId.Value)) ||
                        (a.CheckerId != null && ids.Contains(a.CheckerId.Value)))
            .Select(a => new { a.AuthorId, a.CheckerId })
            .ToListAsync();

        foreach (var item in list)
        {
            // An article whose AuthorId and CheckerId both point at the same author counts once,
            // because of the OR. One where they point at two different authors on the page counts
            // once for each of them.
            item.ArticleCount = refs.Count(r => r.AuthorId == item.Id || r.CheckerId == item.Id);
        }
    }

    private static ContentStoreValidationResult Validate(ContentAuthorModel model)
    {
        var result = new ContentStoreValidationResult();

        // Whitespace-only names fail as REQUIRED. The length limit is measured after trimming, so
        // surrounding spaces don't count towards the 200 characters.
        if (string.IsNullOrWhiteSpace(model.FullName))
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED",
                nameof(ContentAuthorModel.FullName), "Thiếu họ tên");
        }
        else if (model.FullName.Trim().Length > FullNameMaxLength)
        {
            result.AddError("VALIDATION_ERROR", "MAX_LENGTH",
                nameof(ContentAuthorModel.FullName), $"Họ tên dài quá {FullNameMaxLength} ký tự");
        }

        if (model.RoleTitle != null && model.RoleTitle.Trim().Length > RoleTitleMaxLength)
        {
            result.AddError("VALIDATION_ERROR", "MAX_LENGTH",
                nameof(ContentAuthorModel.RoleTitle), $"Chức danh dài quá {RoleTitleMaxLength} ký tự");
        }

        var url = (model.ProfileUrl ?? string.Empty).Trim();
        if (url.Length > ProfileUrlMaxLength)
        {
            result.AddError("VALIDATION_ERROR", "MAX_LENGTH",
                nameof(ContentAuthorModel.ProfileUrl), $"Link hồ sơ dài quá {ProfileUrlMaxLength} ký tự");
        }
        else if (LaDuongDanRaMayChuKhac(url))
        {
            // '//host' là protocol-relative, '/\host' trình duyệt coi như '//host'
            result.AddError("VALIDATION_ERROR", "FORMAT",
                nameof(ContentAuthorModel.ProfileUrl), "Link hồ sơ không được bắt đầu bằng \"//\" hay \"/\\\" — đó là đường dẫn ra máy chủ khác, không phải đường dẫn nội bộ");
        }
        else if (url.Length > 0
            && !url.StartsWith("/", StringComparison.Ordinal)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            result.AddError("VALIDATION_ERROR", "FORMAT",
                nameof(ContentAuthorModel.ProfileUrl), "Link hồ sơ phải bắt đầu bằng \"/\", \"http://\" hoặc \"https://\"");
        }

        return result;
    }

    /// <summary>Đường dẫn ra máy chủ khác: bắt đầu bằng <c>//host</c> (protocol-relative — trình duyệt
    /// áp http/https) hoặc <c>/\host</c> (trình duyệt coi <c>\</c> tương đương <c>/</c>).</summary>
    public static bool LaDuongDanRaMayChuKhac(string? url)
    {
        // This covers "//host" and "/\host". A single leading "/" (for example "/authors/5") still
        // passes and is handled by the prefix check below.
        return !string.IsNullOrEmpty(url)
            && url.Length >= 2
            && url[0] == '/'
            && (url[1] == '/' || url[1] == '\\');
    }

    private static string? Trim(string? value)
    {
        // Null, empty and whitespace-only input all become null.
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
