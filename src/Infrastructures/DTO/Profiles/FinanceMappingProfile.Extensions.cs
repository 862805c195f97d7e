/*
 * Defines the finance mapping layer in two types. FinanceMappingProfile derives from AutoMapper's
 * Profile and is laid out in one region per finance entity, in the same order as the conversion
 * methods. FinanceMappingExtensions holds those conversions. For each entity, extension methods
 * turn it into its item, model or detail model and, where an edit model exists, turn the model
 * back into an entity, each by a single MapTo call naming the source and destination types. The
 * MappingExtensions wrappers for Expense, BankAccount, BankTransaction and BankStatementImport
 * forward to these.
 */
#region [+ Using - Start +]
using AutoMapper;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
#endregion

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public partial class FinanceMappingProfile : Profile
{
    #region [+ ExpenseCategory +]


    #endregion
    #region [+ Expense +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ ExpenseHistory +]

    #endregion
    #region [+ IncomeCategory +]

    #endregion
    #region [+ Income +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ IncomeHistory +]

    #endregion
    #region [+ Transaction +]

    #endregion
    #region [+ BankAccount +]

    #endregion
    #region [+ BankTransaction +]

    #endregion
    #region [+ BankStatementImport +]

    #endregion
    #region [+ TransactionOrder +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ Reconciliation +]

    #endregion
    #region [+ ReconciliationOrder +]

    #endregion
    #region [+ TransferPaymentBill +]

    #endregion
    #region [+ TransferPaymentBillOrder +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ UserBankAccount +]

    #endregion
    #region [+ TaxInvoice +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ FuelCardStatement +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ VehicleLoan +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ VehicleLoanTruck +]
    #region [+ Configuration +]
    #region [- Truck Mapping +]

    #endregion
    #endregion
    #endregion
    #region [+ LoanRepaymentSchedule +]

    #endregion
    #region [+ LoanInterestPeriod +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ LoanSettlement +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ LoanSettlementFee +]

    #endregion
    #region [+ ChartOfAccount +]
    #region [+ Configuration +]

    #endregion
    #endregion
    #region [+ Helpers +]

    #endregion
}

/// <summary>
/// Every method is one MapTo call with its type pair spelled out. All share the names ToItem,
/// ToModel, ToDetailModel and ToEntity, so the compiler picks the overload by the argument's static
/// type; an ExpenseModel, for example, can only reach the Expense ToEntity. Item and model types
/// come from both the Finance and Finances namespaces imported above, so a type name that exists in
/// both must be qualified. Some entities, such as BankTransaction and LoanSettlement, only convert
/// to items. CreateTransferPaymentBillModel, under the TransferPaymentBillOrder region, builds a
/// TransferPaymentBill, not an order link.
/// </summary>
public static class FinanceMappingExtensions
{
    #region [+ ExpenseCategory +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// ExpenseCategoryItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.ExpenseCategory</param>
    /// <returns>ExpenseCategoryItem</returns>
    public static ExpenseCategoryItem ToItem(this Lada.Framework.Data.Domains.Finance.ExpenseCategory entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.ExpenseCategory, ExpenseCategoryItem>();
    /// <summary>
    /// ExpenseCategoryModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.ExpenseCategory</param>
    /// <returns>ExpenseCategoryModel</returns>
    public static ExpenseCategoryModel ToModel(this Lada.Framework.Data.Domains.Finance.ExpenseCategory entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.ExpenseCategory, ExpenseCategoryModel>();
    /// <summary>
    /// ExpenseCategory
    /// </summary>
    /// <param name="model">ExpenseCategoryModel</param>
    /// <returns>ExpenseCategory</returns>
    public static Lada.Framework.Data.Domains.Finance.ExpenseCategory ToEntity(this ExpenseCategoryModel model) => model.MapTo<ExpenseCategoryModel, Lada.Framework.Data.Domains.Finance.ExpenseCategory>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ Expense +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// ExpenseItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.Expense</param>
    /// <returns>ExpenseItem</returns>
    public static ExpenseItem ToItem(this Lada.Framework.Data.Domains.Finance.Expense entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.Expense, ExpenseItem>();
    /// <summary>
    /// ExpenseModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.Expense</param>
    /// <returns>ExpenseModel</returns>
    public static ExpenseModel ToModel(this Lada.Framework.Data.Domains.Finance.Expense entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.Expense, ExpenseModel>();
    /// <summary>
    /// Expense
    /// </summary>
    /// <param name="model">ExpenseModel</param>
    /// <returns>Expense</returns>
    public static Lada.Framework.Data.Domains.Finance.Expense ToEntity(this ExpenseModel model) => model.MapTo<ExpenseModel, Lada.Framework.Data.Domains.Finance.Expense>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ ExpenseHistory +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// ExpenseHistoryItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.ExpenseHistory</param>
    /// <returns>ExpenseHistoryItem</returns>
    public static ExpenseHistoryItem ToItem(this Lada.Framework.Data.Domains.Finance.ExpenseHistory entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.ExpenseHistory, ExpenseHistoryItem>();
    /// <summary>
    /// ExpenseHistoryModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.ExpenseHistory</param>
    /// <returns>ExpenseHistoryModel</returns>
    public static ExpenseHistoryModel ToModel(this Lada.Framework.Data.Domains.Finance.ExpenseHistory entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.ExpenseHistory, ExpenseHistoryModel>();
    #endregion
    #endregion

    #region [+ IncomeCategory +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// IncomeCategoryItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.IncomeCategory</param>
    /// <returns>IncomeCategoryItem</returns>
    public static IncomeCategoryItem ToItem(this Lada.Framework.Data.Domains.Finance.IncomeCategory entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.IncomeCategory, IncomeCategoryItem>();
    /// <summary>
    /// IncomeCategoryModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.IncomeCategory</param>
    /// <returns>IncomeCategoryModel</returns>
    public static IncomeCategoryModel ToModel(this Lada.Framework.Data.Domains.Finance.IncomeCategory entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.IncomeCategory, IncomeCategoryModel>();
    /// <summary>
    /// IncomeCategory
    /// </summary>
    /// <param name="model">IncomeCategoryModel</param>
    /// <returns>IncomeCategory</returns>
    public static Lada.Framework.Data.Domains.Finance.IncomeCategory ToEntity(this IncomeCategoryModel model) => model.MapTo<IncomeCategoryModel, Lada.Framework.Data.Domains.Finance.IncomeCategory>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ Income +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// IncomeItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.Income</param>
    /// <returns>IncomeItem</returns>
    public static IncomeItem ToItem(this Lada.Framework.Data.Domains.Finance.Income entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.Income, IncomeItem>();
    /// <summary>
    /// IncomeModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.Income</param>
    /// <returns>IncomeModel</returns>
    public static IncomeModel ToModel(this Lada.Framework.Data.Domains.Finance.Income entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.Income, IncomeModel>();
    /// <summary>
    /// Income
    /// </summary>
    /// <param name="model">IncomeModel</param>
    /// <returns>Income</returns>
    public static Lada.Framework.Data.Domains.Finance.Income ToEntity(this IncomeModel model) => model.MapTo<IncomeModel, Lada.Framework.Data.Domains.Finance.Income>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ IncomeHistory +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// IncomeHistoryItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.IncomeHistory</param>
    /// <returns>IncomeHistoryItem</returns>
    public static IncomeHistoryItem ToItem(this Lada.Framework.Data.Domains.Finance.IncomeHistory entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.IncomeHistory, IncomeHistoryItem>();
    /// <summary>
    /// IncomeHistoryModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.IncomeHistory</param>
    /// <returns>IncomeHistoryModel</returns>
    public static IncomeHistoryModel ToModel(this Lada.Framework.Data.Domains.Finance.IncomeHistory entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.IncomeHistory, IncomeHistoryModel>();
    #endregion
    #endregion

    #region [+ Transaction +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// TransactionItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.Wallets.Transaction</param>
    /// <returns>TransactionItem</returns>
    public static TransactionItem ToItem(this Lada.Framework.Data.Domains.Finance.Wallets.Transaction entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.Wallets.Transaction, TransactionItem>();
    #endregion
    #endregion

    #region [+ BankAccount +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// BankAccountItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.BankAccount</param>
    /// <returns>BankAccountItem</returns>
    public static BankAccountItem ToItem(this Lada.Framework.Data.Domains.Finance.BankAccount entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.BankAccount, BankAccountItem>();
    #endregion
    #endregion

    #region [+ BankTransaction +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// BankTransactionItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.BankTransaction</param>
    /// <returns>BankTransactionItem</returns>
    public static BankTransactionItem ToItem(this Lada.Framework.Data.Domains.Finance.BankTransaction entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.BankTransaction, BankTransactionItem>();
    #endregion
    #endregion

    #region [+ BankStatementImport +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// BankStatementImportItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.BankStatementImport</param>
    /// <returns>BankStatementImportItem</returns>
    public static BankStatementImportItem ToItem(this Lada.Framework.Data.Domains.Finance.BankStatementImport entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.BankStatementImport, BankStatementImportItem>();
    #endregion
    #endregion

    #region [+ TransactionOrder +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// TransactionOrderItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.Wallets.TransactionOrder</param>
    /// <returns>TransactionOrderItem</returns>
    public static TransactionOrderItem ToItem(this Lada.Framework.Data.Domains.Finance.Wallets.TransactionOrder entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.Wallets.TransactionOrder, TransactionOrderItem>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ Reconciliation +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// ReconciliationItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.Reconciliation</param>
    /// <returns>ReconciliationItem</returns>
    public static ReconciliationItem ToItem(this Lada.Framework.Data.Domains.Finance.Reconciliation entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.Reconciliation, ReconciliationItem>();
    /// <summary>
    /// ReconciliationDetailModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.Reconciliation</param>
    /// <returns>ReconciliationDetailModel</returns>
    public static ReconciliationDetailModel ToDetailModel(this Lada.Framework.Data.Domains.Finance.Reconciliation entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.Reconciliation, ReconciliationDetailModel>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ ReconciliationOrder +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// ReconciliationOrderItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.ReconciliationOrder</param>
    /// <returns>ReconciliationOrderItem</returns>
    public static ReconciliationOrderItem ToItem(this Lada.Framework.Data.Domains.Finance.ReconciliationOrder entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.ReconciliationOrder, ReconciliationOrderItem>();
    #endregion
    #endregion

    #region [+ TransferPaymentBill +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// TransferPaymentBillItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.TransferPaymentBill</param>
    /// <returns>TransferPaymentBillItem</returns>
    public static TransferPaymentBillItem ToItem(this Lada.Framework.Data.Domains.Finance.TransferPaymentBill entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.TransferPaymentBill, TransferPaymentBillItem>();
    /// <summary>
    /// TransferPaymentBillDetailModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.TransferPaymentBill</param>
    /// <returns>TransferPaymentBillDetailModel</returns>
    public static TransferPaymentBillDetailModel ToDetailModel(this Lada.Framework.Data.Domains.Finance.TransferPaymentBill entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.TransferPaymentBill, TransferPaymentBillDetailModel>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ TransferPaymentBillOrder +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// TransferPaymentBillOrderItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.TransferPaymentBillOrder</param>
    /// <returns>TransferPaymentBillOrderItem</returns>
    public static TransferPaymentBillOrderItem ToItem(this Lada.Framework.Data.Domains.Finance.TransferPaymentBillOrder entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.TransferPaymentBillOrder, TransferPaymentBillOrderItem>();
    /// <summary>
    /// Convert CreateTransferPaymentBillModel to TransferPaymentBill entity
    /// </summary>
    public static Lada.Framework.Data.Domains.Finance.TransferPaymentBill ToEntity(this CreateTransferPaymentBillModel model) => model.MapTo<CreateTransferPaymentBillModel, Lada.Framework.Data.Domains.Finance.TransferPaymentBill>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ UserBankAccount +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// UserBankAccountItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.UserBankAccount</param>
    /// <returns>UserBankAccountItem</returns>
    public static UserBankAccountItem ToItem(this Lada.Framework.Data.Domains.Finance.UserBankAccount entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.UserBankAccount, UserBankAccountItem>();
    /// <summary>
    /// UserBankAccountModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.UserBankAccount</param>
    /// <returns>UserBankAccountModel</returns>
    public static UserBankAccountModel ToModel(this Lada.Framework.Data.Domains.Finance.UserBankAccount entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.UserBankAccount, UserBankAccountModel>();
    /// <summary>
    /// UserBankAccount
    /// </summary>
    /// <param name="model">UserBankAccountModel</param>
    /// <returns>UserBankAccount</returns>
    public static Lada.Framework.Data.Domains.Finance.UserBankAccount ToEntity(this UserBankAccountModel model) => model.MapTo<UserBankAccountModel, Lada.Framework.Data.Domains.Finance.UserBankAccount>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ TaxInvoice +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// TaxInvoiceItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.TaxInvoice</param>
    /// <returns>TaxInvoiceItem</returns>
    public static TaxInvoiceItem ToItem(this Lada.Framework.Data.Domains.Finance.TaxInvoice entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.TaxInvoice, TaxInvoiceItem>();
    #endregion
    #endregion
    #region [+ FuelCardStatement +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// FuelCardStatementItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.FuelCardStatement</param>
    /// <returns>FuelCardStatementItem</returns>
    public static FuelCardStatementItem ToItem(this Lada.Framework.Data.Domains.Finance.FuelCardStatement entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.FuelCardStatement, FuelCardStatementItem>();
    /// <summary>
    /// FuelCardStatementModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.FuelCardStatement</param>
    /// <returns>FuelCardStatementModel</returns>
    public static FuelCardStatementModel ToModel(this Lada.Framework.Data.Domains.Finance.FuelCardStatement entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.FuelCardStatement, FuelCardStatementModel>();
    /// <summary>
    /// FuelCardStatement
    /// </summary>
    /// <param name="model">FuelCardStatementModel</param>
    /// <returns>FuelCardStatement</returns>
    public static Lada.Framework.Data.Domains.Finance.FuelCardStatement ToEntity(this FuelCardStatementModel model) => model.MapTo<FuelCardStatementModel, Lada.Framework.Data.Domains.Finance.FuelCardStatement>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion

    #region [+ VehicleLoan +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// VehicleLoanItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.VehicleLoan</param>
    /// <returns>VehicleLoanItem</returns>
    public static VehicleLoanItem ToItem(this Lada.Framework.Data.Domains.Finance.VehicleLoan entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.VehicleLoan, VehicleLoanItem>();
    /// <summary>
    /// VehicleLoanModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.VehicleLoan</param>
    /// <returns>VehicleLoanModel</returns>
    public static VehicleLoanModel ToModel(this Lada.Framework.Data.Domains.Finance.VehicleLoan entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.VehicleLoan, VehicleLoanModel>();
    /// <summary>
    /// VehicleLoan
    /// </summary>
    /// <param name="model">VehicleLoanModel</param>
    /// <returns>VehicleLoan</returns>
    public static Lada.Framework.Data.Domains.Finance.VehicleLoan ToEntity(this VehicleLoanModel model) => model.MapTo<VehicleLoanModel, Lada.Framework.Data.Domains.Finance.VehicleLoan>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #region [- VehicleLoanTruck Mapping -]

    #endregion
    #endregion

    #region [+ LoanRepaymentSchedule +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// LoanRepaymentScheduleItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.LoanRepaymentSchedule</param>
    /// <returns>LoanRepaymentScheduleItem</returns>
    public static LoanRepaymentScheduleItem ToItem(this Lada.Framework.Data.Domains.Finance.LoanRepaymentSchedule entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.LoanRepaymentSchedule, LoanRepaymentScheduleItem>();
    #endregion
    #endregion

    #region [+ LoanInterestPeriod +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// LoanInterestPeriodItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.LoanInterestPeriod</param>
    /// <returns>LoanInterestPeriodItem</returns>
    public static LoanInterestPeriodItem ToItem(this Lada.Framework.Data.Domains.Finance.LoanInterestPeriod entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.LoanInterestPeriod, LoanInterestPeriodItem>();
    /// <summary>
    /// LoanInterestPeriodModel
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.LoanInterestPeriod</param>
    /// <returns>LoanInterestPeriodModel</returns>
    public static LoanInterestPeriodModel ToModel(this Lada.Framework.Data.Domains.Finance.LoanInterestPeriod entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.LoanInterestPeriod, LoanInterestPeriodModel>();
    /// <summary>
    /// LoanInterestPeriod
    /// </summary>
    /// <param name="model">LoanInterestPeriodModel</param>
    /// <returns>LoanInterestPeriod</returns>
    public static Lada.Framework.Data.Domains.Finance.LoanInterestPeriod ToEntity(this LoanInterestPeriodModel model) => model.MapTo<LoanInterestPeriodModel, Lada.Framework.Data.Domains.Finance.LoanInterestPeriod>();
    #endregion

    #region [+ Common +]
    #endregion

    #region [+ Configuration +]
    #endregion
    #endregion
    #region [+ LoanSettlement +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// LoanSettlementItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.LoanSettlement</param>
    /// <returns>LoanSettlementItem</returns>
    public static LoanSettlementItem ToItem(this Lada.Framework.Data.Domains.Finance.LoanSettlement entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.LoanSettlement, LoanSettlementItem>();
    #endregion
    #endregion

    #region [+ LoanSettlementFee +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// LoanSettlementFeeItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.LoanSettlementFee</param>
    /// <returns>LoanSettlementFeeItem</returns>
    public static LoanSettlementFeeItem ToItem(this Lada.Framework.Data.Domains.Finance.LoanSettlementFee entity) => entity.MapTo<Lada.Framework.Data.Domains.Finance.LoanSettlementFee, LoanSettlementFeeItem>();
    #endregion

    #region [+ Common +]
    #endregion
    #endregion



    #region [+ ChartOfAccount +]
    #region [+ Item/Model/Entity +]
    /// <summary>
    /// ChartOfAccountItem
    /// </summary>
    /// <param name="entity">Lada.Framework.Data.Domains.Finance.ChartOfAccount</param>
    /// <returns>ChartOfAccountItem</returns>
    public static ChartOfAccountItem ToItem(this ChartOfAccount entity) => entity.MapTo<ChartOfAccount, ChartOfAccountItem>();
    /// <summary>
    /// ChartOfAccount
    /// </summary>
    /// <param name="model">ChartOfAccountModel</param>
    /// <returns>ChartOfAccount</returns>
    public static ChartOfAccount ToEntity(this ChartOfAccountModel model) => model.MapTo<ChartOfAccountModel, ChartOfAccount>();
    #endregion
    #endregion
}
