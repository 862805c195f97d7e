/*
 * Manages redirect rules that send an old site path to a new URL with a 301 or 302 status, and
 * keeps them consistent with the sitemap data. Search builds a projected query that flags enabled
 * rules whose source is still listed in the sitemap, then filters and sorts it for a smart table
 * and fills in days active. CreateOrUpdate normalizes and validates input through
 * UrlRedirectHelper and rejects self-redirects, duplicate sources and two-step chains. It then
 * saves the rule and turns off the sitemap flag of URL records whose slug matches the rule's
 * source. Delete removes a rule without restoring those flags.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Domains;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public class UrlRedirectService : IUrlRedirectService
    {
        private readonly IRepository<UrlRedirect> _repository;
        private readonly IRepository<UrlRecord> _urlRecordRepository;
        private readonly IRepository<SearchUrl> _searchUrlRepository;
        private readonly IAppConfigService _appConfigService;

        public UrlRedirectService(
            IRepository<UrlRedirect> repository,
            IRepository<UrlRecord> urlRecordRepository,
            IRepository<SearchUrl> searchUrlRepository,
            IAppConfigService appConfigService)
        {
            _repository = repository;
            _urlRecordRepository = urlRecordRepository;
            _searchUrlRepository = searchUrlRepository;
            _appConfigService = appConfigService;
        }

        /// <summary>
        /// Whitelist of sort columns accepted from the client, spelled exactly as the item's
        /// property names.
        /// </summary>
        private static readonly string[] SortableFields =
        {
            nameof(UrlRedirectItem.Id),
            nameof(UrlRedirectItem.FromPath),
            nameof(UrlRedirectItem.ToUrl),
            nameof(UrlRedirectItem.StatusCode),
            nameof(UrlRedirectItem.IsEnabled),
            nameof(UrlRedirectItem.HitCount),
            nameof(UrlRedirectItem.LastHitAt),
            nameof(UrlRedirectItem.CreatedTime),
            nameof(UrlRedirectItem.UpdatedTime)
        };

        public async Task<SmartTableResult<UrlRedirectItem>> Search(SmartTableParam param)
        {
            // A null param is replaced so the filter and sort steps below can read it without null
            // checks.
            param ??= new SmartTableParam();

            // Checked once per search, outside the projection: when no SearchUrl is in the sitemap
            // yet, the inventory counts as not scanned, and BuildQuery reports an unmatched
            // enabled rule as null instead of false.
            var sitemapInventoryReady = await _searchUrlRepository.Query()
                .AnyAsync(x => x.InSitemap);

            var query = BuildQuery(sitemapInventoryReady);

            if (param.Search?.PredicateObject != null)
            {
                var search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    // The keyword is trimmed and lower-cased, and the columns are lowered too, so
                    // "  Old " finds "/old-page". A keyword that is blank after trimming adds no
                    // filter, and Note is tested only when it is not null.
                    var keyword = ((string)search.Keyword ?? string.Empty).Trim().ToLower();
                    if (keyword.Length > 0)
                        query = query.Where(x =>
                            x.FromPath.ToLower().Contains(keyword) ||
                            x.ToUrl.ToLower().Contains(keyword) ||
                            x.Note != null && x.Note.ToLower().Contains(keyword));
                }

                if (search.IsEnabled != null)
                {
                    var isEnabled = (bool)search.IsEnabled;
                    query = query.Where(x => x.IsEnabled == isEnabled);
                }

                if (search.StatusCode != null)
                {
                    var statusCode = (int)search.StatusCode;
                    query = query.Where(x => x.StatusCode == statusCode);
                }

                // Filtering on false does not match rows whose flag is null because the inventory
                // is not ready, so those rows appear under neither filter value.
                if (search.ConflictsWithSitemap != null)
                {
                    var conflicts = (bool)search.ConflictsWithSitemap;
                    query = query.Where(x => x.ConflictsWithSitemap == conflicts);
                }
            }

            // An unknown or empty predicate falls back to Id descending, newest first. A known one
            // keeps the caller's Reverse, with null read as ascending.
            var predicate = ResolveSortField(param.Sort?.Predicate);
            param.Sort = predicate is null
                ? new Sort { Predicate = nameof(UrlRedirectItem.Id), Reverse = true }
                : new Sort { Predicate = predicate, Reverse = param.Sort?.Reverse == true };

            // Rows are already projected to UrlRedirectItem, so the selector passes each one
            // through unchanged.
            var result = await query.ToSmartTableResultAsync<UrlRedirectItem, UrlRedirectItem>(
                param, x => x);

            // Số ngày đã sống dựa trên giờ máy chủ.
            StampDaysActive(result.Items);

            return result;
        }

        /// <summary>
        /// Returns null when no rule has this id. The model carries only the editable fields, not
        /// hit counts or audit data.
        /// </summary>
        public async Task<UrlRedirectModel> GetById(int id)
        {
            var x = await _repository.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (x == null)
                return null;

            return new UrlRedirectModel
            {
                Id = x.Id,
                FromPath = x.FromPath,
                ToUrl = x.ToUrl,
                StatusCode = x.StatusCode,
                IsEnabled = x.IsEnabled,
                Note = x.Note
            };
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, each returning a Failed result
        /// with a message; nothing is written until all of them pass.
        /// </summary>
        public async Task<UrlRedirectResult> CreateOrUpdate(UrlRedirectModel model)
        {
            if (model == null)
                return Failed("Không nhận được dữ liệu form.");

            if (!UrlRedirectHelper.TryNormalizeFromPath(model.FromPath, out var fromPath, out var pathError))
                return Failed(pathError);

            if (!UrlRedirectHelper.TryNormalizeToUrl(model.ToUrl, out var toUrl, out var urlError))
                return Failed(urlError);

            if (!UrlRedirectHelper.IsAllowedStatusCode(model.StatusCode))
                return Failed("Mã chuyển hướng chỉ nhận 301 (chuyển vĩnh viễn) hoặc 302 (chuyển tạm thời).");

            // A new rule has no Id, so id is 0, and the "other rule" filters below compare against
            // 0.
            var id = model.Id.GetValueOrDefault();
            // The site's base URL lets an absolute ToUrl on the site's own host be reduced to a
            // path. The default is an empty string when the key is not configured.
            var siteUrl = await _appConfigService.GetConfigValueAsync(SearchEngines.SearchNotificationOutbox.BaseUrlConfigKey, string.Empty);
            var appRelativeToPath = UrlRedirectHelper.GetPathOnly(toUrl, siteUrl);
            // Example: fromPath "/a" and a ToUrl on the site's host with path "/A" compare equal
            // when case is ignored, so the rule would redirect to itself and is refused.
            if (string.Equals(appRelativeToPath, fromPath, StringComparison.OrdinalIgnoreCase))
                return Failed(
                    "Đường dẫn cũ và địa chỉ đích là cùng một trang — luật này sẽ tự chuyển hướng về chính nó, " +
                    "và trình duyệt dừng lại bằng một trang lỗi.");

            // A source path may belong to only one rule; on an edit, the rule's own row is
            // excluded by its id.
            if (await _repository.Query().AnyAsync(x =>
                    x.Id != id && x.FromPath == fromPath))
                return Failed(
                    $"Đã có luật khác cho đường dẫn \"{fromPath}\". Sửa luật đó thay vì thêm luật thứ hai — " +
                    "hai luật cùng nguồn thì không ai đoán được luật nào thắng.");

            // The path form of the target is passed so the chain checks compare paths with paths
            // rather than with full URLs.
            var chainConflict = await FindChainConflictAsync(id, fromPath, appRelativeToPath, siteUrl, model.IsEnabled);
            if (chainConflict != null)
                return Failed(chainConflict);

            UrlRedirect entity;
            if (id > 0)
            {
                // The rule is reloaded only after validation. If it was deleted in the meantime,
                // the save is refused.
                entity = await _repository.Query().FirstOrDefaultAsync(x => x.Id == id);
                if (entity == null)
                    return Failed("Không tìm thấy luật cần sửa — có thể vừa bị người khác xoá.");
            }
            else
            {
                entity = new UrlRedirect();
            }

            // Only an enabled rule shadows sitemap entries. The slug is compared with fromPath
            // minus its first character, so "/old-page" matches slug "old-page". The records
            // loaded here are changed only after the rule itself is stored.
            var shadowingSlugs = model.IsEnabled
                ? await _urlRecordRepository.Query()
                    .Where(x => x.IncludeInSiteMap && x.Slug == fromPath.Substring(1)) // bỏ dấu / đầu
                    .ToListAsync()
                : new List<UrlRecord>();

            var note = model.Note?.Trim();
            string notice = null;
            if (shadowingSlugs.Count > 0)
            {
                notice =
                    $"Đã tự tắt cờ \"đưa vào sitemap\" của {shadowingSlugs.Count} bản ghi URL Record " +
                    $"trùng đường dẫn \"{fromPath}\". Một địa chỉ vừa trả 301 vừa nằm trong sitemap " +
                    "là tự mâu thuẫn, và công cụ tìm kiếm ghi nhận nó thành lỗi.";
                // The automatic change is also written into the rule's note with a server
                // timestamp, after any user text and separated by a space.
                note = AppendNote(note,
                    $"[{DateTimeHelper.CurrentTime():dd/MM/yyyy HH:mm}] Hệ thống tự tắt " +
                    $"IncludeInSiteMap của {shadowingSlugs.Count} bản ghi UrlRecord cùng đường dẫn.");
            }

            // The 512-character cap applies after the system line is appended, so a long user note
            // can cut off part of that line.
            if (note != null && note.Length > 512)
                note = note.Substring(0, 512);

            entity.FromPath = fromPath;
            entity.ToUrl = toUrl;
            entity.StatusCode = model.StatusCode;
            entity.IsEnabled = model.IsEnabled;
            // A note that is empty or only whitespace is stored as null.
            entity.Note = string.IsNullOrWhiteSpace(note) ? null : note;
            entity = entity.UpdateCommonInt(model.UpdatedBy ?? 0, model.UpdatedByUserName);

            try
            {
                // The same id decides the path: above zero updates the loaded row, zero inserts
                // the new entity.
                if (id > 0)
                    await _repository.UpdateAsync(entity);
                else
                    await _repository.InsertAsync(entity);
            }
            catch (Exception ex)
            {
                // Storage errors return Result.Error with the exception text, which is distinct
                // from the Result.Failed used for validation. In that case the URL records are
                // left untouched.
                return new UrlRedirectResult
                {
                    Result = Result.Error,
                    Message = "Không lưu được luật chuyển hướng: " + ex.Message
                };
            }

            // UrlRedirect và UrlRecord lưu tách đôi: lần lưu thứ nhì có thể thất bại. Mất phần nhì chỉ làm
            // một trang vừa bị chuyển hướng vừa nằm sitemap — mâu thuẫn phát hiện được ở lần lưu sau.
            if (shadowingSlugs.Count > 0)
            {
                // Each shadowing record loses its sitemap flag and is stamped with the editor. All
                // of them are saved in one UpdateAsync call.
                foreach (var record in shadowingSlugs)
                {
                    record.IncludeInSiteMap = false;
                    record.UpdateCommonInt(model.UpdatedBy ?? 0, model.UpdatedByUserName);
                }
                await _urlRecordRepository.UpdateAsync(shadowingSlugs);
            }

            // Notice stays null when no URL record was changed.
            return new UrlRedirectResult
            {
                Id = entity.Id,
                Result = Result.Success,
                Notice = notice
            };
        }

        public async Task<UrlRedirectResult> Delete(int id, int userId, string userName)
        {
            // Returns Failed when the id matches no rule.
            var entity = await _repository.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (entity == null)
                return Failed("Không tìm thấy luật chuyển hướng cần xoá.");

            // The deleting user is stamped on the entity before DeleteAsync is called.
            entity.UpdateCommonInt(userId, userName);
            try
            {
                await _repository.DeleteAsync(entity);
            }
            catch (Exception ex)
            {
                return new UrlRedirectResult
                {
                    Result = Result.Error,
                    Message = "Không xoá được luật chuyển hướng: " + ex.Message
                };
            }

            // Xoá luật không bật lại cờ "đưa vào sitemap" của URL Record tương ứng.
            return new UrlRedirectResult
            {
                Id = entity.Id,
                Result = Result.Success,
                Notice = "Đã xoá luật. Cờ \"đưa vào sitemap\" của URL Record tương ứng KHÔNG được bật lại — " +
                         "nếu muốn đưa đường dẫn cũ trở lại sitemap thì bật tay ở màn URL Records."
            };
        }

        /// <summary>
        /// ConflictsWithSitemap has three values. It is false for a disabled rule. It is true when
        /// a UrlRecord in the sitemap has the source minus its leading character as its slug, or
        /// when a SearchUrl in the sitemap has the source as its path, with or without a trailing
        /// slash ("/old" matches "/old" and "/old/"). Otherwise it is false once the inventory is
        /// ready, and null before that.
        /// </summary>
        private IQueryable<UrlRedirectItem> BuildQuery(bool sitemapInventoryReady) => _repository.Query()
            .Select(d => new UrlRedirectItem
            {
                Id = d.Id,
                FromPath = d.FromPath,
                ToUrl = d.ToUrl,
                StatusCode = d.StatusCode,
                IsEnabled = d.IsEnabled,
                Note = d.Note,
                HitCount = d.HitCount,
                LastHitAt = d.LastHitAt,
                CreatedTime = d.CreatedTime,
                UpdatedTime = d.UpdatedTime,
                UpdatedByUserName = d.UpdatedByUserName,
                ConflictsWithSitemap = !d.IsEnabled
                    ? (bool?)false
                    : _urlRecordRepository.Query().Any(r =>
                        r.IncludeInSiteMap && r.Slug == d.FromPath.Substring(1))
                      || _searchUrlRepository.Query().Any(u =>
                        u.InSitemap && (u.Path == d.FromPath
                            || u.Path == d.FromPath + "/"))
                        ? (bool?)true
                        // null khi inventory chưa dò: "chưa biết" khác "sạch".
                        : sitemapInventoryReady ? (bool?)false : (bool?)null
            });

        /// <summary>
        /// Điền số ngày luật đã hoạt động, tính theo giờ máy chủ.
        /// </summary>
        private static void StampDaysActive(IEnumerable<UrlRedirectItem> items)
        {
            if (items == null)
                return;

            // A single now is used for every item, so all rows in a page share one reference time.
            var now = DateTimeHelper.CurrentTime();
            foreach (var item in items)
            {
                if (item.CreatedTime == null)
                {
                    // No date created: no basis for counting days.
                    item.DaysActive = null;
                    continue;
                }

                // Floor counts whole days: a rule created 2 days and 20 hours ago gives 2. A
                // CreatedTime later than now gives a negative value, which becomes null.
                var days = (int)Math.Floor((now - item.CreatedTime.Value).TotalDays);
                item.DaysActive = days < 0 ? null : days;
            }
        }

        /// <summary>
        /// Phat hien xung dot chuoi: đích mới trùng đường dẫn cũ của một luật khác, hoặc đường dẫn cũ
        /// mới trùng đích của một luật khác — cả hai đều dựng chuyển hướng hai bước giữa hai luật.
        /// </summary>
        private async Task<string> FindChainConflictAsync(int id, string fromPath, string toPath, string siteUrl, bool isEnabled)
        {
            // A disabled rule never forms a chain, so saving one skips the check entirely.
            if (isEnabled == false)
                return null;

            // Only other enabled rules are loaded, into memory, because the comparisons below use
            // case-insensitive matching and GetPathOnly.
            var others = await _repository.Query()
                .Where(x => x.Id != id && x.IsEnabled)
                .Select(x => new { x.Id, x.FromPath, x.ToUrl })
                .ToListAsync();

            // Case 1: the new target path is another rule's source, as in an existing A→B plus a
            // new X→A. The message suggests pointing this rule directly at that rule's target.
            var collidesWithTo = others.FirstOrDefault(x =>
                string.Equals(x.FromPath, toPath, StringComparison.OrdinalIgnoreCase));
            if (collidesWithTo != null)
                return $"Địa chỉ đích \"{toPath}\" lại đang là đường dẫn cũ của một luật khác " +
                       $"(luật #{collidesWithTo.Id} trỏ tới \"{collidesWithTo.ToUrl}\"). Chuyển hướng hai bước làm " +
                       $"mất giá trị của địa chỉ gốc và chậm thêm một lượt đi về — hãy trỏ thẳng luật này tới \"" +
                       collidesWithTo.ToUrl + "\".";

            // Case 2: another rule's target path is the new source, as in an existing X→A plus a
            // new A→B. The other rule's ToUrl is reduced to its path when it is an absolute URL of the
            // site's host (SEO.BaseUrl); another host's URL is none of the site's paths.
            var collidesWithFrom = others.FirstOrDefault(x =>
                string.Equals(UrlRedirectHelper.GetPathOnly(x.ToUrl, siteUrl), fromPath, StringComparison.OrdinalIgnoreCase));
            if (collidesWithFrom != null)
                return $"Đang có luật khác (luật #{collidesWithFrom.Id}, từ \"{collidesWithFrom.FromPath}\") trỏ tới " +
                       $"đúng \"{fromPath}\". Thêm luật này nữa là dựng chuyển hướng hai bước — hãy sửa " +
                       $"luật #{collidesWithFrom.Id} trỏ thẳng tới đích cuối.";

            // Null means no chain was found and the save may go ahead.
            return null;
        }

        /// <summary>
        /// The match ignores case and returns the whitelist's spelling, so "hitcount" becomes
        /// "HitCount". A name that is not listed gives null, and Search then uses its default sort.
        /// </summary>
        private static string ResolveSortField(string predicate)
        {
            if (string.IsNullOrWhiteSpace(predicate))
                return null;

            return SortableFields.FirstOrDefault(x =>
                string.Equals(x, predicate, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Trailing whitespace of the existing text is trimmed before the join: "abc  " and "x"
        /// give "abc x".
        /// </summary>
        private static string AppendNote(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(existing))
                return addition;
            return existing.TrimEnd() + " " + addition;
        }

        /// <summary>
        /// Marks validation and lookup failures with Id 0, so callers can tell them from
        /// Result.Error, which is used for storage exceptions.
        /// </summary>
        private static UrlRedirectResult Failed(string message) => new()
        {
            Result = Result.Failed,
            Message = message,
            Id = 0
        };
    }
}
