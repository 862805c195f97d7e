/*
 * Garage records are searched, listed, fetched, created, updated and deleted through the garage
 * repository, and reads map entities to GarageItem with ToItem. Writes return a BaseResult that
 * starts as Success and switches to Fail when a rule is broken or to Error when an exception is
 * caught, always with a user-facing message. Deletion also queries maintenance records, so a
 * garage that any maintenance record uses is kept.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public class GarageService : IGarageService
    {
        private readonly IRepository<Garage> _garageRepository;
        private readonly IRepository<TruckMaintenance> _truckMaintenanceRepository;

        public GarageService(
            IRepository<Garage> garageRepository,
            IRepository<TruckMaintenance> truckMaintenanceRepository)
        {
            _garageRepository = garageRepository;
            _truckMaintenanceRepository = truckMaintenanceRepository;
        }

        /// <summary>
        /// Filters come from the optional dynamic predicate object, then ToSmartTableResultAsync
        /// applies the table parameters and maps the rows. A null param or predicate leaves the
        /// query unfiltered.
        /// </summary>
        public async Task<SmartTableResult<GarageItem>> Search(SmartTableParam param)
        {
            var query = _garageRepository.Query();

            if (param?.Search?.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    // The keyword is converted to text and trimmed, so "  abc " matches rows whose
                    // name, address, phone or contact person contains "abc". A blank keyword adds
                    // no filter.
                    string keyword = ((string)search.Keyword.ToString()).Trim();

                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        query = query.Where(x =>
                            x.Name.Contains(keyword) ||
                            x.Address.Contains(keyword) ||
                            x.Phone.Contains(keyword) ||
                            x.ContactPerson.Contains(keyword)
                        );
                    }
                }

                // IsActive may arrive as a bool or as text. It is turned into text and parsed, so
                // "true" keeps only active rows, while text that bool.TryParse rejects adds no
                // filter.
                if (search.IsActive != null)
                {
                    string isActiveText = search.IsActive.ToString();

                    if (bool.TryParse(isActiveText, out bool isActive))
                    {
                        query = query.Where(x => x.IsActive == isActive);
                    }
                }
            }

            return await query.ToSmartTableResultAsync(
                param,
                x => x.ToItem()
            );
        }

        /// <summary>
        /// Returns active garages unless false is passed. Results are ordered by name.
        /// </summary>
        public async Task<List<GarageItem>> GetAll(bool onlyActive = true)
        {
            var query = _garageRepository.Query();

            if (onlyActive)
            {
                query = query.Where(x => x.IsActive);
            }

            var items = await query
                .OrderBy(x => x.Name)
                .ToListAsync();

            return items.ToItem();
        }

        public async Task<GarageItem?> GetById(int id)
        {
            var entity = await _garageRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id);

            // A missing id gives null, not a failed result.
            return entity?.ToItem();
        }

        public async Task<BaseResult> CreateOrUpdate(GarageModel param)
        {
            BaseResult result = new BaseResult
            {
                Result = Result.Success
            };

            // This check runs before the try block, so a null model or blank name returns Fail
            // without reaching the repository.
            if (param == null || string.IsNullOrWhiteSpace(param.Name))
            {
                result.Result = Result.Fail;
                result.Message = "Tên garage không được để trống";
                return result;
            }

            // Trimming here means both the update and insert paths store the trimmed name.
            param.Name = param.Name.Trim();

            try
            {
                // Any positive Id edits an existing row. Zero or a negative Id creates a new
                // garage.
                if (param.Id > 0)
                {
                    Garage? entity = await _garageRepository.Query()
                        .FirstOrDefaultAsync(x => x.Id == param.Id);

                    if (entity == null)
                    {
                        result.Result = Result.Fail;
                        result.Message = "Không tìm thấy garage cần sửa";
                        return result;
                    }

                    // Fields are copied onto the loaded entity one by one, so a model property not
                    // listed here stays unchanged on edit.
                    entity.Name = param.Name;
                    entity.Address = param.Address;
                    entity.Phone = param.Phone;
                    entity.ContactPerson = param.ContactPerson;
                    entity.Note = param.Note;
                    entity.IsActive = param.IsActive;
                    entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

                    await _garageRepository.UpdateAsync(entity);
                    result.Message = "Cập nhật garage thành công";
                }
                else
                {
                    Garage entity = param.ToEntity();
                    entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

                    await _garageRepository.InsertAsync(entity);
                    result.Message = "Thêm garage thành công";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup or the write become an Error result that carries the
                // exception message instead of being thrown.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        public async Task<BaseResult> Delete(int id, int userId, string userName)
        {
            BaseResult result = new BaseResult
            {
                Result = Result.Success
            };

            // The lookup and the usage check run outside the try block, so their exceptions reach
            // the caller.
            Garage? entity = await _garageRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id);

            if (entity == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy garage cần xoá";
                return result;
            }

            // A garage used by any maintenance record is refused with Fail, so maintenance history
            // keeps pointing at it. The message suggests deactivating it instead.
            bool isUsed = await _truckMaintenanceRepository.Query()
                .AnyAsync(x => x.GarageId == id);

            if (isUsed)
            {
                result.Result = Result.Fail;
                result.Message = "Garage đang được dùng trong lịch sử bảo dưỡng, không xoá được. Hãy chuyển sang trạng thái ngừng sử dụng.";
                return result;
            }

            try
            {
                // The deleting user's id and name are applied before DeleteAsync.
                entity.UpdateCommonInt(userId, userName);
                await _garageRepository.DeleteAsync(entity);
                result.Message = "Xoá garage thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
