/*
 * Fetches a customer accounts-receivable summary by running the stored procedure
 * sp_GetCustomerArSummary through Dapper on the injected connection and mapping its first row onto
 * CustomerArResult. The constructor stores each injected dependency in a readonly field, and the
 * report method reads only the connection. Optional sale and status-group filters go to the
 * procedure as named parameters.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Dapper;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService : IFinanceReportService
    {
        /// <summary>
        /// Set once by the constructor and never reassigned, so each instance keeps the
        /// dependencies it was built with.
        /// </summary>
        private readonly IRepository<Expense> _expenseRepository;
        private readonly IRepository<ExpenseCategory> _expenseCategoryRepository;
        private readonly IRepository<ExpenseHistory> _expenseHistoryRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Finance.Wallets.Transaction> _transactionRepository;
        private readonly IRepository<LoanRepaymentSchedule> _loanRepaymentRepository;
        private readonly IRepository<FuelCardTransaction> _fuelCardTransactionRepository;
        private readonly IRepository<FuelCard> _fuelCardRepository;
        private readonly IRepository<VehicleLoan> _vehicleLoanRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Orders.Order> _orderRepository;
        private readonly IRepository<ReconciliationOrder> _reconciliationOrderRepo;
        /// <summary>
        /// Dapper runs its extension methods on this connection and opens it for the call if it is
        /// closed.
        /// </summary>
        private readonly IDbConnection _dbConnection;

        /// <summary>
        /// The arguments are stored without null checks, so a null dependency fails only when a
        /// method first uses it.
        /// </summary>
        public FinanceReportService(
            IRepository<Expense> expenseRepository,
            IRepository<ExpenseCategory> expenseCategoryRepository,
            IRepository<ExpenseHistory> expenseHistoryRepository,
            IRepository<Lada.Framework.Data.Domains.Finance.Wallets.Transaction> transactionRepository,
            IRepository<LoanRepaymentSchedule> loanRepaymentRepository,
            IRepository<FuelCardTransaction> fuelCardTransactionRepository,
            IRepository<FuelCard> fuelCardRepository,
            IRepository<VehicleLoan> vehicleLoanRepository,
            IRepository<Lada.Framework.Data.Domains.Orders.Order> orderRepository,
            IRepository<ReconciliationOrder> reconciliationOrderRepo,
            IDbConnection dbConnection)
        {
            _expenseRepository = expenseRepository;
            _expenseCategoryRepository = expenseCategoryRepository;
            _expenseHistoryRepository = expenseHistoryRepository;
            _transactionRepository = transactionRepository;
            _loanRepaymentRepository = loanRepaymentRepository;
            _fuelCardTransactionRepository = fuelCardTransactionRepository;
            _fuelCardRepository = fuelCardRepository;
            _vehicleLoanRepository = vehicleLoanRepository;
            _orderRepository = orderRepository;
            _reconciliationOrderRepo = reconciliationOrderRepo;
            _dbConnection = dbConnection;
        }

        // ============================================================
        // CUSTOMER_AR_REPORT
        // ============================================================

        public async Task<CustomerArResult> GetCustomerArReportAsync(
            int page = 1,
            int pageSize = 15,
            int? saleId = null,
            int? statusGroup = null)
        {
            try
            {
                // The names added here must match the procedure's parameter names. A null saleId
                // or statusGroup is sent as a database NULL.
                var spParams = new DynamicParameters();
                spParams.Add("SaleId", saleId);
                spParams.Add("StatusGroup", statusGroup);

                // Only the first row is read and its columns map to properties by name; any
                // further rows are ignored, and no row gives null.
                var result = await _dbConnection.QueryFirstOrDefaultAsync<CustomerArResult>(
                    "sp_GetCustomerArSummary",
                    spParams,
                    commandType: CommandType.StoredProcedure);

                // A query with no rows yields a CustomerArResult with default property values
                // instead of null, so callers need no null check.
                return result ?? new CustomerArResult();
            }
            catch
            {
                // Any exception, including a failed connection or a missing procedure, goes on to the
                // caller, so a failure is never shown as a report with no receivables.
                throw;
            }
        }
    }
}
