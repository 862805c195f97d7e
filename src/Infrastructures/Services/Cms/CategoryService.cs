/*
 * Creates, updates, deletes, looks up and lists content categories through a Category repository,
 * pairing each category with a UrlRecord whose slug is built from the category name.
 * CreateOrUpdate sends the work to the private Create or Update, and both pass the content
 * category code through ChuanHoaMaNhanhNoiDung before saving. Problems come back inside result
 * objects instead of being thrown: a failed check sets Failed with a message, and a caught
 * exception sets Error with the exception text. Search returns a paged SmartTable result and fills
 * in parent names with a second query. GetTree loads one content type and flattens it, through the
 * recursive GetChilds, into an indented depth-first list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Cms;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.DTO.SmartTable;
using System.Linq.Expressions;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Helpers;
using AutoMapper;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Holds only the two injected services; all category data is read and written through the
    /// repository on each call.
    /// </summary>
    public class CategoryService : ICategoryService
    {
        private readonly IRepository<Category> _categoryRepository;
        /// <summary>
        /// Supplies the stored slug for new and renamed categories; the value it returns, not the
        /// normalized name, is what gets saved.
        /// </summary>
        private readonly IUrlRecordService _urlRecordService;

        public CategoryService(IRepository<Category> categoryRepository, IUrlRecordService urlRecordService)
        {
            _categoryRepository = categoryRepository;
            _urlRecordService = urlRecordService;
        }

        /// <summary>
        /// Maps the model to an entity and passes it through UpdateCommonInt with the updater's id
        /// and user name. It then chooses by Id: any positive Id updates an existing row, and 0 or
        /// a negative Id creates a new one.
        /// </summary>
        public async Task<CategoryResult> CreateOrUpdate(CategoryModel model)
        {
            Category entity = model.ToEntity();
            entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            if (entity.Id > 0)
            {
                return await Update(entity);
            }
            else
            {
                return await Create(entity);
            }
        }

        /// <summary>
        /// Sets the new UrlRecord as a navigation property before the insert. The record copies the
        /// category's name, description and audit fields, and its EntityName is fixed to
        /// "Category".
        /// </summary>
        private async Task<CategoryResult> Create(Category category)
        {
            CategoryResult result = new CategoryResult();

            try
            {
                // The slug starts as the normalized name and is then replaced by whatever
                // GenerateUrlRecord returns.
                string slug = StringHelper.NormalizeUrl(category.Name);
                slug = await _urlRecordService.GenerateUrlRecord(slug);

                category.UrlRecord = new UrlRecord()
                {
                    MetaTitle = category.Name,
                    MetaDescription = category.Description,
                    MetaKeywords = "",
                    Slug = slug,
                    CreatedBy = category.CreatedBy,
                    CreatedByUserName = category.CreatedByUserName,
                    UpdatedBy = category.UpdatedBy,
                    UpdatedByUserName = category.UpdatedByUserName,
                    CreatedTime = category.CreatedTime,
                    UpdatedTime = category.UpdatedTime,
                    EntityName = "Category",
                    EntityDescription = ""
                };
                category.ContentCategoryCode = ChuanHoaMaNhanhNoiDung(category.ContentCategoryCode);
                await _categoryRepository.InsertAsync(category);
                result.Id = category.Id;
            }
            catch (Exception ex)
            {
                // On any exception Id is reset to 0, and Message holds the full exception text,
                // including its stack trace.
                result.Result = Result.Error;
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }

        /// <summary>
        /// Loads the stored row together with its UrlRecord and copies only the listed fields onto
        /// it, so values such as the creator fields on the incoming entity are not applied.
        /// </summary>
        private async Task<CategoryResult> Update(Category category)
        {
            CategoryResult result = new CategoryResult() { Result = Result.Success };
            Category? categoryForUpdate = await _categoryRepository.Query()
                .Include(c => c.UrlRecord)
                .FirstOrDefaultAsync(c => c.Id == category.Id);

            // A missing row returns Failed before any slug work is done, and Id is left unset.
            if (categoryForUpdate == null || category.Id <= 0)
            {
                result.Result = Result.Failed;
                result.Message = "Không tìm thấy category yêu cầu!";
                return result;
            }


            try
            {
                // A missing record, or one with Id 0, counts as absent; a positive urlRecordId
                // selects the branch that keeps the existing record.
                int urlRecordId = categoryForUpdate.UrlRecord != null && categoryForUpdate.UrlRecord.Id > 0 ? categoryForUpdate.UrlRecord.Id : 0;
                string slug = StringHelper.NormalizeUrl(category.Name);

                if (urlRecordId > 0)
                {
                    // The existing record's Id is passed along with the name slug. Only Slug is
                    // reassigned, so MetaTitle and MetaDescription keep their earlier values even
                    // when the name or description changes.
                    slug = await _urlRecordService.GenerateUrlRecord(slug, urlRecordId);

                    if (categoryForUpdate.UrlRecord.Slug != slug)
                    {
                        categoryForUpdate.UrlRecord.Slug = slug;
                    }
                }
                else
                {
                    // A category stored without a URL record gets a new one, built the same way as
                    // in Create.
                    slug = await _urlRecordService.GenerateUrlRecord(slug);
                    categoryForUpdate.UrlRecord = new UrlRecord()
                    {
                        MetaTitle = category.Name,
                        MetaDescription = category.Description,
                        MetaKeywords = "",
                        Slug = slug,
                        CreatedBy = category.CreatedBy,
                        CreatedByUserName = category.CreatedByUserName,
                        UpdatedBy = category.UpdatedBy,
                        UpdatedByUserName = category.UpdatedByUserName,
                        CreatedTime = category.CreatedTime,
                        UpdatedTime = category.UpdatedTime,
                        EntityName = "Category",
                        EntityDescription = ""
                    };

                }

                categoryForUpdate.Name = category.Name;
                categoryForUpdate.DisplayOrder = category.DisplayOrder;
                categoryForUpdate.Description = category.Description;
                categoryForUpdate.ParentId = category.ParentId;
                categoryForUpdate.IsFeatured = category.IsFeatured;
                categoryForUpdate.ContentType = category.ContentType;
                categoryForUpdate.Icon = category.Icon;
                // Normalized the same way as on create, so codes are stored trimmed and
                // upper-case, or as null.
                categoryForUpdate.ContentCategoryCode = ChuanHoaMaNhanhNoiDung(category.ContentCategoryCode);

                await _categoryRepository.UpdateAsync(categoryForUpdate);
                result.Id = categoryForUpdate.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Trims the code and upper-cases it with the invariant culture, and turns null, empty or
        /// all-whitespace input into null; for example " ab1 " becomes "AB1" and "  " becomes null.
        /// </summary>
        private static string? ChuanHoaMaNhanhNoiDung(string? ma)
        {
            string m = (ma ?? string.Empty).Trim().ToUpperInvariant();
            return m.Length == 0 ? null : m;
        }

        /// <summary>
        /// Runs three checks in order, each returning Failed with its own message: a non-positive
        /// id, a missing row, and a category that still has children by ParentId. Only after all
        /// three pass does it delete.
        /// </summary>
        public async Task<BaseResult> Delete(int categoryId)
        {
            BaseResult result = new BaseResult();

            if (categoryId <= 0)
            {
                result.Result = Result.Failed;
                result.Message = "Yêu cầu xóa danh mục không hợp lệ";
                return result;
            }

            Category? categoryForUpdate = await _categoryRepository.Query()
                                        .FirstOrDefaultAsync(c => c.Id == categoryId);

            if (categoryForUpdate == null || categoryForUpdate.Id <= 0)
            {
                result.Result = Result.Failed;
                result.Message = "Không tìm thấy danh mục yêu cầu";
                return result;
            }
            // Counts direct children only; a category with any child cannot be removed until that
            // child is deleted first.
            int sl = await _categoryRepository.Query().CountAsync(c => c.ParentId == categoryId);
            if (sl > 0)
            {
                result.Result = Result.Failed;
                result.Message = "Danh mục có chứa danh mục con, vui lòng xóa danh mục con trước";
                return result;
            }

            try
            {
                // UpdateCommonInt is called here without user details, before the delete.
                categoryForUpdate = categoryForUpdate.UpdateCommonInt() ;
                int rowCount = await _categoryRepository.DeleteAsync(categoryForUpdate);

                // An affected-row count of zero is reported as Error even though no exception
                // occurred.
                if (rowCount <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// For a non-positive or unknown id this returns a new, empty CategoryModel instead of
        /// null, so a miss is told apart by the model's contents.
        /// </summary>
        public async Task<CategoryModel> GetById(int categoryId)
        {
            CategoryModel result = new CategoryModel();

            if (categoryId <= 0)
            {
                return result;
            }

            Category? category = await _categoryRepository
                                .Query()
                                .FirstOrDefaultAsync(c => c.Id == categoryId);

            if (category == null || category.Id <= 0)
            {
                return result;
            }

            return category.ToModel();
        }
        /// <summary>
        /// Filters are applied one after another to the same IQueryable, so each supplied filter
        /// narrows the result further; a filter whose value is null is skipped.
        /// </summary>
        public async Task<SmartTableResult<CategoryItem>> Search(SmartTableParam param)
        {
            IQueryable<Category> query = _categoryRepository.Query();

            // Keyword
            if (param.Search.PredicateObject?.Keyword != null)
            {
                string keyword = param.Search.PredicateObject.Keyword;
                keyword = keyword.Trim().ToLower();
                // Both sides are lower-cased, so a keyword of " Tin " matches any name that
                // contains "tin" anywhere, in any case.
                query = query.Where(x => x.Name.ToLower().Contains(keyword));
            }

            // Created time
            if (param.Search.PredicateObject?.CreatedStart != null && param.Search.PredicateObject?.CreatedEnd != null)
            {
                // The date range applies only when both ends are given; DateTimeHelper widens it
                // to the start of the first day and the end of the last day.
                DateTimeOffset dtStart = param.Search.PredicateObject.CreatedStart;
                DateTimeOffset dtEnd = param.Search.PredicateObject.CreatedEnd;
                var startParam = DateTimeHelper.StartOfDay(dtStart);
                var endParam = DateTimeHelper.EndOfDay(dtEnd);
                query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
            }

            //ParentId

            if (param.Search.PredicateObject?.ParentId != null)
            {
                var parentId = (int)param.Search.PredicateObject.ParentId;
                query = query.Where(x => x.ParentId == parentId);
            }     

            //Loại dịch vụ

            if (param.Search.PredicateObject?.ContentType != null)
            {
                var contentType = (ContentType)param.Search.PredicateObject.ContentType;
                query = query.Where(x => x.ContentType == contentType);
            }

            // The caller's sort is overwritten, so pages always come ordered by Id descending.
            param.Sort = new Sort { Predicate = "Id", Reverse = true };
            
            // Includes UrlRecord, then pages the query and projects each row with ToItem.
            SmartTableResult<CategoryItem> result = await query.Include(c => c.UrlRecord).ToSmartTableResultAsync(param, x => x.ToItem());
            // Đổ tên cha lên list
            if (result.Items.Count() > 0)
            {
                // Parent names are filled in after paging: the page's ParentIds are collected and
                // their categories loaded in one extra query, not one query per item.
                List<int> parentIds = result.Items.Select(i => i.ParentId).ToList();

                if (parentIds.Count > 0)
                {
                    List<Category> listCategory = _categoryRepository.Query().Where(m => parentIds.Contains(m.Id)).ToList();
                    foreach (var item in result.Items)
                    {
                        // Items with a ParentId of 0 or less get an empty ParentName.
                        if (item.ParentId > 0)
                        {
                            var cate = listCategory.FirstOrDefault(p => p.Id == item.ParentId);
                            item.ParentName = cate.Name;
                        }
                        else
                        {
                            item.ParentName = "";
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Loads the categories of one content type (SanPham when none is given), optionally
        /// narrowed by a trimmed name keyword. It returns them as a flat list in display order,
        /// with each root followed by its descendants.
        /// </summary>
        public async Task<List<CategoryTreeItem>> GetTree(string keyword, ContentType contentType = ContentType.SanPham)
        {
            List<CategoryTreeItem> result = new List<CategoryTreeItem>();
            List<Category> listCategory = new List<Category>();
            var query = _categoryRepository.Query().Where(c => c.ContentType == contentType);


            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Trim();
                // Unlike Search, the keyword is not lower-cased here before matching.
                listCategory = await query.Where(t => t.Name.Contains(keyword)).ToListAsync();
            }
            else
            {
                listCategory = await query.ToListAsync();
            }

            // Categories with ParentId 0 become roots; with a keyword, so does a matching child
            // whose parent did not match, and a matching root shows only its matching descendants.
            var rs = listCategory.Where(c => c.ParentId == 0
                                             || (!string.IsNullOrEmpty(keyword) && !listCategory.Any(p => p.Id == c.ParentId)))
                                .OrderBy(c => c.DisplayOrder)
                                .ToList();

            foreach (Category category in rs)
            {
                // Roots start at level 0, so their names get no prefix.
                result.AddRange(GetChilds(category, listCategory,level:0));
            }


            return result;

        }

        /// <summary>
        /// Produces a pre-order walk: the category itself comes first, then each child's subtree in
        /// DisplayOrder. For a root A with children B (order 1) and C (order 2), where B has a
        /// child D, the result is A, |---B, |---|---D, |---C. Only categories present in the passed
        /// list are visited.
        /// </summary>
        private List<CategoryTreeItem> GetChilds(Category category, List<Category> categorys, int level)
        {

            List<CategoryTreeItem> result = new List<CategoryTreeItem>();
            CategoryTreeItem item = new CategoryTreeItem() { Id = category.Id, Name = category.Name };

            if (level > 0)
            {
                string nameTemp = "";
                // Name gets one "|---" per level, so level 2 gives "|---|---Name"; RawName keeps
                // the unprefixed name in both branches.
                for (int i = 0; i < level; i++)
                {
                    nameTemp += "|---";
                }
                item.RawName = item.Name;
                item.Name = nameTemp + item.Name;
            }
            else
            {
                item.RawName = item.Name;
            }

            result.Add(item);

            var childs = categorys.Where(c => c.ParentId == category.Id)
                           .OrderBy(m => m.DisplayOrder);

            if (childs.Any())
            {
                // Incremented once before the loop, so every sibling is built at the same depth.
                level++;
                foreach (Category child in childs)
                {
                    result.AddRange(GetChilds(child, categorys, level));
                }
            }


            return result;
        }


    }
}
