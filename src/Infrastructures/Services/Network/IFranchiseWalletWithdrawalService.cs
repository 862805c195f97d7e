using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Yêu cầu rút tiền của đại lý nhượng quyền. Rút KHÔNG đụng số dư ví (số dư là bút toán append-only):
    /// tạo yêu cầu là cam kết chỗ dùng sau khi HO duyệt chuyển tiền.
    /// </summary>
    public interface IFranchiseWalletWithdrawalService
    {
        /// <summary>
        /// Creating a request reserves the amount for later use and leaves the wallet balance
        /// unchanged.
        /// </summary>
        Task<InternalPriceResult<FranchiseWithdrawalItem>> CreateAsync(FranchiseWithdrawalCreateModel model, InternalPriceActor actor);
        /// <summary>
        /// Cancel, transfer and reject move the request between FranchiseWithdrawalStatus values;
        /// HO carries out the transfer.
        /// </summary>
        Task<InternalPriceResult<FranchiseWithdrawalItem>> CancelAsync(int id, InternalPriceActor actor);
        Task<InternalPriceResult<FranchiseWithdrawalItem>> TransferAsync(int id, FranchiseWithdrawalTransferModel model, InternalPriceActor actor);
        Task<InternalPriceResult<FranchiseWithdrawalItem>> RejectAsync(int id, FranchiseWithdrawalRejectModel model, InternalPriceActor actor);
        /// <summary>
        /// A null agencyId or status lists every agency or every status the actor can see.
        /// </summary>
        Task<InternalPriceResult<FranchiseWithdrawalListItem>> ListAsync(int? agencyId, FranchiseWithdrawalStatus? status, InternalPriceActor actor);
    }
}
