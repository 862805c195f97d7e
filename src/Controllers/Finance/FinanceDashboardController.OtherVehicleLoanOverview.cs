using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.DTO.SmartTable.Filter;
using Lada.Framework.Helpers;
using Lada.Framework.Infrastructures;
using Lada.Framework.Interfaces.Services.Finance;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System;
using System.Linq;

namespace Soldevel.BackEnd.Controllers.Finance;

/// <summary>
/// 財務總覽 ( Dashboard ) API：維護後台首頁的「尚未撥款」、「本月撥款」、
/// 「本月回傳」、「月結確認」、「預期回傳」五個匯總資訊。
/// <para>
/// 相關資料：
/// </para>
/// <list type="number">
///   <item><see cref="DismissedLoanSummaryItem"/></item>
///   <item><see cref="TransferredLoanSummaryItem"/></item>
///   <item><see cref="TransferredRePaymentSummaryItem"/></item>
/// </list>
/// </summary>
[OpenApiExplicitGroup("FinanceDashboard", "財務總覽")]
[Route("api/[controller]")]
[ApiController]
[Authorize]
public partial class FinanceDashboardController : ControllerBase
{
    /// <summary>
    /// The user context is created per controller instance rather than injected. Dealer is read
    /// from it on every request, and each endpoint rejects the request when that value is null or
    /// empty.
    /// </summary>
    private readonly CurrentUser cu = new CurrentUser();
    private readonly SoldevelDbContext _dc;
    private readonly IVehicleLoanService _vlService;
    private readonly IVehicleRePaymentService _rpService;
    private readonly IVehicleAmortizationService _amService;
    private readonly IFinancialStatementService _fsService;

    /// <summary>
    /// All services and the context come from dependency injection. The data context is stored but
    /// not used by any action here, since every query goes through the financial statement service.
    /// </summary>
    public FinanceDashboardController(IVehicleLoanService vlService,
        IVehicleRePaymentService rpService,
        IVehicleAmortizationService amService,
        IFinancialStatementService fsService,
        SoldevelDbContext dc)
    {
        _vlService = vlService;
        _rpService = rpService;
        _amService = amService;
        _fsService = fsService;
        _dc = dc;
    }

    #region API Subs

    #region 尚未撥款

    /// <summary>
    /// 取得「尚未撥款」的購車貸款清單與總金額。
    /// 「尚未撥款」定義：經銷商已送出貸款申請（SendApplyAt 有值）、客服確認資料（ApprovalAt 有值），
    /// 但公司尚無撥款紀錄（倩務記錄不存在 <see cref="VehicleRePayment"/>）
    /// 且貸款說明狀態尚未終止（<see cref="VehicleLoan.CaseState"/> 不為 0 / 4 / 44）。
    /// <para>
    /// 不依經銷商分開存取；返回結果將依照所有經銷商進行總計。
    /// </para>
    /// </summary>
    /// <returns>回傳<see cref="DismissedLoanSummaryItem"/>泛型集合的總計金額彙整。</returns>
    [OpenApiOperation("財務總覽 - 尚未撥款査詢", "取得尚未撥款的購車貸款清單，以及尚未撥款的總清單與總金額。")]
    [SwaggerResponse(StatusCodes.Status200OK, "查詢成功。回傳購車貸款清單與總金額。", typeof(DismissedLoanSummaryDTO))]
    [HttpGet("dismissed-loans")]
    public async Task<IActionResult> GetDismissedLoansAsync()
    {
        // The signed-in user must carry a dealer value, or the request is refused with 400 before
        // any query runs. The value itself is not passed on: every totals call below uses the same
        // fixed dealer clause, so results cover both listed dealers whoever is signed in.
        if (string.IsNullOrEmpty(cu.Dealer))
            return BadRequest("無法取得經銷商資訊。");

        // 此方法提供給 Vehicle Loan Manager 頁中 Dashboard 功能來使用 ( 此處 Dealer 是已固定的字串，請無視建議進行更改 )
        var _ = await _fsService.GetFirstDismissedLoansAsync("and Dealer in ( 'AA', 'AB' )");

        // The result is wrapped in the shared success envelope, so clients always unwrap the same
        // shape whatever the service returned.
        return Ok(ResponseResult.Success(_));
    }
    #endregion

    #region 本月撥款
    /// <summary>
    /// 取得「本月撥款」的購車貸款清單與總金額。
    /// 「本月撥款」定義：本月公司實際撥款的貸款案件（<see cref="VehicleRePayment.RePaymentDate"/> 落於當月），
    /// 並排除已終止案件（<see cref="VehicleLoan.CaseState"/> 為 0 / 4 / 44）。
    /// <para>
    /// 不依經銷商分開存取；返回結果將依照所有經銷商進行總計。
    /// </para>
    /// </summary>
    /// <returns>回傳<see cref="TransferredLoanSummaryItem"/>泛型集合的總計金額彙整。</returns>
    [OpenApiOperation("財務總覽 - 本月撥款査詢", "取得本月撥款的購車貸款清單，以及本月撥款的總清單與總金額。")]
    [SwaggerResponse(StatusCodes.Status200OK, "查詢成功。回傳購車貸款清單與總金額。", typeof(TransferredLoanSummaryDTO))]
    [HttpGet("transferred-loans")]
    public async Task<IActionResult> GetTransferredLoansAsync()
    {
        // This guard matches the others: a missing dealer value means a 400 response and no query.
        if (string.IsNullOrEmpty(cu.Dealer))
            return BadRequest("無法取得經銷商資訊。");

        // 此方法提供給 Vehicle Loan Manager 頁中 Dashboard 功能來使用 ( 此處 Dealer 是已固定的字串，請無視建議進行更改 )
        var _ = await _fsService.GetFirstMonthTransferredLoansAsync("and Dealer in ( 'AA', 'AB' )");
        // This returns this month's paid-out totals inside the same success envelope used by the
        // other dashboard endpoints.
        return Ok(ResponseResult.Success(_));
    }
    #endregion

    #region 本月回傳
    /// <summary>
    /// 取得「本月回傳」的經銷商回傳登錄總金額與清單。
    /// 「本月回傳」定義：本月壓款登錄（<see cref="VehicleRePayment.ReturnYearMonth"/> 落於當月）。
    /// 用於 Dashboard 回傳徽章與回傳報表。
    /// </summary>
    /// <returns>回傳<see cref="TransferredLoanSummaryItem"/>泛型集合的總計金額彙整。</returns>
    [OpenApiOperation("財務總覽 - 本月回傳査詢", "取得本月回傳的購車貸款清單，以及本月回傳的總清單與總金額。")]
    [SwaggerResponse(StatusCodes.Status200OK, "查詢成功。回傳購車貸款清單與總金額。", typeof(decimal))]
    [HttpGet("transferred-rePayments")]
    public async Task<IActionResult> GetTransferredRePaymentAsync()
    {
        // The dealer guard here is the same as on the other endpoints.
        if (string.IsNullOrEmpty(cu.Dealer))
            return BadRequest("無法取得經銷商資訊。");

        // 此方法提供給 Vehicle Loan Manager 頁中 Dashboard 功能來使用 ( 此處 Dealer 是已固定的字串，請無視建議進行更改 )
        var _ = await _fsService.GetFirstMonthTransferredRePaymentsAsync("and Dealer in ( 'AA', 'AB' )");
        // The payload is whatever the service returned for this month's returns, wrapped in the
        // success envelope.
        return Ok(ResponseResult.Success(_));
    }
    #endregion

    #region 預期回傳
    /// <summary>
    /// 依當月西元日期 <c>Day</c> 指定可回傳的日數 / 頻率規則，取得<b>當月有簽帳紀錄案件</b>的預期回傳分段資訊。
    /// <para>
    /// 結果為「垂直分段」結構：每一段對應一個 <paramref name="Day"/>，
    /// 包含該日數對應的「實際帳面本息和」與「預計回傳金額」兩個分項。
    /// </para>
    /// </summary>
    /// <param name="Day">
    /// 西元 1～31 的日數，對應 Dashboard 主畫面的「本月預期回傳金額」下拉切換清單
    /// ( <c>可回傳的日數 / 頻率</c>，供業務了解目前回傳進度 )。
    /// <para>
    /// 可用規則（依下列順序由其中一條或多條組合）：
    /// </para>
    /// <list type="number">
    ///   <item>
    ///     <description>
    ///       <b>每天</b>：可在當月不同天數查看當月壓款的「實際帳面本息和」與「預計回傳金額」，
    ///       以利了解回傳是否依預期向前推進。
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>每周</b>：每周顯示當月至該日止的「實際帳面本息和」與「預計回傳金額」小計，
    ///       便利業務週報。
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>五日強制顯示</b>：如果當月最後一周的最後一天 <b>沒有</b> 回傳資料，
    ///       則強制顯示 5 日的金額（避免 UI 上「截點」瞬間消失）。
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>當月最後一日強制顯示</b>：如果參數為當月最後一日（例如當月為 28 日，
    ///       但使用者選了 30 日），則強制顯示該月最後一天的金額。
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       <b>每月客戶回傳日前 <c>_N</c> 天至當月最後一日止強制顯示</b>
    ///       ( 指定 30 日前一、或兩、或三日者會需要 " day:30 and month:5 " 等規則 )：
    ///       <list type="bullet">
    ///         <item>
    ///           <description>
    ///             當使用者選擇的日數 <c>≥ 26</c>（例如 28、30、31 日），需連續顯示「客戶回傳日前 3 天」起至當月最後一日的金額。
    ///           </description>
    ///         </item>
    ///         <item>
    ///           <description>
    ///             例如：當月為 30 日，使用者選 28 日（客戶回傳日前 2 天），
    ///             則再強制顯示 <b>29 日、30 日</b>。
    ///           </description>
    ///         </item>
    ///       </list>
    ///       <para>
    ///       特別注意：在搜尋特定月份的時候，顯示 28 日 ( 以上 ) 那種需要讓使用者知道當月有這一天的，改 30/31 顯示到 29/30 為主，
    ///       那改傳 AsOf 日期 ( 對應那月當月的最後一天 ) 就好了，或者強制使用 day:30 and month:5 規則 ( 可能需要用 from &amp; to日期填日避免有人亂用 )。
    ///       </para>
    ///     </description>
    ///   </item>
    /// </list>
    /// <para>
    /// 注意：若 <c>Day</c> 為當月最後一日而當月的 28/29/30/31 日皆無回傳，僅回傳零值一筆。
    /// 另外，此 <c>Day</c> 影響結果：
    /// </para>
    /// <list type="bullet">
    ///   <item><description><see cref="DashboardExpectItem.ActualPrincipalInterest"/></description></item>
    ///   <item><description><see cref="DashboardExpectItem.ExpectedAmount"/></description></item>
    /// </list>
    /// </param>
    /// <returns>
    /// 回傳 <see cref="TransferredRePaymentSummaryItem"/> 泛型集合的總計金額彙整；
    /// 結構與 <see cref="GetTransferredRePaymentAsync"/> 相同，
    /// 但僅包含「<c>Day</c> 當天及之後」的回傳資料。
    /// </returns>
    [OpenApiOperation("財務總覽 - 預期回傳", "當月尚未完成撥款的購車貸款清單，以及預銷售紀錄與總清單與總金額。")]
    [SwaggerResponse(StatusCodes.Status200OK, "查詢成功。回傳購車貸款清單與總金額。", typeof(DashboardExpectSummaryDTO))]
    [HttpGet("dayToDate/{Day}")]
    public async Task<IActionResult> GetDayReturnAsync(int Day)
    {
        // Day is taken from the route as an int and is not range-checked here. Values outside 1 to
        // 31, or past the end of the current month, go to the service as given.
        if (string.IsNullOrEmpty(cu.Dealer))
            return BadRequest("無法取得經銷商資訊。");

        // 此方法提供給 Vehicle Loan Manager 頁中 Dashboard 功能來使用 ( 此處 Dealer 是已固定的字串，請無視建議進行更改 )
        var _ = await _fsService.GetAsyncDayAndDateRePayments($"and Dealer in ( 'AA', 'AB' )", Day);
        // This returns the expected-return segments for the current month in the shared envelope.
        return Ok(ResponseResult.Success(_));
    }



    /// <summary>
    /// 依當月西元日期 <c>Day</c> 與 <c>months</c> 指定可回傳的日數 / 頻率規則，取得<b>有簽帳紀錄案件</b>的預期回傳分段資訊。
    /// <para>
    /// 結果為「垂直分段」結構：每一段對應一個 <paramref name="Day"/>，
    /// 包含該日數對應的「實際帳面本息和」與「預計回傳金額」兩個分項。
    /// </para>
    /// </summary>
    /// <param name="Day">
    /// 西元 1～31 的日數，對應 Dashboard 主畫面的「本月預期回傳金額」下拉切換清單。
    /// </param>
    /// <param name="months">查詢的月份範圍。</param>
    /// <returns>
    /// 回傳 <see cref="TransferredRePaymentSummaryItem"/> 泛型集合的總計金額彙整。
    /// </returns>
    [OpenApiOperation("財務總覽 - 預期回傳", "當月尚未完成撥款的購車貸款清單，以及預銷售紀錄與總清單與總金額。")]
    [SwaggerResponse(StatusCodes.Status200OK, "查詢成功。回傳購車貸款清單與總金額。", typeof(DashboardExpectSummaryDTO))]
    [HttpGet("dayToDate/{Day}/{months}")]
    public async Task<IActionResult> GetDayReturnAsync(int Day, int months)
    {
        // A second route adds a months segment. Both overloads apply the same dealer guard.
        if (string.IsNullOrEmpty(cu.Dealer))
            return BadRequest("無法取得經銷商資訊。");

        // 此方法提供給 Vehicle Loan Manager 頁中 Dashboard 功能來使用 ( 此處 Dealer 是已固定的字串，請無視建議進行更改 )
        var _ = await _fsService.GetAsyncDayAndDateRePayments($"and Dealer in ( 'AA', 'AB' )", Day, months);
        // Same envelope and clause as the single-month overload. The extra months value goes
        // straight to the service unchanged, so its range and meaning are decided there.
        return Ok(ResponseResult.Success(_));
    }

    #endregion

    #region 帳款轉出總表與月結對帳單

    /// <summary>
    /// 帳款轉出總表：仍需「未完成」(未上傳交票憑據 / 未回傳 / 回傳不足 / 尚在交易當月) 的回傳紀錄。交易月自 2026-05 起。
    /// </summary>
    [OpenApiOperation("帳款轉出總表", "交易期間中尚未完成交票憑據上傳/對回款或回款不足的回傳紀錄(SmartTable)。")]
    [SwaggerResponse(StatusCodes.Status200OK, "查詢成功。", typeof(SmartTableResult<CustomerTransferPaymentSummaryItem>))]
    [HttpPost("transfer-payments/table")]
    public async Task<IActionResult> GetTransferPaymentSummaryTableAsync([FromBody] SmartTableRequest request)
    {
        // The paged table endpoints apply the same dealer guard as the totals endpoints.
        if (string.IsNullOrEmpty(cu.Dealer))
            return BadRequest("無法取得經銷商資訊。");

        // The first argument is an SQL condition fragment beginning with "and". The service
        // appends it to its own WHERE clause, so it has to stay a complete condition with that
        // leading keyword.
        var _ = await _fsService.GetTransferPaymentSummaryTableAsync($"and Dealer in ( 'AA', 'AB' )", request);
        return Ok(ResponseResult.Success(_));
    }

    /// <summary>
    /// 客戶月結對帳單：附有交票憑據的回傳紀錄，依交易月份(與我方對帳的個案)。
    /// </summary>
    [OpenApiOperation("客戶月結對帳單", "已附交票憑據、與我方對帳的回傳紀錄，依交易月份(SmartTable)。")]
    [SwaggerResponse(StatusCodes.Status200OK, "查詢成功。", typeof(SmartTableResult<CustomerReconciliationSlipItem>))]
    [HttpPost("reconciliation-slip/table")]
    public async Task<IActionResult> GetReconciliationSlipTableAsync([FromBody] SmartTableRequest request)
    {
        // This guard is the same as on the transfer table endpoint.
        if (string.IsNullOrEmpty(cu.Dealer))
            return BadRequest("無法取得經銷商資訊。");

        // The request body's paging, sorting and filter settings are passed through unchanged
        // together with the fixed dealer clause. The service shapes the result into the SmartTable
        // form.
        var _ = await _fsService.GetReconciliationSlipTableAsync($"and Dealer in ( 'AA', 'AB' )", request);
        return Ok(ResponseResult.Success(_));
    }

    #endregion

    #endregion
}
