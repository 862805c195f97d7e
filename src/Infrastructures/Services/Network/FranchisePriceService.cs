/*
 * Manages franchise price tables, each stored as a version row with one price line per ward. An
 * uploaded Excel workbook goes through ParseAsync, which checks it against the catalogue of
 * two-level wards. PreviewAsync only summarises the file. ImportAsync writes a new version and
 * clears the current flag on the older ones inside a single transaction. Reads, searches, exports
 * and single-line edits first resolve the current version through CurrentVersionAsync. Manual
 * edits are checked against a timestamp stamp, and SaveLineAsync keeps the version's line count
 * and price total in step with its lines.
 */
using System.Globalization;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public class FranchisePriceService : IFranchisePriceService
{
    /// <summary>
    /// Page size used by SearchWardsAsync when the request gives no size or a size of zero or less.
    /// </summary>
    private const int DefaultPageSize = 50;

    /// <summary>
    /// Upper bound on a requested page size. A request for 1000 rows is served 500 at a time.
    /// </summary>
    private const int MaxPageSize = 500;

    private readonly IRepository<Location> _locationRepo;

    private readonly IRepository<FranchisePriceVersion> _versionRepo;

    private readonly IRepository<FranchisePriceLine> _lineRepo;

    private readonly ILogger<FranchisePriceService> _logger;

    /// <summary>
    /// Returned by CreateLineAsync and UpdateLineAsync when no version is flagged current, so
    /// nothing can be edited until a first import succeeds.
    /// </summary>
    private const string NoCurrentVersionMessage = "Chưa có bảng giá hiện hành — upload file giá lần đầu ở trang quản trị trước.";

    /// <summary>
    /// Shared by two cases in UpdateLineAsync: the line no longer exists in the current version, or
    /// its stamp no longer matches the one the client sent.
    /// </summary>
    private const string LineChangedMessage = "Dòng giá này vừa được người khác sửa hoặc bảng giá vừa được upload lại. Tải lại rồi sửa lại.";

    /// <summary>
    /// Limit applied by ValidateLine to the trimmed length of FormerUnits and Note, which matches
    /// what CleanText stores.
    /// </summary>
    private const int MaxTextLength = 1000;

    public FranchisePriceService(IRepository<Location> locationRepo, IRepository<FranchisePriceVersion> versionRepo, IRepository<FranchisePriceLine> lineRepo, ILogger<FranchisePriceService> logger)
    {
        _locationRepo = locationRepo;
        _versionRepo = versionRepo;
        _lineRepo = lineRepo;
        _logger = logger;
    }

    /// <summary>
    /// Every catalogue lookup in this class (template, parse catalogue, unpriced wards, manual
    /// create) goes through these two helpers, so they all see the same set of provinces and wards.
    /// </summary>
    private IQueryable<Location> TwoLevelProvinces()
    {
        return LocationCoverage.TwoLevelProvinces(_locationRepo.Query());
    }

    private IQueryable<Location> TwoLevelWards()
    {
        return LocationCoverage.TwoLevelWards(_locationRepo.Query());
    }

    /// <summary>
    /// Provinces offered when downloading a template, each with its ward count. IsDefault is true
    /// for a province that has at least one ward in the covered-ward set.
    /// </summary>
    public async Task<List<FranchisePriceProvinceItem>> GetTemplateProvincesAsync()
    {
        var provinces = await TwoLevelProvinces().Select((Location p) => new
        {
            Id = p.Id,
            Code = p.Code,
            Name = p.Name,
            DisplayOrder = p.DisplayOrder
        }).ToListAsync();
        // Ward counts are grouped in the database by parent id. A province with no wards has no
        // entry here, and GetValueOrDefault then gives it a count of 0.
        Dictionary<int, int> countByProvince = (await (from w in TwoLevelWards()
            group w by w.ParentId into g
            select new
            {
                ProvinceId = g.Key,
                Count = g.Count()
            }).ToListAsync()).ToDictionary(s => s.ProvinceId, s => s.Count);
        // Only the distinct parent ids of covered wards are needed; a province is marked default
        // when any of its wards is covered.
        HashSet<int> coveredProvinceIds = (await (from w in LocationCoverage.CoveredWards(_locationRepo.Query())
            select w.ParentId).Distinct().ToListAsync()).ToHashSet();
        return provinces.Select(p => new FranchisePriceProvinceItem
            {
                Id = p.Id,
                Code = (p.Code ?? string.Empty),
                Name = (p.Name ?? string.Empty),
                WardCount = countByProvince.GetValueOrDefault(p.Id),
                IsDefault = coveredProvinceIds.Contains(p.Id)
            })
            .OrderBy((FranchisePriceProvinceItem p) => p.Name, VietnameseComparer)
            .ToList();
    }

    public async Task<FranchisePriceFileResult> BuildTemplateAsync(IReadOnlyCollection<int> provinceIds)
    {
        // Ids that are zero or negative are dropped and duplicates removed. A null argument
        // becomes an empty array and is answered with a failure.
        int[] ids = ((provinceIds?.Where((int id) => id > 0).Distinct().ToArray()) ?? []);
        if (ids.Length == 0)
        {
            return new FranchisePriceFileResult
            {
                Result = Result.Fail,
                Message = "Chọn ít nhất một tỉnh/thành phố để tải mẫu."
            };
        }
        // Every requested id must be a two-level province. For example, ids {5, 9} where only 5
        // exists fail with the message listing 9, and no file is built.
        Dictionary<int, string> provinces = await TwoLevelProvinces().Where((Location p) => ids.Contains(p.Id)).ToDictionaryAsync((Location p) => p.Id, (Location p) => p.Name ?? string.Empty);
        int[] missing = ids.Where((int id) => !provinces.ContainsKey(id)).ToArray();
        if (missing.Length != 0)
        {
            return new FranchisePriceFileResult
            {
                Result = Result.Fail,
                Message = "Không tìm thấy tỉnh/thành phố 2 cấp với id: " + string.Join(", ", missing) + "."
            };
        }
        // Wards are fetched with a projection and then named and typed in memory through
        // FranchiseWardNames. They are sorted by province name, then ward name, with the
        // Vietnamese-aware comparer.
        List<FranchiseTemplateWardRow> data = (from w in await (from w in TwoLevelWards()
                where ids.Contains(w.ParentId)
                select new
                {
                    w.Id,
                    w.ParentId,
                    w.Code,
                    w.Name,
                    w.Prefix,
                    w.DisplayOrder
                }).ToListAsync()
            select new FranchiseTemplateWardRow(w.ParentId, provinces[w.ParentId], w.Id, w.Code ?? string.Empty, FranchiseWardNames.ResolveName(w.Prefix, w.Name), FranchiseWardNames.ResolveType(w.Prefix, w.Name))).OrderBy((FranchiseTemplateWardRow r) => r.ProvinceName, VietnameseComparer).ThenBy((FranchiseTemplateWardRow r) => r.WardName, VietnameseComparer)
            .ToList();
        byte[] content = FranchisePriceExcelBuilder.BuildTemplate(data);
        return new FranchisePriceFileResult
        {
            Content = content,
            FileName = $"mau-bang-gia-nhuong-quyen-{DateTime.Now:yyyyMMdd}.xlsx",
            Message = $"{data.Count} phường/xã của {provinces.Count} tỉnh/thành phố."
        };
    }

    public async Task<FranchisePriceImportResult> PreviewAsync(Stream file)
    {
        // Parses and validates only; nothing is written. On failure the prepared failure result is
        // returned unchanged.
        ParseOutcome parsed = await ParseAsync(file);
        if (!parsed.Parsed.IsValid)
        {
            return parsed.Failure;
        }
        return new FranchisePriceImportResult
        {
            Message = "File hợp lệ. Kiểm bản xem trước rồi bấm xác nhận để lưu.",
            Preview = BuildPreview(parsed.Parsed, parsed.Catalog)
        };
    }

    public async Task<FranchisePriceImportResult> ImportAsync(Stream file, string fileName, FranchisePriceActor actor)
    {
        // The file is parsed again here rather than trusting an earlier preview, so the stored
        // data is always the data validated by this call.
        ParseOutcome parsed = await ParseAsync(file);
        if (!parsed.Parsed.IsValid)
        {
            return parsed.Failure;
        }
        FranchisePriceParsedTerms terms = parsed.Parsed.Terms;
        // One timestamp is used for the version and every line. Because of this, a line's
        // UpdatedTime equals the version's UploadedAt until the line is edited, which
        // ToItemsWithEditsAsync relies on to count edits.
        DateTimeOffset now = DateTimeOffset.Now;
        // The preview is built before saving so that the version's TotalPrice matches the total
        // shown to the user, and the same preview is returned on success.
        FranchisePricePreviewItem preview = BuildPreview(parsed.Parsed, parsed.Catalog);
        FranchisePriceVersion version = new FranchisePriceVersion
        {
            VersionCode = terms.VersionCode,
            EffectiveDate = terms.EffectiveDate,
            MinGuarantee = terms.MinGuarantee,
            MaxGuarantee = terms.MaxGuarantee,
            GuaranteePerVehicle = terms.GuaranteePerVehicle,
            MinWardCount = terms.MinWardCount,
            VatRate = terms.VatRate,
            IsCurrent = true,
            UploadedAt = now,
            UploadedBy = actor.UserId,
            UploadedByUserName = actor.UserName,
            FileName = TrimFileName(fileName),
            LineCount = parsed.Parsed.Lines.Count,
            TotalPrice = preview.TotalPrice
        };
        Stamp(version, actor, now);
        using IDbContextTransaction tx = _versionRepo.BeginTransaction();
        try
        {
            // Every version currently flagged current is demoted inside the transaction. If the
            // insert fails, the rollback restores the old current version.
            foreach (FranchisePriceVersion current in await _versionRepo.Query().Where((FranchisePriceVersion v) => v.IsCurrent).ToListAsync())
            {
                current.IsCurrent = false;
                current.UpdatedTime = now;
                current.UpdatedBy = actor.UserId;
                current.UpdatedByUserName = actor.UserName;
                await _versionRepo.UpdateAsync(current);
            }
            // The lines below take version.Id, so this insert must have assigned the new version's
            // key before they are built.
            await _versionRepo.InsertAsync(version);
            List<FranchisePriceLine> lines = parsed.Parsed.Lines.Select(delegate (FranchisePriceParsedLine l)
            {
                // Province and ward identity and names are copied from the catalogue loaded by
                // ParseAsync, not from the workbook, along with an unsigned name for accent-free
                // search.
                WardCatalogRow wardCatalogRow = parsed.Catalog[l.WardId];
                FranchisePriceLine franchisePriceLine = new FranchisePriceLine
                {
                    VersionId = version.Id,
                    ProvinceId = wardCatalogRow.ProvinceId,
                    ProvinceName = wardCatalogRow.ProvinceName,
                    WardId = wardCatalogRow.WardId,
                    WardCode = wardCatalogRow.WardCode,
                    WardName = wardCatalogRow.WardName,
                    WardNameUnsigned = Unsign(wardCatalogRow.WardName),
                    WardType = wardCatalogRow.WardType,
                    Tier = l.Tier,
                    FranchisePrice = l.FranchisePrice,
                    VolumeDeposit = l.VolumeDeposit,
                    ExpectedVolume = l.ExpectedVolume,
                    PotentialScore = l.PotentialScore,
                    AreaKm2 = l.AreaKm2,
                    Population = l.Population,
                    FormerUnits = l.FormerUnits,
                    Note = l.Note
                };
                Stamp(franchisePriceLine, actor, now);
                return franchisePriceLine;
            }).ToList();
            await _lineRepo.InsertAsync(lines);
            await tx.CommitAsync();
        }
        catch (Exception ex)
        {
            // After the rollback, the earlier versions and their current flag are as they were
            // before the call, which the returned message tells the user.
            await tx.RollbackAsync();
            _logger.LogError(ex, "Lưu phiên bản bảng giá nhượng quyền {VersionCode} thất bại", terms.VersionCode);
            return new FranchisePriceImportResult
            {
                Result = Result.Error,
                Message = "Không lưu được phiên bản bảng giá. Dữ liệu cũ giữ nguyên, thử lại sau."
            };
        }
        return new FranchisePriceImportResult
        {
            Message = $"Đã lưu phiên bản {version.VersionCode} với {version.LineCount} phường/xã và đặt làm bảng giá hiện hành.",
            Preview = preview,
            Version = ToItem(version)
        };
    }

    /// <summary>
    /// Loads the ward catalogue and every existing version code, then parses the workbook. Any
    /// exception while opening or parsing becomes a single failure error at sheet "" row 0 carrying
    /// the exception text.
    /// </summary>
    private async Task<ParseOutcome> ParseAsync(Stream file)
    {
        Dictionary<int, WardCatalogRow> catalog = await LoadWardCatalogAsync();
        // Version codes are compared case-insensitively, so codes differing only in letter case
        // count as the same code.
        HashSet<string> otherVersionCodes = new HashSet<string>(await _versionRepo.Query().Select((FranchisePriceVersion v) => v.VersionCode).ToListAsync(), StringComparer.OrdinalIgnoreCase);
        FranchisePriceParseResult parsed;
        try
        {
            // The workbook library needs a license mode set before a package is opened.
            ExcelPackage.License.SetNonCommercialOrganization("FENLELIX Express");
            using ExcelPackage package = new ExcelPackage(file);
            // The parser only receives ward id and province id for each catalogue entry; display
            // names stay in the catalogue kept in ParseOutcome.
            parsed = FranchisePriceWorkbook.Parse(package, catalog.ToDictionary((KeyValuePair<int, WardCatalogRow> c) => c.Key, (KeyValuePair<int, WardCatalogRow> c) => new FranchiseWardCatalogEntry(c.Value.WardId, c.Value.ProvinceId)), otherVersionCodes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không đọc được file bảng giá nhượng quyền");
            return new ParseOutcome
            {
                Failure = new FranchisePriceImportResult
                {
                    Result = Result.Fail,
                    Message = "Không đọc được file. Hãy dùng file mẫu .xlsx tải từ hệ thống.",
                    Errors = { new FranchisePriceRowError
                    {
                        Sheet = string.Empty,
                        Row = 0,
                        Message = ex.Message
                    } }
                }
            };
        }
        if (!parsed.IsValid)
        {
            // The parse result and catalogue are kept even on failure. The row errors are sorted
            // by sheet, then row, for display.
            return new ParseOutcome
            {
                Parsed = parsed,
                Catalog = catalog,
                Failure = new FranchisePriceImportResult
                {
                    Result = Result.Fail,
                    Message = $"File có {parsed.Errors.Count} lỗi. Chưa ghi gì — sửa file rồi upload lại.",
                    Errors = parsed.Errors.OrderBy((FranchisePriceRowError e) => e.Sheet).ThenBy((FranchisePriceRowError e) => e.Row).ToList()
                }
            };
        }
        return new ParseOutcome
        {
            Parsed = parsed,
            Catalog = catalog
        };
    }

    /// <summary>
    /// Builds a dictionary keyed by ward id. Wards whose parent is not a two-level province are
    /// dropped, so every entry has a resolved province name.
    /// </summary>
    private async Task<Dictionary<int, WardCatalogRow>> LoadWardCatalogAsync()
    {
        Dictionary<int, string> provinces = await TwoLevelProvinces().ToDictionaryAsync((Location p) => p.Id, (Location p) => p.Name ?? string.Empty);
        return (await (from w in TwoLevelWards()
                select new
                {
                    w.Id,
                    w.ParentId,
                    w.Code,
                    w.Name,
                    w.Prefix
                }).ToListAsync())
            .Where(w => provinces.ContainsKey(w.ParentId))
            .ToDictionary(w => w.Id, w => new WardCatalogRow(w.Id, w.ParentId, provinces[w.ParentId], w.Code ?? string.Empty, FranchiseWardNames.ResolveName(w.Prefix, w.Name), FranchiseWardNames.ResolveType(w.Prefix, w.Name)));
    }

    /// <summary>
    /// Pure summary of parsed lines: overall totals, per-province totals and per-tier totals. It
    /// reads nothing from the database.
    /// </summary>
    private static FranchisePricePreviewItem BuildPreview(FranchisePriceParseResult parsed, Dictionary<int, WardCatalogRow> catalog)
    {
        FranchisePriceParsedTerms terms = parsed.Terms;
        List<FranchisePriceParsedLine> lines = parsed.Lines;
        return new FranchisePricePreviewItem
        {
            VersionCode = terms.VersionCode,
            EffectiveDate = terms.EffectiveDate,
            MinGuarantee = terms.MinGuarantee,
            MaxGuarantee = terms.MaxGuarantee,
            GuaranteePerVehicle = terms.GuaranteePerVehicle,
            MinWardCount = terms.MinWardCount,
            VatRate = terms.VatRate,
            RowCount = lines.Count,
            TotalPrice = lines.Sum((FranchisePriceParsedLine l) => l.FranchisePrice),
            TotalDeposit = lines.Sum((FranchisePriceParsedLine l) => l.VolumeDeposit),
            ByProvince = lines.GroupBy((FranchisePriceParsedLine l) => l.ProvinceId).Select(delegate (IGrouping<int, FranchisePriceParsedLine> g)
                {
                    // The province label comes from the catalogue entry of the group's first ward.
                    // If that ward is not in the catalogue, the label falls back to the province
                    // id as text.
                    catalog.TryGetValue(g.First().WardId, out var value);
                    return new FranchisePricePreviewGroup
                    {
                        Key = g.Key.ToString(),
                        Label = (value?.ProvinceName ?? g.Key.ToString()),
                        Count = g.Count(),
                        TotalPrice = g.Sum((FranchisePriceParsedLine l) => l.FranchisePrice),
                        TotalDeposit = g.Sum((FranchisePriceParsedLine l) => l.VolumeDeposit)
                    };
                })
                .OrderBy((FranchisePricePreviewGroup g) => g.Label, VietnameseComparer)
                .ToList(),
            ByTier = (from g in lines.GroupBy((FranchisePriceParsedLine l) => l.Tier).OrderBy((IGrouping<byte, FranchisePriceParsedLine> g) => g.Key)
                select new FranchisePricePreviewGroup
                {
                    Key = g.Key.ToString(),
                    Label = $"Bậc {g.Key}",
                    Count = g.Count(),
                    TotalPrice = g.Sum((FranchisePriceParsedLine l) => l.FranchisePrice),
                    TotalDeposit = g.Sum((FranchisePriceParsedLine l) => l.VolumeDeposit)
                }).ToList()
        };
    }

    /// <summary>
    /// Versions are listed newest upload first, with Id as tie-breaker, and each is enriched with
    /// edit statistics.
    /// </summary>
    public async Task<List<FranchisePriceVersionItem>> GetVersionsAsync()
    {
        return await ToItemsWithEditsAsync(await _versionRepo.Query().OrderByDescending((FranchisePriceVersion v) => v.UploadedAt).ThenByDescending((FranchisePriceVersion v) => v.Id)
            .ToListAsync());
    }

    /// <summary>
    /// Returns null when no version is current; otherwise it returns the current version with its
    /// edit statistics.
    /// </summary>
    public async Task<FranchisePriceVersionItem> GetCurrentAsync()
    {
        FranchisePriceVersion current = await CurrentVersionAsync();
        if (current == null)
        {
            return null;
        }
        return (await ToItemsWithEditsAsync(new FranchisePriceVersion[1] { current }))[0];
    }

    /// <summary>
    /// A line counts as edited when its UpdatedTime is later than its version's UploadedAt. For
    /// example, two imported lines changed afterwards give EditedLineCount 2, with the latest
    /// change's time and user. Lines added by CreateLineAsync also count, since they are stamped
    /// after the upload.
    /// </summary>
    private async Task<List<FranchisePriceVersionItem>> ToItemsWithEditsAsync(IReadOnlyList<FranchisePriceVersion> versions)
    {
        List<FranchisePriceVersionItem> items = versions.Select(ToItem).ToList();
        if (items.Count == 0)
        {
            return items;
        }
        List<int> ids = versions.Select((FranchisePriceVersion v) => v.Id).ToList();
        // One query covers all requested versions. Versions with no edited lines keep the default
        // edit fields from ToItem.
        foreach (var group in (from e in await (from l in _lineRepo.Query()
                join v in _versionRepo.Query() on l.VersionId equals v.Id
                where ids.Contains(l.VersionId) && l.UpdatedTime > v.UploadedAt
                select new
                {
                    VersionId = l.VersionId,
                    UpdatedTime = l.UpdatedTime,
                    UpdatedByUserName = l.UpdatedByUserName
                }).ToListAsync()
            group e by e.VersionId))
        {
            FranchisePriceVersionItem item = items.First((FranchisePriceVersionItem i) => i.Id == group.Key);
            // Within a version's group, the most recent UpdatedTime decides LastEditedAt and
            // LastEditedByUserName.
            var latest = group.OrderByDescending(e => e.UpdatedTime).First();
            item.EditedLineCount = group.Count();
            item.LastEditedAt = latest.UpdatedTime;
            item.LastEditedByUserName = latest.UpdatedByUserName;
        }
        return items;
    }

    /// <summary>
    /// If more than one version carries IsCurrent, the one uploaded last wins. Returns null when
    /// none is current.
    /// </summary>
    private Task<FranchisePriceVersion> CurrentVersionAsync()
    {
        return (from v in _versionRepo.Query()
            where v.IsCurrent
            orderby v.UploadedAt descending
            select v).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Provinces that have priced lines in the current version, with each province's line count.
    /// Names come from the names stored on the lines.
    /// </summary>
    public async Task<List<FranchisePriceProvinceItem>> GetExportProvincesAsync()
    {
        FranchisePriceVersion current = await CurrentVersionAsync();
        if (current == null)
        {
            return [];
        }
        return (from p in await (from l in _lineRepo.Query()
                where l.VersionId == current.Id
                group l by new
                {
                    l.ProvinceId,
                    l.ProvinceName
                } into g
                select new
                {
                    ProvinceId = g.Key.ProvinceId,
                    ProvinceName = g.Key.ProvinceName,
                    Count = g.Count()
                }).ToListAsync()
            select new FranchisePriceProvinceItem
            {
                Id = p.ProvinceId,
                Name = p.ProvinceName,
                PricedWardCount = p.Count
            })
            .OrderBy((FranchisePriceProvinceItem p) => p.Name, VietnameseComparer)
            .ToList();
    }

    /// <summary>
    /// Returns an empty page when no province is given or no version is current. Otherwise it
    /// searches the current version's lines of that province by ward name.
    /// </summary>
    public async Task<SmartTableResult<FranchisePriceWardItem>> SearchWardsAsync(SmartTableParam param)
    {
        FranchisePriceWardFilter filter = ReadWardFilter(param);
        SmartTableResult<FranchisePriceWardItem> empty = new SmartTableResult<FranchisePriceWardItem>
        {
            Items = new List<FranchisePriceWardItem>()
        };
        if (filter.ProvinceId <= 0)
        {
            return empty;
        }
        FranchisePriceVersion current = await CurrentVersionAsync();
        if (current == null)
        {
            return empty;
        }
        IQueryable<FranchisePriceLine> query = _lineRepo.Query().Where((FranchisePriceLine l) => l.VersionId == current.Id && l.ProvinceId == filter.ProvinceId);
        string keyword = filter.Keyword?.Trim();
        if (!string.IsNullOrEmpty(keyword))
        {
            // The keyword matches either the lower-cased ward name or, in unsigned form, the
            // stored WardNameUnsigned. Because of this, a keyword typed without diacritics still
            // finds accented names.
            string lower = keyword.ToLowerInvariant();
            string unsigned = Unsign(keyword);
            query = query.Where((FranchisePriceLine l) => l.WardName.ToLower().Contains(lower) || l.WardNameUnsigned.Contains(unsigned));
        }
        // The page size is the request's size capped at MaxPageSize, or DefaultPageSize when the
        // request gives zero or less. The page index is at least 1. For example, page 3 at size 50
        // starts at row 100.
        int requestedSize = (param?.Pagination?.PageSize).GetValueOrDefault();
        int pageSize = ((requestedSize > 0) ? Math.Min(requestedSize, MaxPageSize) : DefaultPageSize);
        int pageIndex = Math.Max(1, (param?.Pagination?.PageIndex).GetValueOrDefault(1));
        int start = (pageIndex - 1) * pageSize;
        int total = await query.CountAsync();
        // All matching lines of the province are loaded and paged in memory, because the
        // Vietnamese culture sort cannot run in the query.
        List<FranchisePriceLine> lines = await query.ToListAsync();
        List<FranchisePriceWardItem> items = (from l in lines.OrderBy((FranchisePriceLine l) => l.WardName, VietnameseComparer).Skip(start).Take(pageSize)
            select new FranchisePriceWardItem
            {
                WardId = l.WardId,
                WardCode = l.WardCode,
                WardName = l.WardName,
                WardType = l.WardType,
                Tier = l.Tier,
                FranchisePrice = l.FranchisePrice,
                VolumeDeposit = l.VolumeDeposit
            }).ToList();
        // For example, 120 rows at size 50 give 3 pages, and page 3 reports From 101 and To 120.
        // With 0 rows, From is 0 and To is 0.
        int totalPages = (int)Math.Ceiling((double)total / (double)pageSize);
        return new SmartTableResult<FranchisePriceWardItem>
        {
            Items = items,
            TotalRecord = total,
            NumberOfPages = totalPages,
            From = ((total == 0) ? 0 : (start + 1)),
            To = Math.Min(start + pageSize, total),
            LastPage = totalPages
        };
    }

    /// <summary>
    /// Reads ProvinceId and a keyword from the search predicate, matching key names
    /// case-insensitively. A missing or non-numeric ProvinceId leaves it 0.
    /// </summary>
    private static FranchisePriceWardFilter ReadWardFilter(SmartTableParam param)
    {
        Newtonsoft.Json.Linq.JObject predicate = param?.Search?.PredicateObject;
        FranchisePriceWardFilter filter = new FranchisePriceWardFilter();
        if (predicate == null)
        {
            return filter;
        }
        if (predicate.TryGetValue("ProvinceId", StringComparison.OrdinalIgnoreCase, out Newtonsoft.Json.Linq.JToken provinceToken) && int.TryParse(provinceToken.ToString(), out var provinceId))
        {
            filter.ProvinceId = provinceId;
        }
        // Keyword takes precedence; globalSearch is read only when no Keyword key exists.
        if (predicate.TryGetValue("Keyword", StringComparison.OrdinalIgnoreCase, out Newtonsoft.Json.Linq.JToken keywordToken))
        {
            filter.Keyword = keywordToken.ToString();
        }
        else if (predicate.TryGetValue("globalSearch", StringComparison.OrdinalIgnoreCase, out Newtonsoft.Json.Linq.JToken globalToken))
        {
            filter.Keyword = globalToken.ToString();
        }
        return filter;
    }

    /// <summary>
    /// Exports the current version's prices for one province. With no wards selected, it exports
    /// the whole province and computes no summary. With a selection, it exports just those wards
    /// plus a summary from FranchisePriceCalculator.
    /// </summary>
    public async Task<FranchisePriceFileResult> ExportAsync(FranchisePriceExportModel model, FranchisePriceActor actor)
    {
        if (model == null || model.ProvinceId <= 0)
        {
            return new FranchisePriceFileResult
            {
                Result = Result.Fail,
                Message = "Chọn tỉnh/thành phố trước khi xuất."
            };
        }
        if (model.VehicleCount < 0)
        {
            return new FranchisePriceFileResult
            {
                Result = Result.Fail,
                Message = "Số xe thuê FENLELIX không được âm."
            };
        }
        FranchisePriceVersion current = await CurrentVersionAsync();
        if (current == null)
        {
            return new FranchisePriceFileResult
            {
                Result = Result.Fail,
                Message = "Chưa có bảng giá nào được upload."
            };
        }
        // The province must have at least one priced line, which also guarantees that rows[0]
        // exists when the province name is read below.
        List<FranchisePriceLine> allByProvince = await _lineRepo.Query().Where((FranchisePriceLine l) => l.VersionId == current.Id && l.ProvinceId == model.ProvinceId).ToListAsync();
        if (allByProvince.Count == 0)
        {
            return new FranchisePriceFileResult
            {
                Result = Result.Fail,
                Message = "Tỉnh/thành phố này chưa có phường/xã nào có giá trong phiên bản hiện hành."
            };
        }
        // Non-positive and duplicate ward ids are discarded. If nothing remains, the request is
        // treated as a whole-province export.
        List<int> selectedIds = ((model.WardIds?.Where((int id) => id > 0).Distinct().ToList()) ?? []);
        List<FranchisePriceLine> rows;
        FranchisePriceSummary summary;
        if (selectedIds.Count <= 0)
        {
            rows = allByProvince;
            summary = null;
        }
        else
        {
            // ToDictionary expects one line per ward within a version. CreateLineAsync checks for
            // an existing ward before inserting.
            Dictionary<int, FranchisePriceLine> byWard = allByProvince.ToDictionary((FranchisePriceLine l) => l.WardId);
            // All selected wards must be priced here. A single stale id fails the whole export
            // instead of silently exporting fewer wards.
            List<int> missing = selectedIds.Where((int id) => !byWard.ContainsKey(id)).ToList();
            if (missing.Count > 0)
            {
                return new FranchisePriceFileResult
                {
                    Result = Result.Fail,
                    Message = $"{missing.Count} phường/xã đã chọn không có giá trong tỉnh này ở phiên bản hiện hành. Tải lại danh sách rồi chọn lại."
                };
            }
            rows = selectedIds.Select((int id) => byWard[id]).ToList();
            // The guarantee and VAT terms are taken from the stored version, not from the request;
            // only the vehicle count comes from the caller.
            summary = FranchisePriceCalculator.Compute(rows.Select((FranchisePriceLine l) => new FranchisePriceSelection(l.FranchisePrice, l.VolumeDeposit)).ToList(), new FranchisePriceTerms(current.MinGuarantee, current.MaxGuarantee, current.GuaranteePerVehicle, current.MinWardCount, current.VatRate), model.VehicleCount);
        }
        rows = rows.OrderBy((FranchisePriceLine l) => l.WardName, VietnameseComparer).ToList();
        string provinceName = rows[0].ProvinceName;
        DateTimeOffset exportedAt = DateTimeOffset.Now;
        byte[] content = FranchisePriceExcelBuilder.BuildPriceList(new FranchisePriceExportContext
        {
            ProvinceName = provinceName,
            VersionCode = current.VersionCode,
            EffectiveDate = current.EffectiveDate,
            ExportedAt = exportedAt,
            ExportedBy = actor.UserName,
            Lines = rows,
            Summary = summary
        });
        return new FranchisePriceFileResult
        {
            Content = content,
            FileName = $"bang-gia-nhuong-quyen-{Slug(provinceName)}-{Slug(current.VersionCode)}-{exportedAt:yyyyMMdd}.xlsx",
            Message = ((summary == null) ? $"Đã xuất bảng giá cả tỉnh {provinceName} ({rows.Count} phường/xã)." : $"Đã xuất bảng giá {rows.Count} phường/xã của {provinceName}.")
        };
    }

    /// <summary>
    /// Returns null for a non-positive id, for no current version, or for a ward without a line in
    /// that version.
    /// </summary>
    public async Task<FranchisePriceLineItem> GetLineAsync(int wardId)
    {
        if (wardId <= 0)
        {
            return null;
        }
        FranchisePriceVersion current = await CurrentVersionAsync();
        if (current == null)
        {
            return null;
        }
        FranchisePriceLine line = await _lineRepo.Query().FirstOrDefaultAsync((FranchisePriceLine l) => l.VersionId == current.Id && l.WardId == wardId);
        return (line == null) ? null : ToLineItem(line);
    }

    /// <summary>
    /// Wards of a two-level province that have no line in the current version. These are the
    /// candidates for CreateLineAsync.
    /// </summary>
    public async Task<List<FranchisePriceCatalogWardItem>> GetUnpricedWardsAsync(int provinceId)
    {
        if (provinceId <= 0)
        {
            return [];
        }
        FranchisePriceVersion current = await CurrentVersionAsync();
        if (current == null)
        {
            return [];
        }
        HashSet<int> priced = (await (from l in _lineRepo.Query()
            where l.VersionId == current.Id && l.ProvinceId == provinceId
            select l.WardId).ToListAsync()).ToHashSet();
        return (from w in await (from w in TwoLevelWards()
                where w.ParentId == provinceId
                select new
                {
                    w.Id,
                    w.Code,
                    w.Name,
                    w.Prefix
                }).ToListAsync()
            where !priced.Contains(w.Id)
            select new FranchisePriceCatalogWardItem
            {
                WardId = w.Id,
                WardCode = (w.Code ?? string.Empty),
                WardName = ResolveWardName(w.Prefix, w.Name),
                WardType = ResolveWardType(w.Prefix, w.Name)
            }).OrderBy((FranchisePriceCatalogWardItem w) => w.WardName, VietnameseComparer).ToList();
    }

    /// <summary>
    /// Adds one manual line to the current version. The order of checks is: field validation, then
    /// a current version, then the ward being in the two-level catalogue with its province, then no
    /// existing line for that ward.
    /// </summary>
    public async Task<FranchisePriceLineResult> CreateLineAsync(FranchisePriceLineModel model, FranchisePriceActor actor)
    {
        List<FranchisePriceFieldError> errors = ValidateLine(model);
        // The ward error is put first so that it leads the list. When model is null, ValidateLine
        // has already reported it, and this check is skipped.
        if (model != null && model.WardId <= 0)
        {
            errors.Insert(0, FieldError("WardId", "Chọn phường, xã."));
        }
        if (errors.Count > 0)
        {
            return InvalidLine(errors);
        }
        FranchisePriceVersion current = await CurrentVersionAsync();
        if (current == null)
        {
            return FailedLine(NoCurrentVersionMessage);
        }
        var ward = await TwoLevelWards().Where((Location w) => w.Id == model.WardId).Select((Location w) => new
        {
            w.Id,
            w.ParentId,
            w.Code,
            w.Name,
            w.Prefix
        }).FirstOrDefaultAsync();
        // The province is looked up only when the ward exists. A ward whose parent is not a
        // two-level province is rejected like an unknown ward.
        var province = (ward == null) ? null : await TwoLevelProvinces().Where((Location p) => p.Id == ward.ParentId).Select((Location p) => new
        {
            p.Name
        }).FirstOrDefaultAsync();
        if (ward == null || province == null)
        {
            return InvalidLine(new List<FranchisePriceFieldError>(1)
            {
                FieldError("WardId", "Phường, xã không có trong danh mục 2 cấp.")
            });
        }
        // This check and the insert are not atomic. If another request inserts the same ward
        // first, SaveLineAsync's failure message covers that case.
        if (await _lineRepo.Query().AnyAsync((FranchisePriceLine l) => l.VersionId == current.Id && l.WardId == ward.Id))
        {
            return InvalidLine(new List<FranchisePriceFieldError>(1)
            {
                FieldError("WardId", "Phường, xã này đã có giá trong phiên bản hiện hành — sửa dòng đó thay vì thêm mới.")
            });
        }
        DateTimeOffset now = DateTimeOffset.Now;
        string wardName = FranchiseWardNames.ResolveName(ward.Prefix, ward.Name);
        FranchisePriceLine line = new FranchisePriceLine
        {
            VersionId = current.Id,
            ProvinceId = ward.ParentId,
            ProvinceName = province.Name ?? string.Empty,
            WardId = ward.Id,
            WardCode = (ward.Code ?? string.Empty),
            WardName = wardName,
            WardNameUnsigned = Unsign(wardName),
            WardType = FranchiseWardNames.ResolveType(ward.Prefix, ward.Name)
        };
        ApplyLine(line, model);
        Stamp(line, actor, now);
        // SaveLineAsync also recomputes the version totals and returns the refreshed version item.
        return await SaveLineAsync(current, line, isNew: true, actor, now);
    }

    /// <summary>
    /// Edits the current version's line for a ward, using the stamp sent by the client as an
    /// optimistic check. Ward identity fields are never changed, only the priced values.
    /// </summary>
    public async Task<FranchisePriceLineResult> UpdateLineAsync(int wardId, FranchisePriceLineModel model, FranchisePriceActor actor)
    {
        List<FranchisePriceFieldError> errors = ValidateLine(model);
        if (errors.Count > 0)
        {
            return InvalidLine(errors);
        }
        FranchisePriceVersion current = await CurrentVersionAsync();
        if (current == null)
        {
            return FailedLine(NoCurrentVersionMessage);
        }
        FranchisePriceLine line = await _lineRepo.Query().FirstOrDefaultAsync((FranchisePriceLine l) => l.VersionId == current.Id && l.WardId == wardId);
        // The stamp must be present and equal the line's current UpdatedTime ticks. An edit by
        // someone else, or a re-import that replaced the current version, makes the comparison
        // fail.
        if (line == null || string.IsNullOrEmpty(model.Stamp) || model.Stamp != LineStamp(line))
        {
            return FailedLine(LineChangedMessage);
        }
        DateTimeOffset now = DateTimeOffset.Now;
        ApplyLine(line, model);
        // Setting UpdatedTime changes the line's stamp and marks it as edited after upload in
        // ToItemsWithEditsAsync.
        line.UpdatedTime = now;
        line.UpdatedBy = actor.UserId;
        line.UpdatedByUserName = actor.UserName;
        return await SaveLineAsync(current, line, isNew: false, actor, now);
    }

    /// <summary>
    /// Saves the line and recomputes the version's LineCount and TotalPrice from the stored lines
    /// in the same transaction. On any exception it rolls back both and returns an error result.
    /// </summary>
    private async Task<FranchisePriceLineResult> SaveLineAsync(FranchisePriceVersion version, FranchisePriceLine line, bool isNew, FranchisePriceActor actor, DateTimeOffset now)
    {
        using (IDbContextTransaction tx = _lineRepo.BeginTransaction())
        {
            try
            {
                if (isNew)
                {
                    await _lineRepo.InsertAsync(line);
                }
                else
                {
                    await _lineRepo.UpdateAsync(line);
                }
                // The totals are read after the line write so that they include it. For example,
                // adding a line priced 300 to a version totalling 1,000 over 4 lines gives 5 lines
                // and 1,300.
                IQueryable<FranchisePriceLine> versionLines = _lineRepo.Query().Where((FranchisePriceLine l) => l.VersionId == version.Id);
                version.LineCount = await versionLines.CountAsync();
                version.TotalPrice = await versionLines.SumAsync((FranchisePriceLine l) => l.FranchisePrice);
                version.UpdatedTime = now;
                version.UpdatedBy = actor.UserId;
                version.UpdatedByUserName = actor.UserName;
                await _versionRepo.UpdateAsync(version);
                await tx.CommitAsync();
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                _logger.LogError(ex, "Lưu tay dòng giá nhượng quyền phường/xã {WardId} của phiên bản {VersionCode} thất bại", line.WardId, version.VersionCode);
                return new FranchisePriceLineResult
                {
                    Result = Result.Error,
                    Message = (isNew ? "Không thêm được dòng giá — có thể phường, xã này vừa được người khác thêm. Tải lại rồi thử lại." : "Không lưu được dòng giá. Dữ liệu cũ giữ nguyên, thử lại sau.")
                };
            }
            FranchisePriceLineResult result = new FranchisePriceLineResult
            {
                Message = (isNew ? ("Đã thêm giá cho " + line.WardType.ToLowerInvariant() + " " + line.WardName + ".") : ("Đã lưu giá của " + line.WardType.ToLowerInvariant() + " " + line.WardName + "."))
            };
            result.Line = ToLineItem(line);
            // The version item is rebuilt with edit statistics after commit, so the caller sees
            // the updated edit count.
            result.Version = (await ToItemsWithEditsAsync(new FranchisePriceVersion[1] { version }))[0];
            return result;
        }
    }

    /// <summary>
    /// Returns every field error at once rather than stopping at the first, except for a null
    /// model, which returns immediately with one error.
    /// </summary>
    public static List<FranchisePriceFieldError> ValidateLine(FranchisePriceLineModel model)
    {
        List<FranchisePriceFieldError> errors = new List<FranchisePriceFieldError>();
        if (model == null)
        {
            errors.Add(FieldError(string.Empty, "Thiếu dữ liệu dòng giá."));
            return errors;
        }
        if (!model.Tier.HasValue)
        {
            errors.Add(FieldError("Tier", "Chọn bậc."));
        }
        else
        {
            int tier = model.Tier.Value;
            // Tier must be 1 to 5, which also keeps the later byte cast in ApplyLine in range.
            if (tier < 1 || tier > 5)
            {
                errors.Add(FieldError("Tier", $"Bậc phải từ 1 đến 5, đang là {tier}."));
            }
        }
        RequireNonNegative(errors, "FranchisePrice", model.FranchisePrice, "giá nhượng quyền");
        RequireNonNegative(errors, "VolumeDeposit", model.VolumeDeposit, "tiền bảo đảm theo sản lượng");
        RequireNonNegative(errors, "ExpectedVolume", model.ExpectedVolume, "sản lượng dự kiến");
        // The score is checked after rounding to two places. For example, 100.004 rounds to 100.00
        // and passes, while 100.005 rounds to 100.01 and fails.
        decimal? roundedScore = RoundScore(model.PotentialScore);
        if (roundedScore.HasValue && (roundedScore.GetValueOrDefault() < 0m || roundedScore.GetValueOrDefault() > 100m))
        {
            errors.Add(FieldError("PotentialScore", "Điểm tiềm năng phải từ 0 đến 100."));
        }
        // The area is rounded to three places before the range check against MaxAreaKm2, matching
        // the value ApplyLine stores.
        decimal? roundedArea = RoundArea(model.AreaKm2);
        if (roundedArea.HasValue && (roundedArea.GetValueOrDefault() < 0m || roundedArea.GetValueOrDefault() > MaxAreaKm2))
        {
            errors.Add(FieldError("AreaKm2", (roundedArea.GetValueOrDefault() < 0m) ? "Diện tích không được âm." : "Diện tích quá lớn."));
        }
        if (model.Population.HasValue && model.Population.GetValueOrDefault() < 0)
        {
            errors.Add(FieldError("Population", "Dân số không được âm."));
        }
        // Lengths are measured after trimming, so surrounding whitespace does not count toward
        // MaxTextLength.
        if ((model.FormerUnits?.Trim().Length ?? 0) > MaxTextLength)
        {
            errors.Add(FieldError("FormerUnits", $"Các đơn vị cũ tối đa {MaxTextLength} ký tự."));
        }
        if ((model.Note?.Trim().Length ?? 0) > MaxTextLength)
        {
            errors.Add(FieldError("Note", $"Ghi chú tối đa {MaxTextLength} ký tự."));
        }
        return errors;
    }

    /// <summary>
    /// A missing value and a negative value give different messages. The negative message
    /// capitalises the first letter of the label using Vietnamese casing rules.
    /// </summary>
    private static void RequireNonNegative(List<FranchisePriceFieldError> errors, string field, long? value, string label)
    {
        if (!value.HasValue)
        {
            errors.Add(FieldError(field, "Nhập " + label + "."));
        }
        else if (value < 0)
        {
            errors.Add(FieldError(field, $"{char.ToUpper(label[0], CultureInfo.GetCultureInfo("vi-VN"))}{label.Substring(1)} không được âm."));
        }
    }

    /// <summary>
    /// Away-from-zero rounding to two places: 12.345 becomes 12.35. ValidateLine and ApplyLine both
    /// use it, so validation checks exactly what is saved.
    /// </summary>
    private static decimal? RoundScore(decimal? score)
    {
        if (!score.HasValue)
        {
            return null;
        }
        return Math.Round(score.Value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Same as RoundScore with three decimal places: 1.2345 becomes 1.235.
    /// </summary>
    private static decimal? RoundArea(decimal? area)
    {
        if (!area.HasValue)
        {
            return null;
        }
        return Math.Round(area.Value, 3, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Precondition: ValidateLine returned no errors. The required values are read with .Value,
    /// which throws on null.
    /// </summary>
    private static void ApplyLine(FranchisePriceLine line, FranchisePriceLineModel model)
    {
        line.Tier = (byte)model.Tier.Value;
        line.FranchisePrice = model.FranchisePrice.Value;
        line.VolumeDeposit = model.VolumeDeposit.Value;
        line.ExpectedVolume = model.ExpectedVolume.Value;
        line.PotentialScore = RoundScore(model.PotentialScore);
        line.AreaKm2 = RoundArea(model.AreaKm2);
        line.Population = model.Population;
        line.FormerUnits = CleanText(model.FormerUnits);
        line.Note = CleanText(model.Note);
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as null instead of an empty string.
    /// </summary>
    private static string CleanText(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text.Trim();
        }
        return null;
    }

    /// <summary>
    /// The stamp is the UTC tick count of UpdatedTime as invariant text, or "0" when UpdatedTime is
    /// null. The UTC basis keeps it equal for the same instant whatever the offset.
    /// </summary>
    public static string LineStamp(FranchisePriceLine line)
    {
        DateTimeOffset? updatedTime = line.UpdatedTime;
        return (updatedTime.HasValue ? updatedTime.GetValueOrDefault().UtcTicks : 0).ToString(CultureInfo.InvariantCulture);
    }

    private static FranchisePriceFieldError FieldError(string field, string message)
    {
        return new FranchisePriceFieldError
        {
            Field = field,
            Message = message
        };
    }

    /// <summary>
    /// A single error is shown as the message itself; several errors are summarised with their
    /// count.
    /// </summary>
    private static FranchisePriceLineResult InvalidLine(List<FranchisePriceFieldError> errors)
    {
        return new FranchisePriceLineResult
        {
            Result = Result.Fail,
            Message = ((errors.Count == 1) ? errors[0].Message : $"Có {errors.Count} ô chưa hợp lệ."),
            Errors = errors
        };
    }

    private static FranchisePriceLineResult FailedLine(string message)
    {
        return new FranchisePriceLineResult
        {
            Result = Result.Fail,
            Message = message
        };
    }

    private static FranchisePriceLineItem ToLineItem(FranchisePriceLine l)
    {
        return new FranchisePriceLineItem
        {
            WardId = l.WardId,
            ProvinceId = l.ProvinceId,
            ProvinceName = l.ProvinceName,
            WardCode = l.WardCode,
            WardName = l.WardName,
            WardType = l.WardType,
            Tier = l.Tier,
            FranchisePrice = l.FranchisePrice,
            VolumeDeposit = l.VolumeDeposit,
            ExpectedVolume = l.ExpectedVolume,
            PotentialScore = l.PotentialScore,
            AreaKm2 = l.AreaKm2,
            Population = l.Population,
            FormerUnits = l.FormerUnits,
            Note = l.Note,
            UpdatedTime = l.UpdatedTime,
            UpdatedByUserName = l.UpdatedByUserName,
            Stamp = LineStamp(l)
        };
    }

    public static string ResolveWardType(string prefix, string name)
    {
        return FranchiseWardNames.ResolveType(prefix, name);
    }

    public static string ResolveWardName(string prefix, string name)
    {
        return FranchiseWardNames.ResolveName(prefix, name);
    }

    /// <summary>
    /// Accent-stripped, trimmed, lower-case form used both when storing WardNameUnsigned and when
    /// searching, so stored and searched values are normalised the same way.
    /// </summary>
    public static string Unsign(string s)
    {
        return StringHelper.ConvertToUnsign((s ?? string.Empty).Trim()).ToLowerInvariant();
    }

    /// <summary>
    /// Culture-aware, case-insensitive ordering used for every name sort here, so accented
    /// Vietnamese names sort by that culture's rules rather than by code point.
    /// </summary>
    private static readonly StringComparer VietnameseComparer = StringComparer.Create(CultureInfo.GetCultureInfo("vi-VN"), ignoreCase: true);

    /// <summary>
    /// Largest area accepted by ValidateLine after rounding to three decimals.
    /// </summary>
    private const decimal MaxAreaKm2 = 999999999.999m;

    /// <summary>
    /// After Unsign, each character that is not a letter or digit becomes '-', runs of dashes
    /// collapse to one, and dashes at the ends are trimmed. For example, "bg 01/a" becomes
    /// "bg-01-a".
    /// </summary>
    private static string Slug(string s)
    {
        string text = Unsign(s);
        char[] chars = text.Select((char c) => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        string text2 = new string(chars);
        while (text2.Contains("--"))
        {
            text2 = text2.Replace("--", "-");
        }
        return text2.Trim('-');
    }

    /// <summary>
    /// Strips any directory part. When the name is longer than 255 characters, the last 255 are
    /// kept so that the extension survives; a 300-character name loses its first 45.
    /// </summary>
    private static string TrimFileName(string fileName)
    {
        string fileName2 = Path.GetFileName(fileName ?? string.Empty);
        if (fileName2.Length <= 255)
        {
            return fileName2;
        }
        return fileName2.Substring(fileName2.Length - 255);
    }

    /// <summary>
    /// New entities get identical created and updated fields, which makes UpdatedTime equal the
    /// upload time until an edit.
    /// </summary>
    private static void Stamp(BaseEntity entity, FranchisePriceActor actor, DateTimeOffset now)
    {
        entity.CreatedTime = now;
        entity.UpdatedTime = now;
        entity.CreatedBy = actor.UserId;
        entity.CreatedByUserName = actor.UserName;
        entity.UpdatedBy = actor.UserId;
        entity.UpdatedByUserName = actor.UserName;
    }

    private static FranchisePriceVersionItem ToItem(FranchisePriceVersion v)
    {
        return new FranchisePriceVersionItem
        {
            Id = v.Id,
            VersionCode = v.VersionCode,
            EffectiveDate = v.EffectiveDate,
            MinGuarantee = v.MinGuarantee,
            MaxGuarantee = v.MaxGuarantee,
            GuaranteePerVehicle = v.GuaranteePerVehicle,
            MinWardCount = v.MinWardCount,
            VatRate = v.VatRate,
            IsCurrent = v.IsCurrent,
            UploadedAt = v.UploadedAt,
            UploadedByUserName = v.UploadedByUserName,
            FileName = v.FileName,
            LineCount = v.LineCount,
            TotalPrice = v.TotalPrice
        };
    }

    /// <summary>
    /// Catalogue entry for one two-level ward, with its province name and resolved ward name and
    /// type.
    /// </summary>
    private sealed record WardCatalogRow(int WardId, int ProvinceId, string ProvinceName, string WardCode, string WardName, string WardType);

    /// <summary>
    /// Carries ParseAsync's result. Failure is set only when the file is unusable, and callers
    /// check Parsed.IsValid before using Parsed and Catalog.
    /// </summary>
    private sealed class ParseOutcome
    {
        public FranchisePriceImportResult Failure { get; init; }

        /// <summary>
        /// Defaults keep Parsed and Catalog non-null when the outcome is built only with a Failure.
        /// </summary>
        public FranchisePriceParseResult Parsed { get; init; } = new FranchisePriceParseResult();

        public Dictionary<int, WardCatalogRow> Catalog { get; init; } = new Dictionary<int, WardCatalogRow>();
    }
}
