/*
 * Process-wide service locator. Each repository and service is created once as a static get-only
 * property and shared by the whole app. Services receive their repositories from the properties
 * declared above them, so the same repository object serves both direct callers and the services.
 * Everything is built the first time the class is used; a constructor that throws there surfaces
 * as a TypeInitializationException and leaves the whole class unusable.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BillingApp.Repositories;

namespace BillingApp.Services
{
    public static class AppServices
    {
        /// <summary>
        /// Static initializers run in textual order, so these repositories must stay above the
        /// services that take them; if moved below, those services would receive null.
        /// </summary>
        public static IAppLicenseRepository AppLicenseRepository { get; } = new AppLicenseRepository();
        public static IUserRepository UserRepository { get; } = new UserRepository();
        public static IAppSettingsRepository AppSettingsRepository { get; } = new AppSettingsRepository();
        public static ICategoryRepository CategoryRepository { get; } = new CategoryRepository();
        public static ICustomerRepository CustomerRepository { get; } = new CustomerRepository();
        public static IProductRepository ProductRepository { get; } = new ProductRepository();
        public static IInvoiceRepository InvoiceRepository { get; } = new InvoiceRepository();
        public static IHoldBillRepository HoldBillRepository { get; } = new HoldBillRepository();
        public static IPaymentModeRepository PaymentModeRepository { get; } = new PaymentModeRepository();
        public static IHsnCodeRepository HsnCodeRepository { get; } = new HsnCodeRepository();
        public static IMeasureUnitRepository MeasureUnitRepository { get; } = new MeasureUnitRepository();
        public static IShopDetailRepository ShopDetailRepository { get; } = new ShopDetailRepository();
        public static IBarcodeProductRepository BarcodeProductRepository { get; } = new BarcodeProductRepository();
        public static IRewardPointsRepository RewardPointsRepository { get; } = new RewardPointsRepository();
        public static IMilkMembershipRepository MilkMembershipRepository { get; } = new MilkMembershipRepository();
        public static ICustomerRewardTransactionRepository CustomerRewardTransactionRepository { get; } = new CustomerRewardTransactionRepository();
        public static ISpecialPriceTypeRepository SpecialPriceTypeRepository { get; } = new SpecialPriceTypeRepository();
        public static ICustomerAmountDueHistoryRepository CustomerAmountDueHistoryRepository { get; } = new CustomerAmountDueHistoryRepository();
        public static ICustomerRewardHistoryRepository CustomerRewardHistoryRepository { get; } = new CustomerRewardHistoryRepository();
        public static IProductSpecialPriceRepository ProductSpecialPriceRepository { get; } = new ProductSpecialPriceRepository();

        public static IBackupScheduleRepository BackupScheduleRepository { get; } = new BackupScheduleRepository();

        public static IDayClosingRepository DayClosingRepository { get; } = new DayClosingRepository();

        /// <summary>
        /// Exposed as a concrete type and built without dependencies, unlike the interface-typed
        /// services below.
        /// </summary>
        public static CatalogSyncService CatalogSyncService { get; } =
            new CatalogSyncService();
        public static IMilkCouponTypeRepository MilkCouponTypeRepository { get; } = new MilkCouponTypeRepository();
        public static IMilkCouponRepository MilkCouponRepository { get; } = new MilkCouponRepository();
        public static IMilkCouponDeliveryRepository MilkCouponDeliveryRepository { get; } = new MilkCouponDeliveryRepository();
        public static IMilkCouponReportRepository MilkCouponReportRepository { get; } = new MilkCouponReportRepository();

        /// <summary>
        /// AuthService, LicenseService and ServerLicenseSyncService all receive the one
        /// AppSettingsRepository instance that every other caller also uses.
        /// </summary>
        public static IAuthService AuthService { get; } = new AuthService(UserRepository, AppSettingsRepository);
        public static ILicenseService LicenseService { get; } = new LicenseService(AppLicenseRepository, AppSettingsRepository);
        public static ServerLicenseSyncService ServerLicenseSyncService { get; } = new ServerLicenseSyncService(AppLicenseRepository, AppSettingsRepository);
        /// <summary>
        /// Arguments are positional, so reordering them changes which repository fills which
        /// constructor parameter.
        /// </summary>
        public static IBillingService BillingService { get; } = new BillingService(
            InvoiceRepository, CustomerRepository, ProductRepository, AppSettingsRepository,
            RewardPointsRepository, CustomerRewardTransactionRepository, CustomerAmountDueHistoryRepository, CustomerRewardHistoryRepository);

        public static IDayClosingService DayClosingService { get; } =
            new DayClosingService(DayClosingRepository);

        /// <summary>
        /// Exposed as the concrete type rather than through an interface.
        /// </summary>
        public static TradeRepository TradeRepository { get; } = new TradeRepository();
    }
}
