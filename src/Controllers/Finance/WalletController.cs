/*
 * Exposes wallet endpoints under api/Wallet for searching wallets and their transactions, quick
 * suggestions, reading one wallet or the caller's own, transferring money and, for Founder users,
 * adjusting a balance. Reads go to IWalletService. A transfer first resolves the caller's wallet
 * through IWalletService, then hands its id together with the form model to
 * IWalletTransferService. Actions that need the caller answer 401 when UserHelper can't resolve
 * one. User-facing failures come back as 400 or 404 with a message object rather than a Fail
 * result.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class WalletController : ControllerBase
    {
        private readonly IWalletService _walletService;
        private readonly IWalletTransferService _walletTransferService;
        private readonly IUserService _userService;

        public WalletController(IWalletService walletService, IWalletTransferService walletTransferService, IUserService userService)
        {
            _walletService = walletService;
            _walletTransferService = walletTransferService;
            _userService = userService;
        }

        /// <summary>
        /// Tìm kiếm ví
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        [HttpPost("Search")]
        [Authorize(Roles = "Wallet.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _walletService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Lấy danh sách giao dịch ví
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        [HttpPost("GetTransactions")]
        [Authorize(Roles = "Wallet.GetTransactions")]
        public async Task<IActionResult> GetTransactions([FromBody] SmartTableParam param)
        {
            // Transactions are searched with the same SmartTableParam shape as wallets, but
            // through a separate service method.
            var result = await _walletService.SearchTransactions(param);
            return Ok(result);
        }

        /// <summary>
        /// Tìm kiếm ví nhanh
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        [HttpGet("GetSuggestions")]
        [Authorize(Roles = "Wallet.GetSuggestions")]
        public async Task<IActionResult> GetSuggestions([FromQuery] string keyword)
        {
            // The keyword comes from the query string, as in GET
            // api/Wallet/GetSuggestions?keyword=abc, and is passed on unchanged.
            var result = await _walletService.GetSuggestions(keyword);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Wallet.GetById")]
        public async Task<IActionResult> GetById(int id)
        { 
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return Unauthorized();
            }

            // The caller's id is passed beside the wallet id, so the service receives both who is
            // asking and which wallet is wanted.
            var result = await _walletService.GetById(id, currentUser.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Lấy ví của tôi
        /// </summary>
        /// <returns></returns>
        [HttpGet("GetMyWallet")]
        [Authorize(Roles = "Wallet.GetMyWallet")]
        public async Task<IActionResult> GetMyWallet()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return Unauthorized();
            }

            // The caller's id fills both arguments, the same value GetById sends as its second
            // argument.
            var wallet = await _walletService.GetWalletByUserId(currentUser.UserId, currentUser.UserId);
            // A wallet with an Id of 0 or less counts as not found, just like null, and produces
            // 404 with a message.
            if (wallet == null || wallet.Id <= 0)
            {
                return NotFound(new { message = "Không tìm thấy ví của người dùng" });
            }

            return Ok(wallet);
        }

        /// <summary>
        /// Chuyển tiền giữa các ví
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("Transfer")]
        [Authorize(Roles = "Wallet.Transfer")]
        public async Task<IActionResult> Transfer([FromForm] TransferWalletModel model)
        {
            // The model is bound from a form rather than JSON because it carries the uploaded
            // proof image.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return Unauthorized();
            }
            // The proof image check runs before any wallet lookup, so a request without one never
            // reaches a service.
            if (model.ProofImage == null)
            {
                return BadRequest(new { message = "Vui lòng upload ảnh chứng từ" });
            }
            var wallet = await _walletService.GetWalletByUserId(currentUser.UserId, currentUser.UserId);
            if (wallet == null)
            {
                return BadRequest(new { message = "Không tìm thấy ví của người dùng" });
            }
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            // The source wallet id passed first is taken from the caller's own wallet found above,
            // not from the request.
            var result = await _walletTransferService.Transfer(wallet.Id, model);
            return Ok(result);
        }


        /// <summary>
        /// Only users in the Founder role may call this action; the target wallet comes from the
        /// path, as in POST api/Wallet/BalanceAdjustment/7.
        /// </summary>
        [HttpPost("BalanceAdjustment/{walletId}")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> BalanceAdjustment(int walletId, [FromBody] BalanceAdjustmentModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return Unauthorized();
            }

            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _walletService.BalanceAdjustment(walletId, model);
            
            // Here the service result decides the status code: Success gives 200 and any other
            // result gives 400, both with the same result body.
            if (result.Result == Result.Success)
            {
                return Ok(result);
            }
            else
            {
                return BadRequest(result);
            }
        }
    }
}
