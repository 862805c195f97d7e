/*
 * Manages CMS product pages: paged search, loading one product for editing, validated create or
 * update, route-city suggestions and deletion. CreateOrUpdate is the single write entry point. It
 * validates block payloads and route cities first, then dispatches to Update or Create depending
 * on whether the model carries an Id. Both write paths save the product with its SEO URL record,
 * rebuild its tag and category links, and replace its content blocks in a transaction. They then
 * read the stored blocks back to compute a content fingerprint and store it on the URL record.
 * Update and Create catch exceptions and report them through the result's Result and Message,
 * while the read methods let exceptions propagate.
 */
using AutoMapper;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore.Storage;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.CompilerServices;
using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Each public method builds its own queries from the injected repositories. No state is kept
    /// between calls apart from the CMS settings captured at construction.
    /// </summary>
    public class ProductService : IProductService
    {
        private readonly IRepository<Lada.Framework.Data.Domains.Cms.Product> _productRepository;
        private readonly IRepository<ProductTag> _productTagRepository;
        private readonly IRepository<ProductCategory> _productCategoryRepository;
        private readonly IUrlRecordService _urlRecordService;
        private readonly IRepository<UrlRecord> _urlRecordRepository;
        private readonly IProductCategoryService _productCategoryService;
        /// <summary>
        /// Holds the options value read once in the constructor. Create uses its SeoSetting lengths
        /// to cut the meta title and meta description.
        /// </summary>
        private CmsSetting _cmsSettings;
        private readonly IRepository<Lada.Framework.Data.Domains.Cms.Tag> _tagRepository;
        private readonly ITagService _tagService;
        private readonly IRepository<Category> _categoryRepository;
        private readonly IRepository<ProductBlock> _productBlockRepository;
        private readonly Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Finance.Quotations.Route> _routeRepository;
        /// <summary>
        /// Computes the content hash from a product and its stored blocks. Both write paths call it
        /// after the blocks have been replaced, so the hash reflects what was actually saved.
        /// </summary>
        private readonly Lada.Framework.Infrastructures.Services.ProductFingerprint _productFingerprint;
        private readonly Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Categories.Location> _locationRepository;
        /// <summary>
        /// Builds the per-host-profile context that ProductBlockPayloadValidator needs to check
        /// block payloads in ValidateBlocksAsync.
        /// </summary>
        private readonly IBlockValidationContextFactory _blockValidationContextFactory;
        public ProductService(IRepository<Lada.Framework.Data.Domains.Cms.Product> productRepository,
            IUrlRecordService urlRecordService,
            IOptions<CmsSetting> cmsSettings,
            IRepository<Lada.Framework.Data.Domains.Cms.Tag> tagRepository,
            IRepository<ProductTag> productTagRepository,
            ITagService tagService,
            IRepository<UrlRecord> urlRecordRepository,
            IProductCategoryService productCategoryService,
            IRepository<Category> categoryRepository,
            IRepository<ProductCategory> productCategoryRepository,
            IRepository<ProductBlock> productBlockRepository,
            Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Finance.Quotations.Route> routeRepository,
            Lada.Framework.Infrastructures.Services.ProductFingerprint productFingerprint,
            Lada.Framework.Data.Repositories.IRepository<Lada.Framework.Data.Domains.Categories.Location> locationRepository,
            IBlockValidationContextFactory blockValidationContextFactory)
        {
            _blockValidationContextFactory = blockValidationContextFactory;
            _productFingerprint = productFingerprint;
            _locationRepository = locationRepository;
            _productBlockRepository = productBlockRepository;
            _routeRepository = routeRepository;
            _productRepository = productRepository;
            _urlRecordService = urlRecordService;
            // Only the current options value is kept. Later changes to the options source are not
            // seen by this instance.
            _cmsSettings = cmsSettings.Value;
            _tagRepository = tagRepository;
            _productTagRepository = productTagRepository;
            _tagService = tagService;
            _urlRecordRepository = urlRecordRepository;
            _productCategoryService = productCategoryService;
            _categoryRepository = categoryRepository;
            _productCategoryRepository = productCategoryRepository;
        }
        
        public async Task<SmartTableResult<ProductItem>> Search(SmartTableParam param)
        {
            // Filters are applied only for predicate fields that are present. An absent
            // PredicateObject returns every product, paged by the smart-table parameters.
            var query = _productRepository.Query();

            if (param.Search.PredicateObject != null)
            {
                // The predicate object is read dynamically, so each field's runtime type must
                // match its cast below. Keyword must be a string, the dates DateTimeOffset, and
                // CategoryId int; otherwise the cast throws.
                dynamic? search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    // Keyword and name are both lowercased, so the match ignores case. For
                    // example, " Xe Tai " becomes "xe tai" and matches a product named "Dịch vụ XE
                    // TẢI" only if the diacritics also match.
                    string keyword = ((string)search.Keyword).Trim().ToLower();
                    query = query.Where(x => x.Name.ToLower().Contains(keyword));
                }

                // The date filter applies only when both ends are given. A lone start or end date
                // is ignored.
                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    // The start is widened to the beginning of its local day and the end to the
                    // end of its local day. A range from one date to the same date therefore
                    // covers that whole local day.
                    DateTimeOffset startParam = ((DateTimeOffset)search.CreatedStart)
                                                .ToLocalTime()
                                                .StartOfDay();

                    DateTimeOffset endParam = ((DateTimeOffset)search.CreatedEnd)
                                               .ToLocalTime()
                                               .EndOfDay();
                    query = query
                                .Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }

                if (search.CategoryId != null)
                {
                    int catId = (int)search.CategoryId;

                    // A CategoryId of zero or less means "all categories" and adds no filter.
                    if (catId > 0)
                    {
                        // Matches products linked to the category through any ProductCategory row.
                        query = query.Where(x => x.ProductCategories.Any(pc => pc.CategoryId == catId));
                    }
                }
            }

            // The caller's sort is always replaced, so results are newest Id first whatever column
            // the table requested.
            param.Sort = new Sort()
            {
                Predicate = nameof(Product.Id),
                Reverse = true
            };

            // UrlRecord is included because the ToItem mapping runs on the loaded entities.
            var data = await query.Include(p => p.UrlRecord)
                .ToSmartTableResultAsync(param, x => x.ToItem());

            return data;
        }

        public async Task<ProductModel> GetById(int productId)
        {
            // An empty model is returned, never null, when the id is zero, negative or unknown.
            // Callers can use it as a blank form for a new product.
            var model = new ProductModel();

            if (productId > 0)
            {
                var product = await _productRepository.Query()
                                                      .Include(p => p.ProductCategories)
                                                      .ThenInclude(pc => pc.Category)
                                                      .Include(p => p.ProductTags)
                                                      .ThenInclude(pt => pt.Tag)
                                                      .Include(p => p.ProductBlocks.Where(b => !b.IsDeleted))
                                                      .FirstOrDefaultAsync(c => c.Id == productId);

                if (product != null && product.Id > 0)
                {
                    model = product.ToModel();
                }
            }

            return model;
        }

        public async Task<ProductResult> CreateOrUpdate(ProductModel model)
        {
            // Block validation runs before anything is read or written, so an invalid payload
            // leaves the database untouched. Its error is returned with Result.NotFound.
            var blocksError = await ValidateBlocksAsync(model.Blocks);
            if (blocksError != null) return new ProductResult { Result = Result.NotFound, Message = blocksError };

            // For an existing product, only its stored route city ids are read.
            // ValidateRouteCitiesAsync can then skip ids that are unchanged. For a new product,
            // both current values are null.
            var current = model.Id > 0
                ? await _productRepository
                    .Query()
                    .Where(p => p.Id == model.Id)
                    .Select(p => new { p.RouteFromCityId, p.RouteToCityId })
                    .FirstOrDefaultAsync()
                : null;

            // Route city errors are reported with Result.NotFound, like block errors.
            var cityError = await ValidateRouteCitiesAsync(model, current?.RouteFromCityId, current?.RouteToCityId);
            if (cityError != null) return new ProductResult { Result = Result.NotFound, Message = cityError };

            var product = model.ToEntity().UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            // The entity converted here is used only for its Id to choose the path. Update reloads
            // the stored product, and Create converts the model again itself.
            return product.Id > 0 ? await Update(model) : await Create(model);
        }

        /// <summary>
        /// Loads the tracked product with its URL record and overwrites its editable fields from
        /// the model. It then rebuilds tag and category links from scratch, saves, replaces the
        /// blocks, and finally restamps the URL record with a fresh content fingerprint.
        /// </summary>
        private async Task<ProductResult> Update(ProductModel model)
        {
            var result = new ProductResult { Result = Result.Valid };

            var productForUpdate = await _productRepository
                    .Query()
                    .Include(p => p.UrlRecord)
                    .FirstOrDefaultAsync(c => c.Id == model.Id);

            var currentTime = DateTimeHelper.CurrentTime();

            // The model Id is rechecked here because the product may have been deleted since
            // CreateOrUpdate read it.
            if (productForUpdate == null || model.Id <= 0)
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy dịch vụ yêu cầu!";
                return result;
            }

            try
            {
                // Passing the existing record's id (0 when there is none) lets GenerateUrlRecord
                // produce a slug derived from the normalised name for this entity.
                var urlRecordId = productForUpdate.UrlRecord != null && productForUpdate.UrlRecord.Id > 0 ?
                productForUpdate.UrlRecord.Id : 0;

                var metaUrl = model.Name.NormalizeUrl();
                var uniqueSeoCode = await _urlRecordService.GenerateUrlRecord(metaUrl, UrlEntityType.Product, urlRecordId);
                metaUrl = uniqueSeoCode;

                if (urlRecordId > 0)
                {
                    // An existing URL record only has its slug refreshed. Its meta title and
                    // description are kept on update. They are set from the model only when a
                    // record is created here.
                    if (productForUpdate.UrlRecord!.Slug != metaUrl)
                    {
                        productForUpdate.UrlRecord!.Slug = metaUrl;
                    }
                }
                else
                {
                    productForUpdate.UrlRecord = new UrlRecord()
                    {
                        MetaTitle = model.Name,
                        MetaDescription = model.ShortDescription,
                        MetaKeywords = "",
                        Slug = metaUrl,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        EntityName = nameof(Product),
                        EntityDescription = "",
                    };
                }

                productForUpdate.Name = model.Name.Trim();
                // Trim runs inside the try, so a null Description surfaces as Result.Exception
                // rather than escaping the method.
                productForUpdate.Description = model.Description.Trim();
                productForUpdate.ShortDescription = model.ShortDescription;
                productForUpdate.Thumbnail = model.Thumbnail;
                productForUpdate.IsFeatured = model.IsFeatured;
                productForUpdate.TOC = model.TOC;
                productForUpdate.ProductType = model.ProductType;

                // CmsOptionalLink decides from the submitted and stored values what the route city
                // becomes. ValidateRouteCitiesAsync has already checked any value that needed it.
                productForUpdate.RouteFromCityId = CmsOptionalLink.ApplyOnUpdate(model.RouteFromCityId, productForUpdate.RouteFromCityId);
                productForUpdate.RouteToCityId = CmsOptionalLink.ApplyOnUpdate(model.RouteToCityId, productForUpdate.RouteToCityId);

                // All existing tag links are removed first, so the loop below rebuilds the full
                // set from the model. Tags omitted from the model are unlinked.
                await _tagService.RemoveProductTagByProductIdAsync(productForUpdate.Id);

                // Names are lowercased and de-duplicated, so "Hà Nội" and "hà nội" produce one
                // link. New tags are created with the lowercased name.
                var tagNames = model.Tags.Select(t => t.Name.ToLower()).Distinct().ToList();

                // Tags are matched by lowercased name in one query. Any name not found is created
                // through the tag service inside the loop.
                var existTags = await _tagRepository.Query().Where(t => tagNames.Contains(t.Name.ToLower())).ToListAsync();

                var existTagNames = new List<string>();
                var productTags = new List<Lada.Framework.Data.Domains.Cms.Tag>();
                foreach (var tagName in tagNames.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var tag = existTags.FirstOrDefault(t => t.Name.ToLower() == tagName);
                    if (tag == null || tag.Id <= 0)
                    {
                        var newTag = await _tagService.CreateAsync(tagName, model.UpdatedBy, model.UpdatedByUserName);
                        tag = newTag;
                    }

                    // Links are added through the navigation collection rather than by id. Newly
                    // created tags are attached by reference and saved with the product in
                    // UpdateAsync.
                    productForUpdate.ProductTags.Add(new ProductTag()
                    {
                        Tag = tag,
                        Product = productForUpdate,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        CreatedBy = model.UpdatedBy,
                        UpdatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedByUserName = model.UpdatedByUserName
                    });
                }

                // Category links are cleared and rebuilt in the same way as tags.
                await _productCategoryService.RemoveProductCategoryByProductIdAsync(model.Id);
                // Ids from the model that match no category are silently dropped, because links
                // are created only for categories that were found.
                var catIds = model.ProductCategoryModels.Select(pc => pc.Id).ToList();
                if (catIds.Any())
                {
                    var categories = await _categoryRepository.Query()
                        .Where(c => catIds.Contains(c.Id))
                        .ToListAsync();

                    foreach (var category in categories)
                    {
                        productForUpdate.ProductCategories.Add(new Lada.Framework.Data.Domains.Cms.ProductCategory
                        {
                            Category = category,
                            Product = productForUpdate,
                            CreatedTime = currentTime,
                            UpdatedTime = currentTime,
                            CreatedBy = model.UpdatedBy,
                            UpdatedBy = model.UpdatedBy,
                            CreatedByUserName = model.UpdatedByUserName,
                            UpdatedByUserName = model.UpdatedByUserName
                        });
                    }
                }


                // Sets the updated-by audit fields before the save.
                productForUpdate = productForUpdate.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                await _productRepository.UpdateAsync(productForUpdate);

                // Blocks are replaced after the product save and in their own transaction. A block
                // failure here leaves the product fields and links already saved.
                await ReplaceBlocksAsync(productForUpdate.Id, model, currentTime);

                if (productForUpdate.UrlRecord is not null)
                {
                    // Blocks are re-read from the database, not taken from the model, so the
                    // fingerprint is computed over the stored, renumbered rows.
                    var blocks = await _productBlockRepository.Query().Where(b => b.ProductId == productForUpdate.Id).ToListAsync();
                    productForUpdate.UrlRecord.Stamp(_productFingerprint.Compute(productForUpdate, blocks), currentTime);
                    // A second save persists the hash and change time that Stamp set on the URL
                    // record.
                    await _productRepository.UpdateAsync(productForUpdate);
                }

                result.Id = productForUpdate.Id;

            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                // The full exception text, including the stack trace, is returned as the message.
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Inserts the product with a new URL record first, because the tag and category link rows
        /// below are built with product.Id. Blocks and the content fingerprint follow, as in
        /// Update.
        /// </summary>
        private async Task<ProductResult> Create(ProductModel model)
        {
            var result = new ProductResult();

            var currentTime = DateTimeHelper.CurrentTime();
            try
            {
                var product = model.ToEntity().UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                // On create, the route city ids depend only on the submitted values, since there
                // is no stored value to keep.
                product.RouteFromCityId = CmsOptionalLink.ApplyOnCreate(model.RouteFromCityId);
                product.RouteToCityId = CmsOptionalLink.ApplyOnCreate(model.RouteToCityId);

                var metaUrl = (model.Name).NormalizeUrl();

                // Passing 0 as the record id means the slug is generated for a record that does
                // not yet exist.
                var uniqueSeoCode = await _urlRecordService.GenerateUrlRecord(metaUrl, UrlEntityType.Product, 0);

                metaUrl = uniqueSeoCode;

                product.UrlRecord = new UrlRecord()
                {
                    MetaTitle = product.Name.CutWordByLength(_cmsSettings.SeoSetting.MetaTitleLength),
                    MetaDescription = product.ShortDescription.CutWordByLength(_cmsSettings.SeoSetting.MetaDescriptionLength),
                    MetaKeywords = "",
                    Slug = metaUrl,
                    CreatedBy = product.CreatedBy,
                    CreatedByUserName = product.CreatedByUserName,
                    UpdatedBy = product.UpdatedBy,
                    UpdatedByUserName = product.UpdatedByUserName,
                    CreatedTime = product.CreatedTime,
                    UpdatedTime = product.UpdatedTime,
                    EntityName = nameof(Product),
                    EntityDescription = "",
                };

                await _productRepository.InsertAsync(product);

                // Tag names are lowercased and de-duplicated, as in Update, and missing tags are
                // created one by one through the tag service.
                var tagNames = model.Tags.Select(t => t.Name.ToLower()).Distinct().ToList();

                var existTags = await _tagRepository.Query().Where(t => tagNames.Contains(t.Name.ToLower())).ToListAsync();

                var existTagNames = new List<string>();

                var tags = new List<Lada.Framework.Data.Domains.Cms.Tag>();

                var productTags = new List<Lada.Framework.Data.Domains.Cms.ProductTag>();

                foreach (var tagName in tagNames.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var tag = existTags.FirstOrDefault(t => t.Name.ToLower() == tagName);
                    if (tag == null || tag.Id <= 0)
                    {
                        var newTag = await _tagService.CreateAsync(tagName, model.UpdatedBy, model.UpdatedByUserName);
                        tag = newTag;
                    }

                    // Link rows are built by id here, unlike Update, and inserted as one batch
                    // after the loop. The insert is skipped when the model has no tags.
                    productTags.Add(new ProductTag()
                    {
                        TagId = tag.Id,
                        ProductId = product.Id,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        CreatedBy = model.UpdatedBy,
                        UpdatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedByUserName = model.UpdatedByUserName
                    });
                }

                if (productTags.Any())
                {
                    await _productTagRepository.InsertAsync(productTags);
                }

                // An empty id list still runs the query, which returns no categories, and the
                // insert below is then skipped.
                var catIds = model.ProductCategoryModels.Select(pc => pc.Id).ToList();

                var categories = await _categoryRepository.Query()
                    .Where(c => catIds.Contains(c.Id))
                    .ToListAsync();

                var productCategories = new List<Lada.Framework.Data.Domains.Cms.ProductCategory>();

                foreach (var category in categories)
                {
                    productCategories.Add(new Lada.Framework.Data.Domains.Cms.ProductCategory
                    {
                        CategoryId = category.Id,
                        ProductId = product.Id,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        CreatedBy = model.UpdatedBy,
                        UpdatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedByUserName = model.UpdatedByUserName
                    });
                }

                if (productCategories.Any())
                {
                    await _productCategoryRepository.InsertAsync(productCategories);
                }

                // Replaces the (initially empty) block set with the model's blocks, in a
                // transaction that covers only the block rows.
                await ReplaceBlocksAsync(product.Id, model, currentTime);

                if (product.UrlRecord is not null)
                {
                    var blocks = await _productBlockRepository.Query().Where(b => b.ProductId == product.Id).ToListAsync();
                    // Sets the hash and change time directly on the URL record and saves the
                    // product again to persist them.
                    product.UrlRecord.ContentHash = _productFingerprint.Compute(product, blocks);
                    product.UrlRecord.ContentChangedAt = currentTime;
                    await _productRepository.UpdateAsync(product);
                }

                result.Id = product.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.ToString();
                // Id is reset to 0 so callers do not treat a partly inserted product as created.
                result.Id = 0;
            }

            return result;
        }

        /// <summary>
        /// Exposes the block host profile used for products, the same profile ValidateBlocksAsync
        /// uses to build its validation context.
        /// </summary>
        public Soldevel.BackEnd.Infrastructures.DTO.Items.Cms.BlockProfileItem GetBlockProfile()
            => Soldevel.BackEnd.Infrastructures.DTO.Items.Cms.BlockProfileItem.From(
                Lada.Framework.Data.Domains.Cms.BlockHostProfiles.Product);

        /// <summary>
        /// Returns the route-city list for a picker. When a product name is given, it also returns
        /// the origin and destination guessed from that name and the ids of the matching cities.
        /// </summary>
        public async Task<ProductRouteCityOptions> RouteCityOptions(string? name)
        {
            // Only locations accepted by CmsOptionalLink.IsRouteCity are offered.
            // ValidateRouteCitiesAsync uses the same predicate, so every offered city passes
            // validation.
            var provinces = await _locationRepository.Query()
                .Where(CmsOptionalLink.IsRouteCity)
                .OrderBy(l => l.Name)
                .Select(l => new ProductProvinceOption
                {
                    Id = l.Id,
                    Name = l.Name
                })
                .ToListAsync();

            var result = new ProductRouteCityOptions { Provinces = provinces };

            // With a blank name, only the province list is returned and the guessed fields stay
            // unset.
            if (string.IsNullOrWhiteSpace(name))
                return result;

            // The guesser's keys are built from ServiceRouteGuesser.ProvinceNames over the
            // location query. Matches are then resolved against the route-city list loaded above.
            var provinceKeys = ServiceRouteGuesser.BuildProvinceKeys(
                await ServiceRouteGuesser.ProvinceNames(_locationRepository.Query())
                    .ToListAsync());

            var (from, to) = ServiceRouteGuesser.GuessRoute(name, provinceKeys);

            var provinceMatches = provinces
                .Select(p => (p.Id, p.Name))
                .ToList();

            result.GuessedFrom = from;
            result.GuessedTo = to;
            // Each guessed name is matched separately, so origin and destination can each resolve
            // or fail on their own.
            result.SuggestedFromCityId = ServiceRouteGuesser.MatchTwoLevel(from, provinceMatches);
            result.SuggestedToCityId = ServiceRouteGuesser.MatchTwoLevel(to, provinceMatches);

            return result;
        }

        /// <summary>
        /// Kiểm tra tỉnh đi/đến (RouteFromCityId/RouteToCityId): chỉ kiểm tra id cần xác
        /// thực so với giá trị hiện tại. Trả về thông báo lỗi hoặc null nếu hợp lệ.
        /// </summary>
        private async Task<string?> ValidateRouteCitiesAsync(
            ProductModel model,
            int? currentFromCityId,
            int? currentToCityId)
        {
            // Nullable comparisons with a null operand are false, so an absent id passes this
            // check and only explicit negative ids are rejected.
            if (model.RouteFromCityId < 0 || model.RouteToCityId < 0)
                return "Mã tỉnh đi/đến của trang tuyến không hợp lệ.";

            // CmsOptionalLink.NeedsValidation decides, from the submitted and stored ids, which
            // ids must be checked. The code then reads Id.Value, so every id it keeps must be
            // non-null.
            var ids = new[]
            {
                (Id: model.RouteFromCityId, Current: currentFromCityId),
                (Id: model.RouteToCityId, Current: currentToCityId)
            }
            .Where(p => CmsOptionalLink.NeedsValidation(p.Id, p.Current))
            .Select(p => p.Id!.Value)
            .Distinct()
            .ToList();

            // With nothing to check, no query is run and the cities are accepted.
            if (ids.Count == 0)
                return null;

            // Counts how many of the ids are locations that pass IsRouteCity. For example, ids [3,
            // 7] where only 3 qualifies give a count of 1, which is not 2, so the error is
            // returned.
            var matched = await _locationRepository.Query()
                .Where(CmsOptionalLink.IsRouteCity)
                .CountAsync(l => ids.Contains(l.Id));

            return matched == ids.Count
                ? null
                : "Tỉnh đi/đến của trang tuyến phải là tỉnh theo đơn vị hành chính mới (2 cấp).";
        }

        /// <summary>
        /// Xác thực payload mọi khối nội dung của trang; routeId/goodsCategoryId phải tồn tại.
        /// Trả về thông báo lỗi đầu tiên gặp hoặc null nếu hợp lệ.
        /// </summary>
        private async Task<string?> ValidateBlocksAsync(List<ProductBlockModel>? blocks)
        {
            // A null or empty block list is valid. ReplaceBlocksAsync then keeps the old blocks
            // (null) or clears them (empty).
            if (blocks == null || !blocks.Any())
                return null;

            var validationContext = await _blockValidationContextFactory
                .CreateAsync(Lada.Framework.Data.Domains.Cms.BlockHostProfiles.Product);

            // ValidateAll appends each block's route reference with its position to this list. The
            // references are then checked against the database in two batched queries instead of
            // one query per block.
            var routeRefs = new List<(int Index, ProductBlockRouteRef Ref)>();
            var error = ProductBlockPayloadValidator.ValidateAll(blocks, validationContext, routeRefs);
            if (error != null) return error;

            if (routeRefs.Any())
            {
                var routeIds = routeRefs.Select(r => r.Ref.RouteId).Distinct().ToList();
                var existingRouteIds = await _routeRepository.Query()
                    .Where(r => routeIds.Contains(r.Id))
                    .Select(r => r.Id)
                    .ToListAsync();
                // FirstOrDefault on a tuple list returns a default tuple whose Ref is null when
                // nothing is missing, so a non-null Ref marks the first block whose route does not
                // exist.
                var missingRoute = routeRefs.FirstOrDefault(r => !existingRouteIds.Contains(r.Ref.RouteId));
                if (missingRoute.Ref != null)
                    return $"Khối nội dung thứ {missingRoute.Index + 1}: tuyến (routeId={missingRoute.Ref.RouteId}) không tồn tại";

                // Goods categories are checked only after every route exists, so only the first
                // kind of error found is reported.
                var categoryIds = routeRefs.Select(r => r.Ref.GoodsCategoryId).Distinct().ToList();
                var existingCategoryIds = await _categoryRepository.Query()
                    .Where(c => categoryIds.Contains(c.Id))
                    .Select(c => c.Id)
                    .ToListAsync();
                var missingCategory = routeRefs.FirstOrDefault(r => !existingCategoryIds.Contains(r.Ref.GoodsCategoryId));
                if (missingCategory.Ref != null)
                    return $"Khối nội dung thứ {missingCategory.Index + 1}: danh mục hàng (goodsCategoryId={missingCategory.Ref.GoodsCategoryId}) không tồn tại";
            }

            return null;
        }

        /// <summary>
        /// Thay toàn bộ khối nội dung của trang theo thứ tự gửi lên (SortOrder = index).
        /// Không gửi field Blocks (null) → giữ nguyên khối cũ.
        /// </summary>
        private async Task ReplaceBlocksAsync(int productId, ProductModel model, DateTimeOffset currentTime)
        {
            // A null Blocks field leaves the stored blocks unchanged, while an empty list removes
            // them all.
            if (model.Blocks == null) return;

            // The client's SortOrder only sets the sequence, and stored values are renumbered from
            // 0. Submitted orders 10, 5 and 20 are stored as 1, 0 and 2.
            var newBlocks = model.Blocks.OrderBy(b => b.SortOrder).Select((b, index) => new ProductBlock
            {
                ProductId = productId,
                BlockType = b.BlockType,
                Title = string.IsNullOrWhiteSpace(b.Title) ? null : b.Title.Trim(),
                Payload = b.Payload,
                SortOrder = index,
                CreatedTime = currentTime,
                UpdatedTime = currentTime,
                CreatedBy = model.UpdatedBy,
                CreatedByUserName = model.UpdatedByUserName,
                UpdatedBy = model.UpdatedBy,
                UpdatedByUserName = model.UpdatedByUserName
            }).ToList();

            // Thay toàn thể trong MỘT transaction để không xóa dở khối rồi mới insert lỗi.
            using var dbTransaction = _productBlockRepository.BeginTransaction();
            // Existing blocks are read inside the transaction so that the removal and insert apply
            // to the same set.
            var existingBlocks = await _productBlockRepository.QueryAll().Where(b => b.ProductId == productId).ToListAsync();
            if (existingBlocks.Any())
            {
                await _productBlockRepository.RemoveAsync(existingBlocks);
            }
            if (newBlocks.Any())
            {
                await _productBlockRepository.InsertAsync(newBlocks);
            }
            // Commit is reached only if the removal and insert both succeed. If an exception is
            // thrown earlier, the transaction is disposed without being committed.
            dbTransaction.Commit();
        }

        //Update Tags
        private async Task<List<Lada.Framework.Data.Domains.Cms.Tag>> UpdateProductTags(List<ProductTagModel> productTags, int createdBy, string createdByUserName)
        {
            var tags = new List<Lada.Framework.Data.Domains.Cms.Tag>();

            var tagNames = productTags.Select(t => t.Name).ToList();

            var existTags = await _tagRepository.Query()
                .Where(t => tagNames.Contains(t.Name)).ToListAsync();

            var existTagNames = existTags.Select(t => t.Name).ToList();

            // Get not added tag name
            var newTagNames = tagNames.Except(existTagNames).ToList();

            var currentTime = DateTimeHelper.CurrentTime();
            // Insert new Tags (if not added)
            if (newTagNames.Any())
            {
                var newTags = new List<Lada.Framework.Data.Domains.Cms.Tag>();

                foreach (var newtagName in newTagNames)
                {
                    var metaNewTagName = (newtagName).NormalizeUrl();
                    // Each new tag gets a slug generated from its normalised name under the Tag
                    // entity type.
                    var uniqueNewSeoCode = await _urlRecordService.GenerateUrlRecord(metaNewTagName, UrlEntityType.Tag, 0);
                    metaNewTagName = uniqueNewSeoCode;

                    var newTag = new Lada.Framework.Data.Domains.Cms.Tag()
                    {
                        Name = newtagName,
                        Description = "",
                        UrlRecord = new UrlRecord()
                        {
                            MetaTitle = newtagName,
                            MetaDescription = newtagName,
                            MetaKeywords = newtagName + "," + newtagName.Unsigned(),
                            Slug = metaNewTagName,
                            CreatedBy = createdBy,
                            CreatedByUserName = createdByUserName,
                            UpdatedBy = createdBy,
                            UpdatedByUserName = createdByUserName,
                            CreatedTime = currentTime,
                            UpdatedTime = currentTime,
                            EntityName = nameof(Lada.Framework.Data.Domains.Cms.Tag),
                            EntityDescription = "",
                        },
                        CreatedBy = createdBy,
                        CreatedByUserName = createdByUserName,
                        UpdatedBy = createdBy,
                        UpdatedByUserName = createdByUserName,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                    };

                    newTags.Add(newTag);
                }

                // All new tags are inserted in one batch before the re-query, so the returned list
                // includes them with their ids.
                await _tagRepository.InsertAsync(newTags);

                // The re-query is synchronous and returns both existing and newly created tags for
                // the requested names.
                tags = _tagRepository.Query().Where(t => tagNames.Contains(t.Name)).ToList();
            }
            else
            {
                tags = existTags;
            }

            return tags;
        }

        public async Task<BaseResult> DeleteAsync(int productId)
        {
            var result = new BaseResult();

            // A zero or negative id returns the freshly constructed result unchanged, without any
            // lookup.
            if (productId > 0)
            {
                var productForDelete = await _productRepository.Query()
                                               .FirstOrDefaultAsync(c => c.Id == productId);

                if (productForDelete != null && productForDelete.Id > 0)
                {
                    var resultDelete = await _productRepository.DeleteAsync(productForDelete);

                    // A delete count of zero or less is recorded as an error, but the method still
                    // goes on to remove the URL record.
                    if (resultDelete <= 0)
                    {
                        result.Result = Result.Exception;
                        result.Message = "Không thể xóa được";
                    }

                    // The URL record is found by its ProductId and deleted separately. If both
                    // deletes fail, this second message replaces the first.
                    var urlRecord = await _urlRecordRepository.Query().FirstOrDefaultAsync(u => u.ProductId == productId);

                    if (urlRecord != null && urlRecord.Id > 0)
                    {
                        var resultDeleteUrlRecord = await _urlRecordRepository.DeleteAsync(urlRecord);

                        if (resultDeleteUrlRecord <= 0)
                        {
                            result.Result = Result.Exception;
                            result.Message = "Không thể xóa urlrecord";
                        }
                    }
                }
                else
                {
                    // An unknown product id is reported as NotFound.
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy bài viết yêu cầu";
                }
            }
            return result;
        }
    }
}
