/*
 * Adds the finance tables to the partial LadaDbContext, from bank data and ledgers to loans, price
 * lists and fuel. All sets share the context, so a slip and its detail rows, or a transaction and
 * its order links, can be staged together and saved by one SaveChanges call, which writes them in
 * one database transaction by default.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Trucks;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

/// <summary>
/// Finance: wallets, banks, expenses and incomes, reconciliations, loans, price lists, fuel cards
/// and refills. The tables Expense, Income and FuelCardHandover(Media) keep the singular names the
/// migrations gave them.
/// </summary>
public partial class LadaDbContext
{
    public DbSet<Bank> Banks { get; set; }
    public DbSet<BankAccount> BankAccounts { get; set; }
    public DbSet<BankStatementImport> BankStatementImports { get; set; }
    public DbSet<BankTransaction> BankTransactions { get; set; }
    public DbSet<ChartOfAccount> ChartOfAccounts { get; set; }
    public DbSet<TaxInvoice> TaxInvoices { get; set; }
    public DbSet<CustomerReconciliationSlip> CustomerReconciliationSlips { get; set; }
    /// <summary>
    /// Slip detail lines and reconciliation logs are sets apart from the slips, so they can be read
    /// or written without loading the slip.
    /// </summary>
    public DbSet<CustomerReconciliationSlipDetail> CustomerReconciliationSlipDetails { get; set; }
    public DbSet<CustomerReconciliationLog> CustomerReconciliationLogs { get; set; }
    public DbSet<DriverTransferSlip> DriverTransferSlips { get; set; }
    public DbSet<DriverTransferSlipOrder> DriverTransferSlipOrders { get; set; }
    /// <summary>
    /// Unless a configuration maps the table, EF Core names it after this property, so renaming
    /// Expense to Expenses would also rename the table and need a migration.
    /// </summary>
    public DbSet<Expense> Expense { get; set; }
    public DbSet<ExpenseCategory> ExpenseCategories { get; set; }
    public DbSet<ExpenseHistory> ExpenseHistories { get; set; }
    public DbSet<FuelCard> FuelCards { get; set; }
    /// <summary>
    /// FuelCardHandover, FuelCardHandoverMedia and Income below are singular in the same way, and
    /// renaming them has the same effect.
    /// </summary>
    public DbSet<FuelCardHandover> FuelCardHandover { get; set; }
    public DbSet<FuelCardHandoverMedia> FuelCardHandoverMedia { get; set; }
    public DbSet<FuelCardHistory> FuelCardHistories { get; set; }
    public DbSet<FuelCardStatement> FuelCardStatements { get; set; }
    public DbSet<FuelCardStatementImport> FuelCardStatementImports { get; set; }
    public DbSet<FuelCardTransaction> FuelCardTransactions { get; set; }
    public DbSet<Income> Income { get; set; }
    public DbSet<IncomeHistory> IncomeHistories { get; set; }
    public DbSet<IncomeCategory> IncomeCategories { get; set; }
    public DbSet<LoanInterestPeriod> LoanInterestPeriods { get; set; }
    public DbSet<LoanRepaymentSchedule> LoanRepaymentSchedules { get; set; }
    public DbSet<LoanSettlement> LoanSettlements { get; set; }
    public DbSet<LoanSettlementFee> LoanSettlementFees { get; set; }
    public DbSet<Reconciliation> Reconciliations { get; set; }
    public DbSet<ReconciliationOrder> ReconciliationOrders { get; set; }
    public DbSet<ReconciliationMedia> ReconciliationMedias { get; set; }
    public DbSet<TransferPaymentBill> TransferPaymentBills { get; set; }
    public DbSet<TransferPaymentBillOrder> TransferPaymentBillOrders { get; set; }
    public DbSet<UserBankAccount> UserBankAccounts { get; set; }
    public DbSet<VatInvoice> VatInvoices { get; set; }
    public DbSet<VatInvoiceSyncLog> VatInvoiceSyncLogs { get; set; }
    public DbSet<VehicleLoan> VehicleLoans { get; set; }
    public DbSet<VehicleLoanDocument> VehicleLoanDocuments { get; set; }
    public DbSet<VehicleLoanTruck> VehicleLoanTrucks { get; set; }
    public DbSet<Wallet> Wallets { get; set; }
    /// <summary>
    /// Transaction here is an entity type from the finance namespaces, a table of records, not a
    /// database transaction.
    /// </summary>
    public DbSet<Transaction> Transactions { get; set; }
    public DbSet<TransactionOrder> TransactionOrders { get; set; }
    public DbSet<Price> Prices { get; set; }
    public DbSet<Route> Routes { get; set; }
    public DbSet<FuelRefill> FuelRefills { get; set; }
    public DbSet<FuelRefillMedia> FuelRefillMedias { get; set; }
}
