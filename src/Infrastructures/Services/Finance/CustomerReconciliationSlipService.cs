/*
 * Gathers the dependencies of the customer reconciliation slip service: repositories for slips,
 * slip details, logs, orders, order finance records, customers, bank accounts, media, wallets,
 * transactions and co-managers, plus user, media, order-tracking and visibility services and a raw
 * database connection. The constructor receives them all through injection and stores each in a
 * readonly field. The class's members then share this one set for the instance's lifetime. Only
 * the franchise return-fee debt service may be absent.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
    {
        private readonly IRepository<CustomerReconciliationSlip> _slipRepository;
        private readonly IRepository<CustomerReconciliationSlipDetail> _slipDetailRepository;
        private readonly IRepository<CustomerReconciliationLog> _logRepository;
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderFin> _orderFinRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerBankAccount> _customerBankAccountRepository;
        private readonly IRepository<Media> _mediaRepository;
        private readonly IRepository<Wallet> _walletRepository;
        private readonly IRepository<Transaction> _transactionRepository;
        private readonly IUserService _userService;
        private readonly IUnifiedMediaService _unifiedMediaService;
        private readonly IOrderTrackService _orderTrackService;
        private readonly IOrderTimeTrackService _orderTimeTrackService;
        /// <summary>
        /// Held directly beside the repositories. The constructor neither opens nor disposes this
        /// connection, so its state and lifetime depend on whoever registers and supplies it.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        private readonly IRepository<CustomerCoManager> _coManagerRepository;
        private readonly IReconciliationVisibilityResolver _visibilityResolver;
        /// <summary>
        /// This is the only dependency that may be null, because its constructor parameter defaults
        /// to null. The container can still build the service when no implementation is registered,
        /// so every use of this field must check for null first.
        /// </summary>
        private readonly IFranchiseReturnFeeDebtService? _franchiseDebts;

        /// <summary>
        /// No argument is checked. A null passed for a required dependency is stored as-is and
        /// surfaces only when a member first uses that field.
        /// </summary>
        public CustomerReconciliationSlipService(
            IRepository<CustomerReconciliationSlip> slipRepository,
            IRepository<CustomerReconciliationSlipDetail> slipDetailRepository,
            IRepository<CustomerReconciliationLog> logRepository,
            IRepository<Order> orderRepository,
            IRepository<OrderFin> orderFinRepository,
            IRepository<Customer> customerRepository,
            IRepository<CustomerBankAccount> customerBankAccountRepository,
            IRepository<Media> mediaRepository,
            IRepository<Wallet> walletRepository,
            IRepository<Transaction> transactionRepository,
            IUserService userService,
            IUnifiedMediaService unifiedMediaService,
            IOrderTrackService orderTrackService,
            IOrderTimeTrackService orderTimeTrackService,
            IDbConnection dbConnection,
            IRepository<CustomerCoManager> coManagerRepository,
            IReconciliationVisibilityResolver visibilityResolver,
            IFranchiseReturnFeeDebtService? franchiseDebts = null)
        {
            // Assigned first, but the order of these assignments does not matter: each is
            // independent, and no field is read inside the constructor.
            _franchiseDebts = franchiseDebts;
            _slipRepository = slipRepository;
            _slipDetailRepository = slipDetailRepository;
            _logRepository = logRepository;
            _orderRepository = orderRepository;
            _orderFinRepository = orderFinRepository;
            _customerRepository = customerRepository;
            _customerBankAccountRepository = customerBankAccountRepository;
            _mediaRepository = mediaRepository;
            _walletRepository = walletRepository;
            _transactionRepository = transactionRepository;
            _userService = userService;
            _unifiedMediaService = unifiedMediaService;
            _orderTrackService = orderTrackService;
            _orderTimeTrackService = orderTimeTrackService;
            _dbConnection = dbConnection;
            _coManagerRepository = coManagerRepository;
            _visibilityResolver = visibilityResolver;

        }
    }
}
