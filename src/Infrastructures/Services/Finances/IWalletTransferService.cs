/*
 * Declares a transfer out of the source wallet id, described by the model.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

public interface IWalletTransferService
{
    Task<WalletTransferResult> Transfer(int sourceWalletId, TransferWalletModel model);
}
