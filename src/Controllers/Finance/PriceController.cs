/*
 * Serves HTTP endpoints for default and per-customer price lists, goods-category price matrices,
 * price-list export and fee quotes, each action delegating to one injected service. Write actions
 * first stamp the current user's id and name onto the incoming model, then test those stamped
 * fields. When the user is missing they return an Error result inside HTTP 200, so clients must
 * read the result body rather than the status code. CheckFee scales weights by 1000, merges goods
 * lines and adds the configured map key before quoting. Export builds a per-user dated file path
 * under the web root, then rewrites the returned local path into a URL for the current request.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Fees;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Export;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Linq;

namespace Soldevel.BackEnd.Controllers.Finance
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class PriceController : ControllerBase
    {

        private readonly IPriceService _priceService;
        private readonly IGoodsCategoryPriceService _goodsCategoryPriceService;
        private readonly IFeeQuoteEngine _feeQuoteEngine;
        private readonly IFeeConfigProvider _feeConfigProvider;
        /// <summary>
        /// WebRootPath has two roles: it is the root for export files, and it is the prefix
        /// ConvertToUrl swaps for the request's base URL. Both must see the same value for
        /// generated URLs to resolve.
        /// </summary>
        private readonly IWebHostEnvironment _hostEnvironment;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Read once at construction from the GoogleMapsApi settings section and sent as ApiKey in
        /// every CheckFee quote request.
        /// </summary>
        private readonly string _mapApiKey;
        public PriceController(IOptions<AppSetting> options, IPriceService priceService,
            IGoodsCategoryPriceService goodsCategoryPriceService,
            IFeeQuoteEngine feeQuoteEngine,
            IFeeConfigProvider feeConfigProvider,
            IWebHostEnvironment hostEnvironment, IHttpContextAccessor httpContextAccessor)
        {
            _priceService = priceService;
            _goodsCategoryPriceService = goodsCategoryPriceService;
            _hostEnvironment = hostEnvironment;
            _httpContextAccessor = httpContextAccessor;
            _feeQuoteEngine = feeQuoteEngine;
            _feeConfigProvider = feeConfigProvider;
            _mapApiKey = options.Value.GoogleMapsApi.ApiKey;
        }

        #region HTTP POST QUERY

        [HttpGet("GetDefaultGoodsCategoryId")]
        [Authorize(Roles = "Price.CheckFee")]
        public async Task<IActionResult> GetDefaultGoodsCategoryId()
        {
            // The configured value is converted with an explicit cast to int before being wrapped,
            // so a value that cannot be cast this way fails here.
            var val = await _feeConfigProvider.GetValueAsync("DEFAULT_GOODS_CATEGORY_ID");
            return Ok(new BaseNumber<int>((int)val));
        }

        [HttpGet("GetDefaultPriceList")]
        [Authorize(Roles = "Price.GetDefaultPriceList")]
        public async Task<IActionResult> GetDefaultPriceList(PriceType priceType)
        {
            var result = await _priceService.GetDefaultPriceList(priceType);
            return Ok(result);
        }
        [HttpPut("UpdateDefaultPriceList")]
        [Authorize(Roles = "Price.UpdateDefaultPriceList")]
        public async Task<IActionResult> UpdateDefaultPriceList(PriceListModel model)
        {
            // The user is copied onto the model first and the check below runs on the model's
            // fields. An unresolved user then yields an Error BaseResult returned with Ok rather
            // than a 4xx status.
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            BaseResult result = new BaseResult();
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";

            } else
            {
                // Replaces the locally built result, so the service's own Result and Message reach
                // the client unchanged.
                result = await _priceService.UpdateDefaultPriceList(model);
            }
            return Ok(result);
        }

        #endregion HTTP POST QUERY

        #region HTTP POST COMMAND

        [HttpGet("GetPriceList")]
        [Authorize(Roles = "Price.GetDefaultPriceList")]
        public async Task<IActionResult> GetPriceList(int customerId, PriceType priceType,
            int? goodsCategoryId = null)
        {
            // The service takes goodsCategoryId before priceType, the reverse of this action's
            // parameter order; a null category id is passed through as is.
            var result = await _priceService.GetPriceList(customerId, goodsCategoryId, priceType);
            return Ok(result);
        }
        [HttpPut("UpdatePriceList")]
        [Authorize(Roles = "Price.UpdateDefaultPriceList")]
        public async Task<IActionResult> UpdatePriceList(PriceListModel model)
        {

            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            // Same user check as UpdateDefaultPriceList, but it returns early instead of assigning
            // a shared result variable.
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return Ok(new BaseResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Không xác định được người dùng"
                });
            }
            var result = await _priceService.UpdatePriceList(model);
            return Ok(result);
        }

        [HttpGet("GetPriceScopes")]
        [Authorize(Roles = "Price.GetDefaultPriceList")]
        public async Task<IActionResult> GetPriceScopes(int customerId)
        {
            var result = await _priceService.GetPriceScopes(customerId);
            return Ok(result);
        }

        [HttpPost("CopyPriceList")]
        [Authorize(Roles = "Price.UpdateDefaultPriceList")]
        public async Task<IActionResult> CopyPriceList(CopyPriceListModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                // Returns a CopyPriceListResult rather than a plain BaseResult, so the error
                // response has the same type as the service's success response.
                return Ok(new Soldevel.BackEnd.Infrastructures.DTO.Results.Finances.CopyPriceListResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Không xác định được người dùng"
                });
            }
            var result = await _priceService.CopyPriceList(model);
            return Ok(result);
        }

        [HttpGet("ExportDefaultPriceList")]
        [Authorize(Roles = "Price.ExportDefaultPriceList")]
        public async Task<IActionResult> ExportDefaultPriceList(PriceType priceType)
        {
            // InitFilePath returns an empty string on any exception, and that empty string is the
            // only failure signal checked here.
            string fileName = InitFilePath();
            ExportResult result = new ExportResult();
            if (!string.IsNullOrEmpty(fileName))
            {
                result = await _priceService.ExportDefaultPriceList(fileName, priceType);
                // The path is rewritten only when the service produced one. ConvertToUrl itself
                // returns an empty string if it throws, so Url can still come back empty.
                if (!string.IsNullOrEmpty(result.Url))
                {
                    result.Url = ConvertToUrl(result.Url);
                }
            }
            else
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không lấy được đường dẫn";
            }
            return Ok(result);
        }

        [HttpPost("CheckFee")]
        [Authorize(Roles = "Price.CheckFee")]
        public async Task<IActionResult> CheckFee([FromBody] CheckFeeModel model)
        {
            // Weights from the client are multiplied by 1000 before quoting. For example, a model
            // Weight of 1.5 becomes 1500 in the request, and goods-line weights are scaled the
            // same way.
            var request = new OrderFeeCalculationRequest
            {
                Weight = model.Weight * 1000,
                SourceWardId = model.SourceWardId,
                DestWardId = model.DestWardId,
                CustomerId = model.CustomerId,
                GoodsCategoryId = model.GoodsCategoryId,
                GoodsAttributes = model.GoodsAttributes,
                GoodsLines = BuildGoodsLines(model.GoodsLines),
                ApiKey = _mapApiKey,
                ResolveAreaSurcharge = true
            };

            var quote = await _feeQuoteEngine.QuoteAsync(request);
            // The engine's quote is mapped to the CheckFee response shape through
            // ToCheckFeeResult.
            return Ok(quote.ToCheckFeeResult());
        }

        /// <summary>
        /// A null or empty input gives null. Otherwise null entries are dropped, each weight is
        /// multiplied by 1000, and a null name becomes an empty string. GoodsLineGrouper then
        /// merges the lines, and an empty merged list also gives null. For example, a list holding
        /// only null entries produces null, so the request carries no goods lines at all rather
        /// than an empty list.
        /// </summary>
        private static List<GoodsLineModel>? BuildGoodsLines(
            List<CheckFeeGoodsLineModel>? lines)
        {
            if (lines == null || lines.Count == 0) return null;

            var result = GoodsLineGrouper.Merge(lines.Where(line => line != null)
                .Select(line => new GoodsLineModel
                {
                    GoodsCategoryId = line.GoodsCategoryId,
                    Weight = line.Weight * 1000,
                    GoodsAttributes = line.GoodsAttributes,
                    Name = line.Name ?? string.Empty
                }));

            return result.Count > 0 ? result : null;
        }

        #region Goods Category Price Matrix

        [HttpGet("GetGoodsCategoryPriceMatrix")]
        [Authorize(Roles = "Price.GetDefaultPriceList")]
        public async Task<IActionResult> GetGoodsCategoryPriceMatrix(
            int goodsCategoryId,
            PriceType priceType = PriceType.PriceDefault,
            int customerId = 0)
        {
            // Both customerId and priceType have defaults (0 and PriceDefault), and these are
            // passed to the service unchanged when the query string omits them.
            var result = await _goodsCategoryPriceService.GetMatrix(goodsCategoryId, priceType, customerId);
            return Ok(result);
        }

        [HttpGet("GetCategoriesWithPriceTable")]
        [Authorize(Roles = "Price.GetDefaultPriceList")]
        public async Task<IActionResult> GetCategoriesWithPriceTable(int customerId = 0)
        {
            var result = await _goodsCategoryPriceService.GetCategoriesWithPriceTable(customerId);
            return Ok(result);
        }

        [HttpPut("UpdateGoodsCategoryPriceMatrix")]
        [Authorize(Roles = "Price.UpdateDefaultPriceList")]
        public async Task<IActionResult> UpdateGoodsCategoryPriceMatrix(
            Soldevel.BackEnd.Infrastructures.DTO.Models.Finances.GoodsCategoryPriceListModel model)
        {
            // Same stamp-then-check pattern as UpdatePriceList; the matrix is updated only when
            // both the stamped id and name are valid.
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;

            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return Ok(new BaseResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Không xác định được người dùng"
                });
            }

            var result = await _goodsCategoryPriceService.UpdateMatrix(model);
            return Ok(result);
        }

        [HttpPost("InitGoodsCategoryPriceMatrix")]
        [Authorize(Roles = "Price.UpdateDefaultPriceList")]
        public async Task<IActionResult> InitGoodsCategoryPriceMatrix(
            Soldevel.BackEnd.Infrastructures.DTO.Models.Finances.InitGoodsCategoryPriceMatrixModel model)
        {
            // Creation and update audit fields receive the same user values, so checking only the
            // updated pair covers both.
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            model.CreatedBy = user.UserId;
            model.CreatedByUserName = user.UserName;

            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return Ok(new BaseResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Không xác định được người dùng"
                });
            }

            var result = await _goodsCategoryPriceService.InitMatrix(model);
            return Ok(result);
        }

        [HttpDelete("DeleteGoodsCategoryPriceMatrix")]
        [Authorize(Roles = "Price.UpdateDefaultPriceList")]
        public async Task<IActionResult> DeleteGoodsCategoryPriceMatrix(
            int goodsCategoryId,
            int customerId = 0)
        {
            // There is no model to stamp here, so the user's fields are checked directly and then
            // passed to the service as separate arguments.
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return Ok(new BaseResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = "Không xác định được người dùng"
                });
            }

            var result = await _goodsCategoryPriceService.DeleteMatrix(
                goodsCategoryId, user.UserId, user.UserName, customerId);
            return Ok(result);
        }

        #endregion Goods Category Price Matrix

        #endregion HTTP POST COMMAND

        #region Functions
        /// <summary>
        /// Builds WebRootPath/UserName/year/month/day/timestamp.xlsx. Folder parts come from
        /// int.ToString, so month and day are not zero-padded, while the file name is.
        /// CreateDirectory makes any missing folders and does nothing for ones that exist. Two
        /// exports by the same user within one second get the same file path. Any exception, such
        /// as an unresolved user, returns an empty string.
        /// </summary>
        private string InitFilePath()
        {
            try
            {
                string filePath = "";
                var user = UserHelper.GetCurrentUser(User);
                string fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string directoryPath = System.IO.Path.Combine(
                    _hostEnvironment.WebRootPath,
                    user.UserName,
                    DateTime.Now.Year.ToString(),
                    DateTime.Now.Month.ToString(),
                    DateTime.Now.Day.ToString()
                );
                Directory.CreateDirectory(directoryPath);
                filePath = System.IO.Path.Combine(directoryPath, fileName + ".xlsx");
                return filePath;
            }
            catch (Exception)
            {
                return "";
            }
        }
        private string ConvertToUrl(string localUrl)
        {
            try
            {
                string url = localUrl;
                string physicalPath = _hostEnvironment.WebRootPath;
                HttpRequest request = _httpContextAccessor.HttpContext.Request;
                string scheme = request.Scheme; // "http" hoặc "https"
                string host = request.Host.Value; // "domain.com:8080"
                // The host value keeps any explicit port, so the base URL includes it when the
                // request used a non-default port.
                string baseUrl = $"{scheme}://{host}";

                // Thay thế phần vật lý bằng URL gốc
                url = url.Replace(physicalPath, baseUrl);

                // Chuyển dấu backslash thành forward slash
                url = url.Replace("\\", "/");
                return url;
            }
            catch (Exception)
            {
                // Any exception, for example when no HttpContext is available, yields an empty
                // string instead of a partial URL.
                return "";
            }
        }

        #endregion Functions
    }
}
