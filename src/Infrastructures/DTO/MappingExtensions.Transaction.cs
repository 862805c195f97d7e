/*
 * Maps a wallet Transaction entity to its finance list item with one direct MapTo call.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Transaction

        /// <summary>
        /// Map Transaction entity to TransactionItem (for list/grid)
        /// </summary>
        /// <param name="entity">Transaction entity</param>
        /// <returns>TransactionItem</returns>
        public static Items.Finances.TransactionItem ToItem(this Lada.Framework.Data.Domains.Finance.Wallets.Transaction entity)
        {
            // Calls MapTo directly instead of forwarding to FinanceMappingExtensions, which
            // declares a ToItem for the same entity type.
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.Wallets.Transaction, Items.Finances.TransactionItem>();
        }

        #endregion
    }
}
