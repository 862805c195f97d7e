/*
 * Manages named lists of current wards: it reads the lists with their live ward counts, lists
 * provinces and their wards for picking, and saves or soft-deletes lists. Locations sit in one
 * entity set. ProvinceQuery and WardQuery decide which rows count as provinces and as current
 * wards, and ToWardItems joins each ward to its parent row to get the province name. A save first
 * checks the requested ids against WardQuery. It then reconciles the link rows by flagging and
 * reviving them instead of removing them, and commits in one SaveChangesAsync call, with audit
 * fields set through Stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Categories;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public class MapWardListService : IMapWardListService
    {
        private readonly LadaDbContext _dbContext;

        public MapWardListService(LadaDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Ties on Name are broken by Id, so lists with equal names keep a stable order between
        /// calls. WardCount is computed inside the same query through the Wards navigation rather
        /// than by loading the wards.
        /// </summary>
        public async Task<List<MapWardListItem>> GetLists()
        {
            return await _dbContext.Set<MapWardList>()
                .Where(l => !l.IsDeleted)
                .OrderBy(l => l.Name)
                .ThenBy(l => l.Id)
                .Select(l => new MapWardListItem
                {
                    Id = l.Id,
                    Name = l.Name,
                    Description = l.Description,
                    // Chỉ đếm phường/xã chưa bị xoá.
                    WardCount = l.Wards.Count(w => !w.IsDeleted),
                    UpdatedTime = l.UpdatedTime,
                    UpdatedByUserName = l.UpdatedByUserName
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns null for an id that does not exist or is flagged deleted.
        /// </summary>
        public async Task<MapWardListModel> GetById(int id)
        {
            var list = await _dbContext.Set<MapWardList>().FirstOrDefaultAsync(l => l.Id == id && !l.IsDeleted);
            if (list == null) return null;

            // locationIds is left as an unexecuted query, so the Contains below becomes a
            // subquery. Stored links whose location no longer passes WardQuery are silently
            // dropped. LocationIds is built from the joined wards, not from the links, so the two
            // returned collections always agree.
            var locationIds = _dbContext.Set<MapWardListWard>()
                .Where(w => w.MapWardListId == id && !w.IsDeleted)
                .Select(w => w.LocationId);

            // Chỉ trả phường/xã hiện hành, không trả phường/xã/TT cũ nữa.
            var wards = await ToWardItems(WardQuery().Where(l => locationIds.Contains(l.Id)))
                .OrderBy(w => w.ProvinceName)
                .ThenBy(w => w.Name)
                .ToListAsync();

            return new MapWardListModel
            {
                Id = list.Id,
                Name = list.Name,
                Description = list.Description,
                LocationIds = wards.Select(w => w.LocationId).ToList(),
                Wards = wards
            };
        }

        public async Task<List<MapProvinceItem>> GetProvinces()
        {
            var wards = WardQuery();
            // The ward query is used inside the projection, so each province's count comes back in
            // the same round trip.
            var raw = await ProvinceQuery()
                .OrderBy(p => p.Name)
                .Select(p => new
                {
                    p.Id,
                    p.Code,
                    p.Prefix,
                    p.Name,
                    WardCount = wards.Count(w => w.ParentId == p.Id)
                })
                .ToListAsync();

            // The display name is built after ToListAsync, in memory. For example, Prefix " Tỉnh "
            // and Name "A" give "Tỉnh A", while a blank or whitespace prefix leaves just "A".
            return raw.Select(p => new MapProvinceItem
            {
                ProvinceId = p.Id,
                Code = p.Code,
                Name = string.IsNullOrWhiteSpace(p.Prefix) ? p.Name : p.Prefix.Trim() + " " + p.Name,
                WardCount = p.WardCount
            }).ToList();
        }

        public async Task<List<MapWardItem>> GetWards(int provinceId)
        {
            // Returning null for an unknown province lets callers tell it apart from a real
            // province with no wards, which yields an empty list.
            var provinceExists = await ProvinceQuery().AnyAsync(p => p.Id == provinceId);
            if (!provinceExists) return null;

            return await ToWardItems(WardQuery().Where(l => l.ParentId == provinceId))
                .OrderBy(w => w.Name)
                .ToListAsync();
        }

        public async Task<BaseResultWithKey<int>> CreateOrUpdate(MapWardListModel model, int userId, string userName)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.Name))
                return new BaseResultWithKey<int>
                {
                    Result = Result.Warning,
                    Message = "Chưa nhập tên danh sách"
                };

            var name = model.Name.Trim();
            // The length is checked after trimming, so 258 characters with one leading and one
            // trailing space pass as 256.
            if (name.Length > 256)
                return new BaseResultWithKey<int>
                {
                    Result = Result.Warning,
                    Message = "Tên danh sách dài quá 256 ký tự"
                };

            MapWardList list;
            // A positive Id edits an existing list that is not deleted. Zero or a negative Id
            // always creates a new one.
            if (model.Id > 0)
            {
                list = await _dbContext.Set<MapWardList>().FirstOrDefaultAsync(l => l.Id == model.Id && !l.IsDeleted);
                if (list == null)
                    return new BaseResultWithKey<int>
                    {
                        Result = Result.Warning,
                        Message = "Danh sách không tồn tại hoặc đã bị xoá"
                    };
            }
            else
            {
                list = new MapWardList();
                Stamp(list, userId, userName, true);
                _dbContext.Add(list);
            }

            list.Name = name;
            // A null description is stored as an empty string.
            list.Description = (model.Description ?? string.Empty).Trim();
            Stamp(list, userId, userName, false);

            // Chỉ chấp nhận phường/xã thực sự (loại trừ phường/xã/TT cũ đã sáp nhập).
            var requested = (model.LocationIds ?? new List<int>()).Distinct().ToList();
            // Duplicates and ids that are not current wards are dropped. For example, [5, 5, 7, 9]
            // becomes [5, 7, 9]. If 9 fails WardQuery, wanted is {5, 7} and skipped is 1, and the
            // count goes into the success message.
            var validIds = await WardQuery().Where(l => requested.Contains(l.Id)).Select(l => l.Id).ToListAsync();
            var wanted = validIds.ToHashSet();
            var skipped = requested.Count - wanted.Count;

            // Đồng bộ các dòng liên kết: cũ bị bỏ -> xoá mềm, cũ quay lại/mới -> bật lên.
            var existing = list.Id > 0
                ? await _dbContext.Set<MapWardListWard>().Where(w => w.MapWardListId == list.Id).ToListAsync()
                : new List<MapWardListWard>();

            // existing includes flagged rows, so an earlier link is revived instead of duplicated.
            // Remove consumes each matched id, which leaves only new ids in wanted. Example: links
            // 5 (deleted) and 8 (active) with wanted {5, 7} revive 5, flag 8 and leave 7 for
            // insertion.
            foreach (var ward in existing)
            {
                if (wanted.Remove(ward.LocationId))
                {
                    if (ward.IsDeleted)
                    {
                        ward.IsDeleted = false;
                        Stamp(ward, userId, userName, false);
                    }
                }
                else if (!ward.IsDeleted)
                {
                    ward.IsDeleted = true;
                    Stamp(ward, userId, userName, false);
                }
            }

            foreach (var locationId in wanted)
            {
                // The link points at the list through the navigation, so a new list's generated
                // key is filled in when the changes are saved.
                var ward = new MapWardListWard
                {
                    LocationId = locationId,
                    MapWardList = list
                };
                Stamp(ward, userId, userName, true);
                _dbContext.Add(ward);
            }

            // The list, the flag changes and the new links are all written by this single call.
            await _dbContext.SaveChangesAsync();

            return new BaseResultWithKey<int>
            {
                Id = list.Id,
                Message = skipped > 0 ? $"Đã lưu danh sách. Bỏ qua {skipped} địa bàn không phải phường/xã sau sáp nhập." : "Đã lưu danh sách"
            };
        }

        /// <summary>
        /// Only the list row is flagged; its link rows are left as they are. The IsDeleted filters
        /// in GetLists and GetById then hide the list.
        /// </summary>
        public async Task<BaseResult> Delete(int id, int userId, string userName)
        {
            var list = await _dbContext.Set<MapWardList>().FirstOrDefaultAsync(l => l.Id == id && !l.IsDeleted);
            if (list == null)
                return new BaseResult { Result = Result.Warning, Message = "Danh sách không tồn tại hoặc đã bị xoá" };

            list.IsDeleted = true;
            Stamp(list, userId, userName, false);
            await _dbContext.SaveChangesAsync();

            return new BaseResult { Message = "Đã xoá danh sách" };
        }

        private IQueryable<Location> ProvinceQuery()
        {
            return _dbContext.Set<Location>()
                .Where(l => !l.IsDeleted && l.Level == 1 && (int)l.LevelType == 2);
        }

        // Phường/xã/thị trấn hiện hành: Level=3 (xã phường) và LevelType=2.
        // Level=2 (quận huyện) và LevelType != 2 (phường xã cũ) đều bị loại trừ.
        private IQueryable<Location> WardQuery()
        {
            return _dbContext.Set<Location>()
                .Where(l => !l.IsDeleted && l.Level == 3 && (int)l.LevelType == 2);
        }

        /// <summary>
        /// This is an inner join on ParentId, so a ward with no matching parent row is dropped. The
        /// parent side is not filtered on IsDeleted, so a ward under a flagged parent still
        /// appears.
        /// </summary>
        private IQueryable<MapWardItem> ToWardItems(IQueryable<Location> wards)
        {
            return wards.Join(
                _dbContext.Set<Location>(),
                w => w.ParentId,
                p => p.Id,
                (w, p) => new MapWardItem
                {
                    LocationId = w.Id,
                    Code = w.Code,
                    Prefix = w.Prefix,
                    Name = w.Name,
                    ProvinceId = p.Id,
                    ProvinceName = p.Name
                });
        }

        /// <summary>
        /// Created fields are written only when isNew is true, and update fields on every call. A
        /// null userName is stored as an empty string. A new entity gets slightly different created
        /// and updated times because DateTimeOffset.Now is read twice.
        /// </summary>
        private static void Stamp(BaseEntity entity, int userId, string userName, bool isNew)
        {
            if (isNew)
            {
                entity.CreatedTime = DateTimeOffset.Now;
                entity.CreatedBy = userId;
                entity.CreatedByUserName = userName ?? string.Empty;
            }
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName ?? string.Empty;
        }
    }
}
