using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Wallet

        /// <summary>
        /// Map Wallet entity to WalletItem (for list/grid)
        /// </summary>
        /// <param name="entity">Wallet entity</param>
        /// <returns>WalletItem</returns>
        public static Items.Finances.WalletItem ToItem(this Lada.Framework.Data.Domains.Finance.Wallets.Wallet entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.Wallets.Wallet, Items.Finances.WalletItem>();
        }

        /// <summary>
        /// Map Wallet entity to WalletDetailModel (for detail view with computed properties)
        /// </summary>
        /// <param name="entity">Wallet entity</param>
        /// <returns>WalletDetailModel</returns>
        public static Models.Finances.WalletDetailModel ToModel(this Lada.Framework.Data.Domains.Finance.Wallets.Wallet entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.Wallets.Wallet, Models.Finances.WalletDetailModel>();
        }

        #endregion
    }
}
