/*
 * Extension wrappers for finance entities. Expense, BankAccount, BankTransaction and
 * BankStatementImport forward to the matching static helper in Profiles.FinanceMappingExtensions.
 * VatInvoice converts in both directions with its own MapTo calls. No method holds state, so the
 * result depends only on the entity passed and the configured mapping.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Finances
        #region Expense
        public static Items.Finances.ExpenseItem ToItem(this Lada.Framework.Data.Domains.Finance.Expense entity)
        {
            // The helper is named in full because entity.ToItem() here would bind to this same
            // wrapper, the nearest extension for Expense, and recurse without end. The same holds
            // for each forwarding call below.
            return Profiles.FinanceMappingExtensions.ToItem(entity);
        }

        public static Models.Finances.ExpenseModel ToModel(this Lada.Framework.Data.Domains.Finance.Expense entity)
        {
            return Profiles.FinanceMappingExtensions.ToModel(entity);
        }
        #endregion


        #region BankAccount

        public static Items.Finances.BankAccountItem ToItem(this Lada.Framework.Data.Domains.Finance.BankAccount entity)
        {
            return Profiles.FinanceMappingExtensions.ToItem(entity);
        }

        #endregion

        #region BankTransaction

        public static Items.Finances.BankTransactionItem ToItem(this Lada.Framework.Data.Domains.Finance.BankTransaction entity)
        {
            return Profiles.FinanceMappingExtensions.ToItem(entity);
        }

        #endregion

        #region BankStatementImport

        public static Items.Finances.BankStatementImportItem ToItem(this Lada.Framework.Data.Domains.Finance.BankStatementImport entity)
        {
            return Profiles.FinanceMappingExtensions.ToItem(entity);
        }

        #endregion

        #region VatInvoice

        public static Items.Finance.VatInvoiceItem ToItem(this Lada.Framework.Data.Domains.Finance.VatInvoice entity)
        {
            // VatInvoice has no dedicated profile helper here and maps directly through
            // AutoMapper.
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.VatInvoice, Items.Finance.VatInvoiceItem>();
        }

        /// <summary>
        /// Takes VatInvoiceModel from Models.Finance, a different namespace from the
        /// Models.Finances types that ExpenseModel above comes from.
        /// </summary>
        public static Lada.Framework.Data.Domains.Finance.VatInvoice ToEntity(this Models.Finance.VatInvoiceModel model)
        {
            return model.MapTo<Models.Finance.VatInvoiceModel, Lada.Framework.Data.Domains.Finance.VatInvoice>();
        }

        #endregion
        #endregion
    }
}
