/*
 * Reads and updates the delivery addresses stored on orders. It also turns a Google Maps link into
 * coordinates. GetById returns an edit model with city, district and ward names fetched in one
 * location query. Update overwrites every editable field, and UpdateCoord sets or clears the
 * latitude/longitude pair after validating it. ResolveMapLink accepts only allowed Google URLs and
 * tries to parse coordinates from the URL. If that fails it follows the link's redirects and
 * parses the final URL. Results report problems through Warning or Error instead of throwing.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public class OrderAddressService : IOrderAddressService
    {
        private readonly IRepository<OrderAddress> _orderAddressRepository;
        private readonly IRepository<Location> _locationRepository;
        private readonly IHttpClientFactory _httpClientFactory;

        public OrderAddressService(IRepository<OrderAddress> orderAddressRepository,
            IRepository<Location> locationRepository,
            IHttpClientFactory httpClientFactory)
        {
            _orderAddressRepository = orderAddressRepository;
            _locationRepository = locationRepository;
            _httpClientFactory = httpClientFactory;
        }

        public async Task<UpdateOrderAddressModel> GetById(int id)
        {
            // A non-positive id skips the query, and a missing address yields an empty model
            // rather than null.
            var address = id > 0 ? await _orderAddressRepository.Query().FirstOrDefaultAsync(c => c.Id == id) : null;
            if (address == null)
            {
                return new UpdateOrderAddressModel();
            }

            var model = address.ToUpdateModel();
            // A single query covers all three ids. Each location row appears once, so equal ids
            // such as CityId == DistrictId do not cause a duplicate-key error.
            var names = await _locationRepository.Query()
                .Where(l => l.Id == address.CityId || l.Id == address.DistrictId || l.Id == address.WardId)
                .ToDictionaryAsync(l => l.Id, l => l.Name);
            // A location id that matches no row gives an empty name.
            model.CityName = names.GetValueOrDefault(address.CityId) ?? "";
            model.DistrictName = names.GetValueOrDefault(address.DistrictId) ?? "";
            model.WardName = names.GetValueOrDefault(address.WardId) ?? "";
            return model;
        }

        public async Task<BaseResult> Update(UpdateOrderAddressModel model)
        {
            var result = new BaseResult { Result = Result.Success };
            var address = await _orderAddressRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
            // A missing record is a Warning, not an Error.
            if (address == null)
            {
                result.Result = Result.Warning;
                result.Message = "Không tìm thấy bản ghi yêu cầu!";
                return result;
            }

            try
            {
                // Only Name and Address1 are coerced to empty. Other fields are copied as they
                // are, so null values clear the stored ones.
                address.Name = model.Name ?? "";
                address.PhoneNumber1 = model.PhoneNumber1;
                address.PhoneNumber2 = model.PhoneNumber2;
                address.Address1 = model.Address1 ?? "";
                address.Address2 = model.Address2;
                address.AddressLevelType = model.AddressLevelType;
                address.CityId = model.CityId;
                address.DistrictId = model.DistrictId;
                address.WardId = model.WardId;
                address.Note = model.Note;
                address.ScheduledTime = model.ScheduledTime;
                // The entity returned by UpdateCommonInt is the one that gets saved.
                address = address.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                await _orderAddressRepository.UpdateAsync(address);
            }
            catch (Exception ex)
            {
                // Save failures are reported as Error with the exception message and are not
                // rethrown.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        public async Task<BaseResult> UpdateCoord(UpdateOrderAddressCoordModel model)
        {
            var result = new BaseResult { Result = Result.Success };
            if (model == null || model.Id <= 0)
            {
                result.Result = Result.Warning;
                result.Message = "Không xác định được địa chỉ cần cập nhật!";
                return result;
            }

            // Both values or neither: Lat 10.7 with a null Long is refused, while both null passes
            // and clears the stored coordinates.
            if (model.Lat.HasValue != model.Long.HasValue)
            {
                result.Result = Result.Warning;
                result.Message = "Toạ độ phải có đủ cả vĩ độ và kinh độ!";
                return result;
            }

            // Long! holds because the check above guarantees Long has a value whenever Lat does.
            // Lat 91 or Long -181 is refused.
            if (model.Lat.HasValue && (model.Lat.Value < -90 || model.Lat.Value > 90 || model.Long!.Value < -180 || model.Long.Value > 180))
            {
                result.Result = Result.Warning;
                result.Message = "Toạ độ không hợp lệ!";
                return result;
            }

            var address = await _orderAddressRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
            if (address == null)
            {
                result.Result = Result.Warning;
                result.Message = "Không tìm thấy bản ghi yêu cầu!";
                return result;
            }

            try
            {
                address.Lat = model.Lat;
                address.Long = model.Long;
                address = address.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                await _orderAddressRepository.UpdateAsync(address);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// A short share link (maps.app.goo.gl, g.co) carries no coordinates itself: its redirect
        /// target does, so the link is followed when the URL alone does not parse.
        /// </summary>
        public async Task<ResolveMapLinkResult> ResolveMapLink(string url)
        {
            var result = new ResolveMapLinkResult { Result = Result.Warning };
            // Non-Google URLs are never requested, and uri is non-null once this check passes.
            if (!GoogleMapLinkParser.IsAllowedGoogleUrl(url, out var uri))
            {
                result.Message = "Link Google Maps không hợp lệ!";
                return result;
            }

            var resolved = uri!.AbsoluteUri;
            // The URL is unescaped first, so encoded separators such as %2C can be parsed.
            var coord = GoogleMapLinkParser.TryParse(Uri.UnescapeDataString(resolved));
            if (coord == null)
            {
                try
                {
                    // Only the headers are awaited, since the final URL after redirects is all
                    // that is needed and the body is never read.
                    using var response = await _httpClientFactory.CreateClient().GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                    // RequestMessage.RequestUri holds the last URI reached after HttpClient
                    // followed redirects, and the original URL is kept if it is absent.
                    resolved = response.RequestMessage?.RequestUri?.AbsoluteUri ?? resolved;
                    coord = GoogleMapLinkParser.TryParse(Uri.UnescapeDataString(resolved));
                }
                catch (HttpRequestException ex)
                {
                    result.Message = ex.Message;
                    return result;
                }
            }

            // ResolvedUrl is filled in even when parsing fails, so the caller can see where the
            // link led.
            result.ResolvedUrl = resolved;
            if (coord == null)
            {
                result.Message = "Không lấy được tọa độ từ link!";
                return result;
            }

            result.Result = Result.Success;
            result.Lat = coord.Value.Lat;
            result.Long = coord.Value.Long;
            return result;
        }
    }
}
