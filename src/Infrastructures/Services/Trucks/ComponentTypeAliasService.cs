/*
 * Keeps alternative names (aliases) for truck component types, each stored with a normalized key
 * that acts as its identity across all types. GetAll joins aliases to their types for listing.
 * Create cleans and validates the text, then looks the normalized key up: it reuses a match on the
 * same type, moves a match whose owning type is inactive or gone, refuses a match held by another
 * active type, and otherwise inserts a new row. Delete sets a flag instead of removing the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public class ComponentTypeAliasService : IComponentTypeAliasService
    {
        /// <summary>
        /// The limit applies to the cleaned display text, which is rejected when too long, and to
        /// the normalized key, which is cut to fit instead.
        /// </summary>
        public const int MaxAliasLength = 200;

        private readonly IRepository<TruckComponentTypeAlias> _aliasRepository;
        private readonly IRepository<TruckComponentType> _componentTypeRepository;

        public ComponentTypeAliasService(
            IRepository<TruckComponentTypeAlias> aliasRepository,
            IRepository<TruckComponentType> componentTypeRepository
        )
        {
            _aliasRepository = aliasRepository;
            _componentTypeRepository = componentTypeRepository;
        }

        public async Task<List<TruckComponentTypeAliasItem>> GetAll(int? componentTypeId)
        {
            // Inner join, so an alias whose type row is absent is left out of the list.
            var query =
                from alias in _aliasRepository.Query()
                join type in _componentTypeRepository.Query()
                    on alias.ComponentTypeId equals type.Id
                select new { alias, type };

            // A null, zero or negative id applies no filter and lists aliases of every type.
            if (componentTypeId.HasValue && componentTypeId.Value > 0)
                query = query.Where(x => x.alias.ComponentTypeId == componentTypeId.Value);

            // Sorted by the type's SortOrder, then alphabetically by alias; Source is sent as its
            // enum's integer value.
            return await query
                .OrderBy(x => x.type.SortOrder)
                .ThenBy(x => x.alias.Alias)
                .Select(x => new TruckComponentTypeAliasItem
                {
                    Id = x.alias.Id,
                    ComponentTypeId = x.type.Id,
                    ComponentTypeCode = x.type.Code,
                    ComponentTypeName = x.type.Name,
                    Alias = x.alias.Alias,
                    Source = (int)x.alias.Source,
                    CreatedByUserName = x.alias.CreatedByUserName,
                    CreatedTime = x.alias.CreatedTime
                })
                .ToListAsync();
        }

        public async Task<BaseResultWithKey<int>> Create(
            TruckComponentTypeAliasModel model,
            int userId,
            string userName
        )
        {
            // A null separator array splits on any whitespace, and rejoining the non-empty pieces
            // trims the ends and collapses inner runs: "  rear   brake " becomes "rear brake". A
            // null model or alias becomes empty and fails below, before model.ComponentTypeId is
            // read.
            var alias = string.Join(
                ' ',
                (model?.Alias ?? string.Empty).Split(
                    (char[])null!,
                    StringSplitOptions.RemoveEmptyEntries
                )
            );
            if (alias.Length == 0)
                return Failed("Chưa nhập tên gọi khác.");
            if (alias.Length > MaxAliasLength)
                return Failed($"Tên gọi khác dài quá {MaxAliasLength} ký tự.");
            // The normalized form is the lookup key. Text that normalizes to nothing is rejected.
            var normalized = MaintenanceLineMatcher.Normalize(alias);
            if (normalized.Length == 0)
                return Failed("Tên gọi khác phải có chữ hoặc số.");
            // After truncation, two long aliases that share their first 200 normalized characters
            // map to the same key.
            if (normalized.Length > MaxAliasLength)
                normalized = normalized.Substring(0, MaxAliasLength);

            // The target type must exist and be active.
            var type = await _componentTypeRepository
                .Query()
                .FirstOrDefaultAsync(x => x.Id == model.ComponentTypeId && x.IsActive);
            if (type == null)
                return Failed("Không tìm thấy loại bộ phận đang dùng.");

            // The key is searched across all types, so one normalized name can belong to only one
            // type.
            var existing = await _aliasRepository
                .Query()
                .FirstOrDefaultAsync(a => a.NormalizedAlias == normalized);
            var now = DateTimeHelper.CurrentTime();
            if (existing != null)
            {
                // Same type: success with the existing id, and the stored display text is left
                // unchanged.
                if (existing.ComponentTypeId == type.Id)
                {
                    return new BaseResultWithKey<int>
                    {
                        Result = Result.Successed,
                        Id = existing.Id,
                        Message = "Tên này đã được ghi nhớ."
                    };
                }

                // The owner's name is looked up only among active types. A null result means the
                // owner is inactive or missing, and the alias is then reassigned below.
                var owner = await _componentTypeRepository
                    .Query()
                    .Where(x => x.Id == existing.ComponentTypeId && x.IsActive)
                    .Select(x => x.Name)
                    .FirstOrDefaultAsync();
                if (owner != null)
                    return Failed($"Tên \"{alias}\" đang được ghi nhớ cho \"{owner}\" — gỡ ở đó trước nếu muốn đổi.");

                // NormalizedAlias already equals the new key, so only the type, display text,
                // source and audit fields change.
                existing.ComponentTypeId = type.Id;
                existing.Alias = alias;
                existing.Source = ComponentTypeAliasSource.Manual;
                existing.UpdatedTime = now;
                existing.UpdatedBy = userId;
                existing.UpdatedByUserName = userName ?? string.Empty;
                await _aliasRepository.UpdateAsync(existing);
                return new BaseResultWithKey<int>
                {
                    Result = Result.Successed,
                    Id = existing.Id
                };
            }

            var entity = new TruckComponentTypeAlias
            {
                ComponentTypeId = type.Id,
                Alias = alias,
                NormalizedAlias = normalized,
                Source = ComponentTypeAliasSource.Manual,
                CreatedTime = now,
                UpdatedTime = now,
                CreatedBy = userId,
                CreatedByUserName = userName ?? string.Empty,
                UpdatedBy = userId,
                UpdatedByUserName = userName ?? string.Empty
            };
            // The returned Id is read from the entity after InsertAsync, so it depends on the
            // insert filling in the generated key.
            await _aliasRepository.InsertAsync(entity);
            return new BaseResultWithKey<int>
            {
                Result = Result.Successed,
                Id = entity.Id
            };
        }

        /// <summary>
        /// Soft delete: the row stays, with IsDeleted set and the updater recorded. An unknown id
        /// fails.
        /// </summary>
        public async Task<BaseResult> Delete(int id, int userId, string userName)
        {
            var entity = await _aliasRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (entity == null)
                return new BaseResult
                {
                    Result = Result.Failed,
                    Message = "Không tìm thấy tên gọi khác."
                };
            entity.IsDeleted = true;
            entity.UpdatedTime = DateTimeHelper.CurrentTime();
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName ?? string.Empty;
            await _aliasRepository.UpdateAsync(entity);
            return new BaseResult { Result = Result.Successed };
        }

        /// <summary>
        /// Id is left at its default of 0 on failure.
        /// </summary>
        private static BaseResultWithKey<int> Failed(string message)
        {
            return new BaseResultWithKey<int>
            {
                Result = Result.Failed,
                Message = message
            };
        }
    }
}
