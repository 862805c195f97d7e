/*
 * Records the payout of a reconciliation's net amount as an expense from the transferring user's
 * collaborator-cash wallet. The wallet is looked up by user and wallet type and created with a
 * zero balance if absent. The transaction books the whole net amount as transfer (none as cash),
 * the wallet balance drops by that amount, the transaction is saved, then the wallet, and finally
 * the reconciliation is linked to the transaction.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Google.Apis.Auth;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public partial class ReconciliationService : IReconciliationService
    {
        #region Private Methods

        /// <summary>
        /// Create reconciliation transaction
        /// </summary>
        private async Task CreateReconciliationTransaction(Reconciliation reconciliation, TransferReconciliationModel model)
        {
            try
            {
                // Find or create collaborator cash wallet for user
                var wallet = await _walletRepository.Query()
                    .FirstOrDefaultAsync(w => w.UserId == model.TransferredBy && w.WalletType == Lada.Framework.Data.Enums.WalletType.COLLABORATOR_CASH);

                // A user with no collaborator-cash wallet gets one here, so the payout always has
                // a wallet to debit.
                if (wallet == null)
                {
                    wallet = new Lada.Framework.Data.Domains.Finance.Wallets.Wallet
                    {
                        UserId = model.TransferredBy,
                        Balance = 0m,
                        WalletType = Lada.Framework.Data.Enums.WalletType.COLLABORATOR_CASH,
                        WalletStatus = WalletStatus.ACTIVE
                    };
                    // Fills the common audit fields with the transferring user's id and username;
                    // the returned object replaces the local one.
                    wallet = wallet.UpdateCommonInt(model.TransferredBy, model.TransferredByUsername);
                    await _walletRepository.InsertAsync(wallet);
                }

                // Create transaction
                var transaction = new Lada.Framework.Data.Domains.Finance.Wallets.Transaction
                {
                    Description = $"Chuyển tiền đối soát {reconciliation.Code} cho khách hàng {reconciliation.Customer?.FullName}",
                    WalletId = wallet.Id,
                    Amount = reconciliation.NetAmount,
                    CashAmount = 0m,
                    TransferAmount = reconciliation.NetAmount,
                    Note = $"Đối soát: {reconciliation.Code}. {model.Note}",
                    TransactionType = Lada.Framework.Data.Enums.TransactionType.TRANSFER_AMOUNT,
                    TransactionDate = DateTimeOffset.Now,
                    TransactionDirection = TransactionDirection.Expense
                };
                transaction = transaction.UpdateCommonGuid(model.TransferredBy, model.TransferredByUsername);

                // Update wallet balance
                wallet.Balance -= reconciliation.NetAmount;
                // The post-transaction balance is taken after the debit. For a wallet just created
                // at 0 and a net amount of 1,500,000, both the wallet and the transaction show
                // -1,500,000.
                transaction.BalanceAfterTransaction = wallet.Balance;

                // Save transaction
                await _transactionRepository.InsertAsync(transaction);
                await _walletRepository.UpdateAsync(wallet);

                // Update reconciliation with transaction ID
                reconciliation.TransactionId = transaction.Id;
                await _reconciliationRepository.UpdateAsync(reconciliation);
            }
            catch (Exception ex)
            {
                // Only the message text is kept. The original exception type and stack trace do
                // not reach callers.
                throw new Exception("Lỗi khi tạo giao dịch: " + ex.Message);
            }
        }

        #endregion
    }
}
