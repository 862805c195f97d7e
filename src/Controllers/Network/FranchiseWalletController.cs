/*
 * Exposes HTTP endpoints under api/FranchiseWallet for franchise wallet entries, summaries, wallet
 * setup and configuration, adjustments, ledger issues, order forecasts and reconciliation,
 * customer owner agencies, withdrawals, deposits and return fee debts. Each action builds an
 * InternalPriceActor from the signed-in user through Actor(), then passes it to one of four
 * injected services along with route, query or body values. FromResult turns the service's
 * InternalPriceResult into an HTTP status. Access is checked in two layers: the class-level
 * [Authorize] requires an authenticated user, and most actions also list the roles allowed to call
 * them. The services receive the actor too and can answer with IsForbidden, which becomes a 403.
 * The controller keeps no state of its own between calls beyond the injected services.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

[Route("api/FranchiseWallet")]
[ApiController]
[Authorize]
public class FranchiseWalletController : ControllerBase
{
    /// <summary>
    /// Work is split across these four services: _service covers entries, summaries, wallets,
    /// adjustments, issues, orders and customer owners, while _withdrawals, _deposits and _debts
    /// each serve only their own endpoints below.
    /// </summary>
    private readonly IFranchiseWalletService _service;
    private readonly IFranchiseWalletWithdrawalService _withdrawals;
    private readonly IFranchiseWalletDepositService _deposits;
    private readonly IFranchiseReturnFeeDebtService _debts;

    public FranchiseWalletController(IFranchiseWalletService service,
        IFranchiseWalletWithdrawalService withdrawals,
        IFranchiseWalletDepositService deposits,
        IFranchiseReturnFeeDebtService debts)
    {
        _service = service;
        _withdrawals = withdrawals;
        _deposits = deposits;
        _debts = debts;
    }

    /// <summary>مجوزهای نمایش منوی کیف پول برای کاربر جاری</summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        // No role attribute is applied here, so any authenticated user can call this endpoint, and
        // every flag in the response comes from the access computed for this user's id.
        var user = UserHelper.GetCurrentUser(User);
        var access = await _service.GetAccessAsync(user.UserId);
        // Some response names differ from the access members they copy: CanWithdraw comes from
        // CanWithdrawOwn and CanTreasury from IsTreasury. CanSeeFunds is true if the user may see
        // all funds, or the funds of their own agency. DualApprovalThreshold comes from a separate
        // awaited call rather than from the access object.
        var result = new FranchiseWalletNavPermissionItem
        {
            CanViewOwn = access.CanViewOwn,
            CanManage = access.Flags.CanManage,
            CanApprove = access.Flags.CanApprove,
            DualApprovalThreshold = await _service.DualApprovalThresholdAsync(),
            CanConfig = access.Flags.CanConfig,
            CanWithdraw = access.CanWithdrawOwn,
            CanTreasury = access.IsTreasury,
            CanViewEntries = access.CanViewEntries,
            CanSeeAll = access.CanSeeAll,
            CanListWallets = access.CanListWallets,
            CanSeeFunds = access.CanSeeAllFunds || access.CanSeeFunds(access.OwnAgencyId),
            OwnAgencyId = access.OwnAgencyId,
            OwnAgencyName = access.OwnAgencyName
        };
        return Ok(result);
    }

    /// <summary>جستجوی تاریخچهٔ حرکت‌ها</summary>
    [HttpPost("entries/search")]
    [Authorize(Roles = "FranchiseWallet.View,FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<ActionResult<FranchiseWalletEntrySearchResult>> Search([FromBody] SmartTableParam param)
    {
        // Search uses POST because the SmartTableParam paging and filter settings arrive in the
        // body. Unlike the other actions, its result is returned with Ok directly, not through
        // FromResult.
        var result = await _service.SearchEntriesAsync(param, Actor());
        return Ok(result);
    }

    /// <summary>جزئیات یک حرکت</summary>
    [HttpGet("entries/{id:long}")]
    [Authorize(Roles = "FranchiseWallet.View,FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<IActionResult> Get(long id)
    {
        // The long route constraint means a non-numeric id does not match this route at all, so
        // this action is never reached with such a value.
        var result = await _service.GetEntryAsync(id, Actor());
        return FromResult(result);
    }

    /// <summary>خلاصهٔ کیف پول</summary>
    [HttpGet("summary")]
    [Authorize(Roles = "FranchiseWallet.View,FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<IActionResult> Summary([FromQuery] int? agencyId, [FromQuery] DateTimeOffset? from, [FromQuery] DateTimeOffset? to)
    {
        // agencyId, from and to are all optional, and nulls are passed to the service unchanged.
        var result = await _service.GetSummaryAsync(agencyId, from, to, Actor());
        return FromResult(result);
    }

    /// <summary>فهرست کیف‌های پول</summary>
    [HttpGet("wallets")]
    [Authorize(Roles = "FranchiseWallet.Manage,FranchiseWallet.Approve,FranchiseWallet.Config,FranchiseWallet.Treasury")]
    public async Task<IActionResult> Wallets()
    {
        // Listing wallets is open to the Config and Treasury roles as well, but not to View.
        var result = await _service.ListWalletsAsync(Actor());
        return FromResult(result);
    }

    /// <summary>فعال‌سازی کیف پول نماینده</summary>
    [HttpPost("wallets/enable")]
    [Authorize(Roles = "FranchiseWallet.Config")]
    public async Task<IActionResult> EnableWallet([FromBody] FranchiseWalletEnableModel model)
    {
        // Only the Config role may enable a wallet, and the same role alone may change or read
        // wallet configuration further down.
        var result = await _service.EnableWalletAsync(model, Actor());
        return FromResult(result);
    }

    /// <summary>ساخت تعدیل – فقط نقش مدیر</summary>
    [HttpPost("adjustments")]
    [Authorize(Roles = "FranchiseWallet.Manage")]
    public async Task<IActionResult> CreateAdjustment([FromBody] FranchiseAdjustmentCreateModel model)
    {
        // Creating an adjustment is limited to Manage, while approving or rejecting it also admits
        // Approve.
        var result = await _service.CreateAdjustmentAsync(model, Actor());
        return FromResult(result);
    }

    /// <summary>تایید تعدیل</summary>
    [HttpPost("adjustments/{id:long}/approve")]
    [Authorize(Roles = "FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<IActionResult> ApproveAdjustment(long id)
    {
        var result = await _service.ApproveAdjustmentAsync(id, Actor());
        return FromResult(result);
    }

    /// <summary>رد تعدیل با ذکر دلیل</summary>
    [HttpPost("adjustments/{id:long}/reject")]
    [Authorize(Roles = "FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<IActionResult> RejectAdjustment(long id, [FromBody] FranchiseAdjustmentRejectModel model)
    {
        // Rejecting takes the id from the route and the reason model from the body, and both go to
        // the service together.
        var result = await _service.RejectAdjustmentAsync(id, model, Actor());
        return FromResult(result);
    }

    /// <summary>ناهماهنگی‌های لجر فرانچایز</summary>
    [HttpGet("issues")]
    [Authorize(Roles = "FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<IActionResult> Issues(
        [FromQuery] FranchiseLedgerIssueKind? kind,
        [FromQuery] int? agencyId,
        [FromQuery] bool includeResolved = false,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null)
    {
        // includeResolved defaults to false, so resolved issues are left out unless the caller
        // asks for them. The from and to bounds here are DateTime, whereas Summary takes
        // DateTimeOffset.
        var result = await _service.ListIssuesAsync(Actor(), kind, agencyId, includeResolved, from, to);
        return FromResult(result);
    }

    /// <summary>پیش‌بینی تبعات مالی یک سفارش</summary>
    [HttpGet("orders/{orderId:int}/forecast")]
    [Authorize(Roles = "FranchiseWallet.View,FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<IActionResult> Forecast(int orderId)
    {
        // Forecasting is readable by View, Manage and Approve, but reconciling the same order
        // further down is allowed only for Manage.
        var result = await _service.ForecastOrderAsync(orderId, Actor());
        return FromResult(result);
    }

    /// <summary>تنظیم پیکربندی یک کیف</summary>
    [HttpPut("wallets/{agencyId:int}/config")]
    [Authorize(Roles = "FranchiseWallet.Config")]
    public async Task<IActionResult> UpdateWalletConfig(int agencyId, [FromBody] FranchiseWalletConfigModel model)
    {
        // The agency comes from the route and the settings from the body. The config-history
        // endpoint below reads the recorded changes per agency.
        var result = await _service.UpdateWalletConfigAsync(agencyId, model, Actor());
        return FromResult(result);
    }

    /// <summary>تاریخچهٔ تغییرات پیکربندی یک کیف</summary>
    [HttpGet("wallets/{agencyId:int}/config-history")]
    [Authorize(Roles = "FranchiseWallet.Config")]
    public async Task<IActionResult> WalletConfigHistory(int agencyId)
    {
        var result = await _service.ListWalletConfigChangesAsync(agencyId, Actor());
        return FromResult(result);
    }

    /// <summary>تسویه سفارش</summary>
    [HttpPost("orders/{orderId:int}/reconcile")]
    [Authorize(Roles = "FranchiseWallet.Manage")]
    public async Task<IActionResult> Reconcile(int orderId)
    {
        var result = await _service.ReconcileOrderAsync(orderId, Actor());
        return FromResult(result);
    }

    /// <summary>نمایندهٔ مالک مشتری</summary>
    [HttpGet("customers/{customerId:int}/owner-agency")]
    [Authorize(Roles = "Customer.GetById,Customer.CreateOrUpdate,FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<IActionResult> GetCustomerOwner(int customerId)
    {
        // Reading the owner agency is also allowed for the customer roles Customer.GetById and
        // Customer.CreateOrUpdate. Setting it is allowed only for Customer.CreateOrUpdate, not for
        // any wallet role.
        var result = await _service.GetCustomerOwnerAsync(customerId, Actor());
        return FromResult(result);
    }

    /// <summary>تعیین یا تغییر نمایندهٔ مالک مشتری</summary>
    [HttpPut("customers/{customerId:int}/owner-agency")]
    [Authorize(Roles = "Customer.CreateOrUpdate")]
    public async Task<IActionResult> SetCustomerOwner(int customerId, [FromBody] CustomerOwnerAgencyModel model)
    {
        var result = await _service.SetCustomerOwnerAsync(customerId, model, Actor());
        return FromResult(result);
    }

    /// <summary>درخواست برداشت</summary>
    [HttpPost("withdrawals")]
    [Authorize(Roles = "FranchiseWallet.Withdraw")]
    public async Task<IActionResult> CreateWithdrawal([FromBody] FranchiseWithdrawalCreateModel model)
    {
        // Withdrawals have two role sides: Withdraw creates and cancels requests, and Treasury
        // transfers or rejects them.
        var result = await _withdrawals.CreateAsync(model, Actor());
        return FromResult(result);
    }

    /// <summary>لغو درخواست برداشت</summary>
    [HttpPost("withdrawals/{id:int}/cancel")]
    [Authorize(Roles = "FranchiseWallet.Withdraw")]
    public async Task<IActionResult> CancelWithdrawal(int id)
    {
        var result = await _withdrawals.CancelAsync(id, Actor());
        return FromResult(result);
    }

    /// <summary>انتقال وجه برداشت (نقش مالی)</summary>
    [HttpPost("withdrawals/{id:int}/transfer")]
    [Authorize(Roles = "FranchiseWallet.Treasury")]
    public async Task<IActionResult> TransferWithdrawal(int id, [FromBody] FranchiseWithdrawalTransferModel model)
    {
        // Transfer and reject each take a body model along with the route id, so the service gets
        // the details of the money movement or the reason for refusal.
        var result = await _withdrawals.TransferAsync(id, model, Actor());
        return FromResult(result);
    }

    /// <summary>رد درخواست برداشت با دلیل (نقش مالی)</summary>
    [HttpPost("withdrawals/{id:int}/reject")]
    [Authorize(Roles = "FranchiseWallet.Treasury")]
    public async Task<IActionResult> RejectWithdrawal(int id, [FromBody] FranchiseWithdrawalRejectModel model)
    {
        var result = await _withdrawals.RejectAsync(id, model, Actor());
        return FromResult(result);
    }

    /// <summary>لیست برداشت‌ها (فیلتر نماینده/وضعیت)</summary>
    [HttpGet("withdrawals")]
    [Authorize(Roles = "FranchiseWallet.View,FranchiseWallet.Withdraw,FranchiseWallet.Manage,FranchiseWallet.Approve,FranchiseWallet.Treasury")]
    public async Task<IActionResult> Withdrawals([FromQuery] int? agencyId, [FromQuery] Lada.Framework.Data.Domains.Network.FranchiseWithdrawalStatus? status)
    {
        // Both filters are optional, and the status enum type is written out with its full
        // namespace.
        var result = await _withdrawals.ListAsync(agencyId, status, Actor());
        return FromResult(result);
    }

    /// <summary>ثبت واریز نماینده (نقش مالی)</summary>
    [HttpPost("deposits")]
    [Authorize(Roles = "FranchiseWallet.Treasury")]
    public async Task<IActionResult> RecordDeposit([FromBody] FranchiseDepositCreateModel model)
    {
        // Deposits are recorded only by Treasury but can be listed by any of the five wallet roles
        // in the next action.
        var result = await _deposits.RecordAsync(model, Actor());
        return FromResult(result);
    }

    /// <summary>لیست واریزهای نماینده‌ها</summary>
    [HttpGet("deposits")]
    [Authorize(Roles = "FranchiseWallet.View,FranchiseWallet.Withdraw,FranchiseWallet.Manage,FranchiseWallet.Approve,FranchiseWallet.Treasury")]
    public async Task<IActionResult> Deposits([FromQuery] int? agencyId)
    {
        var result = await _deposits.ListAsync(agencyId, Actor());
        return FromResult(result);
    }

    /// <summary>جستجوی بدهی‌های کارمزد عودت</summary>
    [HttpGet("return-fee-debts")]
    [Authorize(Roles = "FranchiseWallet.View,FranchiseWallet.Manage,FranchiseWallet.Approve")]
    public async Task<IActionResult> ReturnFeeDebts([FromQuery] int? agencyId, [FromQuery] int? customerId, [FromQuery] FranchiseReturnFeeDebtStatus? status)
    {
        // agencyId, customerId and status are independent optional filters, passed to the debt
        // service as given.
        var result = await _debts.SearchAsync(agencyId, customerId, status, Actor());
        return FromResult(result);
    }

    /// <summary>تسویه بدهی کارمزد عودت خارج از سفارش – فقط مدیر</summary>
    [HttpPost("return-fee-debts/{entryId:long}/settle-outside")]
    [Authorize(Roles = "FranchiseWallet.Manage")]
    public async Task<IActionResult> SettleReturnFeeDebtOutside(long entryId, [FromBody] FranchiseReturnFeeDebtSettleModel model)
    {
        // Outside settlement is keyed by the ledger entry id as a long, not by the debt's order or
        // customer.
        var result = await _debts.SettleOutsideAsync(entryId, model, Actor());
        return FromResult(result);
    }

    /// <summary>
    /// Reads the current user from the request claims through UserHelper. A null user name becomes
    /// an empty string, so the actor never carries a null name. Each action calls this once, just
    /// before calling its service.
    /// </summary>
    private InternalPriceActor Actor()
    {
        var user = UserHelper.GetCurrentUser(User);
        return new InternalPriceActor(user.UserId, user.UserName ?? string.Empty);
    }

    /// <summary>
    /// The checks run in a fixed order: forbidden, then not found, then the Result value. For
    /// example, a result with IsForbidden true and Result Success still returns 403. In every
    /// branch the whole result object is sent as the body, so the caller receives it even on
    /// failure.
    /// </summary>
    private IActionResult FromResult<T>(InternalPriceResult<T> result)
    {
        if (result.IsForbidden)
        {
            return StatusCode(StatusCodes.Status403Forbidden, result);
        }

        if (result.IsNotFound)
        {
            return NotFound(result);
        }

        // Success maps to 200 and Error to 500. Any other Result value falls through to 400 Bad
        // Request.
        return result.Result switch
        {
            Lada.Framework.DTO.Result.Success => Ok(result),
            Lada.Framework.DTO.Result.Error => StatusCode(StatusCodes.Status500InternalServerError, result),
            _ => BadRequest(result)
        };
    }
}
