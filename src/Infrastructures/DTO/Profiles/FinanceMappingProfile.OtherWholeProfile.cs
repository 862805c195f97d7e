/*
 * Converts between finance-domain entities and the item and model classes the back end exchanges,
 * in both directions, through AutoMapper type maps declared in one constructor. Entity-to-item
 * maps flatten related names with null checks, total up child rows that are not flagged Removed,
 * and rebuild category and account trees by mapping children recursively. Model-to-entity maps
 * shift optional timestamps to offset zero, turn missing flags into false and skip navigation
 * properties, so only scalar and key values are written. The Order export map takes many values
 * from the Items dictionary supplied with each Map call, so the caller must provide those keys
 * with the right boxed types.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Identity;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    /// <summary>
    /// Holds no fields or state; its only content is the set of type maps built in the constructor,
    /// which the mapper reads once this profile is added to an AutoMapper configuration.
    /// </summary>
    public class FinanceMappingProfile : Profile
    {
        /// <summary>
        /// None of the lambdas below run here; they run later, each time an object of the source
        /// type is mapped, so any navigation property they read must already be loaded on the
        /// source object by then.
        /// </summary>
        public FinanceMappingProfile()
        {
            #region ExpenseCategory

            // Top-level categories have no Parent, so their ParentName comes out null, while a
            // child category gets its parent's Name.
            CreateMap<ExpenseCategory, ExpenseCategoryItem>().ForMember(
                x => x.ParentName,
                x => x.MapFrom(y => y.Parent != null ? y.Parent.Name : null));

            // Each child goes through Mapper.Map again, so the item tree copies the entity tree to
            // its full depth; the recursion ends at categories whose Children collection is empty.
            CreateMap<ExpenseCategory, ExpenseCategoryItem>().ForMember(
                x => x.Children,
                x => x.MapFrom(y => y.Children.Select(c => Mapper.Map<ExpenseCategoryItem>(c))));

            // Roots get ParentId 0 rather than null, so a consumer can tell a top-level category
            // by ParentId == 0.
            CreateMap<ExpenseCategory, ExpenseCategoryItem>().ForMember(
                x => x.ParentId,
                x => x.MapFrom(y => y.Parent != null ? y.Parent.Id : 0));

            // ToUniversalTime keeps the same instant but moves the offset to zero: 10:00 at +08:00
            // becomes 02:00 at +00:00. A missing value stays null rather than becoming a default
            // timestamp.
            CreateMap<ExpenseCategoryModel, ExpenseCategory>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src => src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            CreateMap<ExpenseCategoryModel, ExpenseCategory>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src => src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // A model sent without IsDeprecated yields false, and this also applies when mapping
            // onto an existing entity, so an earlier true is replaced by false.
            CreateMap<ExpenseCategoryModel, ExpenseCategory>().ForMember(
                x => x.IsDeprecated,
                opt => opt.MapFrom(src => src.IsDeprecated ?? false));

            // The mapper never builds or replaces the Parent object from model data, so the model
            // cannot attach a new parent entity through this map.
            CreateMap<ExpenseCategoryModel, ExpenseCategory>().ForMember(
                x => x.Parent,
                opt => opt.Ignore());

            // Ignoring Children means mapping a model onto a loaded category leaves that
            // category's existing child collection as it was.
            CreateMap<ExpenseCategoryModel, ExpenseCategory>().ForMember(
                x => x.Children,
                opt => opt.Ignore());

            #endregion

            #region IncomeCategory

            // Income categories follow the same flattening as expense categories: no Parent gives
            // a null ParentName.
            CreateMap<IncomeCategory, IncomeCategoryItem>().ForMember(
                x => x.ParentName,
                x => x.MapFrom(y => y.Parent != null ? y.Parent.Name : null));

            // Recursive like the expense tree, so a single Map call on a root converts every level
            // below it, one Mapper.Map call per node.
            CreateMap<IncomeCategory, IncomeCategoryItem>().ForMember(
                x => x.Children,
                x => x.MapFrom(y => y.Children.Select(c => Mapper.Map<IncomeCategoryItem>(c))));

            // Root income categories report ParentId 0 instead of null.
            CreateMap<IncomeCategory, IncomeCategoryItem>().ForMember(
                x => x.ParentId,
                x => x.MapFrom(y => y.Parent != null ? y.Parent.Id : 0));

            // Offset conversion as for expense categories; null input stays null.
            CreateMap<IncomeCategoryModel, IncomeCategory>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src => src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            CreateMap<IncomeCategoryModel, IncomeCategory>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src => src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // A null flag in the model is stored as false.
            CreateMap<IncomeCategoryModel, IncomeCategory>().ForMember(
                x => x.IsDeprecated,
                opt => opt.MapFrom(src => src.IsDeprecated ?? false));

            // Parent and Children are skipped, so a model cannot change the tree shape through
            // this map.
            CreateMap<IncomeCategoryModel, IncomeCategory>().ForMember(
                x => x.Parent,
                opt => opt.Ignore());

            CreateMap<IncomeCategoryModel, IncomeCategory>().ForMember(
                x => x.Children,
                opt => opt.Ignore());

            #endregion

            #region Expense

            // HandlerFullName is null both when the expense has no handler and when Handler was
            // not loaded before mapping.
            CreateMap<Expense, ExpenseItem>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            // CategoryName follows the same null rule as the handler name.
            CreateMap<Expense, ExpenseItem>().ForMember(
                x => x.CategoryName,
                x => x.MapFrom(y => y.Category != null ? y.Category.Name : null));

            // The reverse map to ExpenseModel fills the same two display names, so a model loaded
            // for editing shows the same handler and category names as the list item.
            CreateMap<Expense, ExpenseModel>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            CreateMap<Expense, ExpenseModel>().ForMember(
                x => x.CategoryName,
                x => x.MapFrom(y => y.Category != null ? y.Category.Name : null));

            // Creation time is shifted to offset zero with the instant kept; a missing value stays
            // null.
            CreateMap<ExpenseModel, Expense>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src => src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            CreateMap<ExpenseModel, Expense>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src => src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // A missing IsDeprecated in the posted model stores false.
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.IsDeprecated, opt => opt.MapFrom(src => src.IsDeprecated ?? false));
            // Category, Transaction, Order and BankAccount are never built from the model; only
            // the id members mapped below link the expense to those rows.
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.Category, opt => opt.Ignore());
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.Transaction, opt => opt.Ignore());
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.Order, opt => opt.Ignore());
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.BankAccount, opt => opt.Ignore());
            // A missing handler id is stored as an empty string, not null, so an expense without a
            // handler has HandlerId "" and code reading it must treat "" as unset.
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.HandlerId, opt => opt.MapFrom(src => src.HandlerId ?? string.Empty));
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.CategoryId, opt => opt.MapFrom(src => src.CategoryId ?? string.Empty));
            // The same null-to-empty rule covers CategoryId, TransactionId, OrderId and
            // BankAccountId: an unset link of any of these five is stored as "".
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.TransactionId, opt => opt.MapFrom(src => src.TransactionId ?? string.Empty));
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.OrderId, opt => opt.MapFrom(src => src.OrderId ?? string.Empty));
            CreateMap<ExpenseModel, Expense>().ForMember(x => x.BankAccountId, opt => opt.MapFrom(src => src.BankAccountId ?? string.Empty));

            #endregion

            #region ExpenseHistory

            // Null HandlerFullName when the history row has no handler or Handler is not loaded.
            CreateMap<ExpenseHistory, ExpenseHistoryItem>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            // A history row with no status maps to 0, so the item always carries a numeric status.
            CreateMap<ExpenseHistory, ExpenseHistoryItem>().ForMember(
                x => x.Status,
                x => x.MapFrom(y => y.Status == null ? 0 : y.Status));
            // FromStatusName and ToStatusName are not produced by this map; they keep the item's
            // default value unless set after mapping.
            CreateMap<ExpenseHistory, ExpenseHistoryItem>().ForMember(x => x.FromStatusName, opt => opt.Ignore());
            CreateMap<ExpenseHistory, ExpenseHistoryItem>().ForMember(x => x.ToStatusName, opt => opt.Ignore());

            #endregion

            #region Income

            // Income list items get a null handler name when Handler is absent.
            CreateMap<Income, IncomeItem>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            // The IncomeModel read back for editing carries the same handler name.
            CreateMap<Income, IncomeModel>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            // Income timestamps move to offset zero; null stays null.
            CreateMap<IncomeModel, Income>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src => src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            CreateMap<IncomeModel, Income>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src => src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // Missing flag stored as false.
            CreateMap<IncomeModel, Income>().ForMember(x => x.IsDeprecated, opt => opt.MapFrom(src => src.IsDeprecated ?? false));
            // Category, Transaction and Order are not built from the model, so this map cannot
            // attach or replace those related entities.
            CreateMap<IncomeModel, Income>().ForMember(x => x.Category, opt => opt.Ignore());
            CreateMap<IncomeModel, Income>().ForMember(x => x.Transaction, opt => opt.Ignore());
            CreateMap<IncomeModel, Income>().ForMember(x => x.Order, opt => opt.Ignore());

            #endregion

            #region IncomeHistory

            // Income history rows show a null handler name when Handler is absent.
            CreateMap<IncomeHistory, IncomeHistoryItem>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            #endregion

            #region Transaction

            // Transaction items carry a null handler name when Handler is absent.
            CreateMap<Transaction, TransactionItem>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            // Only links not flagged Removed are listed; each takes its number from the loaded
            // Order, or from the number stored on the link when Order is null. Links {Order A-1},
            // {no Order, B-2} and a removed link give [A-1, B-2].
            CreateMap<Transaction, TransactionItem>().ForMember(
                x => x.ToOrderNumbers,
                x => x.MapFrom(y => y.ToOrders.Where(o => o.Removed == false).Select(o => o.Order != null ? o.Order.OrderNumber : o.OrderNumber).ToList()));

            // DriverFee sums the same non-removed links: fees 100 and 50 plus a removed 30 give
            // 150.
            CreateMap<Transaction, TransactionItem>().ForMember(
                x => x.DriverFee,
                x => x.MapFrom(y => y.ToOrders.Where(o => o.Removed == false).Sum(o => o.DriverFee)));
            // OpenBalance, CloseBalance, AbsAmount, FeeRatio, the two customer names and
            // CategoryName are not produced by this map and keep their defaults unless set after
            // mapping.
            CreateMap<Transaction, TransactionItem>().ForMember(x => x.OpenBalance, opt => opt.Ignore());
            CreateMap<Transaction, TransactionItem>().ForMember(x => x.CloseBalance, opt => opt.Ignore());
            CreateMap<Transaction, TransactionItem>().ForMember(x => x.AbsAmount, opt => opt.Ignore());
            CreateMap<Transaction, TransactionItem>().ForMember(x => x.FeeRatio, opt => opt.Ignore());
            CreateMap<Transaction, TransactionItem>().ForMember(x => x.FromCustomerName, opt => opt.Ignore());
            CreateMap<Transaction, TransactionItem>().ForMember(x => x.ToCustomerName, opt => opt.Ignore());
            CreateMap<Transaction, TransactionItem>().ForMember(x => x.CategoryName, opt => opt.Ignore());

            #endregion

            #region TransactionOrder

            // The fee, ratio, amount, order-number and time fields listed here are left out, so
            // this map fills only the same-named members and these stay at their defaults.
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.DriverFeeAmount, opt => opt.Ignore());
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.DriverFeeRatio, opt => opt.Ignore());
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.OrderPayAmount, opt => opt.Ignore());
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.OrderFee, opt => opt.Ignore());
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.LoanFee, opt => opt.Ignore());
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.PayFeeType, opt => opt.Ignore());
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.OrderNumber, opt => opt.Ignore());
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.LoadTime, opt => opt.Ignore());
            CreateMap<TransactionOrder, TransactionOrderItem>().ForMember(x => x.DeliverTime, opt => opt.Ignore());

            #endregion

            #region Reconciliation

            // Reconciliation list items show a null handler name when Handler is absent.
            CreateMap<Reconciliation, ReconciliationItem>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            // A null Customer gives a null CustomerItem instead of an empty one; a present one is
            // converted by Mapper.Map, which needs a Customer to CustomerItem map in the
            // configuration.
            CreateMap<Reconciliation, ReconciliationDetailModel>().ForMember(
                x => x.CustomerItem,
                opt => opt.MapFrom(src => src.Customer != null ? Mapper.Map<CustomerItem>(src.Customer) : null));

            CreateMap<Reconciliation, ReconciliationDetailModel>().ForMember(
                x => x.HandlerFullName,
                x => x.MapFrom(y => y.Handler != null ? y.Handler.FullName : null));

            // VatInfo follows the same rule: null stays null, otherwise it is mapped to
            // VatInfoItem.
            CreateMap<Reconciliation, ReconciliationDetailModel>().ForMember(
                x => x.VatItem,
                opt => opt.MapFrom(src => src.VatInfo != null ? Mapper.Map<VatInfoItem>(src.VatInfo) : null));

            // BankAccountInfo goes through Mapper.Map to the BankAccountInfo type; null stays
            // null.
            CreateMap<Reconciliation, ReconciliationDetailModel>().ForMember(
                x => x.BankAccountInfo,
                opt => opt.MapFrom(src => src.BankAccountInfo != null ? Mapper.Map<BankAccountInfo>(src.BankAccountInfo) : null));

            // DocumentDate is not nullable here, so there is no null check; the output is the same
            // instant at offset zero.
            CreateMap<Reconciliation, ReconciliationDetailModel>().ForMember(
                x => x.DocumentDate,
                opt => opt.MapFrom(src => src.DocumentDate.ToUniversalTime()));

            // Every reconciliation link becomes a ReconciliationOrderItem; no Removed filter is
            // applied here, unlike the totals in the orders map below.
            CreateMap<Reconciliation, ReconciliationDetailModel>().ForMember(
                x => x.ReconciliationOrderItems,
                opt => opt.MapFrom(src => src.ReconciliationOrders.Select(t => Mapper.Map<ReconciliationOrderItem>(t)).ToList()));

            #endregion

            #region ReconciliableOrder

            // The stored CodStage is turned into display text by the enum helper.
            CreateMap<Order, ReconciliableOrderItem>().ForMember(
                x => x.CodStageName,
                x => x.MapFrom(y => Lada.Framework.Data.Enums.OrderFinEnum.GetOrderCodStageDisplayName(y.CodStage)));

            // Order status is turned into display text by the enum helper.
            CreateMap<Order, ReconciliableOrderItem>().ForMember(
                x => x.StatusName,
                x => x.MapFrom(y => Lada.Framework.Data.Enums.OrderStatusEnum.GetOrderStatusDisplayName(y.Status)));

            // The actual first load time from OrderHelpers wins; when the helper returns null, as
            // for an order not yet loaded, the planned ExpLoadTime is shown.
            CreateMap<Order, ReconciliableOrderItem>().ForMember(
                x => x.LoadTime,
                x => x.MapFrom(y => Utilities.OrderHelpers.FirstLoadTime(y) ?? y.ExpLoadTime));

            // Same fallback for delivery: actual first delivery time, or ExpDeliverTime when none
            // is recorded.
            CreateMap<Order, ReconciliableOrderItem>().ForMember(
                x => x.DeliverTime,
                x => x.MapFrom(y => Utilities.OrderHelpers.FirstDeliverTime(y) ?? y.ExpDeliverTime));

            // Only reconciliation links not flagged Removed count: amounts 500 and 300 plus a
            // removed 200 give 800.
            CreateMap<Order, ReconciliableOrderItem>().ForMember(
                x => x.ReconciledAmount,
                x => x.MapFrom(y => y.ReconciliationOrders.Where(r => r.Removed == false).Sum(r => r.Amount)));

            // A pay link counts only when the link is not removed, its Transaction exists and is
            // not removed, and the transaction type is null or Transfer. Links of 400 (Transfer),
            // 100 (Payment) and 60 (no type) give 460.
            CreateMap<Order, ReconciliableOrderItem>().ForMember(
                x => x.TransferPaidAmount,
                x => x.MapFrom(y => y.PayTransactions
                    .Where(p => p.Removed == false)
                    .Where(p => p.Transaction != null && p.Transaction.Removed == false)
                    .Where(p => p.Transaction!.Type == null || p.Transaction.Type == TransactionTypeEnum.Transfer)
                    .Sum(p => p.Amount)));

            // Same first two filters, but the type must be null, Payment or Charge, so a
            // transaction with no type adds to both TransferPaidAmount and LoanFee. With loan fees
            // 5 (Transfer), 8 (Charge) and 2 (no type) the result is 10.
            CreateMap<Order, ReconciliableOrderItem>().ForMember(
                x => x.LoanFee,
                x => x.MapFrom(y => y.PayTransactions
                    .Where(p => p.Removed == false)
                    .Where(p => p.Transaction != null && p.Transaction.Removed == false)
                    .Where(p => p.Transaction!.Type == null || p.Transaction.Type == TransactionTypeEnum.Payment || p.Transaction.Type == TransactionTypeEnum.Charge)
                    .Sum(p => p.LoanFee)));
            // DriverFullName and CustomerFullName are not produced by this map.
            CreateMap<Order, ReconciliableOrderItem>().ForMember(x => x.DriverFullName, opt => opt.Ignore());
            CreateMap<Order, ReconciliableOrderItem>().ForMember(x => x.CustomerFullName, opt => opt.Ignore());

            #endregion

            #region TransferPaymentBillExportOrder

            // The four-argument lambda gets the resolution context as r; r.Items holds the values
            // the caller passes with the Map call. The (int) cast unboxes, so the stored value
            // must be a boxed int: a long or string throws InvalidCastException, and a missing key
            // throws KeyNotFoundException.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.StageIndex,
                x => x.MapFrom((y, _, z, r) => (int)r.Items["StageIndex"]));

            // Recipient comes from the first unload only when the order has an OrderExpense of
            // Type 1; in every other case it is an empty string.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.Recipient,
                x => x.MapFrom(y => y.OrderExpense != null && y.OrderExpense.Type == 1 ? y.OrderUnloads.FirstOrDefault().Recipient : ""));

            // PayAmount is the amount supplied by the caller when it is nonzero; otherwise it is
            // what the order has already been paid.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PayAmount,
                x => x.MapFrom((y, _, z, r) =>
                {
                    // The nullable cast accepts a boxed decimal or null, and null becomes 0; a
                    // value of another boxed type throws.
                    decimal transferPaymentBillOrderPayAmount = (decimal?)r.Items["PayAmount"] ?? 0;
                    decimal alreadyPayAmount = 0;

                    // The paid total is looked up only when no amount was supplied: a supplied 120
                    // gives 120 whatever the transactions are.
                    if (transferPaymentBillOrderPayAmount == 0)
                    {
                        // Links flagged Removed are left out: with no supplied amount and
                        // transactions of 300, 200 and a removed 50, the result is 500.
                        alreadyPayAmount = y.PayTransactions.Where(v => v.Removed == false).Sum(v => v.Amount) ?? 0;
                    }

                    // Because alreadyPayAmount stays 0 unless the supplied amount is 0, this sum
                    // is the supplied amount or the paid total, never both added.
                    return transferPaymentBillOrderPayAmount + alreadyPayAmount;
                }));

            // The remittee name comes from the order's expense bank account when both OrderExpense
            // and its BankAccount exist.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.RemitteeName,
                x => x.MapFrom((y, _, z, r) =>
                {
                    if (y.OrderExpense != null && y.OrderExpense.BankAccount != null)
                    {
                        return y.OrderExpense.BankAccount.BankAccountName;
                    }
                    else
                    {
                        // This key is read only in the fallback branch, so the caller needs it
                        // only for orders without an expense bank account; the value must be a
                        // string or null.
                        return (string)r.Items["TruckBankAccountName"];
                    }
                }));

            // Unlike the remittee fields, the check here is only on OrderExpense: an expense
            // without a bank account still gives its own PlateNo while the remittee details fall
            // back to the Items values.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.CarNumber,
                x => x.MapFrom((y, _, z, r) =>
                {
                    // PlateNo is used as is, even when it is null.
                    if (y.OrderExpense != null)
                    {
                        return y.OrderExpense.PlateNo;
                    }
                    else
                    {
                        return (string)r.Items["TruckBankAccountPlateNo"];
                    }
                }));

            // The tax point is read only when the order has an OrderCharge; then the key must
            // exist, and a non-null value must be a boxed decimal. A null value or no OrderCharge
            // gives 0.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.TaxPoint,
                x => x.MapFrom((y, _, z, r) =>
                {
                    if (y.OrderCharge != null)
                    {
                        return r.Items["TaxPoint"] != null ? (decimal)r.Items["TaxPoint"] : 0;
                    }
                    else
                    {
                        return 0;
                    }
                }));

            // Name, card, bank and sub-branch all use the same OrderExpense and BankAccount test,
            // so the four remittee fields always come from one source: either the order's expense
            // account or the caller's truck account.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.RemitteeCard,
                x => x.MapFrom((y, _, z, r) =>
                {
                    if (y.OrderExpense != null && y.OrderExpense.BankAccount != null)
                    {
                        return y.OrderExpense.BankAccount.AccountNumber;
                    }
                    else
                    {
                        // Needed only when the order lacks an expense bank account; the value must
                        // be a string or null.
                        return (string)r.Items["TruckBankAccountAccountNumber"];
                    }
                }));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.BankOfDeposit,
                x => x.MapFrom((y, _, z, r) =>
                {
                    if (y.OrderExpense != null && y.OrderExpense.BankAccount != null)
                    {
                        return y.OrderExpense.BankAccount.BankName;
                    }
                    else
                    {
                        // Bank name falls back to the caller's truck account value.
                        return (string)r.Items["TruckBankAccountBankName"];
                    }
                }));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.BankSubbranch,
                x => x.MapFrom((y, _, z, r) =>
                {
                    if (y.OrderExpense != null && y.OrderExpense.BankAccount != null)
                    {
                        return y.OrderExpense.BankAccount.BankSubbranchName;
                    }
                    else
                    {
                        // Sub-branch falls back to the caller's truck account value.
                        return (string)r.Items["TruckBankAccountBankSubbranchName"];
                    }
                }));

            // LineNumber, like the many members below mapped from a lambda that returns "", is
            // exported as empty text rather than null.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.LineNumber,
                x => x.MapFrom((y, _, z, r) => ""));

            // The bill-of-lading column carries the order's OrderCode.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.BillOfLandingNumber,
                x => x.MapFrom(y => y.OrderCode));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.LineName,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.FrameNumber,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.SlotSequenceNo,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.VoyageNo,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.SlotPeriod,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.SlotBookingNumber,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ConsigneeCode,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.Consignee,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.RouteCategory,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PlaceOfReceipt,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PortOfLoading,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ETD,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PortOfDischarge,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PlaceOfDelivery,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ETA,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.CDID,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.WorkingSheetNumber,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.RespId,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.RespName,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.RespUserId,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.RespUserName,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.CustomerCode,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.SalespersonCode,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.Department,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.DepositCard,
                x => x.MapFrom(y => ""));

            // The (DateTimeOffset?) cast accepts null or a boxed DateTimeOffset; a boxed DateTime
            // throws. ProducedDate, LadReadyPayTime, LadPayTime, IlsTime and CompleteTime all read
            // this same CreateTime key, so the five columns always match.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ProducedDate,
                x => x.MapFrom((y, _, z, r) => (DateTimeOffset?)r.Items["CreateTime"]));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.TemperatureSetting,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.Items,
                x => x.MapFrom((y, _, z, r) =>
                {
                    // The value must be a non-null boxed decimal; null or another type throws when
                    // it is unboxed.
                    var payableAmount = (decimal)r.Items["PayableAmount"];
                    return payableAmount;
                }));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ContractName,
                x => x.MapFrom(y => ""));

            // The batch count must be stored as a boxed int.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.LadPayBatchNumber,
                x => x.MapFrom((y, _, z, r) => (int)r.Items["BatchCount"]));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.TaskNumber,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.InvoiceNumber,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.SubsidyAmount,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.SubsidyType,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.AdditionalFee,
                x => x.MapFrom(y => ""));

            // The choice here depends only on OrderExpense: with one the truck account code is
            // used, even when the expense has no bank account; without one the caller's DriverCode
            // is used.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.IdNumber,
                x => x.MapFrom((y, _, z, r) =>
                {
                    if (y.OrderExpense != null)
                    {
                        return (string)r.Items["TruckBankAccountCode"];
                    }
                    else
                    {
                        return (string)r.Items["DriverCode"];
                    }
                }));

            // DefaultGas must be a non-null boxed decimal, since the cast is to a non-nullable
            // decimal.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.FuelAmount,
                x => x.MapFrom((y, _, z, r) => (decimal)r.Items["DefaultGas"]));

            // ApAmount has the same rule: it must be a non-null boxed decimal.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ApAmount,
                x => x.MapFrom((y, _, z, r) => (decimal)r.Items["ApAmount"]));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.OtherFee,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.LadReadyPayTime,
                x => x.MapFrom((y, _, z, r) => (DateTimeOffset?)r.Items["CreateTime"]));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.LadPayTime,
                x => x.MapFrom((y, _, z, r) => (DateTimeOffset?)r.Items["CreateTime"]));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PayStatus,
                x => x.MapFrom((y, _, z, r) => (int)r.Items["PayStatusUpdate"]));

            // PayTimeUpdate may be null or a boxed DateTimeOffset.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PayTime,
                x => x.MapFrom((y, _, z, r) => (DateTimeOffset?)r.Items["PayTimeUpdate"]));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.Remark,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.IlsTime,
                x => x.MapFrom((y, _, z, r) => (DateTimeOffset?)r.Items["CreateTime"]));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.CompleteTime,
                x => x.MapFrom((y, _, z, r) => (DateTimeOffset?)r.Items["CreateTime"]));

            // The order type enum is exported as its integer value.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.OrderType,
                x => x.MapFrom(y => (int)y.Type));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.OrderNumber,
                x => x.MapFrom(y => y.OrderNumber));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.CusDriverName,
                x => x.MapFrom(y => y.DriverPhone));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.BargeType,
                x => x.MapFrom(y => ""));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.CusDriverPhone,
                x => x.MapFrom(y => y.DriverPhone));

            // These four times come straight from the order, without the first-load and
            // first-deliver helpers used for reconciliable orders.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ExpLoadTime,
                x => x.MapFrom(y => (DateTimeOffset?)y.ExpLoadTime));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.LoadTime,
                x => x.MapFrom(y => (DateTimeOffset?)y.LoadTime));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ExpDeliverTime,
                x => x.MapFrom(y => (DateTimeOffset?)y.ExpDeliverTime));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.DeliverTime,
                x => x.MapFrom(y => (DateTimeOffset?)y.DeliverTime));

            // Casting decimal to int drops the fraction toward zero: 1234.99 becomes 1234 and -5.5
            // becomes -5; a value outside the int range throws OverflowException.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PayableAmount,
                x => x.MapFrom((y, _, z, r) => (int)(decimal)r.Items["PayableAmount"]));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.PayStatus,
                x => x.MapFrom(y => (int)y.PayStatus));

            // A non-null ActualPayAmountRatio from Items wins; a null value falls back to the
            // order's PlatformFeeRatio. The key must still be present.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.OrderPayAmountRatio,
                x => x.MapFrom((y, _, z, r) => (decimal?)r.Items["ActualPayAmountRatio"] ?? y.PlatformFeeRatio));

            // Driver fee is the amount on OrderTransactionOwner; it is 0 when there is no owner
            // record or its Amount is null.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.OrderDriverFee,
                x => x.MapFrom((y, _, z, r) =>
              {
                  decimal driverFee = 0.0m;

                  if (y.OrderTransactionOwner != null)
                  {
                      driverFee = y.OrderTransactionOwner.Amount ?? 0;
                  }

                  return driverFee;
              }));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.LadPayBillComment,
                x => x.MapFrom((y, _, z, r) => ""));

            // Every exported row is marked outbound.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.IsOutbound,
                x => x.MapFrom((y, _, z, r) => true));

            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.HandlerMassage,
                x => x.MapFrom((y, _, z, r) => ""));

            // The value is turned into text and parsed with the current culture, so a boxed 0.85m
            // gives "0.85" and then 0.85, and any boxed number type works. The value must not be
            // null, and its text must parse as a decimal.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.ActualPayAmountRatio,
                x => x.MapFrom((y, _, z, r) => decimal.Parse(r.Items["ActualPayAmountRatio"]!.ToString()!)));

            // CompleteAgreement is passed on as the stored object with no cast.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(
                x => x.CompleteAgreement,
                x => x.MapFrom((y, _, z, r) => r.Items["CompleteAgreement"]));
            // Type is not produced by this map.
            CreateMap<Order, TransferPaymentBillExportOrderItem>().ForMember(x => x.Type, opt => opt.Ignore());

            #endregion

            #region TransferPaymentBill

            // Customer.Name is read without a null check, so Customer must be loaded before
            // mapping a bill.
            CreateMap<TransferPaymentBill, TransferPaymentBillItem>().ForMember(
                x => x.CustomerName,
                x => x.MapFrom(y => y.Customer.Name));

            // A bill with no CreateUser gives a null creator name.
            CreateMap<TransferPaymentBill, TransferPaymentBillItem>().ForMember(
                x => x.CreateUserFullName,
                x => x.MapFrom(y => y.CreateUser != null ? y.CreateUser.FullName : null));

            CreateMap<TransferPaymentBill, TransferPaymentBillDetailModel>().ForMember(
                x => x.CustomerName,
                x => x.MapFrom(y => y.Customer.Name));

            CreateMap<TransferPaymentBill, TransferPaymentBillDetailModel>().ForMember(
                x => x.CreateUserFullName,
                x => x.MapFrom(y => y.CreateUser != null ? y.CreateUser.FullName : null));

            // Each bill order is converted by the TransferPaymentBillOrder map below, so Order
            // must be loaded on every bill order.
            CreateMap<TransferPaymentBill, TransferPaymentBillDetailModel>().ForMember(
                x => x.TransferPaymentBillOrderItems,
                x => x.MapFrom(y => y.TransferPaymentBillOrders.Select(t => Mapper.Map<TransferPaymentBillOrderItem>(t)).ToList()));

            // IsPartialRecord and LoanOnly are not produced by this map.
            CreateMap<TransferPaymentBill, TransferPaymentBillDetailModel>().ForMember(x => x.IsPartialRecord, opt => opt.Ignore());
            CreateMap<TransferPaymentBill, TransferPaymentBillDetailModel>().ForMember(x => x.LoanOnly, opt => opt.Ignore());

            #endregion

            #region TransferPaymentBillOrder

            // These members read through Order without a null check, so each bill order needs its
            // Order loaded.
            CreateMap<TransferPaymentBillOrder, TransferPaymentBillOrderItem>().ForMember(
                x => x.OrderNumber,
                x => x.MapFrom(y => y.Order.OrderNumber));

            CreateMap<TransferPaymentBillOrder, TransferPaymentBillOrderItem>().ForMember(
                x => x.OrderType,
                x => x.MapFrom(y => y.Order.Type));

            // Load and delivery times here are the planned times, ExpLoadTime and ExpDeliverTime,
            // not the recorded ones.
            CreateMap<TransferPaymentBillOrder, TransferPaymentBillOrderItem>().ForMember(
                x => x.LoadTime,
                x => x.MapFrom(y => y.Order.ExpLoadTime));

            CreateMap<TransferPaymentBillOrder, TransferPaymentBillOrderItem>().ForMember(
                x => x.DeliverTime,
                x => x.MapFrom(y => y.Order.ExpDeliverTime));

            // Status and physical status are copied from the linked order.
            CreateMap<TransferPaymentBillOrder, TransferPaymentBillOrderItem>().ForMember(
                x => x.OrderStatus,
                x => x.MapFrom(y => y.Order.Status));

            CreateMap<TransferPaymentBillOrder, TransferPaymentBillOrderItem>().ForMember(
                x => x.OrderPhysicalStatus,
                x => x.MapFrom(y => y.Order.PhysicalStatus));

            #endregion

            #region CreateTransferPaymentBillModel

            // A missing RecordId is stored as 0.
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(
                x => x.RecordId,
                opt => opt.MapFrom(src => src.RecordId.HasValue ? src.RecordId.Value : 0));

            // A status that is missing or 0 becomes Pending; any other value is kept. A model sent
            // with Status 0 creates a Pending bill.
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(
                x => x.Status,
                opt =>
                    opt.MapFrom(src =>
                        !src.Status.HasValue || src.Status == 0 ? TransferPaymentBillStatus.Pending : src.Status.Value));

            // Priority follows the same rule: missing or 0 gives Normal.
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(
                x => x.Priority,
                opt =>
                    opt.MapFrom(src =>
                        !src.Priority.HasValue || src.Priority == 0 ? TransferPaymentBillPriority.Normal : src.Priority));

            // A missing BillDate takes the current time with the machine's local offset; a
            // supplied date is moved to offset zero with the instant kept.
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(
                x => x.BillDate,
                opt =>
                    opt.MapFrom(src =>
                        !src.BillDate.HasValue ? DateTimeOffset.Now : src.BillDate.Value.ToUniversalTime()));

            // Customer, the order list, approval, batch, fee and amount members from here down are
            // never filled from the creation model; they keep whatever the destination bill
            // already holds, which is the default for a new bill.
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.Customer, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.TransferPaymentBillOrders, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.IsHandleRejectOrder, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.IsApproved, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.IssueBatch, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.Toll, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.OilCard, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.OrderOilCard, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.Restriction, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.RejectHandlingMethod, opt => opt.Ignore());
            // HandlerId, Transaction and the totals below are not filled from the creation model
            // either.
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.HandlerId, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.Transaction, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.RecordTotal, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.FuelAmount, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.LimitAmount, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.RewardAmount, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.LoanRepaymentAmount, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.OtherAmount, opt => opt.Ignore());
            CreateMap<CreateTransferPaymentBillModel, TransferPaymentBill>().ForMember(x => x.OilCoefficient, opt => opt.Ignore());

            #endregion

            #region UserBankAccount

            // User.FullName is read without a null check, so User must be loaded on every account
            // mapped.
            CreateMap<UserBankAccount, UserBankAccountItem>().ForMember(
                x => x.UserFullName,
                x => x.MapFrom(y => y.User.FullName));

            // Bank must be loaded too, since Bank.Name is read directly.
            CreateMap<UserBankAccount, UserBankAccountItem>().ForMember(
                x => x.BankName,
                x => x.MapFrom(y => y.Bank.Name));

            // Only expenses not flagged Removed are counted: three linked expenses with one
            // removed give 2.
            CreateMap<UserBankAccount, UserBankAccountItem>().ForMember(
                x => x.ExpenseCount,
                x => x.MapFrom(y => y.Expenses.Where(e => e.Removed == false).Count()));

            // Account timestamps move to offset zero; null stays null.
            CreateMap<UserBankAccountModel, UserBankAccount>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src => src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            CreateMap<UserBankAccountModel, UserBankAccount>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src => src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // A missing flag is stored as false.
            CreateMap<UserBankAccountModel, UserBankAccount>().ForMember(
                x => x.IsDeprecated,
                opt => opt.MapFrom(src => src.IsDeprecated ?? false));

            // User, Bank and Expenses are never built from the model, so it cannot replace those
            // related rows.
            CreateMap<UserBankAccountModel, UserBankAccount>().ForMember(
                x => x.User,
                opt => opt.Ignore());

            CreateMap<UserBankAccountModel, UserBankAccount>().ForMember(
                x => x.Bank,
                opt => opt.Ignore());

            CreateMap<UserBankAccountModel, UserBankAccount>().ForMember(
                x => x.Expenses,
                opt => opt.Ignore());

            #endregion

            #region TaxInvoice

            // When Buyer is absent, both buyer fields are null.
            CreateMap<TaxInvoice, TaxInvoiceItem>().ForMember(
                x => x.BuyerAccountNumber,
                x => x.MapFrom(y => y.Buyer != null ? y.Buyer.AccountNumber : null));

            CreateMap<TaxInvoice, TaxInvoiceItem>().ForMember(
                x => x.BuyerBankName,
                x => x.MapFrom(y => y.Buyer != null ? y.Buyer.BankName : null));

            // Seller fields follow the same rule: a null Seller gives null company, account and
            // bank.
            CreateMap<TaxInvoice, TaxInvoiceItem>().ForMember(
                x => x.SellerCompanyName,
                x => x.MapFrom(y => y.Seller != null ? y.Seller.CompanyName : null));

            CreateMap<TaxInvoice, TaxInvoiceItem>().ForMember(
                x => x.SellerAccountNumber,
                x => x.MapFrom(y => y.Seller != null ? y.Seller.AccountNumber : null));

            CreateMap<TaxInvoice, TaxInvoiceItem>().ForMember(
                x => x.SellerBankName,
                x => x.MapFrom(y => y.Seller != null ? y.Seller.BankName : null));

            #endregion

            #region FuelCardStatement

            // 实体 → Item（列表项）
            CreateMap<FuelCardStatement, FuelCardStatementItem>().ForMember(
                x => x.FuelCardCard,
                x => x.MapFrom(y => y.FuelCard != null ? y.FuelCard.Card : null));

            // Model → 实体
            CreateMap<FuelCardStatementModel, FuelCardStatement>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src =>
                    src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // Update time is moved to offset zero; null stays null.
            CreateMap<FuelCardStatementModel, FuelCardStatement>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src =>
                    src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // A missing flag is stored as false.
            CreateMap<FuelCardStatementModel, FuelCardStatement>().ForMember(
                x => x.IsDeprecated,
                opt => opt.MapFrom(src => src.IsDeprecated ?? false));

            // FuelCard, its transactions and CurrentBalance are not taken from the model, so a
            // posted model cannot set the balance through this map.
            CreateMap<FuelCardStatementModel, FuelCardStatement>().ForMember(x => x.FuelCard, opt => opt.Ignore());
            CreateMap<FuelCardStatementModel, FuelCardStatement>().ForMember(x => x.FuelCardTransactions, opt => opt.Ignore());
            CreateMap<FuelCardStatementModel, FuelCardStatement>().ForMember(x => x.CurrentBalance, opt => opt.Ignore());

            #endregion

            #region VehicleLoan

            // 实体 → Item（列表项）
            CreateMap<VehicleLoan, VehicleLoanItem>().ForMember(
                x => x.CustomerName,
                x => x.MapFrom(y => y.Customer != null ? y.Customer.Name : null));

            // Paid amount is principal minus what is still outstanding: 100000 borrowed with 35000
            // outstanding gives 65000.
            CreateMap<VehicleLoan, VehicleLoanItem>().ForMember(
                x => x.PaidAmount,
                x => x.MapFrom(y => y.PrincipalAmount - y.OutstandingPrincipalAmount));

            // Model → 实体
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src =>
                    src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // Loan update time is moved to offset zero; null stays null.
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src =>
                    src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // A missing flag is stored as false.
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(
                x => x.IsDeprecated,
                opt => opt.MapFrom(src => src.IsDeprecated ?? false));

            // Vehicles, documents, interest periods, schedules, drawn and outstanding amounts,
            // status and settlement are not set from the model, so those values keep whatever the
            // destination loan holds.
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.LoanVehicles, opt => opt.Ignore());
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.Documents, opt => opt.Ignore());
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.InterestPeriods, opt => opt.Ignore());
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.RepaymentSchedules, opt => opt.Ignore());
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.DrawnAmount, opt => opt.Ignore());
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.OutstandingPrincipalAmount, opt => opt.Ignore());
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.Status, opt => opt.Ignore());
            CreateMap<VehicleLoanModel, VehicleLoan>().ForMember(x => x.Settlement, opt => opt.Ignore());

            #endregion

            #region VehicleLoanTruck

            // 实体 → Model
            CreateMap<VehicleLoanTruck, VehicleLoanTruckModel>().ForMember(
                x => x.PlateNumber,
                x => x.MapFrom(y => y.Truck != null ? y.Truck.PlateNumber : null));

            // Plate number and truck type are null when the link has no Truck.
            CreateMap<VehicleLoanTruck, VehicleLoanTruckModel>().ForMember(
                x => x.TruckType,
                x => x.MapFrom(y => y.Truck != null ? y.Truck.TruckType : null));

            // LoanNo is not produced by this map.
            CreateMap<VehicleLoanTruck, VehicleLoanTruckModel>().ForMember(x => x.LoanNo, opt => opt.Ignore());

            // Creation time is moved to offset zero; null stays null.
            CreateMap<VehicleLoanTruckModel, VehicleLoanTruck>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src =>
                    src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            CreateMap<VehicleLoanTruckModel, VehicleLoanTruck>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src =>
                    src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // A missing flag is stored as false.
            CreateMap<VehicleLoanTruckModel, VehicleLoanTruck>().ForMember(
                x => x.IsDeprecated,
                opt => opt.MapFrom(src => src.IsDeprecated ?? false));

            // The loan and truck entities are not built from the model.
            CreateMap<VehicleLoanTruckModel, VehicleLoanTruck>().ForMember(x => x.VehicleLoan, opt => opt.Ignore());
            CreateMap<VehicleLoanTruckModel, VehicleLoanTruck>().ForMember(x => x.Truck, opt => opt.Ignore());

            #endregion

            #region UserBankAccount,TransferPaymentBill,Bank

            // MemberList.None switches off configuration validation for unmapped members of this
            // pair.
            CreateMap<UserBankAccount, UserBankAccountItem>(MemberList.None);

            // Id is ignored, so mapping a bank account model onto an existing account keeps that
            // account's key; UserId is copied explicitly.
            CreateMap<BankAccountModel, UserBankAccount>(MemberList.None)
                .ForMember(
                d => d.Id,
                opt => opt.Ignore())
                .ForMember(
                d => d.UserId,
                opt => opt.MapFrom(src => src.UserId));

            // BankName and UserFullName read Bank and User without null checks, so both must be
            // loaded.
            CreateMap<UserBankAccount, UserBankAccountItem>(MemberList.None)
                .ForMember(
                d => d.BankName,
                opt => opt.MapFrom(src => src.Bank.Name))
                .ForMember(
                d => d.UserFullName,
                opt => opt.MapFrom(src => src.User.FullName));

            // MemberList.Destination makes validation require a mapping for every destination
            // member. The ! only silences nullable warnings, so Customer and CreateUser must both
            // be loaded.
            CreateMap<TransferPaymentBill, TransferPaymentBillItem>(MemberList.Destination)
                .ForMember(
                d => d.CustomerName,
                opt => opt.MapFrom(src => src.Customer!.Name))
                .ForMember(
                d => d.CreateUserFullName,
                opt => opt.MapFrom(src => src.CreateUser!.FullName));

            #endregion

            #region LoanSettlement

            // 实体 → Item（含费用列表）
            CreateMap<LoanSettlement, LoanSettlementItem>().ForMember(
                x => x.Fees,
                x => x.MapFrom(y => y.Fees != null
                    ? y.Fees.Where(f => !f.Deprecated).Select(f => Mapper.Map<LoanSettlementFeeItem>(f)).ToList()
                    : new List<LoanSettlementFeeItem>()));

            #endregion

            #region ChartOfAccount

            // 实体 → Item（含父类名称和子节点列表）
            CreateMap<ChartOfAccount, ChartOfAccountItem>().ForMember(
                x => x.ParentName,
                x => x.MapFrom(y => y.Parent != null ? y.Parent.Name : null));

            // Children are mapped recursively through Mapper.Map, so one call on a root account
            // converts the whole subtree, stopping at accounts with no children.
            CreateMap<ChartOfAccount, ChartOfAccountItem>().ForMember(
                x => x.Children,
                x => x.MapFrom(y => y.Children.Select(c => Mapper.Map<ChartOfAccountItem>(c))));

            #endregion

            #region LoanInterestPeriod

            // Model → 实体
            CreateMap<LoanInterestPeriodModel, LoanInterestPeriod>().ForMember(
                x => x.CreateTime,
                opt => opt.MapFrom(src =>
                    src.CreateTime.HasValue ? src.CreateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // Update time is moved to offset zero; null stays null.
            CreateMap<LoanInterestPeriodModel, LoanInterestPeriod>().ForMember(
                x => x.UpdateTime,
                opt => opt.MapFrom(src =>
                    src.UpdateTime.HasValue ? src.UpdateTime.Value.ToUniversalTime() : (DateTimeOffset?)null));

            // A missing flag is stored as false.
            CreateMap<LoanInterestPeriodModel, LoanInterestPeriod>().ForMember(
                x => x.IsDeprecated,
                opt => opt.MapFrom(src => src.IsDeprecated ?? false));

            // The owning VehicleLoan is not built from the model.
            CreateMap<LoanInterestPeriodModel, LoanInterestPeriod>().ForMember(x => x.VehicleLoan, opt => opt.Ignore());

            #endregion
        }
    }
}
