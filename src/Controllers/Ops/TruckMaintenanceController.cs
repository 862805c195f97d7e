/*
 * Exposes the truck maintenance HTTP API under api/TruckMaintenance. It covers garages, component
 * types and their aliases, per-truck components, odometer readings, fleet condition and alerts,
 * maintenance media, and AI reading of invoices and maintenance slips. Each action reads the
 * signed-in user from the claims, stamps audit fields or passes user id and name, then hands the
 * request to one injected service and wraps the result in Ok. Garage, component type and alias
 * actions pass no agency scope. Component, condition, alert, media and slip actions first resolve
 * the caller's MaintenanceAgencyScope and pass it to the service. Service outcomes come back with
 * status 200, except where a lookup returns null and the action answers 404.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ops
{
    /// <summary>
    /// The class-level Authorize requires an authenticated user for every action, and each action's
    /// Authorize(Roles=...) applies on top of it, so a caller needs both. A comma-separated role
    /// list is satisfied by any one of the listed roles.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class TruckMaintenanceController : ControllerBase
    {
        /// <summary>
        /// Every service is supplied through constructor injection and held in a readonly field for
        /// the life of the controller instance.
        /// </summary>
        private readonly IGarageService _garageService;
        private readonly ITruckComponentTypeService _componentTypeService;
        private readonly ITruckComponentService _componentService;
        private readonly ITruckOdoService _truckOdoService;
        /// <summary>
        /// Supplies the per-user agency scope through GetCurrentScopeAsync, and every scope-aware
        /// action in this controller depends on it.
        /// </summary>
        private readonly IMaintenanceAgencyScopeResolver _scopeResolver;
        private readonly ITruckConditionService _conditionService;
        private readonly ITruckComponentAlertService _alertService;
        private readonly ITruckMaintenanceMediaService _mediaService;
        private readonly IMaintenanceInvoiceReaderService _invoiceReader;
        private readonly IMaintenanceSlipReaderService _slipReader;
        private readonly IComponentTypeAliasService _aliasService;
        /// <summary>
        /// Used only by AiNavPermissions, to look up the caller's roles by user id before the slip
        /// reader turns them into flags.
        /// </summary>
        private readonly Soldevel.BackEnd.Infrastructures.Services.Identity.IUserRoleResolver _roleResolver;

        public TruckMaintenanceController(
            IGarageService garageService,
            ITruckComponentTypeService componentTypeService,
            ITruckComponentService componentService,
            ITruckOdoService truckOdoService,
            IMaintenanceAgencyScopeResolver scopeResolver,
            ITruckConditionService conditionService,
            ITruckComponentAlertService alertService,
            ITruckMaintenanceMediaService mediaService,
            IMaintenanceInvoiceReaderService invoiceReader,
            IMaintenanceSlipReaderService slipReader,
            IComponentTypeAliasService aliasService,
            Soldevel.BackEnd.Infrastructures.Services.Identity.IUserRoleResolver roleResolver)
        {
            _mediaService = mediaService;
            _invoiceReader = invoiceReader;
            _slipReader = slipReader;
            _aliasService = aliasService;
            _roleResolver = roleResolver;
            _garageService = garageService;
            _componentTypeService = componentTypeService;
            _componentService = componentService;
            _truckOdoService = truckOdoService;
            _scopeResolver = scopeResolver;
            _conditionService = conditionService;
            _alertService = alertService;
        }

        /// <summary>
        /// Resolves the scope anew on each call from the current user's id, with nothing cached
        /// between calls. Actions call it before the service call because the scoped services take
        /// the scope as an argument.
        /// </summary>
        private async Task<MaintenanceAgencyScope> GetCurrentScopeAsync()
        {
            var user = UserHelper.GetCurrentUser(User);
            return await _scopeResolver.ResolveAsync(user.UserId);
        }

        #region Garage

        /// <summary>
        /// Takes the SmartTableParam paging and filter model as is; no agency scope is passed to
        /// the garage service.
        /// </summary>
        [HttpPost("GarageSearch")]
        [Authorize(Roles = "Truck.GarageSearch")]
        public async Task<IActionResult> GarageSearch(SmartTableParam model) =>
            Ok(await _garageService.Search(model));

        /// <summary>
        /// onlyActive defaults to true when the query string omits it, so a caller must send
        /// onlyActive=false for the service to receive false.
        /// </summary>
        [HttpGet("GarageGetAll")]
        [Authorize(Roles = "Truck.GarageSearch")]
        public async Task<IActionResult> GarageGetAll(bool onlyActive = true) =>
            Ok(await _garageService.GetAll(onlyActive));

        [HttpGet("GarageGetById/{id}")]
        [Authorize(Roles = "Truck.GarageSearch")]
        public async Task<IActionResult> GarageGetById(int id)
        {
            var result = await _garageService.GetById(id);
            // A null from the service becomes a 404 with a message, and any non-null result is
            // returned unchanged.
            if (result == null)
            {
                return NotFound("Không tìm thấy garage");
            }

            return Ok(result);
        }

        [HttpPost("GarageCreateOrUpdate")]
        [Authorize(Roles = "Truck.GarageCreateOrUpdate")]
        public async Task<IActionResult> GarageCreateOrUpdate(GarageModel model)
        {
            // UpdatedBy and UpdatedByUserName are overwritten from the token claims, so whatever
            // the client put in those fields is discarded before the service sees the model. The
            // other create and update actions stamp their models the same way.
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            var result = await _garageService.CreateOrUpdate(model);
            return Ok(result);
        }

        [HttpDelete("GarageDelete/{id}")]
        [Authorize(Roles = "Truck.GarageDelete")]
        public async Task<IActionResult> GarageDelete(int id)
        {
            var user = UserHelper.GetCurrentUser(User);
            // Delete passes the user id and name as arguments instead of stamping a model, and the
            // service's result is returned with 200 whatever it reports.
            var result = await _garageService.Delete(id, user.UserId, user.UserName);
            return Ok(result);
        }

        #endregion

        #region Component Type

        /// <summary>
        /// A single role guards search, read, write and delete of component types alike, while
        /// garages split their roles by action.
        /// </summary>
        [HttpPost("ComponentTypeSearch")]
        [Authorize(Roles = "Truck.ComponentTypeManage")]
        public async Task<IActionResult> ComponentTypeSearch(SmartTableParam model) =>
            Ok(await _componentTypeService.Search(model));

        [HttpGet("ComponentTypeGetAll")]
        [Authorize(Roles = "Truck.ComponentTypeManage")]
        public async Task<IActionResult> ComponentTypeGetAll(bool onlyActive = true) =>
            Ok(await _componentTypeService.GetAll(onlyActive));

        [HttpGet("ComponentTypeGetById/{id}")]
        [Authorize(Roles = "Truck.ComponentTypeManage")]
        public async Task<IActionResult> ComponentTypeGetById(int id)
        {
            var result = await _componentTypeService.GetById(id);
            if (result == null)
            {
                return NotFound("Không tìm thấy loại bộ phận");
            }

            return Ok(result);
        }

        [HttpPost("ComponentTypeCreateOrUpdate")]
        [Authorize(Roles = "Truck.ComponentTypeManage")]
        public async Task<IActionResult> ComponentTypeCreateOrUpdate(TruckComponentTypeModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            var result = await _componentTypeService.CreateOrUpdate(model);
            return Ok(result);
        }

        [HttpDelete("ComponentTypeDelete/{id}")]
        [Authorize(Roles = "Truck.ComponentTypeManage")]
        public async Task<IActionResult> ComponentTypeDelete(int id)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _componentTypeService.Delete(id, user.UserId, user.UserName);
            return Ok(result);
        }

        #endregion

        #region Component

        /// <summary>
        /// Unlike garages and types, components are agency-scoped: the scope is resolved first and
        /// passed into every component service call.
        /// </summary>
        [HttpPost("ComponentSearch")]
        [Authorize(Roles = "Truck.ComponentManage")]
        public async Task<IActionResult> ComponentSearch(SmartTableParam model)
        {
            var scope = await GetCurrentScopeAsync();
            return Ok(await _componentService.Search(model, scope));
        }

        /// <summary>
        /// Either ComponentManage or TruckMaintCreateOrUpdate grants access, so a user with only
        /// the maintenance create role can still load a truck's components.
        /// </summary>
        [HttpGet("ComponentGetByTruck/{truckId}")]
        [Authorize(Roles = "Truck.ComponentManage,Truck.TruckMaintCreateOrUpdate")]
        public async Task<IActionResult> ComponentGetByTruck(int truckId, bool onlyActive = true)
        {
            var scope = await GetCurrentScopeAsync();
            return Ok(await _componentService.GetByTruck(truckId, scope, onlyActive));
        }

        [HttpGet("ComponentGetById/{id}")]
        [Authorize(Roles = "Truck.ComponentManage")]
        public async Task<IActionResult> ComponentGetById(int id)
        {
            var scope = await GetCurrentScopeAsync();
            var result = await _componentService.GetById(id, scope);
            // Null here covers both a missing component and one outside the caller's scope, and
            // the caller receives the same 404 in either case.
            if (result == null)
            {
                return NotFound("Không tìm thấy bộ phận trong phạm vi quản lý");
            }

            return Ok(result);
        }

        [HttpPost("ComponentCreateOrUpdate")]
        [Authorize(Roles = "Truck.ComponentManage")]
        public async Task<IActionResult> ComponentCreateOrUpdate(TruckComponentModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            var scope = await GetCurrentScopeAsync();
            var result = await _componentService.CreateOrUpdate(model, scope);
            return Ok(result);
        }

        /// <summary>
        /// InitForTruck receives the stamped init model together with the scope, and the service
        /// decides what it creates.
        /// </summary>
        [HttpPost("ComponentInitForTruck")]
        [Authorize(Roles = "Truck.ComponentManage")]
        public async Task<IActionResult> ComponentInitForTruck(TruckComponentInitModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            var scope = await GetCurrentScopeAsync();
            var result = await _componentService.InitForTruck(model, scope);
            return Ok(result);
        }

        [HttpDelete("ComponentDelete/{id}")]
        [Authorize(Roles = "Truck.ComponentManage")]
        public async Task<IActionResult> ComponentDelete(int id)
        {
            // Resolves the user and the scope and hands both to the service, whose result is
            // returned with 200.
            var currentUser = UserHelper.GetCurrentUser(User);
            var scope = await GetCurrentScopeAsync();
            var result = await _componentService.Delete(id, scope, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }

        /// <summary>Lấy ODO hiện tại (nguồn duy nhất cho mọi màn tần suất bảo trì).</summary>
        [HttpGet("GetCurrentOdo/{truckId}")]
        [Authorize(Roles = "Truck.MaintenanceAlertSearch,Truck.TruckMaintCreateOrUpdate")]
        public async Task<IActionResult> GetCurrentOdo(int truckId)
        {
            // The odometer service takes only the truck id and no scope, so the scope check
            // happens here through the component service before reading. A truck outside the scope
            // gets a 404, and no odometer is read.
            var scope = await GetCurrentScopeAsync();
            var inScope = await _componentService.IsTruckInScope(truckId, scope);
            if (!inScope)
            {
                return NotFound("Không tìm thấy xe trong phạm vi quản lý");
            }

            var odo = await _truckOdoService.GetCurrentOdoAsync(truckId);
            // Projects the reading into an anonymous object, so only Odo, RecordedAt, Source,
            // AgeInDays and HasData are serialized.
            return Ok(new
            {
                odo.Odo,
                odo.RecordedAt,
                odo.Source,
                odo.AgeInDays,
                odo.HasData
            });
        }

        #endregion

        #region Fleet condition and alerts

        /// <summary>Tình trạng bộ phận toàn đội, filter theo agency/truck/type/kind/status.</summary>
        [HttpPost("FleetConditionSearch")]
        [Authorize(Roles = "Truck.MaintenanceAlertSearch")]
        public async Task<IActionResult> FleetConditionSearch(SmartTableParam model)
        {
            // Passes the SmartTableParam and the scope; filtering by the listed fields is left
            // entirely to the condition service.
            var scope = await GetCurrentScopeAsync();
            return Ok(await _conditionService.SearchFleet(model, scope));
        }

        /// <summary>Hồ sơ tình trạng của một xe.</summary>
        [HttpGet("TruckProfile/{truckId}")]
        [Authorize(Roles = "Truck.MaintenanceAlertSearch")]
        public async Task<IActionResult> TruckProfile(int truckId)
        {
            var scope = await GetCurrentScopeAsync();
            var result = await _conditionService.GetTruckProfile(truckId, scope);
            // A null profile, whether the truck is missing or out of scope, yields the same 404.
            if (result == null)
            {
                return NotFound("Không tìm thấy xe trong phạm vi quản lý");
            }

            return Ok(result);
        }

        /// <summary>Lịch sử thay thế / bảo trì liên quan một bộ phận.</summary>
        [HttpGet("ComponentHistory/{componentId}")]
        [Authorize(Roles = "Truck.MaintenanceAlertSearch")]
        public async Task<IActionResult> ComponentHistory(int componentId)
        {
            var scope = await GetCurrentScopeAsync();
            // Has no null check, unlike TruckProfile, so the service's return value is handed
            // straight to Ok.
            return Ok(await _conditionService.GetComponentHistory(componentId, scope));
        }

        /// <summary>Cảnh báo chu kỳ (Red là cảnh báo chính).</summary>
        [HttpPost("AlertSearch")]
        [Authorize(Roles = "Truck.MaintenanceAlertSearch")]
        public async Task<IActionResult> AlertSearch(SmartTableParam model)
        {
            var scope = await GetCurrentScopeAsync();
            return Ok(await _alertService.Search(model, scope));
        }

        #endregion

        #region Media (hóa đơn/báo giá)

        /// <summary>
        /// Listing media needs only TruckMaintSearch, while upload and delete below need
        /// TruckMaintCreateOrUpdate.
        /// </summary>
        [HttpGet("MaintenanceMedias/{maintenanceId}")]
        [Authorize(Roles = "Truck.TruckMaintSearch")]
        public async Task<IActionResult> MaintenanceMedias(int maintenanceId)
        {
            var scope = await GetCurrentScopeAsync();
            return Ok(await _mediaService.GetByMaintenance(maintenanceId, scope));
        }

        /// <summary>
        /// RequestSizeLimit caps the whole request body at 50 MB (52,428,800 bytes) for this
        /// multipart upload, and the server rejects larger bodies before the action runs.
        /// </summary>
        [HttpPost("MaintenanceMediaUpload")]
        [Authorize(Roles = "Truck.TruckMaintCreateOrUpdate")]
        [RequestSizeLimit(50 * 1024 * 1024)]
        public async Task<IActionResult> MaintenanceMediaUpload([FromForm] TruckMaintenanceMediaUploadModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var scope = await GetCurrentScopeAsync();
            // MediaType arrives as an integer and is cast to TruckMaintenanceMediaType. The files,
            // maintenance id, scope and user then go to the service in one call.
            var result = await _mediaService.Upload(model.MaintenanceId, model.Files, (TruckMaintenanceMediaType)model.MediaType, scope,
                currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }

        [HttpDelete("MaintenanceMediaDelete/{id}")]
        [Authorize(Roles = "Truck.TruckMaintCreateOrUpdate")]
        public async Task<IActionResult> MaintenanceMediaDelete(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var scope = await GetCurrentScopeAsync();
            var result = await _mediaService.Delete(id, scope, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }

        /// <summary>
        /// đọc hóa đơn bảo trì xe bằng AI và tự đổ vào form.
        /// </summary>
        [HttpPost("MaintenanceInvoiceRead/{mediaLinkId:int}")]
        [Authorize(Roles = "Truck.TruckMaintCreateOrUpdate")]
        public async Task<IActionResult> MaintenanceInvoiceRead(int mediaLinkId)
        {
            var scope = await GetCurrentScopeAsync();
            // RequestAborted is passed so that the read can be cancelled if the client
            // disconnects.
            var result = await _invoiceReader.ReadAsync(mediaLinkId, scope, HttpContext.RequestAborted);
            return Ok(result);
        }

        #endregion

        #region Maintenance slip reading

        /// <summary>Quyền + tính năng No4-only cho Nav AI/tải lên (đọc SRS FR-03).</summary>
        [HttpGet("ai-nav-permissions")]
        [Authorize]
        public async Task<IActionResult> AiNavPermissions()
        {
            // Needs only an authenticated user. Roles are fetched through the role resolver by
            // user id rather than read from the token, and the slip reader turns them into flags.
            var user = UserHelper.GetCurrentUser(User);
            var roles = await _roleResolver.GetRolesAsync(user.UserId);
            return Ok(await _slipReader.GetFlagsAsync(roles));
        }

        /// <summary>
        /// đọc phiếu BT từ tệp đã đính kèm với bảo trì (form tạo mới).
        /// </summary>
        [HttpPost("SlipRead/{mediaLinkId:int}")]
        [Authorize(Roles = "Truck.TruckMaintCreateOrUpdate")]
        public async Task<IActionResult> SlipRead(int mediaLinkId)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var scope = await GetCurrentScopeAsync();
            // Reads from an existing media link named by the route id, passing the user, the scope
            // and the abort token along.
            var result = await _slipReader.ReadMediaAsync(mediaLinkId, scope, currentUser.UserId, currentUser.UserName,
                HttpContext.RequestAborted);
            return Ok(result);
        }

        /// <summary>
        /// đọc phiếu BT tải trực tiếp lên (chưa tạo bảo trì; lưu tệp tạm).
        /// </summary>
        [HttpPost("SlipReadUpload")]
        [Authorize(Roles = "Truck.TruckMaintCreateOrUpdate")]
        [RequestSizeLimit(16 * 1024 * 1024)]
        [RequestFormLimits(MultipartBodyLengthLimit = 16 * 1024 * 1024)]
        public async Task<IActionResult> SlipReadUpload([FromForm] MaintenanceSlipUploadModel model)
        {
            // model?.File guards against a missing form model. The null-or-zero-length check
            // returns a FAIL BaseResult with status 200, so clients must inspect Result rather
            // than the HTTP status.
            var file = model?.File;
            if (file == null || file.Length == 0)
            {
                return Ok(new BaseResult { Result = Result.FAIL, Message = "Chưa chọn tệp phiếu." });
            }

            // The attribute limits cap the whole multipart body at 16 MB (16,777,216 bytes), while
            // this check caps the file at 15 MB (15,728,640 bytes). For example, a 15.5 MB file
            // fits the body limit but is answered here with FAIL.
            if (file.Length > 15 * 1024 * 1024)
            {
                return Ok(new BaseResult { Result = Result.FAIL, Message = $"Tệp vượt quá {15} MB." });
            }

            byte[] bytes;
            // The buffer capacity is preset to the file length so the stream need not grow. The
            // cast to int stays in range because files over 15 MB were already turned away.
            using (var buffer = new MemoryStream((int)file.Length))
            {
                await file.CopyToAsync(buffer, HttpContext.RequestAborted);
                bytes = buffer.ToArray();
            }

            // User and scope are resolved only after the file is fully in memory. The bytes,
            // original file name and TruckId then go to the reader with the abort token.
            var currentUser = UserHelper.GetCurrentUser(User);
            var scope = await GetCurrentScopeAsync();
            var result = await _slipReader.ReadUploadAsync(bytes, file.FileName, model.TruckId, scope,
                currentUser.UserId, currentUser.UserName, HttpContext.RequestAborted);
            return Ok(result);
        }

        [HttpPost("SlipReading/{id:int}/Rematch")]
        [Authorize(Roles = "Truck.TruckMaintCreateOrUpdate")]
        public async Task<IActionResult> SlipReadingRematch(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var scope = await GetCurrentScopeAsync();
            // Passes the reading id, scope, user and abort token to RematchAsync and returns its
            // result with 200.
            var result = await _slipReader.RematchAsync(id, scope, currentUser.UserId, currentUser.UserName,
                HttpContext.RequestAborted);
            return Ok(result);
        }

        /// <summary>Lấy dự thảo lượt đọc (mở lại sau phân quyền).</summary>
        [HttpGet("SlipReading/{id:int}")]
        [Authorize(Roles = "Truck.TruckMaintSearch")]
        public async Task<IActionResult> SlipReadingGet(int id)
        {
            // Reading a draft needs only TruckMaintSearch, while reading, rematching and attaching
            // slips need TruckMaintCreateOrUpdate.
            var scope = await GetCurrentScopeAsync();
            var result = await _slipReader.GetReadingAsync(id, scope, HttpContext.RequestAborted);
            return Ok(result);
        }

        /// <summary>Ghi lưu bảo trì (sau xác nhận cứng) và nhớ phiếu vào tệp đính kèm.</summary>
        [HttpPost("SlipReading/{id:int}/Attach")]
        [Authorize(Roles = "Truck.TruckMaintCreateOrUpdate")]
        public async Task<IActionResult> SlipReadingAttach(int id, [FromBody] MaintenanceSlipAttachModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var scope = await GetCurrentScopeAsync();
            // A missing body yields MaintenanceId 0 and MediaLinkId null through the
            // null-conditional operators, so AttachAsync is still called rather than the action
            // throwing.
            var result = await _slipReader.AttachAsync(id, model?.MaintenanceId ?? 0, model?.MediaLinkId, scope,
                currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }

        #endregion

        #region Component type aliases (tên gọi nhiều cách cho cùng một bộ phận; nguồn tham chiếu cho AI)

        [HttpGet("ComponentTypeAlias")]
        [Authorize(Roles = "Truck.ComponentTypeManage")]
        public async Task<IActionResult> ComponentTypeAliasGetAll([FromQuery] int? componentTypeId)
        {
            // componentTypeId is optional, and when the query omits it null is passed to the alias
            // service.
            return Ok(await _aliasService.GetAll(componentTypeId));
        }

        [HttpPost("ComponentTypeAlias")]
        [Authorize(Roles = "Truck.ComponentTypeManage")]
        public async Task<IActionResult> ComponentTypeAliasCreate([FromBody] TruckComponentTypeAliasModel model)
        {
            // Alias create and delete pass the user id and name as arguments instead of stamping
            // them onto the model.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _aliasService.Create(model, user.UserId, user.UserName);
            return Ok(result);
        }

        [HttpDelete("ComponentTypeAlias/{id:int}")]
        [Authorize(Roles = "Truck.ComponentTypeManage")]
        public async Task<IActionResult> ComponentTypeAliasDelete(int id)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _aliasService.Delete(id, user.UserId, user.UserName);
            return Ok(result);
        }

        #endregion
    }
}
