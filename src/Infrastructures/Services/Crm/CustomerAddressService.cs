/*
 * Manages customer delivery addresses stored through a generic repository: paged search, keyword
 * suggestions, create or update, lookup by id, soft delete, and separate edits of contact fields
 * or coordinates. Search and GetById pass stored location ids to the location service to build a
 * readable full address. CreateOrUpdate routes to private Update or Create based on the incoming
 * id. Writes report their outcome through result objects rather than exceptions, turning caught
 * exceptions into an error result or a false return.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public class CustomerAddressService: ICustomerAddressService
    {
        /// <summary>
        /// Source of all address reads and writes; every method queries it fresh and saves through
        /// UpdateAsync or InsertAsync.
        /// </summary>
        private readonly IRepository<CustomerAddress> _customerAddressRepository;
        private readonly IRepository<Location> _locationRepository;
        /// <summary>
        /// Turns ward, district or city ids into a full address string; the second argument is 3
        /// with ward ids, 2 with district ids and 1 with city ids.
        /// </summary>
        private readonly ILocationService _locationService;
        public CustomerAddressService(IRepository<CustomerAddress> customerAddressRepository,
            IRepository<Location> locationRepository,
            ILocationService locationService
            )
        {
            _customerAddressRepository = customerAddressRepository;
            _locationRepository = locationRepository;
            _locationService = locationService;
        }

        /// <summary>
        /// Mutates the caller's param: the page size is capped and the sort is replaced before
        /// paging, so the caller sees the changed values afterwards.
        /// </summary>
        public async Task<SmartTableResult<CustomerAddressItem>> Search(SmartTableParam param)
        {
            var query = _customerAddressRepository.Query();

            // Giới hạn trả về tối đa 100 bản ghi
            var maxPageSize = 100; 
            // For example, a requested PageSize of 500 becomes 100, while 20 is left as is.
            if (param.Pagination.PageSize > maxPageSize)
            {
                param.Pagination.PageSize = maxPageSize;
            }

            if (param.Search.PredicateObject != null)
            {
                // The predicate is read dynamically, so a property holding a value that cannot be
                // cast to int or AddressType throws at runtime rather than being ignored.
                dynamic searchPredicate = param.Search.PredicateObject;

                // Check CustomerId
                if (searchPredicate.CustomerId != null)
                {
                    var customerId = (int)searchPredicate.CustomerId;
                    query = query.Where(x => x.CustomerId == customerId);
                }

                // Check keyword: contactName, contactPhoneNumber, Address
                if (searchPredicate.Keyword != null)
                {
                    string keyword = searchPredicate.Keyword;
                    // A whitespace-only keyword trims to empty and adds no filter.
                    keyword = keyword.Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x => x.ContactName.ToLower().Contains(keyword)
                            || x.ContactPhoneNumber.ToLower().Contains(keyword)
                            || x.Address.ToLower().Contains(keyword)
                        );
                    }
                }

                // Check AddressType
                if (searchPredicate.AddressType != null)
                {
                    var addressType = (AddressType)searchPredicate.AddressType;
                    query = query.Where(x => x.AddressType == addressType);
                }
            }

            // Any sort sent by the client is discarded; results are always newest Id first.
            param.Sort = new Sort()
            {
                Predicate = "Id", Reverse = true
            };
            var gridData = await query.ToSmartTableResultAsync(param, (x) => x.ToItem());

            if (gridData.Items.Any())
            {
                // Holds the distinct ward ids of the current page only, so the location service is
                // called once per page rather than once per row.
                List<int> cityIdList = gridData.Items.Where(a => a.WardId > 0).Select(a => a.WardId).Distinct().ToList();
                
                var fullAddressList = await _locationService.GetFullAddress(cityIdList, 3);

                foreach (var item in gridData.Items)
                {
                    if (item.WardId > 0)
                    {
                        // Rows whose ward is missing from the returned list keep the FullAddress
                        // produced by ToItem.
                        var itemAddress = fullAddressList.FirstOrDefault(f => f.Id == item.WardId);
                        if (itemAddress != null && itemAddress.Id > 0)
                        {
                            // For example, Address "12 Main St" with a ward full address "W, D, C"
                            // gives "12 Main St, W, D, C".
                            item.FullAddress = item.Address + ", " + itemAddress.FullAddress;
                        }
                    }
                }   
            }
            
            return gridData;
        }

        /// <summary>
        /// Returns at most 25 addresses of one customer and address type, newest CreatedTime first,
        /// optionally narrowed by keyword.
        /// </summary>
        public async Task<List<CustomerAddressItem>> Suggest(string keyword, int customerId, AddressType addressType)
        {
            List<CustomerAddressItem> list = new List<CustomerAddressItem>();

            int take = 25;
            
            var query = _customerAddressRepository.Query()
                .Where(c => c.CustomerId == customerId && c.AddressType == addressType);
            
            // A null keyword becomes an empty string, so the keyword filter is skipped and only
            // the customer and type filters apply.
            keyword = !string.IsNullOrEmpty(keyword) ? keyword.Trim().ToLower() : "";
            if (!string.IsNullOrEmpty(keyword))
            {
                // The keyword is lowercased but the columns are compared as stored, and null or
                // empty columns are excluded before Contains is applied.
                query = query.Where(c => 
                    (!string.IsNullOrEmpty(c.ContactPhoneNumber) && c.ContactPhoneNumber.Contains(keyword))
                    || (!string.IsNullOrEmpty(c.ContactName) && c.ContactName.Contains(keyword))
                    || (!string.IsNullOrEmpty(c.Address) && c.Address.Contains(keyword))
                );
            }
            
            list = query.OrderByDescending(c => c.CreatedTime)
                .Take(take)
                .Select(c => c.ToItem())
                .ToList();

            return list;
        }
        
        public async Task<CustomerAddressResult> CreateOrUpdate(CustomerAddressModel model)
        {
            var item = model.ToEntity();
            
            // Cập nhật thông tin cập nhật
            item = item.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            // An id above zero is treated as an edit of an existing row; zero or negative means a
            // new row.
            if (item.Id > 0)
            {
                return await Update(item);
            }

            return await Create(item);
        }
        
        /// <summary>
        /// Copies only contact, address, location and note fields onto the tracked entity, so other
        /// stored fields are left untouched.
        /// </summary>
        private async Task<CustomerAddressResult> Update(CustomerAddress customerAddress)
        {
            var result = new CustomerAddressResult
            {
                Result = Result.Success
            };

            var customerAddressForUpdate = await _customerAddressRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == customerAddress.Id);

            // Not finding the row yields a Warning with no Id set, rather than an exception.
            if (customerAddressForUpdate == null || customerAddress.Id <= 0)
            {
                result.Result = Result.Warning;
                result.Message = "Không tìm thấy khách hàng yêu cầu!";
                return result;
            }

            try
            {
                customerAddressForUpdate.ContactName = customerAddress.ContactName;
                customerAddressForUpdate.ContactPhoneNumber = customerAddress.ContactPhoneNumber;
                customerAddressForUpdate.Address = customerAddress.Address;
                customerAddressForUpdate.CityId = customerAddress.CityId;
                customerAddressForUpdate.DistrictId = customerAddress.DistrictId;
                customerAddressForUpdate.WardId = customerAddress.WardId;
                customerAddressForUpdate.Note = customerAddress.Note;

                // Coordinates are copied only when at least one is non-zero, so a model with Lat 0
                // and Long 0 keeps the stored coordinates.
                if (customerAddress.Lat != 0 || customerAddress.Long != 0)
                {
                    customerAddressForUpdate.Lat = customerAddress.Lat;
                    customerAddressForUpdate.Long = customerAddress.Long;
                }
                customerAddressForUpdate = customerAddressForUpdate.UpdateCommonInt();

                await _customerAddressRepository.UpdateAsync(customerAddressForUpdate);
                result.Id = customerAddressForUpdate.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                // The full exception text, including stack trace, is returned in Message.
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// The entity's Id is read back after InsertAsync, so the result Id is whatever the
        /// repository left on the entity after the insert.
        /// </summary>
        private async Task<CustomerAddressResult> Create(CustomerAddress customerAddress)
        {
            var result = new CustomerAddressResult();

            try
            {
                await _customerAddressRepository.InsertAsync(customerAddress);
                result.Id = customerAddress.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
                // A failed insert always reports Id 0 so callers cannot mistake it for a saved
                // row.
                result.Id = 0;
            }
            
            return result;
        }

        /// <summary>
        /// Returns an empty model, not null, when the id is not positive or no row matches.
        /// </summary>
        public async Task<CustomerAddressModel> GetById(int id)
        {
            var result = new CustomerAddressModel();

            if (id <= 0)
            {
                return result;
            }

            var customerAddress = await _customerAddressRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);
            if (customerAddress == null || customerAddress.Id <= 0)
            {
                return result;
            }

            var customerAddressModel = customerAddress.MapTo<CustomerAddress, CustomerAddressModel>();
            
            var wardAddress = "";
            // Uses the most specific location level available: ward, then district, then city.
            if (customerAddressModel.WardId > 0)
            {
                wardAddress = await _locationService.GetFullAddress(customerAddressModel.WardId, 3);        
            }else if (customerAddressModel.DistrictId > 0)
            {
                wardAddress = await _locationService.GetFullAddress(customerAddressModel.DistrictId, 2);
            }else if (customerAddressModel.CityId > 0)
            {
                wardAddress = await _locationService.GetFullAddress(customerAddressModel.CityId, 1);
            }

            // When no location id is set, wardAddress stays empty and FullAddress ends with a
            // trailing ", ", for example "12 Main St, ".
            customerAddressModel.FullAddress = customerAddressModel.Address  + ", " + wardAddress;
            
            return customerAddressModel;
        }

        /// <summary>
        /// Soft delete: the row is flagged IsDeleted and saved with the current user's id and name
        /// rather than removed.
        /// </summary>
        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            var result = new BaseResult()
            {
                Result = Result.Success
            };

            var customerAddress = await _customerAddressRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);

            if (customerAddress == null)
            {
                result.Result = Result.Warning;
                result.Message = "Không tìm thấy bản ghi yêu cầu";
                return result;
            }

            try
            {
                customerAddress.IsDeleted = true;
                customerAddress = customerAddress.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                await _customerAddressRepository.UpdateAsync(customerAddress);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            
            return result;
        }
        
        /// <summary>
        /// Returns true only when the row exists and the save completes; any exception is swallowed
        /// and reported as false.
        /// </summary>
        public async Task<bool> UpdateCustomerAddress(int id, CustomerAddressModel model)
        {
            var customerAddressDb = await _customerAddressRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);

            if (customerAddressDb == null)
            {
                return false;
            }

            try
            {
                customerAddressDb.ContactName = model.ContactName;
                customerAddressDb.ContactPhoneNumber = model.ContactPhoneNumber;
                customerAddressDb.Address = model.Address;
                customerAddressDb.CityId = model.CityId;
                customerAddressDb.DistrictId = model.DistrictId;
                customerAddressDb.WardId = model.WardId;
                customerAddressDb.Note = model.Note;
                
                // Unlike Delete and UpdateCoord, no user id or name is passed here, and
                // coordinates are never changed by this method.
                customerAddressDb = customerAddressDb.UpdateCommonInt();
                
                await _customerAddressRepository.UpdateAsync(customerAddressDb);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in order: missing model or id, one coordinate without the other, out-of-range
        /// values, then record existence; the first failure returns a Warning.
        /// </summary>
        public async Task<BaseResult> UpdateCoord(UpdateCustomerAddressCoordModel model, CurrentUser currentUser)
        {
            var result = new BaseResult()
            {
                Result = Result.Success
            };

            if (model == null || model.Id <= 0)
            {
                result.Result = Result.Warning;
                result.Message = "Không xác định được địa chỉ cần cập nhật!";
                return result;
            }

            // Nếu truyền toạ độ, bắt buộc phải truyền đủ cả Lat và Long
            if ((model.Lat.HasValue && !model.Long.HasValue) || (!model.Lat.HasValue && model.Long.HasValue))
            {
                result.Result = Result.Warning;
                result.Message = "Toạ độ phải có đủ cả vĩ độ và kinh độ!";
                return result;
            }

            // Validate phạm vi toạ độ
            if (model.Lat.HasValue && (model.Lat.Value < -90 || model.Lat.Value > 90 || model.Long!.Value < -180 || model.Long.Value > 180))
            {
                result.Result = Result.Warning;
                result.Message = "Toạ độ không hợp lệ!";
                return result;
            }

            var customerAddress = await _customerAddressRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id);

            if (customerAddress == null)
            {
                result.Result = Result.Warning;
                result.Message = "Không tìm thấy bản ghi yêu cầu!";
                return result;
            }

            try
            {
                // Sending neither coordinate is allowed and stores 0 for both, clearing any
                // previous position.
                customerAddress.Lat = model.Lat ?? 0;
                customerAddress.Long = model.Long ?? 0;
                customerAddress = customerAddress.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                await _customerAddressRepository.UpdateAsync(customerAddress);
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
