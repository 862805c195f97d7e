/*
 * Registers the backend's services, option bindings, named HTTP clients and background workers
 * with the ASP.NET Core dependency container. It does this through one extension method that runs
 * on the IServiceCollection at startup, with the app configuration passed in. Each call maps an
 * interface to an implementation and picks a lifetime. Transient gives a new instance on every
 * resolution, scoped gives one per request scope, and singleton gives one for the whole app. The
 * container builds objects lazily, so for ordinary dependencies the order of calls does not
 * matter. Order matters only where one interface has several implementations: IEnumerable<T>
 * yields them in registration order, and a single T resolves to the last one registered.
 */
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Extensions;
using Soldevel.BackEnd.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Business;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.Email;
using Soldevel.BackEnd.Infrastructures.Services.ErrorReports;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Soldevel.BackEnd.Infrastructures.Services.FuelCards;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Monitor;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Premises;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;
using Soldevel.BackEnd.Infrastructures.Services.OrderBusiness;
using Soldevel.BackEnd.Infrastructures.Services.Report.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Report.FuelCards;
using Soldevel.BackEnd.Infrastructures.Services.Report.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Report.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports;
using Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;
using Soldevel.BackEnd.Infrastructures.Services.Rewards;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Soldevel.BackEnd.Infrastructures.Services.Settings;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Soldevel.BackEnd.Infrastructures.Services.AI;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters.Google;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Soldevel.BackEnd.Infrastructures.Services.Training;
using Lada.Framework.Infrastructures.Extensions;
using Lada.Framework.Infrastructures.Services.Ai;
using Microsoft.AspNetCore.Http;
using Microsoft.SemanticKernel;

namespace Soldevel.BackEnd.Infrastructures.Startup
{
    /// <summary>
    /// Declared static so that RegisterDependency can be an extension method. The class holds no
    /// state, so each call only adds service descriptors to the collection it is given.
    /// </summary>
    public static class DependencyRegister
    {
        /// <summary>
        /// This method must run before the service provider is built, because descriptors added
        /// after that are not seen by the provider. Calling it twice adds every descriptor twice. A
        /// plain resolution still gets one instance, the last one added, but each collection of
        /// widget, KPI, precondition, messenger or criterion providers would then list every
        /// implementation twice.
        /// </summary>
        public static void RegisterDependency(this IServiceCollection services, IConfiguration Configuration)
        {
            // Configure AppSettings
            services.Configure<AppSetting>(Configuration.GetSection("AppSetting"));
            // These two bind through a delegate, unlike the AppSetting line above. The section is
            // bound when the options object is first built, but no change-token source is
            // registered, so IOptionsMonitor consumers are not told when configuration reloads.
            services.Configure<MediaProcessingSettings>(options => Configuration.GetSection("MediaProcessingSettings").Bind(options));
            // A missing CmsSetting section binds nothing, so CmsSetting keeps its own default
            // values rather than failing at startup.
            services.Configure<CmsSetting>(options => Configuration.GetSection("CmsSetting").Bind(options));

            // HTTP Context Accessor (needed by services that access HttpContext, e.g., CurrentUser)
            services.AddTransient<IHttpContextAccessor, HttpContextAccessor>();

            // SERVICES
            services.AddScoped<Lada.Framework.Infrastructures.Services.IAppConfigService, AppConfigService>();
            // Bridges the two IAppConfigService interfaces. The factory asks the current scope for
            // the framework service registered on the line above and wraps it. Within one request,
            // both interfaces therefore rest on the same AppConfigService instance rather than on
            // two separate ones.
            services.AddScoped<Soldevel.BackEnd.Infrastructures.Services.IAppConfigService>(provider =>
            {
                // GetRequiredService throws if the framework interface has no registration.
                // Removing the line above would therefore break every resolution of the backend
                // interface, and the failure would show when a request first needs the service,
                // not when the container is built.
                var frameworkService = provider.GetRequiredService<Lada.Framework.Infrastructures.Services.IAppConfigService>();
                // The adapter is created once per scope, the same lifetime as the object it wraps,
                // so it never outlives the framework instance it holds.
                return new BackendAppConfigServiceAdapter(frameworkService);
            });
            // Scoped like the config services, so it can depend on either IAppConfigService
            // without outliving them. A transient or scoped consumer may take it in its
            // constructor; a singleton may not.
            services.AddScoped<IAppConfigManagementService, AppConfigManagementService>();
            // Open generic mapping: a request for IRepository<X> makes the container close
            // Repository<> over X, so no entity needs its own line. Because the lifetime is
            // scoped, all services in one request that ask for the same IRepository<X> share one
            // repository instance.
            services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
            // Same open-generic scheme, but a separate registration, so a service that takes both
            // IRepository<X> and IUserRepository<X> receives two distinct repository objects.
            services.AddScoped(typeof(IUserRepository<>), typeof(UserRepository<>));
            // From here on, most services are transient. Each constructor that asks for
            // ILocationService gets its own LocationService, so a field set through one consumer's
            // instance is never seen by another consumer.
            services.AddTransient<ILocationService, LocationService>();
            services.AddTransient<IMapWardListService, MapWardListService>();
            services.AddTransient<ICategoryService, CategoryService>();
            services.AddTransient<IGoodsCategoryConfigService, GoodsCategoryConfigService>();
            services.AddTransient<IEndPointsService, EndPointsService>();
            services.AddTransient<IRouteService, RouteService>();
            services.AddTransient<IAgencyService, AgencyService>();
            services.AddTransient<IAgencyLocationService, AgencyLocationService>();
            services.AddTransient<IAgencyCoverageExcelService, AgencyCoverageExcelService>();
            services.AddTransient<IMenuService, MenuService>();
            services.AddTransient<IOrderService, OrderService>();
            services.AddTransient<IOrderAddressService, OrderAddressService>();
            services.AddTransient<IOrderTrackService, OrderTrackService>();
            services.AddTransient<IOrderFinService, OrderFinService>();
            services.AddTransient<IOrderPackageService, OrderPackageService>();
            services.AddTransient<IOrderGoodsAttributeService, OrderGoodsAttributeService>();
            services.AddTransient<IOrderPermissionService, OrderPermissionService>();
            services.AddTransient<IGoogleMapService, GoogleMapService>();
            services.AddTransient<IUserService, UserService>();
            services.AddTransient<IRoleService, RoleService>();
            services.AddTransient<IPermissionService, PermissionService>();
            // Role, permission and role-migration services are each transient, so a service that
            // uses more than one of them gets a separate object for each.
            services.AddTransient<IRoleMigrationService, RoleMigrationService>();
            // Dashboard
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IDashboardService, Soldevel.BackEnd.Infrastructures.Services.Dashboards.DashboardService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetAdminService, Soldevel.BackEnd.Infrastructures.Services.Dashboards.WidgetAdminService>();
            // This is the first of eleven IWidgetDataProvider registrations. A constructor that
            // takes IEnumerable<IWidgetDataProvider> receives all eleven in this order, starting
            // with DemoRandomKpiProvider.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.DemoRandomKpiProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.SalesPersonalRevenueProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.FuelDailyCostProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.DriverProductivityProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.TruckMaintenanceDueProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.KpiMyProgressProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.KpiTeamProgressProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.PricingFeeLookupProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.SearchIndexSummaryProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.SearchNotIndexedProvider>();
            // This is the last widget provider registered, so a constructor that asks for a single
            // IWidgetDataProvider, rather than the enumerable, gets only
            // InternalNewsLatestProvider. Adding a widget source means adding another line to this
            // group.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Dashboards.IWidgetDataProvider, Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers.InternalNewsLatestProvider>();
            services.AddTransient<ICustomerService, CustomerService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Crm.ICustomerBankAccountService, Soldevel.BackEnd.Infrastructures.Services.Crm.CustomerBankAccountService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Crm.ICustomerComplaintManagementService, Soldevel.BackEnd.Infrastructures.Services.Crm.CustomerComplaintManagementService>();
            services.AddTransient<IPriceService, PriceService>();
            services.AddTransient<IGoodsCategoryPriceService, GoodsCategoryPriceService>();
            services.AddTransient<IWalletService, WalletService>();
            // The fully qualified name selects the Finances namespace's wallet transfer types, so
            // no type of the same name from another imported namespace is picked.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finances.IWalletTransferService, Soldevel.BackEnd.Infrastructures.Services.Finances.WalletTransferService>();
            services.AddTransient<IFeeService, FeeService>();
            services.AddTransient<ITruckService, TruckService>();
                services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Premises.IPremiseService, Soldevel.BackEnd.Infrastructures.Services.Premises.PremiseService>();
                services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Premises.IPremiseScoringService, Soldevel.BackEnd.Infrastructures.Services.Premises.PremiseScoringService>();
                services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Trucks.ITruckAssetService, Soldevel.BackEnd.Infrastructures.Services.Trucks.TruckAssetService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Trucks.ITruckActivityService, Soldevel.BackEnd.Infrastructures.Services.Trucks.TruckActivityService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Trucks.ITruckOdoService, Soldevel.BackEnd.Infrastructures.Services.Trucks.TruckOdoService>();
            services.AddTransient<IGarageService, GarageService>();
            services.AddTransient<ITruckMaintenanceMediaService, TruckMaintenanceMediaService>();
            services.AddTransient<IMaintenanceInvoiceReaderService, MaintenanceInvoiceReaderService>();
            services.AddTransient<IMaintenanceSlipReaderService, MaintenanceSlipReaderService>();
            services.AddTransient<IComponentTypeAliasService, ComponentTypeAliasService>();
            services.AddTransient<ITruckComponentTypeService, TruckComponentTypeService>();
            services.AddTransient<ITruckComponentService, TruckComponentService>();
            services.AddTransient<IMaintenanceAgencyScopeResolver, MaintenanceAgencyScopeResolver>();
            services.AddTransient<IComponentConditionEvaluator, ComponentConditionEvaluator>();
            services.AddTransient<ITruckMaintenanceSettings, TruckMaintenanceSettings>();
            services.AddTransient<IComponentMaintenanceSyncService, ComponentMaintenanceSyncService>();
            services.AddTransient<ITruckConditionService, TruckConditionService>();
            services.AddTransient<ITruckComponentAlertService, TruckComponentAlertService>();
            services.AddTransient<ITruckMaintenanceNotifier, TruckMaintenanceNotifier>();
            // Registered by concrete type only, with no interface, so code that needs the job must
            // ask for TruckMaintenanceScanJob itself. Being transient, the job gets fresh
            // dependencies each time it is resolved.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Jobs.TruckMaintenanceScanJob>();
            // AddHostedService adds TruckMaintenanceBackgroundService as a singleton
            // IHostedService, which the host starts at startup and stops at shutdown. As a
            // singleton, it cannot take scoped services such as IRepository<> in its constructor;
            // it needs a scope of its own to reach them.
            services.AddHostedService<TruckMaintenanceBackgroundService>();
            services.AddTransient<ICustomerAddressService, CustomerAddressService>();
            services.AddTransient<IImageService, ImageService>();
            services.AddTransient<IUrlRecordService, UrlRecordService>();
            services.AddTransient<IUrlRedirectService, UrlRedirectService>();
            services.AddTransient<IPostService, PostService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.IPostCategoryService, Soldevel.BackEnd.Infrastructures.Services.Cms.PostCategoryService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.IProductService, Soldevel.BackEnd.Infrastructures.Services.Cms.ProductService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.IBlockValidationContextFactory, Soldevel.BackEnd.Infrastructures.Services.Cms.BlockValidationContextFactory>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.IProductCategoryService, Soldevel.BackEnd.Infrastructures.Services.Cms.ProductCategoryService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.ITagService, Soldevel.BackEnd.Infrastructures.Services.Cms.TagService>();
            // Recruitment (Jobs + Candidates)
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Hr.IJobPostService, Soldevel.BackEnd.Infrastructures.Services.Hr.JobPostService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Hr.ICandidateService, Soldevel.BackEnd.Infrastructures.Services.Hr.CandidateService>();
            services.AddTransient<ICvUploadService, CvUploadService>();
            services.AddTransient<IDeployService, DeployService>();
            services.AddTransient<IOperationService, OperationService>();
            
            // Media Services
            services.AddMediaServicesWithBackwardCompatibility(Configuration);           

            // Warehouse
            services.AddTransient<IWarehouseService, WarehouseService>();

            // Cashier, lock, time-track and transaction services are all transient, so each
            // consumer gets its own instance of each, and none of these objects is shared in
            // memory between consumers.
            services.AddTransient<ICashierService, CashierService>();
            services.AddTransient<ICashHolderLock, SqlCashHolderLock>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finances.IOrderTimeTrackService, Soldevel.BackEnd.Infrastructures.Services.Finances.OrderTimeTrackService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finances.ITransactionService, Soldevel.BackEnd.Infrastructures.Services.Finances.TransactionService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finances.IReconciliationService, Soldevel.BackEnd.Infrastructures.Services.Finances.ReconciliationService>();
            services.AddTransient<ITransferPaymentBillService, TransferPaymentBillService>();
            services.AddTransient<ICustomerReconciliationSlipService, CustomerReconciliationSlipService>();
            services.AddTransient<IReconciliationVisibilityResolver, ReconciliationVisibilityResolver>();
            services.AddTransient<IExpenseCategoryService, ExpenseCategoryService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finances.IExpenseService, Soldevel.BackEnd.Infrastructures.Services.Finances.ExpenseService>();
            services.AddTransient<IIncomeCategoryService, IncomeCategoryService>();
            services.AddTransient<IIncomeService, IncomeService>();
            
            // VAT
            services.AddTransient<IVatInfoService, VatInfoService>();
            // VAT info and tax invoice services are transient like the finance group above them.
            services.AddTransient<ITaxInvoiceService, TaxInvoiceService>();            
            // ProductFingerprint is first registered as a concrete singleton so that the interface
            // registration two lines down can hand out this same instance.
            services.AddSingleton<ProductFingerprint>();
            // The fingerprints are singletons: one instance each for the app's lifetime. They
            // therefore must not take scoped dependencies such as IRepository<> in their
            // constructors.
            services.AddSingleton<IContentFingerprint<Lada.Framework.Data.Domains.Cms.Post>, PostFingerprint>();
            // This is a forwarding factory. The interface resolves to the ProductFingerprint
            // singleton above instead of creating a second object, so code asking for either the
            // class or IContentFingerprint<Product> shares one instance. Mapping the interface
            // straight to ProductFingerprint would create two singletons.
            services.AddSingleton<IContentFingerprint<Lada.Framework.Data.Domains.Cms.Product>>(sp => sp.GetRequiredService<ProductFingerprint>());
            services.AddSingleton<IContentFingerprint<Lada.Framework.Data.Domains.Hr.JobPost>, JobPostFingerprint>();
            // Singleton, so every service that uses ISecretProtector shares one SecretProtector
            // for the life of the process.
            services.AddSingleton<ISecretProtector, SecretProtector>();
            services.AddTransient<IEmailDeliveryService, EmailDeliveryService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Email.IEmailAccountService, Soldevel.BackEnd.Infrastructures.Services.Email.EmailAccountService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Email.IEmailLogService, Soldevel.BackEnd.Infrastructures.Services.Email.EmailLogService>();

            // Fuel Card + Refill
            services.AddTransient<IFuelCardService, FuelCardService>();
            services.AddTransient<IFuelCardTransactionService, FuelCardTransactionService>();
            services.AddTransient<IFuelRefillService, FuelRefillService>();
            services.AddTransient<IFuelRefillExcelService, FuelRefillExcelService>();
            services.AddTransient<IFuelCardStatementService, FuelCardStatementService>();
            // The vehicle loan service sits in the fuel group but comes from the Finances
            // namespace, as its qualified name shows.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finances.IVehicleLoanService, Soldevel.BackEnd.Infrastructures.Services.Finances.VehicleLoanService>();

            // Finance
            services.AddTransient<IChartOfAccountService, ChartOfAccountService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finances.IVatInvoiceService, Soldevel.BackEnd.Infrastructures.Services.Finances.VatInvoiceService>();
            // VAT invoice and its sync service are both transient, so the sync service, if it
            // depends on IVatInvoiceService, receives its own instance.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finances.IVatInvoiceSyncService, Soldevel.BackEnd.Infrastructures.Services.Finances.VatInvoiceSyncService>();

            // Document / file reader services
            services.AddTransient<IExcelFileService, ExcelFileService>();
            services.AddTransient<IDocumentService, DocumentService>();
            services.AddTransient<IMediaFileReader, MediaFileReader>();
            // The text extraction services come from this extension method, which receives the
            // same Configuration as the rest of this method.
            services.AddDocumentTextExtraction(Configuration);

            // Excel exports for finance reports (reconciliation).
            services.AddTransient<IReconciliationExcelService, ReconciliationExcelService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finance.ITransferPaymentBillExcelService, TransferPaymentBillExcelService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finance.ICustomerReconciliationSlipExcelService, CustomerReconciliationSlipExcelService>();

            // Order Fee Calculation (framework services).
            services.AddOrderFeeCalculationService();
            // BankSeedService is registered under its class only, so callers resolve it by
            // concrete type.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finance.BankSeedService>();

            // Order Export (Excel) — strategy pattern (Basic + Finance template).
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Orders.Exports.IOrderExportService, Soldevel.BackEnd.Infrastructures.Services.Orders.Exports.OrderExportService>();
            // The export templates are registered under their concrete classes rather than a
            // shared interface. Each template the container is expected to build needs its own
            // line here.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Orders.Exports.Templates.FinanceOrderExportTemplate>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Orders.Exports.Templates.BasicOrderExportTemplate>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Finance.IExportOrderService, Soldevel.BackEnd.Infrastructures.Services.Finance.ExportOrderService>();

            // CRM Leads
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Crm.ILeadService, Soldevel.BackEnd.Infrastructures.Services.Crm.LeadService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Crm.ICallLogService, Soldevel.BackEnd.Infrastructures.Services.Crm.CallLogService>();

            // CMS Topics
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.ITopicService, Soldevel.BackEnd.Infrastructures.Services.Cms.TopicService>();
            // Franchise portal section content is served by TopicService.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.IFranchisePortalSectionContentService, Soldevel.BackEnd.Infrastructures.Services.Cms.TopicService>();
            // The publish store and script config service are transient, like the topic services
            // registered before them.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.ITopicPublishStore, Soldevel.BackEnd.Infrastructures.Services.Cms.TopicPublishStore>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Cms.IScriptConfigService, Soldevel.BackEnd.Infrastructures.Services.Cms.ScriptConfigService>();

            // App Settings
            services.AddTransient<ICallPathService, CallPathService>();
            services.AddTransient<ICallPathVersionService, CallPathVersionService>();
            // The mobile app gate service is transient, like the call path services grouped with
            // it.
            services.AddTransient<IMobileAppGateService, MobileAppGateService>();

            // Driver App
            services.AddTransient<IDriverAppService, DriverAppService>();
            services.AddTransient<IDriverFinService, DriverFinService>();
            services.AddTransient<IDriverTransferSlipService, DriverTransferSlipService>();
            services.AddTransient<IDriverAppOrderService, DriverAppOrderService>();
            // Fail-reason lookups are grouped with the driver app services and share their
            // transient lifetime.
            services.AddTransient<IOrderFailReasonService, OrderFailReasonService>();

            // HR (Attendance + KPI + Salary)
            services.AddTransient<IAttendanceService, AttendanceService>();
            services.AddTransient<IEvaluationCriteriaService, EvaluationCriteriaService>();
            services.AddTransient<IDriverEvaluationService, DriverEvaluationService>();
            services.AddTransient<IDriverSalaryScaleService, DriverSalaryScaleService>();
            services.AddTransient<IEmployeeSalaryConfigService, EmployeeSalaryConfigService>();
            services.AddTransient<IPayrollAdjustmentService, PayrollAdjustmentService>();
            services.AddTransient<IPayrollService, PayrollService>();
            services.AddTransient<IMyPayslipStatusService, MyPayslipStatusService>();
            services.AddTransient<IHrPermissionMappingService, HrPermissionMappingService>();
            services.AddTransient<IKpiMetricService, KpiMetricService>();
            services.AddTransient<IKpiAssignmentService, KpiAssignmentService>();
            services.AddTransient<IKpiVisibilityResolver, KpiVisibilityResolver>();
            services.AddTransient<IKpiEngineService, KpiEngineService>();
            // KPI metric, assignment, visibility, engine and progress services are separate
            // transient registrations, so each consumer gets its own copy of each.
            services.AddTransient<IKpiProgressService, KpiProgressService>();
            // KPI actual providers.
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.DriverPickupCountProvider>();
            // The KPI actual providers form one collection, and their registrations need not be
            // next to each other. An IEnumerable<IKpiActualProvider> lists all ten in call order,
            // starting with DriverPickupCountProvider and ending with
            // AgencyDriverProductivityProvider.
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.DriverDeliveryCountProvider>();
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.SalesRevenueProvider>();
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.SalesOrderCountProvider>();
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.SalesNewCustomersProvider>();
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.HrOnboardCountProvider>();
            // Registering unrelated services between the providers does not affect the collection;
            // only the relative order of the IKpiActualProvider lines decides the enumeration
            // order.
            services.AddTransient<IKpiAgencyScopeResolver, KpiAgencyScopeResolver>();
            services.AddTransient<ICustomerActivityService, CustomerActivityService>();
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.SalesActiveCustomersProvider>();
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.AgencyRevenueProvider>();
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.AgencyOnboardCountProvider>();
            // This is the last IKpiActualProvider, so it is what a constructor gets if it asks for
            // one provider instead of the collection.
            services.AddTransient<IKpiActualProvider, Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers.AgencyDriverProductivityProvider>();
            services.AddTransient<IKpiManagementScopeResolver, KpiManagementScopeResolver>();
            services.AddTransient<IKpiPeriodSettings, KpiPeriodSettings>();
            services.AddTransient<IKpiPeriodCloseService, KpiPeriodCloseService>();
            // Period settings, close and lock services are each transient, so two services working
            // on the same period hold separate objects, and any shared view of a period must come
            // from stored data.
            services.AddTransient<IKpiPeriodLockService, KpiPeriodLockService>();
            services.AddTransient<IKpiAggregationService, KpiAggregationService>();
            services.AddTransient<IKpiAuditService, KpiAuditService>();
            services.AddTransient<IKpiBonusPolicyService, KpiBonusPolicyService>();
            services.AddTransient<IKpiBonusSettingService, KpiBonusSettingService>();
            services.AddTransient<IKpiBonusEngineService, KpiBonusEngineService>();
            // The bonus policy, setting, engine and periodic review services complete the KPI
            // group.
            services.AddTransient<IKpiPeriodicReviewService, KpiPeriodicReviewService>();
            services.AddTransient<ILeaveService, LeaveService>();
            services.AddTransient<IHolidayService, HolidayService>();
            // Leave, holiday and leave-config services are grouped with HR and are all transient.
            services.AddTransient<ILeaveConfigService, LeaveConfigService>();

            // Deposits
            services.AddTransient<IDepositService, DepositService>();
            // Deposit and deposit-tracking services are transient.
            services.AddTransient<IDepositTrackingService, DepositTrackingService>();

            // User Tracking
            services.AddTransient<IUserTrackService, UserTrackService>();

            // Error Reporting
            services.AddTransient<IErrorReportService, ErrorReportService>();

            // Hangfire Job Management
            services.AddTransient<IHangfireJobService, HangfireJobService>();

            // Reports
            services.AddTransient<IOrderReportService, OrderReportService>();
            services.AddTransient<IOrderFinReportService, OrderFinReportService>();
            services.AddTransient<ISaleReportService, SaleReportService>();
            // The qualified names pick the SaleReports namespace for the revenue-dimension report
            // service and its Excel export.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports.IOrderRevenueDimensionReportService, Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports.OrderRevenueDimensionReportService>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports.IOrderRevenueDimensionExcelService, Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports.OrderRevenueDimensionExcelService>();
            services.AddTransient<IDriverReportService, DriverReportService>();
            services.AddTransient<IBranchReportService, BranchReportService>();
            services.AddTransient<IOrderBacklogService, OrderBacklogService>();
            services.AddTransient<IIncomeExpenseReportService, IncomeExpenseReportService>();
            services.AddTransient<IFuelRefillReportService, FuelRefillReportService>();
            services.AddTransient<IFuelRefillReportExcelService, FuelRefillReportExcelService>();
            services.AddTransient<IFinanceReportService, FinanceReportService>();
            services.AddTransient<ICostControlExcelService, CostControlExcelService>();
            services.AddTransient<ICashFlowExcelService, CashFlowExcelService>();
            // Each Excel export service here is transient, so each export request builds its own
            // exporter.
            services.AddTransient<ICustomerArExcelService, CustomerArExcelService>();

            // Bank + mapping
            services.AddTransient<IBankService, BankService>();
            services.AddTransient<IBankAccountService, BankAccountService>();
            services.AddTransient<IBankStatementParser, BankStatementParser>();
            // Bank, bank account, statement parser and user bank account services are all
            // transient.
            services.AddTransient<IUserBankAccountService, UserBankAccountService>();

            // Order risk monitor
            services.AddTransient<IOrderRiskService, OrderRiskService>();
            services.AddTransient<IRewardPenaltyService, RewardPenaltyService>();
            // The penalty services sit in the order risk group and share its transient lifetime.
            services.AddTransient<IAutoPenaltyConfigService, AutoPenaltyConfigService>();

            // Promotion
            services.AddTransient<IPromotionProgramService, PromotionProgramService>();
            services.AddTransient<IPromotionCodeService, PromotionCodeService>();
            services.AddTransient<IPromotionValidationService, PromotionValidationService>();
            services.AddTransient<IPromotionWalletService, PromotionWalletService>();
            services.AddTransient<IPromotionRewardRuleService, PromotionRewardRuleService>();
            // The six promotion services are transient; the jobs and the hosted service that
            // follow depend only on what is registered here and elsewhere in this method.
            services.AddTransient<IPromotionAutoApplyService, PromotionAutoApplyService>();
            // Three promotion jobs are registered by concrete type. Each is transient, so every
            // resolution builds a job with fresh dependencies.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Jobs.PromotionExpirationJob>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Jobs.PromotionBudgetAlertJob>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Jobs.PromotionCashbackJob>();
            // This is the second hosted service. The host starts hosted services in registration
            // order, so TruckMaintenanceBackgroundService starts before
            // PromotionBackgroundService.
            services.AddHostedService<PromotionBackgroundService>();

            // Training Module: Courses, Sections, Lessons, Media Storage
            services.AddTransient<ICourseService, CourseService>();
            services.AddTransient<ISectionService, SectionService>();
            services.AddTransient<ILessonService, LessonService>();
            // Training services that take IMediaStorageService all get the implementation named
            // here. Changing storage for them means changing this single mapping.
            services.AddTransient<IMediaStorageService, LocalMediaStorageService>();

            // Bot Integration: PromptTemplates + KnowledgeBase
            services.AddTransient<IPromptTemplateService, PromptTemplateService>();

            // AI Services: OpenAI, Marketing Agent
            var openAiKey = Configuration.GetValue<string>("OpenAI:ApiKey");
            // The knowledge base service is registered outside the key check, so it can be
            // resolved whether or not OpenAI is configured.
            services.AddTransient<IKnowledgeBaseService, KnowledgeBaseService>();
            // When OpenAI:ApiKey is null or empty, nothing in this block is registered. Any
            // constructor that takes IOpenAiService, IMarketingAgentService or Kernel then fails
            // when the container tries to build it.
            if (!string.IsNullOrEmpty(openAiKey))
            {
                // Adds a Semantic Kernel chat completion service for the model id gpt-4o, using
                // the key read above. The key is captured once here as a string, so a changed
                // value takes effect only after a restart.
                services.AddOpenAIChatCompletion("gpt-4o", openAiKey);
                // AddKernel registers the Kernel so that services can take it by constructor. The
                // Kernel draws on the chat completion service registered on the line before, from
                // the same container.
                services.AddKernel();
                services.AddTransient<IOpenAiService, OpenAiService>();
                services.AddTransient<IMarketingAgentService, MarketingAgentService>();
            }

            // AI Provider Management
            services.AddHttpClient();
            services.AddTransient<IAiProviderService, AiProviderService>();
            // Brand registry and AI provider services are transient, and both can use the factory
            // registered above.
            services.AddTransient<IBrandRegistryService, BrandRegistryService>();

            // Push Notifications
            services.AddSingleton<Lada.Framework.Infrastructures.Services.Notifications.IPushNotificationService, Lada.Framework.Infrastructures.Services.Notifications.PushNotificationService>();
            // Scoped rather than transient, so within one request every consumer of
            // INotificationService shares one NotificationService.
            services.AddScoped<INotificationService, NotificationService>();

            // Ads Scheduler — Google Ads adapter chain
            services.AddTransient<IGoogleAdsClientFactory, GoogleAdsClientFactory>();
            // Only one IAdsPlatformAdapter is registered, GoogleAdsAdapter. An enumerable of
            // adapters contains just this one until another adapter line is added.
            services.AddTransient<IAdsPlatformAdapter, GoogleAdsAdapter>();
            // The adapter factory is transient like the adapter, so each factory instance can be
            // given a freshly built adapter set.
            services.AddTransient<IAdsPlatformAdapterFactory, AdsPlatformAdapterFactory>();
            services.AddTransient<IAdsSyncLogService, AdsSyncLogService>();
            services.AddTransient<IAdsConnectionService, AdsConnectionService>();
            services.AddTransient<IAdsAccountService, AdsAccountService>();
            // The sync service sits last in the chain of client factory, adapter, adapter factory,
            // log, connection and account; the container resolves them lazily, so this order is
            // for reading only.
            services.AddTransient<IAdsSyncService, AdsSyncService>();

            // Ads metrics, campaigns, groups, schedules
            services.AddTransient<IAdsMetricService, AdsMetricService>();
            services.AddTransient<IAdsCampaignService, AdsCampaignService>();
            services.AddTransient<IAdsGroupService, AdsGroupService>();
            services.AddTransient<IAdsScheduleService, AdsScheduleService>();

            // Ads management
            services.AddTransient<IAdsIssueService, AdsIssueService>();
            services.AddTransient<IAdsKeywordService, AdsKeywordService>();
            services.AddTransient<IAdsBulkBidService, AdsBulkBidService>();
            services.AddTransient<IAdsCreativeService, AdsCreativeService>();
            // The ads management services are transient, like the metrics and campaign services
            // above them.
            services.AddTransient<IAdsPublishService, AdsPublishService>();
            
            // SOCIAL CHAT
            services.AddTransient<ISocialChatService, SocialChatService>();
            // IChatRealtimeNotifier maps to the SignalR implementation, so chat code written
            // against the interface has no direct tie to that transport.
            services.AddTransient<IChatRealtimeNotifier, SignalRChatRealtimeNotifier>();
            services.AddTransient<IChatAttachmentService, ChatAttachmentService>();
            services.AddTransient<IChatStaffDirectory, ChatStaffDirectory>();
            services.AddTransient<IChatQuoteResolver, ChatQuoteResolver>();
            services.AddTransient<IChatVisibilityResolver, ChatVisibilityResolver>();
            services.AddTransient<IChatChannelStaffService, ChatChannelStaffService>();
            services.AddTransient<IChatQuickReplyService, ChatQuickReplyService>();
            // The quick-reply usage recorder and the conversation writer below have EF-named
            // implementations behind interfaces; replacing either means changing only its mapping
            // line.
            services.AddTransient<IChatQuickReplyUsageRecorder, EfChatQuickReplyUsageRecorder>();
            services.AddTransient<IChatAssignmentJournal, ChatAssignmentJournal>();
            services.AddTransient<IChatPresenceSettings, ChatPresenceSettings>();
            services.AddTransient<IChatStaffWorkingHoursProvider, ChatStaffWorkingHoursProvider>();
            services.AddTransient<IChatAgentAvailabilityResolver, ChatAgentAvailabilityResolver>();
            services.AddTransient<IChatAgentPresenceService, ChatAgentPresenceService>();
            services.AddTransient<IChatDistributionSettings, ChatDistributionSettings>();
            services.AddTransient<IChatConversationWriter, EfChatConversationWriter>();
            // The distribution engine, queue sweep and SLA sweep are transient, so each run
            // resolves fresh settings objects through IChatDistributionSettings and
            // IChatSlaSettings.
            services.AddTransient<IChatDistributionEngine, ChatDistributionEngine>();
            services.AddTransient<IChatQueueSweepService, ChatQueueSweepService>();
            services.AddTransient<IChatChannelCoverageService, ChatChannelCoverageService>();
            services.AddTransient<IChatSlaSettings, ChatSlaSettings>();
            services.AddTransient<IChatSlaSweepService, ChatSlaSweepService>();
            services.AddTransient<IChatWaitingContextProvider, ChatWaitingContextProvider>();
            services.AddTransient<IChatDistributionReplayService, ChatDistributionReplayService>();
            services.AddTransient<IChatDecisionQueryService, ChatDecisionQueryService>();
            services.AddTransient<IChatQualitySettings, ChatQualitySettings>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.IChatQualityRecomputeService, Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.ChatQualityRecomputeService>();
            // Recompute and query services for chat quality come from the Quality namespace, which
            // is named in full because it is not imported.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.IChatQualityQueryService, Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.ChatQualityQueryService>();
            // Quality dimensions plug in as criterion providers (strategy pattern).
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.IChatQualityCriterionProvider, Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.ChatFirstResponseProvider>();
            // There are five criterion providers in total. An
            // IEnumerable<IChatQualityCriterionProvider> yields them in this order, with
            // ChatFirstResponseProvider first and ChatAvailabilityProvider last.
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.IChatQualityCriterionProvider, Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.ChatSlaBreachRateProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.IChatQualityCriterionProvider, Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.ChatConversionProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.IChatQualityCriterionProvider, Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.ChatReclaimRateProvider>();
            services.AddTransient<Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.IChatQualityCriterionProvider, Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality.ChatAvailabilityProvider>();
            services.AddTransient<IChatCustomerAlignmentService, ChatCustomerAlignmentService>();
            // Singleton: there is one IChatConnectionRegistry for the whole process, so whatever
            // it holds is shared by every request. It is not shared across separate server
            // processes, and its own dependencies must be singletons too.
            services.AddSingleton<IChatConnectionRegistry, ChatConnectionRegistry>();
            // The scope revoker is transient while the registry it sits beside is a singleton, so
            // the revoker may take the registry but not the reverse for scoped services.
            services.AddTransient<IChatScopeRevoker, ChatScopeRevoker>();

            services.AddTransient<IPlatformMessengerResolver, PlatformMessengerResolver>();
            // There are two IPlatformMessenger implementations. A consumer of
            // IEnumerable<IPlatformMessenger> sees ZaloMessenger and then FacebookMessenger, while
            // a plain IPlatformMessenger resolves to FacebookMessenger as the last one registered.
            services.AddTransient<IPlatformMessenger, ZaloMessenger>();
            services.AddTransient<IPlatformMessenger, FacebookMessenger>();
            services.AddTransient<IChatChannelService, ChatChannelService>();

            services.AddTransient<IZaloApiService, ZaloApiService>();
            services.AddTransient<IFacebookApiService, FacebookApiService>();
            // For named clients, the name given here must match the string passed to
            // IHttpClientFactory.CreateClient. With any other name, the factory returns a client
            // without this configuration.
            services.AddHttpClient("Zalo");
            // RemoveAllLoggers drops the factory's default request logging for the Facebook client
            // only; the Zalo client above keeps that logging.
            services.AddHttpClient("Facebook").RemoveAllLoggers();
            // The ChatMediaArchive client has its own primary handler with AllowAutoRedirect
            // turned off, so a 3xx reply comes back to the caller as-is instead of being followed.
            // Its default logging is also removed.
            services.AddHttpClient("ChatMediaArchive", client =>
            {
                // Two minutes instead of HttpClient's default of 100 seconds. A request that runs
                // longer is cancelled with a TaskCanceledException.
                client.Timeout = System.TimeSpan.FromMinutes(2);
            }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false }).RemoveAllLoggers();
            services.AddTransient<IChatMediaArchiveService, ChatMediaArchiveService>();
            // The media archive and history sync services are transient, like the messaging API
            // services above them.
            services.AddTransient<IChatHistorySyncService, ChatHistorySyncService>();

            // SEO / Search Engine Indexing monitor (Google Search Console + sitemaps)
            services.AddTransient<ISearchSettingsReader, SearchSettingsReader>();
            // The search blocks set up the named clients SearchConsole, SearchSitemap,
            // SearchIndexing and SearchAnalytics. All of them except SearchSitemap have default
            // logging removed.
            services.AddTransient<ISearchConsoleTokenProvider, GoogleServiceAccountTokenProvider>();
            services.AddTransient<ISearchConsoleClient, GoogleSearchConsoleClient>();
            services.AddTransient<ISearchApiLogger, SearchApiLogger>();
            services.AddTransient<ISearchInventoryService, SearchInventoryService>();
            services.AddHttpClient("SearchConsole").RemoveAllLoggers();
            // SearchSitemap keeps the factory's default logging, unlike the other search clients.
            services.AddHttpClient("SearchSitemap");

            // SEO / Indexing API
            services.AddTransient<ISearchIndexingClient, GoogleIndexingClient>();
            services.AddHttpClient("SearchIndexing").RemoveAllLoggers();
            // The notification outbox is transient, so any queued state it keeps must be stored
            // outside the object for another resolution to see it.
            services.AddTransient<ISearchNotificationOutbox, SearchNotificationOutbox>();

            // SEO / Search analytics
            services.AddTransient<ISearchAnalyticsClient, GoogleSearchAnalyticsClient>();
            services.AddHttpClient("SearchAnalytics").RemoveAllLoggers();
            services.AddTransient<ISearchAnalyticsService, SearchAnalyticsService>();
            services.AddTransient<ISearchConsoleDashboardService, SearchConsoleDashboardService>();
            services.AddTransient<ISearchPerformanceService, SearchPerformanceService>();
            services.AddTransient<IBotVisitService, BotVisitService>();
            // The analytics, dashboard, performance, bot-visit and action services are all
            // transient.
            services.AddTransient<ISearchConsoleActionService, SearchConsoleActionService>();

            // SEO / Content Generation Pipeline
            services.AddTransient<IMarkdownRenderer, MarkdownRenderer>();
            services.AddTransient<IContentGateService, ContentGateService>();
            services.AddTransient<ISelfScoreValidator, SelfScoreValidator>();
            services.AddTransient<IImageSpecValidator, ImageSpecValidator>();
            services.AddTransient<IMarkdownDraftParser, MarkdownDraftParser>();
            services.AddTransient<IPublishPreconditionChecker, PublishPreconditionChecker>();
            // The content pipeline's renderer, validators, parser, checker and sanitizer are each
            // transient and are built anew for every consumer.
            services.AddTransient<IContentHtmlSanitizer, ContentHtmlSanitizer>();
            services.AddTransient<IContentTopicService, ContentTopicService>();
            services.AddTransient<IContentArticleService, ContentArticleService>();
            services.AddTransient<IContentAuthorService, ContentAuthorService>();
            services.AddTransient<IContentRunLogService, ContentRunLogService>();
            services.AddTransient<IContentServicePageService, ContentServicePageService>();
            services.AddTransient<IContentImportService, ContentImportService>();
            services.AddTransient<IContentImageKitService, ContentImageKitService>();
            // The publish service is registered last in the pipeline; the container resolves it
            // lazily, so it can depend on any service above regardless of line order.
            services.AddTransient<IContentPublishService, ContentPublishService>();

            // NETWORK
            services.AddTransient<IAgencyProfileScopeResolver, AgencyProfileScopeResolver>();
            // Mỗi biện pháp "sẵn sàng công khai" là 1 lớp riêng; KHÔNG thêm if vào service.
            services.AddTransient<IAgencyPublishPrecondition, AgencyCorePublishPreconditions>();
            // The three publish preconditions form one collection: an
            // IEnumerable<IAgencyPublishPrecondition> yields Core, then Media, then Content. Being
            // transient, each one is built anew whenever the collection is resolved.
            services.AddTransient<IAgencyPublishPrecondition, AgencyMediaPublishPreconditions>();
            services.AddTransient<IAgencyPublishPrecondition, AgencyContentPublishPreconditions>();
            services.AddTransient<IAgencyProfileService, AgencyProfileService>();
            services.AddTransient<IAgencyMediaFileStore, AgencyMediaFileStore>();
            services.AddTransient<IAgencyWebEventSource, AgencyWebEventSource>();
            services.AddTransient<IAgencyWebReportService, AgencyWebReportService>();
            services.AddTransient<IFranchisePriceService, FranchisePriceService>();
            services.AddTransient<IFranchisePackageTierService, FranchisePackageTierService>();
            services.AddTransient<IFranchiseBusinessPlanService, FranchiseBusinessPlanService>();
            services.AddTransient<IInternalPriceService, InternalPriceService>();
            services.AddTransient<IFranchiseLedgerStore, FranchiseLedgerStore>();
            services.AddTransient<IOfficialFeeRequoter, OfficialFeeRequoter>();
            // The ledger store, fee requoter and ledger service are separate transient
            // registrations, so a ledger service resolves its own store instance.
            services.AddTransient<IFranchiseLedgerService, FranchiseLedgerService>();
            services.AddTransient<IFranchiseWalletService, FranchiseWalletService>();
            services.AddTransient<IFranchiseWalletWithdrawalService, FranchiseWalletWithdrawalService>();
            services.AddTransient<IFranchiseWalletDepositService, FranchiseWalletDepositService>();
            services.AddTransient<IFranchiseReturnFeeDebtService, FranchiseReturnFeeDebtService>();
            // The franchise wallet, withdrawal, deposit, return-fee debt and settlement services
            // are all transient.
            services.AddTransient<IFranchiseSettlementService, FranchiseSettlementService>();
            services.AddTransient<IFranchiseNotifier, FranchiseNotifier>();
            services.AddTransient<IFranchiseLeadService, FranchiseLeadService>();
            services.AddTransient<IFranchisePortalFileStorage, FranchisePortalFileStorage>();
            services.AddTransient<IFranchisePortalSectionService, FranchisePortalSectionService>();
            // The hasher is a singleton, while the access-code store and service below are
            // transient. Transient services may take it, and any state it holds is shared by all
            // requests.
            services.AddSingleton<IFranchisePortalCodeHasher, FranchisePortalCodeHasher>();
            services.AddTransient<IFranchisePortalAccessCodeStore, FranchisePortalAccessCodeStore>();
            services.AddTransient<IFranchisePortalAccessCodeService, FranchisePortalAccessCodeService>();
            services.AddTransient<IFranchisePortalPriceOptionService, FranchisePortalPriceOptionService>();
            services.AddTransient<IFranchisePortalFileService, FranchisePortalFileService>();

            // INTERNAL NEWS FEED
            services.AddSingleton<IInternalNewsHtmlSanitizer, InternalNewsHtmlSanitizer>();
            services.AddTransient<IViewerContextBuilder, ViewerContextBuilder>();
            services.AddTransient<IInternalNewsPostStore, InternalNewsPostStore>();
            services.AddTransient<IInternalNewsFileStorage, InternalNewsFileStorage>();
            services.AddTransient<IInternalNewsAdminService, InternalNewsAdminService>();
            services.AddTransient<IInternalNewsService, InternalNewsService>();
            services.AddTransient<IInternalNewsFileService, InternalNewsFileService>();
            // The remaining internal news services are transient and may take the singleton
            // sanitizer above.
            services.AddTransient<IInternalNewsStatsService, InternalNewsStatsService>();

            // FRANCHISE PORTAL AI ASSISTANT
            services.AddLlmClients();
            // AddLlmClients on the line above runs unconditionally, outside the OpenAI:ApiKey
            // check earlier. These assistant services therefore do not rely on that check's
            // registrations being present.
            services.AddTransient<IFranchisePortalAiContextLoader, FranchisePortalAiContextLoader>();
            services.AddTransient<IFranchisePortalAssistantService, FranchisePortalAssistantService>();

            // PUBLIC CONTENT
            services.AddTransient<IContentAccessTokenService, ContentAccessTokenService>();
            // The content access token and deploy check services are transient.
            services.AddTransient<IContentDeployCheckService, ContentDeployCheckService>();

            // TTS
            services.Configure<Soldevel.BackEnd.Infrastructures.Services.Tts.TtsOptions>(Configuration.GetSection("Tts"));
            // TtsOptions is bound on the line above through the section overload, so
            // IOptionsMonitor<TtsOptions> sees configuration reloads. The two named clients must
            // match the names their consumers pass to CreateClient.
            services.AddHttpClient("VieNeu");
            services.AddHttpClient("VieNeuSelfHost");
            // VieNeuCloudEngine is registered as a concrete singleton, so code that asks for it by
            // class shares one instance for the life of the app.
            services.AddSingleton<Soldevel.BackEnd.Infrastructures.Services.Tts.VieNeuCloudEngine>();
            // The engine provider is a singleton. It may depend on VieNeuCloudEngine and
            // IHttpClientFactory, but not on the scoped ITtsStatusService below or the scoped
            // IAppConfigService registrations above unless it creates its own scope.
            services.AddSingleton<Soldevel.BackEnd.Infrastructures.Services.Tts.ITtsEngineProvider,
                Soldevel.BackEnd.Infrastructures.Services.Tts.AppConfigTtsEngineProvider>();
            // The status service is scoped, one per request, so it may use scoped services such as
            // IRepository<>.
            services.AddScoped<Soldevel.BackEnd.Infrastructures.Services.Tts.ITtsStatusService,
                Soldevel.BackEnd.Infrastructures.Services.Tts.TtsStatusService>();
            // The cache is a singleton, so whatever it caches is shared by all requests until the
            // process restarts.
            services.AddSingleton<Soldevel.BackEnd.Infrastructures.Services.Tts.ITtsCacheService,
                Soldevel.BackEnd.Infrastructures.Services.Tts.TtsCacheService>();
        }
    }
}
