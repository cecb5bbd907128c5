-- Shop database tables (MariaDB). Re-runnable: every table is CREATE TABLE IF NOT EXISTS.

CREATE TABLE IF NOT EXISTS AppSettings (
    SettingKey VARCHAR(191) NOT NULL PRIMARY KEY,
    SettingValue LONGTEXT NULL -- also holds shared images as base64 (SharedImageStore)
);

CREATE TABLE IF NOT EXISTS PcSettings (
    SystemName VARCHAR(100) NOT NULL,
    SettingKey VARCHAR(191) NOT NULL,
    SettingValue LONGTEXT NULL,
    PRIMARY KEY (SystemName, SettingKey)
);

CREATE TABLE IF NOT EXISTS SystemPrinters (
    SystemName VARCHAR(100) NOT NULL,
    PrinterRole VARCHAR(50) NOT NULL,
    PrinterName VARCHAR(255) NULL,
    LastUpdated DATETIME NULL,
    PRIMARY KEY (SystemName, PrinterRole)
);

CREATE TABLE IF NOT EXISTS Users (
    UserId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Username VARCHAR(191) NOT NULL,
    PasswordHash VARCHAR(512) NULL,
    Role VARCHAR(50) NULL,
    IsActive TINYINT NOT NULL DEFAULT 1,
    IsApproved TINYINT NOT NULL DEFAULT 0,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastLoginDate DATETIME NULL,
    UNIQUE KEY UX_Users_Username (Username)
);

CREATE TABLE IF NOT EXISTS ShopDetails (
    ShopId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ShopName VARCHAR(255) NULL,
    Address TEXT NULL,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS AppLicense (
    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ValidFromDate DATE NOT NULL,
    ValidToDate DATE NOT NULL,
    TrialDays INT NOT NULL DEFAULT 14,
    IsTrialExpired TINYINT NOT NULL DEFAULT 0,
    LastCheckedDate DATE NULL
);

CREATE TABLE IF NOT EXISTS PosBackupSchedule (
    ScheduleId INT NOT NULL PRIMARY KEY, -- always 1
    InstallationId INT NOT NULL DEFAULT 0,
    ShopLabel VARCHAR(255) NULL,
    IsEnabled TINYINT NOT NULL DEFAULT 0,
    Destination VARCHAR(50) NULL DEFAULT 'local',
    Frequency VARCHAR(20) NULL DEFAULT 'daily',
    RunAtTime VARCHAR(20) NULL DEFAULT '02:00:00',
    RunWeekday INT NULL,
    TimezoneName VARCHAR(64) NULL,
    RetentionDays INT NOT NULL DEFAULT 30,
    LastRunSlotKey VARCHAR(100) NULL,
    LastSyncedUtc DATETIME NULL
);

-- last_updated / is_deleted / sync_status on the catalog tables drive the catalog sync (UTC times).
CREATE TABLE IF NOT EXISTS Categories (
    CategoryId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CategoryName VARCHAR(700) NOT NULL DEFAULT '',
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    last_updated DATETIME NULL,
    is_deleted TINYINT NOT NULL DEFAULT 0,
    sync_status VARCHAR(20) NOT NULL DEFAULT 'pending'
);

-- StockQuantity < 0 means unlimited (non-stock) product.
CREATE TABLE IF NOT EXISTS Products (
    ProductId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    BarcodeId VARCHAR(191) NULL,
    ItemCode VARCHAR(191) NULL,
    ProductName VARCHAR(700) NOT NULL DEFAULT '',
    ProductNameEnglish VARCHAR(700) NULL,
    ProductNameTanglishUsed TINYINT NOT NULL DEFAULT 0,
    CategoryId INT NOT NULL DEFAULT 0,
    IsBranded TINYINT NOT NULL DEFAULT 0,
    IsBarcodeGenerated TINYINT NOT NULL DEFAULT 0,
    IsQuickAdd TINYINT NOT NULL DEFAULT 0,
    Unit VARCHAR(100) NULL,
    PackedDate DATE NULL,
    ExpiryDate DATE NULL,
    MRP DECIMAL(18,4) NOT NULL DEFAULT 0,
    SellingPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    PurchasePrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    BasicCost DECIMAL(18,4) NOT NULL DEFAULT 0,
    NetCost DECIMAL(18,4) NOT NULL DEFAULT 0,
    StockQuantity DECIMAL(18,4) NOT NULL DEFAULT 0,
    MinStock DECIMAL(18,4) NULL,
    CgstPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    SgstPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    HsnCode VARCHAR(64) NOT NULL DEFAULT '',
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    last_updated DATETIME NULL,
    is_deleted TINYINT NOT NULL DEFAULT 0,
    sync_status VARCHAR(20) NOT NULL DEFAULT 'pending',
    UNIQUE KEY UX_Products_BarcodeId (BarcodeId),
    KEY IX_Products_ItemCode (ItemCode),
    KEY IX_Products_CategoryId (CategoryId),
    KEY IX_Products_sync_status (sync_status)
);

CREATE TABLE IF NOT EXISTS SpecialPriceTypes (
    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Code VARCHAR(50) NOT NULL DEFAULT '',
    Name VARCHAR(191) NOT NULL DEFAULT '',
    Description VARCHAR(700) NULL,
    IsActive TINYINT NOT NULL DEFAULT 1,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    last_updated DATETIME NULL,
    is_deleted TINYINT NOT NULL DEFAULT 0,
    sync_status VARCHAR(20) NOT NULL DEFAULT 'pending',
    KEY IX_SpecialPriceTypes_Code (Code)
);

CREATE TABLE IF NOT EXISTS ProductSpecialPrices (
    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ProductId INT NOT NULL,
    SpecialPriceTypeId INT NOT NULL,
    Price DECIMAL(18,4) NOT NULL DEFAULT 0,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    last_updated DATETIME NULL,
    is_deleted TINYINT NOT NULL DEFAULT 0,
    sync_status VARCHAR(20) NOT NULL DEFAULT 'pending',
    UNIQUE KEY UX_ProductSpecialPrices_Product_Type (ProductId, SpecialPriceTypeId)
);

CREATE TABLE IF NOT EXISTS BarcodeProducts (
    BarcodeProductId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    BarcodeId VARCHAR(191) NOT NULL,
    ShopName VARCHAR(700) NULL,
    ShopAddress TEXT NULL,
    ProductName VARCHAR(700) NULL,
    UnitValue VARCHAR(50) NULL,
    MeasureUnitCode VARCHAR(50) NULL,
    MRP DECIMAL(18,4) NOT NULL DEFAULT 0,
    SellingPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    PackedDate DATE NULL,
    ExpiryDate DATE NULL,
    ProductId INT NULL,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY IX_BarcodeProducts_BarcodeId (BarcodeId),
    KEY IX_BarcodeProducts_ProductId (ProductId)
);

CREATE TABLE IF NOT EXISTS MeasureUnits (
    UnitId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Code VARCHAR(50) NOT NULL DEFAULT '',
    Name VARCHAR(191) NOT NULL DEFAULT '',
    SortOrder INT NOT NULL DEFAULT 0,
    IsActive TINYINT NOT NULL DEFAULT 1,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS HsnCodes (
    HsnId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Code VARCHAR(64) NOT NULL DEFAULT '',
    Description VARCHAR(700) NULL,
    CgstPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    SgstPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    IgstPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    IsActive TINYINT NOT NULL DEFAULT 1,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY IX_HsnCodes_Code (Code)
);

CREATE TABLE IF NOT EXISTS PaymentModes (
    PaymentModeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(100) NOT NULL DEFAULT '',
    FeePercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    SortOrder INT NOT NULL DEFAULT 0,
    IsActive TINYINT NOT NULL DEFAULT 1,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Customers (
    CustomerId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NOT NULL DEFAULT '',
    Phone VARCHAR(100) NULL,
    BlockNumber VARCHAR(100) NULL,
    AlternateMobile VARCHAR(100) NULL,
    AmountDue DECIMAL(18,4) NOT NULL DEFAULT 0,
    IsActive TINYINT NOT NULL DEFAULT 1,
    CreditLimit DECIMAL(18,4) NULL DEFAULT 0,
    CreditDays INT NULL DEFAULT 0,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY IX_Customers_Phone (Phone),
    KEY IX_Customers_AlternateMobile (AlternateMobile)
);

CREATE TABLE IF NOT EXISTS CustomerAmountDueHistory (
    HistoryId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CustomerId INT NOT NULL,
    InvoiceId INT NULL,
    InvoiceNumber VARCHAR(700) NULL,
    ChangeAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    BalanceAfter DECIMAL(18,4) NOT NULL DEFAULT 0,
    Note TEXT NULL,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SystemName VARCHAR(100) NULL,
    KEY IX_CustomerAmountDueHistory_Customer (CustomerId, CreatedDate)
);

CREATE TABLE IF NOT EXISTS CustomerRewardPoints (
    RewardId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CustomerId INT NOT NULL,
    PointsEarned DECIMAL(18,4) NOT NULL DEFAULT 0,
    PointsRedeemed DECIMAL(18,4) NOT NULL DEFAULT 0,
    PointsBalance DECIMAL(18,4) NOT NULL DEFAULT 0,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY IX_CustomerRewardPoints_CustomerId (CustomerId)
);

CREATE TABLE IF NOT EXISTS CustomerRewardTransactions (
    TransactionId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    InvoiceId INT NOT NULL,
    CustomerId INT NOT NULL,
    PointsEarned DECIMAL(18,4) NOT NULL DEFAULT 0,
    PointsRedeemed DECIMAL(18,4) NOT NULL DEFAULT 0,
    IsActive TINYINT NOT NULL DEFAULT 1,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SystemName VARCHAR(100) NULL,
    KEY IX_CustomerRewardTransactions_InvoiceId (InvoiceId)
);

CREATE TABLE IF NOT EXISTS CustomerRewardHistory (
    HistoryId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CustomerId INT NOT NULL,
    InvoiceId INT NULL,
    InvoiceNumber VARCHAR(700) NULL,
    EntryType VARCHAR(50) NULL,
    PointsDelta DECIMAL(18,4) NOT NULL DEFAULT 0,
    BalanceAfter DECIMAL(18,4) NOT NULL DEFAULT 0,
    Note TEXT NULL,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SystemName VARCHAR(100) NULL,
    KEY IX_CustomerRewardHistory_Customer (CustomerId, CreatedDate)
);

CREATE TABLE IF NOT EXISTS Invoices (
    InvoiceId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    InvoiceNumber VARCHAR(700) NOT NULL DEFAULT '',
    CustomerId INT NULL,
    ParentBillNumber VARCHAR(700) NULL,
    SupersededByInvoiceNumber VARCHAR(700) NULL,
    EditRemarks TEXT NULL,
    BillNotes TEXT NULL,
    TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    DiscountAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    FinalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    RoundOffAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    ActualPaid DECIMAL(18,4) NOT NULL DEFAULT 0,
    BalanceAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    IsCredit TINYINT NOT NULL DEFAULT 0,
    Status VARCHAR(20) NOT NULL DEFAULT 'Open',
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PaymentModeId INT NULL,
    PaymentFeePercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    PaymentFeeAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    DeliveryVanSelected TINYINT NOT NULL DEFAULT 0,
    PriorBalanceRepayment DECIMAL(18,4) NOT NULL DEFAULT 0,
    CustomerBalanceAfterBill DECIMAL(18,4) NULL,
    GstCalculationMode VARCHAR(20) NOT NULL DEFAULT 'Inclusive',
    UseIgstOnBill TINYINT NOT NULL DEFAULT 0,
    SystemName VARCHAR(100) NULL,
    BilledByUsername VARCHAR(191) NULL DEFAULT '',
    KEY IX_Invoices_InvoiceNumber (InvoiceNumber),
    KEY IX_Invoices_CreatedDate (CreatedDate),
    KEY IX_Invoices_CustomerId (CustomerId),
    KEY IX_Invoices_LastUpdated (LastUpdated)
);

CREATE TABLE IF NOT EXISTS InvoiceItems (
    InvoiceItemId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    InvoiceId INT NOT NULL,
    ProductId INT NULL, -- NULL for a bill-only (ad-hoc) line
    AdhocProductName VARCHAR(700) NULL,
    Quantity DECIMAL(18,4) NOT NULL DEFAULT 0,
    ReturnedQuantity DECIMAL(18,4) NOT NULL DEFAULT 0,
    MRP DECIMAL(18,4) NOT NULL DEFAULT 0,
    SellingPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    PurchasePrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    ProductUnit VARCHAR(100) NULL,
    TaxableAmount DECIMAL(18,4) NULL,
    CgstPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    SgstPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    IgstPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    CgstAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    SgstAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    IgstAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    HsnCode VARCHAR(64) NULL,
    ExtraFields TEXT NULL,
    KEY IX_InvoiceItems_InvoiceId (InvoiceId),
    KEY IX_InvoiceItems_ProductId (ProductId)
);

CREATE TABLE IF NOT EXISTS HoldBills (
    HoldBillId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    HoldCode VARCHAR(100) NULL,
    CustomerId INT NULL,
    CustomerName VARCHAR(255) NULL,
    FinalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    ItemCount INT NOT NULL DEFAULT 0,
    Status VARCHAR(20) NOT NULL DEFAULT 'Held',
    SnapshotJson LONGTEXT NULL,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SystemName VARCHAR(100) NULL,
    KEY IX_HoldBills_Status (Status)
);

CREATE TABLE IF NOT EXISTS DayClosings (
    ClosingId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    BusinessDate DATE NOT NULL,
    OpeningBalance DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalSales DECIMAL(18,4) NOT NULL DEFAULT 0,
    CashSales DECIMAL(18,4) NOT NULL DEFAULT 0,
    CardSales DECIMAL(18,4) NOT NULL DEFAULT 0,
    UpiSales DECIMAL(18,4) NOT NULL DEFAULT 0,
    CreditSales DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalBills INT NOT NULL DEFAULT 0,
    Count500 INT NOT NULL DEFAULT 0,
    Count200 INT NOT NULL DEFAULT 0,
    Count100 INT NOT NULL DEFAULT 0,
    Count50 INT NOT NULL DEFAULT 0,
    Count20 INT NOT NULL DEFAULT 0,
    Count10 INT NOT NULL DEFAULT 0,
    Count5 INT NOT NULL DEFAULT 0,
    Count2 INT NOT NULL DEFAULT 0,
    Count1 INT NOT NULL DEFAULT 0,
    CashInHand DECIMAL(18,4) NOT NULL DEFAULT 0,
    ExpectedCash DECIMAL(18,4) NOT NULL DEFAULT 0,
    CashDifference DECIMAL(18,4) NOT NULL DEFAULT 0,
    ClosingNotes TEXT NULL,
    ClosedByUserId INT NOT NULL DEFAULT 0,
    ClosedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    LastUpdated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SystemName VARCHAR(100) NULL,
    KEY IX_DayClosings_BusinessDate (BusinessDate)
);

CREATE TABLE IF NOT EXISTS DayClosingEdits (
    EditId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ClosingId INT NOT NULL,
    EditedByUserId INT NOT NULL DEFAULT 0,
    EditReason TEXT NULL,
    EditedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SystemName VARCHAR(100) NULL,
    KEY IX_DayClosingEdits_ClosingId (ClosingId)
);

CREATE TABLE IF NOT EXISTS MilkCouponTypes (
    CouponTypeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Code VARCHAR(50) NOT NULL DEFAULT '',
    Name VARCHAR(191) NOT NULL DEFAULT '',
    Description TEXT NULL,
    MilkProductId INT NOT NULL DEFAULT 0,
    MilkPricePerPacket DECIMAL(18,4) NOT NULL DEFAULT 0,
    FrequencyDays INT NOT NULL DEFAULT 0,
    DurationDays INT NOT NULL DEFAULT 0,
    IsActive TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS MilkCoupons (
    CouponId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CouponTypeId INT NOT NULL,
    CustomerId INT NOT NULL,
    StartDate DATE NOT NULL,
    EndDate DATE NOT NULL,
    CouponPaidAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    Status VARCHAR(20) NOT NULL DEFAULT 'Active',
    MilkDeliveredCount INT NOT NULL DEFAULT 0,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SystemName VARCHAR(100) NULL,
    KEY IX_MilkCoupons_CustomerId (CustomerId),
    KEY IX_MilkCoupons_CouponTypeId (CouponTypeId)
);

CREATE TABLE IF NOT EXISTS MilkCouponDeliveries (
    DeliveryId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CouponId INT NOT NULL,
    DeliveryDate DATE NOT NULL,
    MilkProductId INT NOT NULL DEFAULT 0,
    PriceCharged DECIMAL(18,4) NOT NULL DEFAULT 0,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    SystemName VARCHAR(100) NULL,
    KEY IX_MilkCouponDeliveries_Coupon_Date (CouponId, DeliveryDate),
    KEY IX_MilkCouponDeliveries_DeliveryDate (DeliveryDate)
);

CREATE TABLE IF NOT EXISTS MilkMembership (
    MembershipId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CustomerId INT NOT NULL,
    StartDate DATE NOT NULL,
    EndDate DATE NOT NULL,
    FreeMilkPacketsGiven INT NOT NULL DEFAULT 0,
    PurchasesMade INT NOT NULL DEFAULT 0,
    TotalPurchaseAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    KEY IX_MilkMembership_CustomerId (CustomerId)
);

-- Trade screens. Dates typed there (Schemes, StockBatches, TradeDocLines) stay text: they may be blank.
CREATE TABLE IF NOT EXISTS Suppliers (
    SupplierId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NOT NULL DEFAULT '',
    Phone VARCHAR(100) NULL,
    Gstin VARCHAR(50) NULL,
    Address TEXT NULL,
    OpeningBalance DECIMAL(18,4) NOT NULL DEFAULT 0,
    AmountDue DECIMAL(18,4) NULL,
    IsActive TINYINT NOT NULL DEFAULT 1,
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Salesmen (
    SalesmanId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NOT NULL DEFAULT '',
    Phone VARCHAR(100) NULL,
    Beat VARCHAR(255) NULL,
    IsActive TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Godowns (
    GodownId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NOT NULL DEFAULT '',
    Kind VARCHAR(50) NULL,
    IsActive TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Schemes (
    SchemeId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NOT NULL DEFAULT '',
    BuyQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    FreeQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    DiscountPercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    FromDate VARCHAR(32) NULL,
    ToDate VARCHAR(32) NULL,
    IsActive TINYINT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS PackConversions (
    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ProductId INT NOT NULL,
    PackName VARCHAR(100) NOT NULL DEFAULT '',
    BaseQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    KEY IX_PackConversions_ProductId (ProductId)
);

CREATE TABLE IF NOT EXISTS CustomerPrices (
    Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CustomerId INT NOT NULL,
    ProductId INT NOT NULL,
    Rate DECIMAL(18,4) NOT NULL DEFAULT 0,
    KEY IX_CustomerPrices_Customer_Product (CustomerId, ProductId)
);

CREATE TABLE IF NOT EXISTS StockBatches (
    BatchId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ProductId INT NOT NULL,
    BatchNo VARCHAR(100) NULL,
    ExpiryDate VARCHAR(32) NULL,
    Quantity DECIMAL(18,4) NOT NULL DEFAULT 0,
    KEY IX_StockBatches_ProductId (ProductId)
);

CREATE TABLE IF NOT EXISTS TradeDocs (
    DocId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    DocType VARCHAR(50) NOT NULL DEFAULT '',
    DocNumber VARCHAR(191) NULL,
    DocDate DATE NOT NULL,
    PartyKind VARCHAR(20) NULL,
    PartyId INT NULL,
    PartyName VARCHAR(255) NULL,
    RefNumber VARCHAR(191) NULL,
    Notes TEXT NULL,
    TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    Status VARCHAR(20) NULL DEFAULT 'Open',
    CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY IX_TradeDocs_Type_Date (DocType, DocDate),
    KEY IX_TradeDocs_PartyId (PartyId)
);

CREATE TABLE IF NOT EXISTS TradeDocLines (
    LineId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    DocId INT NOT NULL,
    ProductId INT NULL,
    ItemName VARCHAR(700) NULL,
    Quantity DECIMAL(18,4) NOT NULL DEFAULT 0,
    Rate DECIMAL(18,4) NOT NULL DEFAULT 0,
    Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    BatchNo VARCHAR(100) NULL,
    ExpiryDate VARCHAR(32) NULL,
    UnitName VARCHAR(100) NULL,
    KEY IX_TradeDocLines_DocId (DocId),
    KEY IX_TradeDocLines_ProductId (ProductId)
);
