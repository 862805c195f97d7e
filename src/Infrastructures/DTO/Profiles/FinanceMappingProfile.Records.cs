/*
 * Registers AutoMapper pairs for finance categories, expenses, incomes, transfer bills, bank
 * accounts, fuel card statements, vehicle loans, banks, wallets and prices, all through
 * CreateOrExtendMap on this partial profile. MapFinanceRecords first lists each pair bare, then
 * adds member rules per pair in regions. Those rules flatten names read from navigations, and they
 * skip navigations, child collections and server-set fields when a request model is mapped onto an
 * entity. MapExtensionPairs adds pairs that copy members by matching names, plus wallet and price
 * pairs with explicit rules. Both methods are private, so they take effect only when another part
 * of this partial class calls them.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public partial class FinanceMappingProfile
{
    /// <summary>
    /// The pairs only the older whole copy of this profile (FinanceMappingProfile.OtherWholeProfile.cs,
    /// out of the build) mapped, with those of its member rules that name members of this program's
    /// entities and DTOs. Every pair is registered first, so the ToItem/ToModel/ToEntity extensions
    /// find it.
    /// </summary>
    private void MapFinanceRecords()
    {
        CreateOrExtendMap<ExpenseCategory, ExpenseCategoryItem>();
        CreateOrExtendMap<ExpenseCategoryModel, ExpenseCategory>();
        CreateOrExtendMap<IncomeCategory, IncomeCategoryItem>();
        CreateOrExtendMap<IncomeCategoryModel, IncomeCategory>();
        // Expense maps three ways: to a list item, to its model, and from the model back onto an
        // entity. Income below follows the same pattern.
        CreateOrExtendMap<Expense, ExpenseItem>();
        CreateOrExtendMap<Expense, ExpenseModel>();
        CreateOrExtendMap<ExpenseModel, Expense>();
        CreateOrExtendMap<ExpenseHistory, ExpenseHistoryItem>();
        CreateOrExtendMap<Income, IncomeItem>();
        CreateOrExtendMap<Income, IncomeModel>();
        CreateOrExtendMap<IncomeModel, Income>();
        CreateOrExtendMap<IncomeHistory, IncomeHistoryItem>();
        CreateOrExtendMap<TransferPaymentBill, TransferPaymentBillItem>();
        CreateOrExtendMap<TransferPaymentBill, TransferPaymentBillDetailModel>();
        CreateOrExtendMap<TransferPaymentBillOrder, TransferPaymentBillOrderItem>();
        CreateOrExtendMap<CreateTransferPaymentBillModel, TransferPaymentBill>();
        // MemberList.None turns off AutoMapper's check for unmapped destination members on this
        // pair, so item members with no matching source do not fail configuration validation.
        CreateOrExtendMap<UserBankAccount, UserBankAccountItem>(MemberList.None);
        CreateOrExtendMap<UserBankAccountModel, UserBankAccount>();
        // These item fields have no same-named source member. Their values are read through the
        // CustomerReconciliationSlip, VatInfo and Media navigations instead of by name.
        CreateOrExtendMap<TaxInvoice, TaxInvoiceItem>()
            .ForMember(x => x.ReconciliationSlipCode, opt => opt.MapFrom(y => y.CustomerReconciliationSlip.Code))
            .ForMember(x => x.TaxCode, opt => opt.MapFrom(y => y.VatInfo.TaxCode))
            .ForMember(x => x.CompanyName, opt => opt.MapFrom(y => y.VatInfo.CompanyName))
            .ForMember(x => x.Address, opt => opt.MapFrom(y => y.VatInfo.Address))
            .ForMember(x => x.InvoiceEmail, opt => opt.MapFrom(y => y.VatInfo.InvoiceEmail))
            .ForMember(x => x.PdfUrl, opt => opt.MapFrom(y => y.Media.SystemPath));
        // The card number comes from the related FuelCard rather than from the statement row
        // itself.
        CreateOrExtendMap<FuelCardStatement, FuelCardStatementItem>().ForMember(x => x.FuelCardNumber, opt => opt.MapFrom(y => y.FuelCard.CardNumber));
        CreateOrExtendMap<FuelCardStatementModel, FuelCardStatement>();
        CreateOrExtendMap<VehicleLoan, VehicleLoanItem>();
        CreateOrExtendMap<VehicleLoanModel, VehicleLoan>();
        // The truck link maps both ways. In the model-to-entity direction, its VehicleLoan and
        // Truck navigations are skipped further down.
        CreateOrExtendMap<VehicleLoanTruck, VehicleLoanTruckModel>();
        CreateOrExtendMap<VehicleLoanTruckModel, VehicleLoanTruck>();
        // The bank account model has no validation of unmapped members, and its Id is ignored
        // further down.
        CreateOrExtendMap<BankAccountModel, UserBankAccount>(MemberList.None);
        CreateOrExtendMap<LoanSettlement, LoanSettlementItem>();
        CreateOrExtendMap<ChartOfAccount, ChartOfAccountItem>();
        CreateOrExtendMap<VatInvoice, VatInvoiceItem>();
        // Interest periods map from their model on their own pair, because the loan
        // model-to-entity map ignores the InterestPeriods collection.
        CreateOrExtendMap<LoanInterestPeriodModel, LoanInterestPeriod>();

        #region ExpenseCategory
        // A category without a parent has a null ParentName.
        CreateOrExtendMap<ExpenseCategory, ExpenseCategoryItem>().ForMember(
            x => x.ParentName,
            x => x.MapFrom(y => y.Parent != null ? y.Parent.Name : null));
        // A top-level category keeps a null ParentId, which the hierarchy reads as a root.
        CreateOrExtendMap<ExpenseCategory, ExpenseCategoryItem>().ForMember(
            x => x.ParentId,
            x => x.MapFrom(y => y.ParentId));
        // Parent and children are not copied from the model, so an edit cannot re-parent a
        // category or replace its subtree through these navigations.
        CreateOrExtendMap<ExpenseCategoryModel, ExpenseCategory>().ForMember(
            x => x.Parent,
            opt => opt.Ignore());
        #endregion
        #region IncomeCategory
        // Same parent and child rules as the expense categories above. A root has a null
        // ParentName and a null ParentId.
        CreateOrExtendMap<IncomeCategory, IncomeCategoryItem>().ForMember(
            x => x.ParentName,
            x => x.MapFrom(y => y.Parent != null ? y.Parent.Name : null));
        // Each of these calls adds one member rule to a pair already listed at the top of the
        // method.
        CreateOrExtendMap<IncomeCategory, IncomeCategoryItem>().ForMember(
            x => x.ParentId,
            x => x.MapFrom(y => y.ParentId));
        CreateOrExtendMap<IncomeCategoryModel, IncomeCategory>().ForMember(
            x => x.Parent,
            opt => opt.Ignore());
        #endregion
        #region CreateTransferPaymentBillModel
        // Navigations and server-computed amounts are not taken from the create request. They
        // are filled in by other code after mapping, and the listed members stay at their
        // entity defaults.
        CreateOrExtendMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.Customer, opt => opt.Ignore());
        // The bill's Transaction is not taken from the request either.
        CreateOrExtendMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.Transaction, opt => opt.Ignore());
        #endregion
        #region UserBankAccount
        // User and Bank must be loaded for this item.
        CreateOrExtendMap<UserBankAccount, UserBankAccountItem>().ForMember(
            x => x.UserFullName,
            x => x.MapFrom(y => y.User.FullName));
        // The model carries no User, Bank or Expenses navigation onto the entity, so an edit
        // changes only the account's own fields.
        CreateOrExtendMap<UserBankAccountModel, UserBankAccount>().ForMember(
            x => x.User,
            opt => opt.Ignore());
        CreateOrExtendMap<UserBankAccountModel, UserBankAccount>().ForMember(
            x => x.Bank,
            opt => opt.Ignore());
        CreateOrExtendMap<UserBankAccountModel, UserBankAccount>().ForMember(
            x => x.Expenses,
            opt => opt.Ignore());
        #endregion
        #region FuelCardStatement
        // The card and its transactions stay untouched when a statement is mapped from its model.
        CreateOrExtendMap<FuelCardStatementModel, FuelCardStatement>().ForMember(x => x.FuelCard, opt => opt.Ignore());
        CreateOrExtendMap<FuelCardStatementModel, FuelCardStatement>().ForMember(x => x.FuelCardTransactions, opt => opt.Ignore());
        #endregion
        #region VehicleLoan
        // Documents, interest periods, repayment schedules, status and settlement are never
        // written from the loan model. A loan mapped from a request keeps the entity defaults for
        // these, and an existing loan keeps its stored values.
        CreateOrExtendMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.Documents, opt => opt.Ignore());
        CreateOrExtendMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.InterestPeriods, opt => opt.Ignore());
        CreateOrExtendMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.RepaymentSchedules, opt => opt.Ignore());
        CreateOrExtendMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.Status, opt => opt.Ignore());
        CreateOrExtendMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.Settlement, opt => opt.Ignore());
        // The trucks are inserted by the service as their own rows once the loan has its id.
        CreateOrExtendMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.Trucks, opt => opt.Ignore());
        // TruckCount counts every truck link, including links whose Truck is not loaded or is
        // null. It can therefore exceed the number of plates in TruckNames.
        CreateOrExtendMap<VehicleLoan, VehicleLoanItem>().ForMember(x => x.TruckCount, opt => opt.MapFrom(y => y.Trucks.Count));
        // Only links with a Truck contribute a plate. For example, three links where one has a
        // null Truck and the others carry plates X and Y give "X, Y", while TruckCount is 3.
        CreateOrExtendMap<VehicleLoan, VehicleLoanItem>().ForMember(
            x => x.TruckNames,
            opt => opt.MapFrom(y => string.Join(", ", y.Trucks.Where(t => t.Truck != null).Select(t => t.Truck.LicensePlate))));
        #endregion
        #region VehicleLoanTruck
        // The link model sets no navigations. Only its own scalar members reach the entity.
        CreateOrExtendMap<VehicleLoanTruckModel, VehicleLoanTruck>().ForMember(x => x.VehicleLoan, opt => opt.Ignore());
        CreateOrExtendMap<VehicleLoanTruckModel, VehicleLoanTruck>().ForMember(x => x.Truck, opt => opt.Ignore());
        #endregion

        #region Rules of .2 mended to this program's names (Customer.FullName, Orders, Bank.BrandName)
        // The customer name is flattened from Customer.FullName for both the list item and the
        // detail model.
        CreateOrExtendMap<TransferPaymentBill, TransferPaymentBillItem>().ForMember(
            x => x.CustomerName,
            x => x.MapFrom(y => y.Customer.FullName));
        CreateOrExtendMap<TransferPaymentBill, TransferPaymentBillDetailModel>().ForMember(
            x => x.CustomerName,
            x => x.MapFrom(y => y.Customer.FullName));
        // The order collection is not built from the create request.
        CreateOrExtendMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.Orders, opt => opt.Ignore());
        // Ignoring Id keeps the entity key from being overwritten when a model is mapped onto an
        // existing account, and it leaves a new account with its default Id.
        CreateOrExtendMap<BankAccountModel, UserBankAccount>(MemberList.None)
            .ForMember(
            d => d.Id,
            opt => opt.Ignore());
        // BankName reads Bank.BrandName because the names differ. UserFullName repeats the rule
        // already set above for this pair.
        CreateOrExtendMap<UserBankAccount, UserBankAccountItem>(MemberList.None)
            .ForMember(
            d => d.BankName,
            opt => opt.MapFrom(src => src.Bank.BrandName))
            .ForMember(
            d => d.UserFullName,
            opt => opt.MapFrom(src => src.User.FullName));
        #endregion
    }

    /// <summary>
    /// Pairs the finance ToItem/ToModel/ToEntity extensions use that no piece configures: their
    /// members map by name.
    /// </summary>
    private void MapExtensionPairs()
    {
        // Entity-to-model pairs here let an entity be turned back into its model type. Members
        // copy only where names match, and unmatched members keep their defaults.
        CreateOrExtendMap<ExpenseCategory, ExpenseCategoryModel>();
        CreateOrExtendMap<ExpenseHistory, ExpenseHistoryModel>();
        CreateOrExtendMap<IncomeCategory, IncomeCategoryModel>();
        CreateOrExtendMap<IncomeHistory, IncomeHistoryModel>();
        // Bank accounts, transactions, statement imports and reconciliation orders map to list
        // items by name only.
        CreateOrExtendMap<BankAccount, BankAccountItem>();
        CreateOrExtendMap<BankTransaction, BankTransactionItem>();
        CreateOrExtendMap<BankStatementImport, BankStatementImportItem>();
        CreateOrExtendMap<ReconciliationOrder, ReconciliationOrderItem>();
        CreateOrExtendMap<UserBankAccount, UserBankAccountModel>();
        CreateOrExtendMap<FuelCardStatement, FuelCardStatementModel>();
        CreateOrExtendMap<VehicleLoan, VehicleLoanModel>();
        CreateOrExtendMap<LoanRepaymentSchedule, LoanRepaymentScheduleItem>();
        CreateOrExtendMap<LoanInterestPeriod, LoanInterestPeriodItem>();
        CreateOrExtendMap<LoanInterestPeriod, LoanInterestPeriodModel>();
        CreateOrExtendMap<LoanSettlementFee, LoanSettlementFeeItem>();
        CreateOrExtendMap<ChartOfAccountModel, ChartOfAccount>();
        // Bank maps both ways with BankModel, and it also maps to the lighter item and option
        // shapes.
        CreateOrExtendMap<Bank, BankItem>();
        CreateOrExtendMap<Bank, BankModel>();
        CreateOrExtendMap<BankModel, Bank>();
        CreateOrExtendMap<Bank, BankOptionItem>();
        // A wallet with no User gives null UserName and FullName instead of reading through a
        // missing navigation.
        CreateOrExtendMap<Wallet, WalletItem>()
            .ForMember(x => x.UserName, opt => opt.MapFrom(y => y.User != null ? y.User.UserName : null))
            .ForMember(x => x.FullName, opt => opt.MapFrom(y => y.User != null ? y.User.FullName : null));
        // CanAdjustBalance is not filled by mapping and stays at the detail model's default.
        CreateOrExtendMap<Wallet, WalletDetailModel>()
            .ForMember(x => x.UserName, opt => opt.MapFrom(y => y.User != null ? y.User.UserName : null))
            .ForMember(x => x.FullName, opt => opt.MapFrom(y => y.User != null ? y.User.FullName : null))
            .ForMember(x => x.CanAdjustBalance, opt => opt.Ignore());
        // A price row carries no route navigation: RouteName and RouteRange stay empty. Rows keep
        // grams; the price list screen sends and reads kilograms (PriceService.UpdatePriceList).
        CreateOrExtendMap<Lada.Framework.Data.Domains.Finance.Quotations.Price, PriceDetailModel>()
            .ForMember(x => x.MinWeight, opt => opt.MapFrom(y => y.MinWeight / 1000))
            .ForMember(x => x.MaxWeight, opt => opt.MapFrom(y => y.MaxWeight / 1000))
            .ForMember(x => x.RouteName, opt => opt.Ignore())
            .ForMember(x => x.RouteRange, opt => opt.Ignore());
    }
}
