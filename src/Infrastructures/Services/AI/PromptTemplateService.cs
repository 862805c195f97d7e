/*
 * Lists, looks up, creates or updates, soft-deletes and toggles the active flag of prompt
 * templates through one repository. Rows are never physically removed: DeleteAsync only sets
 * IsDeleted, and every query here filters out deleted rows, so a soft-deleted template behaves as
 * missing everywhere. Entities leave the service as PromptTemplateItem through ToItem.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.AI;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AI;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.AI
{
    public class PromptTemplateService : IPromptTemplateService
    {
        private readonly IRepository<PromptTemplate> _repository;

        public PromptTemplateService(IRepository<PromptTemplate> repository)
        {
            _repository = repository;
        }

        public async Task<SmartTableResult<PromptTemplateItem>> SearchAsync(SmartTableParam param)
        {
            // Deleted rows are excluded first, so the filters below only narrow the live set.
            var query = _repository.Query().Where(x => !x.IsDeleted);

            if (param.Search?.PredicateObject != null)
            {
                // PredicateObject is read dynamically; Keyword, Category and IsActive are each
                // optional and combine with AND when present.
                dynamic obj = param.Search.PredicateObject;
                if (obj != null && obj.Keyword != null)
                {
                    // The keyword is trimmed, lowercased and matched as a substring of lowercased
                    // Name, Category or Description; for example "  Email " becomes "email" and
                    // matches a Name of "Weekly Email Digest".
                    string keyword = ((string)obj.Keyword).Trim().ToLower();
                    query = query.Where(x => x.Name.ToLower().Contains(keyword) ||
                                             x.Category.ToLower().Contains(keyword) ||
                                             x.Description.ToLower().Contains(keyword));
                }

                if (obj != null && obj.Category != null)
                {
                    // Unlike the keyword, Category is compared for equality without trimming or
                    // lowercasing.
                    string category = (string)obj.Category;
                    query = query.Where(x => x.Category == category);
                }

                if (obj != null && obj.IsActive != null)
                {
                    // The dynamic value is cast to bool, so a non-boolean IsActive fails at
                    // runtime.
                    bool isActive = (bool)obj.IsActive;
                    query = query.Where(x => x.IsActive == isActive);
                }
            }

            // With no sort predicate the result is ordered by Id descending, and this default is
            // written into the caller's param object.
            if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            {
                param.Sort = new Sort
                {
                    Predicate = nameof(PromptTemplate.Id),
                    Reverse = true
                };
            }

            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
            return result;
        }

        public async Task<PromptTemplateItem?> GetByIdAsync(int id)
        {
            var entity = await _repository.Query().Where(x => x.Id == id && !x.IsDeleted).FirstOrDefaultAsync();
            return entity?.ToItem();
        }

        public async Task<PromptTemplateItem?> CreateOrUpdateAsync(PromptTemplateModel model)
        {
            PromptTemplate entity;
            // Only a positive Id selects the update path; an Id of 0 or below always inserts a new
            // template.
            if (model.Id > 0)
            {
                // Update
                entity = await _repository.Query().Where(x => x.Id == model.Id && !x.IsDeleted).FirstOrDefaultAsync();
                // Soft-deleted templates count as missing and cannot be updated back into use.
                if (entity == null) throw new Exception("Prompt template không tồn tại");

                entity.Name = model.Name;
                entity.Category = model.Category;
                entity.Template = model.Template;
                entity.Description = model.Description;
                entity.IsActive = model.IsActive;
                entity.Variables = model.Variables;

                await _repository.UpdateAsync(entity);
            }
            else
            {
                // Insert
                entity = new PromptTemplate
                {
                    Name = model.Name,
                    Category = model.Category,
                    Template = model.Template,
                    Description = model.Description,
                    IsActive = model.IsActive,
                    Variables = model.Variables
                };

                await _repository.InsertAsync(entity);
            }

            return entity.ToItem();
        }

        public async Task<bool> DeleteAsync(int id)
        {
            var entity = await _repository.Query().Where(x => x.Id == id && !x.IsDeleted).FirstOrDefaultAsync();
            // A missing or already deleted template returns false, so deleting the same Id twice
            // yields true and then false.
            if (entity == null) return false;
            entity.IsDeleted = true;
            await _repository.UpdateAsync(entity);
            return true;
        }

        public async Task<bool> ToggleActiveAsync(int id)
        {
            var entity = await _repository.Query().Where(x => x.Id == id && !x.IsDeleted).FirstOrDefaultAsync();
            if (entity == null) return false;
            // The flag is flipped in place, so two calls restore the original state; false means
            // the template is missing or deleted.
            entity.IsActive = !entity.IsActive;
            await _repository.UpdateAsync(entity);
            return true;
        }
    }
}
