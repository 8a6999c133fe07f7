// Stand-in for the host's SDK: the company tables that the plug-in uses, with only the fields it reads or writes.
using System;

namespace Pegasus.Opera3SE.Data.OperaORM.Company.Models
{
    public class CashbookBatchNo : Record
    {
        public string BankAccountCode { get; set; }
        public string BankCostCentreCode { get; set; }
        public string CashbookBatchNumber { get; set; }
        public string CashbookTypeCode { get; set; }
        public bool CompletedFlag { get; set; }
    }

    public class CashbookEntry : Record
    {
        public string CashbookTypeCode { get; set; }
        public bool CompletedBatch { get; set; }
        public string CostCentreCode { get; set; }
        public DateTime? DateCreated { get; set; }
        public DateTime? DateLastAmendment { get; set; }
        public string EntryNumber { get; set; }
        public decimal GroupPosting { get; set; }
        public DateTime? LastPostingDate { get; set; }
        public string NominalAccountCode { get; set; }
        public string TimeCreated { get; set; }
        public string TimeLastAmendment { get; set; }
        public string UserCreated { get; set; }
        public string UserLastAmended { get; set; }
    }

    public class CashbookNominalTransfer : Record
    {
        public string Comment { get; set; }
        public string CostCentreCode { get; set; }
        public DateTime? Date { get; set; }
        public string NominalAccountCode { get; set; }
        public DateTime? NominalLedgerPostingDate { get; set; }
        public string Reference { get; set; }
        public string Source { get; set; }
        public string SourceCompany { get; set; }
        public string Transferred { get; set; }
        public string UniqueId { get; set; }
        public decimal Value { get; set; }
    }

    public class CashbookTransactionsLine : Record
    {
        public string CashbookTypeCode { get; set; }
        public string CostCentreCode { get; set; }
        public string CreditCardAuthCode { get; set; }
        public decimal Discount { get; set; }
        public string EntryNumber { get; set; }
        public decimal ExchangeRate { get; set; }
        public decimal ForeignCurrencyDecimalPlaces { get; set; }
        public decimal GroupPosting { get; set; }
        public string InputBy { get; set; }
        public string NominalAccountCode { get; set; }
        public bool PayingInSlipPrint { get; set; }
        public DateTime? PostingDate { get; set; }
        public string Reference { get; set; }
        public string SourceAccountCode { get; set; }
        public string SourceCompany { get; set; }
        public string SourceName { get; set; }
        public DateTime? SystemDate { get; set; }
        public bool ThisPeriod { get; set; }
        public decimal TypeOfEntry { get; set; }
        public string UniqueId { get; set; }
        public decimal Value { get; set; }
    }

    public class CashbookType : Record
    {
        public bool Batched { get; set; }
        public string CashbookTypeCode { get; set; }
        public string NextEntryNumber { get; set; }
        public bool PayingInSlip { get; set; }
    }

    public class Country : Record
    {
        public string CountryCode { get; set; }
        public bool EcMember { get; set; }
        public bool Home { get; set; }
    }

    public class NominalAccount : Record
    {
        public decimal AllowDepartment { get; set; }
        public decimal AllowProject { get; set; }
        public string CostCentreCode { get; set; }
        public string NominalAccountCode { get; set; }
        public string NominalDepartmentCode { get; set; }
        public string NominalProjectCode { get; set; }
    }

    public class NominalBank : Record
    {
        public string BankAccountCode { get; set; }
        public string CostCentreCode { get; set; }
    }

    public class NominalOption : Record
    {
        public string DebtorsControlAccountCode { get; set; }
        public string GoodsInAccountCode { get; set; }
        public string GoodsOutAccountCode { get; set; }
        public decimal HomeDecimalPlaces { get; set; }
        public string StockAccountCode { get; set; }
        public string TransfersIn { get; set; }
        public string TransfersOut { get; set; }
    }

    public class SOPHeader : Record
    {
        public string CurrencyCode { get; set; }
        public string CustomerReference { get; set; }
        public DateTime? Date { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal ExcludingVat { get; set; }
        public decimal ForeignDecimalPlaces { get; set; }
        public decimal ForeignExchangeRate { get; set; }
        public bool ForeignMultiply { get; set; }
        public string Invoice { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public decimal OverallDiscount { get; set; }
        public decimal OverallDiscountValue { get; set; }
        public string PostAccountCode { get; set; }
        public string Region { get; set; }
        public string SalesAccountCode { get; set; }
        public string SalesOrder { get; set; }
        public decimal Sett1Discount { get; set; }
        public decimal Sett2Discount { get; set; }
        public decimal Settlement1DiscountAmount { get; set; }
        public decimal Settlement2DiscountAmount { get; set; }
        public DateTime? TaxPointDate { get; set; }
        public string Territory { get; set; }
        public decimal Vat { get; set; }
    }

    public class SOPOption : Record
    {
        public string DocumentNumber { get; set; }
        public string ForceOrders { get; set; }
        public string Forward { get; set; }
        public string InvoiceNumber { get; set; }
    }

    public class SOPTransaction : Record
    {
        public string AnalysisCode { get; set; }
        public decimal CostPrice { get; set; }
        public string CurrencyCode { get; set; }
        public DateTime? Date { get; set; }
        public string Description { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountAmount { get; set; }
        public string DocumentNumber { get; set; }
        public decimal ForeignDecimalPlaces { get; set; }
        public decimal ForeignUnitDecimal { get; set; }
        public decimal GoodsValue { get; set; }
        public decimal ItemPrice { get; set; }
        public decimal LineQuantity { get; set; }
        public decimal LineValue { get; set; }
        public string LineWarehouseReference { get; set; }
        public string Memo { get; set; }
        public string NominalDepartmentCode { get; set; }
        public string NominalProjectCode { get; set; }
        public bool OverallDiscount { get; set; }
        public decimal OverallDiscountAmount { get; set; }
        public decimal RecordNumber { get; set; }
        public decimal Settlement1Discount { get; set; }
        public decimal Settlement2Discount { get; set; }
        public bool SettlementDiscount { get; set; }
        public string Status { get; set; }
        public StockItem StockItem { get; set; }
        public string StockReference { get; set; }
        public decimal VatAmount { get; set; }
        public string VatCode { get; set; }
        public decimal VatRate { get; set; }
    }

    public class SalesAccount : Record
    {
        /// <summary>The fields that a copy can leave out; 54 names the model flag, balances and date that a new account must not inherit from its model.</summary>
        [Flags]
        public enum Fields
        {
            None = 0,
            Name = 1,
            CurrentBalance = 2,
            ModelIndicator = 4,
            CreditLimit = 8,
            OrderBalance = 16,
            LastInvoiced = 32,
            CreationDate = 64,
            Turnover = 128
        }

        public object CRMCompany { get; set; }
        public string CountryCode { get; set; }
        public DateTime? CreationDate { get; set; }
        public decimal CreditLimit { get; set; }
        public object CreditManagementGroup { get; set; }
        public decimal CurrentBalance { get; set; }
        public string CustomerAnalysis { get; set; }
        public SalesCustomerProfile CustomerProfileByAccountCode { get; set; }
        public SalesCustomerProfile CustomerProfileByProfileCode { get; set; }
        public SalesLookup CustomerRegion { get; set; }
        public SalesTermsProfile CustomerTermsByAccountCode { get; set; }
        public SalesTermsProfile CustomerTermsByTermsCode { get; set; }
        public SalesLookup CustomerTerritory { get; set; }
        public SalesLookup CustomerType { get; set; }
        public string DeliveryTerms { get; set; }
        public string DespMethod { get; set; }
        public bool Dormant { get; set; }
        public bool InterBranchIndicator { get; set; }
        public string Key1Field { get; set; }
        public string Key2Field { get; set; }
        public string Key3Field { get; set; }
        public string Key4Field { get; set; }
        public DateTime? LastInvoiced { get; set; }
        public string ModeOfTransport { get; set; }
        public bool ModelIndicator { get; set; }
        public string Name { get; set; }
        public string NatureOfTransaction { get; set; }
        public bool NorthernIrelandIndicator { get; set; }
        public decimal OrderBalance { get; set; }
        public string RegionCode { get; set; }
        public string RouteCode { get; set; }
        public string SalesAccountCode { get; set; }
        public string SalesProfileCode { get; set; }
        public string SalesTypeCode { get; set; }
        public string StatAccountCode { get; set; }
        public bool Stop { get; set; }
        public string TermsProfileCode { get; set; }
        public string TerritoryCode { get; set; }
        public decimal Turnover { get; set; }
        public string VatRegistrationNumber { get; set; }
    }

    public class SalesAnalysis : Record
    {
        public string Advanced { get; set; }
        public string AnalysisCode { get; set; }
        public string CommodityCode { get; set; }
        public decimal CostValue { get; set; }
        public DateTime? CreationDate { get; set; }
        public string CurrencyCode { get; set; }
        public string CustomerAnalysis { get; set; }
        public string CustomerTypeCode { get; set; }
        public string DeliveryAccountCode { get; set; }
        public string DeliveryTerms { get; set; }
        public string Description { get; set; }
        public string DestinationCountryCode { get; set; }
        public bool DomesticReverseCharge { get; set; }
        public bool EcSuppliesValue { get; set; }
        public bool EslInclude { get; set; }
        public string ExtendedDescription { get; set; }
        public decimal ForeignCost { get; set; }
        public decimal ForeignDecimals { get; set; }
        public decimal ForeignSdValue { get; set; }
        public decimal ForeignValue { get; set; }
        public decimal ForeignVat { get; set; }
        public bool InterBranch { get; set; }
        public decimal MaxSettlementDiscount { get; set; }
        public string ModeOfTransport { get; set; }
        public string NatureOfTransaction { get; set; }
        public decimal NetMassInKgs { get; set; }
        public string NominalDepartmentCode { get; set; }
        public string NominalProjectCode { get; set; }
        public bool NorthernIrelandIndicator { get; set; }
        public bool OutputTax { get; set; }
        public bool Outputs { get; set; }
        public bool PostProcessSd { get; set; }
        public bool PreProcessSd { get; set; }
        public bool ProcessItemEsl { get; set; }
        public string ProductCode { get; set; }
        public decimal Quantity { get; set; }
        public string Reference { get; set; }
        public string RegionCode { get; set; }
        public string ReverseChargeServicesVatCode { get; set; }
        public string SalesAccountCode { get; set; }
        public bool SdInclude { get; set; }
        public decimal SdValue { get; set; }
        public decimal SuppUnits { get; set; }
        public DateTime? TaxPoint { get; set; }
        public string TerritoryCode { get; set; }
        public DateTime? TransactionDate { get; set; }
        public bool TransferredToVat { get; set; }
        public bool TriangItemEsl { get; set; }
        public string Type { get; set; }
        public decimal Value { get; set; }
        public string VatCode { get; set; }
        public string VatCountryTypeCode { get; set; }
        public decimal VatRate { get; set; }
        public string VatRegistration { get; set; }
        public string VatRegistrationCountryPreference { get; set; }
        public string VatTypeCode { get; set; }
        public decimal VatValue { get; set; }
    }

    public class SalesCode : Record
    {
        public string Description { get; set; }
        public string NominalLedgerAccountCode { get; set; }
        public string SalesCodeId { get; set; }
    }

    public class SalesCustomerProfile : Record
    {
        public string Code { get; set; }
        public string CurrencyCode { get; set; }
        public DateTime? DateLastChanged { get; set; }
        public string DebtorsCtrlAcc { get; set; }
        public string SalesAccountCode { get; set; }
    }

    public class SalesDebtorsHistory : Record
    {
        public decimal Age { get; set; }
        public DateTime? PeriodEndDate { get; set; }
        public string SalesAccountCode { get; set; }
    }

    public class SalesLookup : Record
    {
        public string Code { get; set; }
        public string TypeCode { get; set; }
    }

    public class SalesNominalTransfer : Record
    {
        public string Comment { get; set; }
        public string CostCentreCode { get; set; }
        public string CurrencyCode { get; set; }
        public DateTime? Date { get; set; }
        public decimal ExchangeRate { get; set; }
        public decimal ForeignCurrencyDecimalPlaces { get; set; }
        public bool ForeignCurrencyMultiply { get; set; }
        public decimal ForeignValue { get; set; }
        public string ItemDescription { get; set; }
        public string NominalAccountCode { get; set; }
        public DateTime? NominalLedgerPostingDate { get; set; }
        public string Reference { get; set; }
        public string SourceCompany { get; set; }
        public string Transferred { get; set; }
        public string Type { get; set; }
        public string UniqueId { get; set; }
        public decimal Value { get; set; }
    }

    public class SalesOption : Record
    {
        public string Advanced { get; set; }
        public string BankNominalAccountCode { get; set; }
        public bool ExtDescriptionAnalysis { get; set; }
        public string ReceiptCashbookTypeCode1 { get; set; }
        public string ReceiptCashbookTypeCode10 { get; set; }
        public string ReceiptCashbookTypeCode11 { get; set; }
        public string ReceiptCashbookTypeCode12 { get; set; }
        public string ReceiptCashbookTypeCode2 { get; set; }
        public string ReceiptCashbookTypeCode3 { get; set; }
        public string ReceiptCashbookTypeCode4 { get; set; }
        public string ReceiptCashbookTypeCode5 { get; set; }
        public string ReceiptCashbookTypeCode6 { get; set; }
        public string ReceiptCashbookTypeCode7 { get; set; }
        public string ReceiptCashbookTypeCode8 { get; set; }
        public string ReceiptCashbookTypeCode9 { get; set; }
        public string ReceiptDescription1 { get; set; }
        public string ReceiptDescription10 { get; set; }
        public string ReceiptDescription11 { get; set; }
        public string ReceiptDescription12 { get; set; }
        public string ReceiptDescription2 { get; set; }
        public string ReceiptDescription3 { get; set; }
        public string ReceiptDescription4 { get; set; }
        public string ReceiptDescription5 { get; set; }
        public string ReceiptDescription6 { get; set; }
        public string ReceiptDescription7 { get; set; }
        public string ReceiptDescription8 { get; set; }
        public string ReceiptDescription9 { get; set; }
        public string UseAnalCodeForCc { get; set; }
    }

    public class SalesTermsProfile : Record
    {
        public DateTime? DateLastChanged { get; set; }
        public string DiscountGroup { get; set; }
        public string PriceList { get; set; }
        public string SalesAccountCode { get; set; }
        public decimal Settlement1Days { get; set; }
        public decimal Settlement1Percentage { get; set; }
        public decimal Settlement2Days { get; set; }
        public string TermsProfileCode { get; set; }
    }

    public class SalesTransaction : Record
    {
        public string Advanced { get; set; }
        public bool BinaryImage { get; set; }
        public DateTime? CreationDate { get; set; }
        public string CurrencyCode { get; set; }
        public string CustomerReference { get; set; }
        public DateTime? Date { get; set; }
        public string DeliveryAccountCode { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal ForeignBalance { get; set; }
        public decimal ForeignDecimalPlaces { get; set; }
        public decimal ForeignExchangeRate { get; set; }
        public bool ForeignMultiply { get; set; }
        public decimal ForeignValue { get; set; }
        public decimal ForeignVat { get; set; }
        public decimal GatewayUniqueId { get; set; }
        public string Memo { get; set; }
        public DateTime? NominalLedgerPostingDate { get; set; }
        public string Reference { get; set; }
        public bool ReverseCharge { get; set; }
        public decimal S1DiscountDays { get; set; }
        public decimal S2DiscountDays { get; set; }
        public string SalesAccountCode { get; set; }
        public string SalesRegionCode { get; set; }
        public string SalesTerritoryCode { get; set; }
        public string SalesType { get; set; }
        public DateTime? TaxPointDate { get; set; }
        public string Type { get; set; }
        public string UniqueId { get; set; }
        public decimal Value { get; set; }
    }

    public class StockCategory : Record
    {
        public string GoodsInAccountCode { get; set; }
        public string GoodsOutAccountCode { get; set; }
        public string StockAccountCode { get; set; }
        public string TransfersIn { get; set; }
        public string TransfersOut { get; set; }
    }

    public class StockDiscountMatrix : Record
    {
        public decimal Discount { get; set; }
        public string DiscountCode { get; set; }
        public decimal QuantityBreak1 { get; set; }
        public decimal QuantityBreak10 { get; set; }
        public decimal QuantityBreak10Discount { get; set; }
        public decimal QuantityBreak1Discount { get; set; }
        public decimal QuantityBreak1DiscountPercentage { get; set; }
        public decimal QuantityBreak2 { get; set; }
        public decimal QuantityBreak2Discount { get; set; }
        public decimal QuantityBreak2DiscountPercentage { get; set; }
        public decimal QuantityBreak3 { get; set; }
        public decimal QuantityBreak3Discount { get; set; }
        public decimal QuantityBreak3DiscountPercentage { get; set; }
        public decimal QuantityBreak4 { get; set; }
        public decimal QuantityBreak4Discount { get; set; }
        public decimal QuantityBreak5 { get; set; }
        public decimal QuantityBreak5Discount { get; set; }
        public decimal QuantityBreak6 { get; set; }
        public decimal QuantityBreak6Discount { get; set; }
        public decimal QuantityBreak7 { get; set; }
        public decimal QuantityBreak7Discount { get; set; }
        public decimal QuantityBreak8 { get; set; }
        public decimal QuantityBreak8Discount { get; set; }
        public decimal QuantityBreak9 { get; set; }
        public decimal QuantityBreak9Discount { get; set; }
    }

    public class StockHistoricalStock : Record
    {
        public string BinNumber { get; set; }
        public decimal CompWipQuantity { get; set; }
        public decimal CompWipValue { get; set; }
        public decimal CostPrice { get; set; }
        public decimal CostValue { get; set; }
        public DateTime? Date { get; set; }
        public decimal LandedCost { get; set; }
        public decimal Quantity { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal SellingValue { get; set; }
        public string StockReference { get; set; }
        public string WarehouseReference { get; set; }
    }

    public class StockItem : Record
    {
        public bool AllowPurchaseOrder { get; set; }
        public bool AllowSalesOrder { get; set; }
        public string AnalysisCode { get; set; }
        public bool ApplyLandedCosts { get; set; }
        public bool AssemblyItem { get; set; }
        public string CommodityCode { get; set; }
        public decimal CostPrice { get; set; }
        public string Description { get; set; }
        public string DiscountMatrixCode { get; set; }
        public bool Dormant { get; set; }
        public decimal FreeStockQuantity { get; set; }
        public decimal LastCostPrice { get; set; }
        public DateTime? LastIssued { get; set; }
        public bool LineDiscount { get; set; }
        public decimal NextPrice { get; set; }
        public DateTime? NextPriceStart { get; set; }
        public decimal QuantityAllocated { get; set; }
        public decimal QuantityInStock { get; set; }
        public DateTime? SaleEndDate { get; set; }
        public decimal SalePrice { get; set; }
        public DateTime? SaleStartDate { get; set; }
        public decimal SalesOrderQuantity { get; set; }
        public decimal SellingPrice { get; set; }
        public StockCategory StockCategory { get; set; }
        public StockProfile StockProfile { get; set; }
        public string StockProfileCode { get; set; }
        public string StockReference { get; set; }
        public decimal UnitLandedCost { get; set; }
        public DateTime? UpdateDate { get; set; }
        public string UpdateTime { get; set; }
    }

    public class StockNominalTransfer : Record
    {
        public string Comment { get; set; }
        public string CostCentreCode { get; set; }
        public string ItemDescription { get; set; }
        public string MovementType { get; set; }
        public string NominalAccountCode { get; set; }
        public string NominalDepartmentCode { get; set; }
        public DateTime? NominalLedgerPostingDate { get; set; }
        public string NominalProjectCode { get; set; }
        public string Reference { get; set; }
        public string SourceCompany { get; set; }
        public DateTime? StockTranDate { get; set; }
        public string StockType { get; set; }
        public string TransactionId { get; set; }
        public string UniqueId { get; set; }
        public decimal Value { get; set; }
    }

    public class StockPerWarehouse : Record
    {
        public string BinNumber { get; set; }
        public decimal FreeStock { get; set; }
        public DateTime? LastIssueDate { get; set; }
        public DateTime? LastUpdatedDate { get; set; }
        public string LastUpdatedTime { get; set; }
        public decimal PeriodCurrentIssueTotal { get; set; }
        public decimal QuantityAllocated { get; set; }
        public decimal QuantityInStock { get; set; }
        public decimal SalesOrderQuantity { get; set; }
        public decimal StockCostPrice { get; set; }
        public string StockReference { get; set; }
        public decimal StockSellingPrice { get; set; }
        public decimal UnitLandedCost { get; set; }
        public string WarehouseReference { get; set; }
    }

    public class StockPriceDetail : Record
    {
        public string CurrencyCode { get; set; }
        public string Description { get; set; }
        public DateTime? EndSaleDate { get; set; }
        public decimal ForeignUnitDecimal { get; set; }
        public bool LineDiscount { get; set; }
        public decimal NextPrice { get; set; }
        public decimal NextSellingPrice { get; set; }
        public DateTime? NextSpDate { get; set; }
        public bool OverallDiscount { get; set; }
        public string PriceGroupCode { get; set; }
        public decimal QuantityBreak1 { get; set; }
        public decimal QuantityBreak10 { get; set; }
        public decimal QuantityBreak10NextPric { get; set; }
        public decimal QuantityBreak10SalePric { get; set; }
        public decimal QuantityBreak10SellingPric { get; set; }
        public decimal QuantityBreak1NextPrice { get; set; }
        public decimal QuantityBreak1SalePrice { get; set; }
        public decimal QuantityBreak1SellingPrice { get; set; }
        public decimal QuantityBreak2 { get; set; }
        public decimal QuantityBreak2NextPrice { get; set; }
        public decimal QuantityBreak2SalePrice { get; set; }
        public decimal QuantityBreak2SellingPrice { get; set; }
        public decimal QuantityBreak3 { get; set; }
        public decimal QuantityBreak3NextPrice { get; set; }
        public decimal QuantityBreak3SalePrice { get; set; }
        public decimal QuantityBreak3SellingPrice { get; set; }
        public decimal QuantityBreak4 { get; set; }
        public decimal QuantityBreak4NextPrice { get; set; }
        public decimal QuantityBreak4SalePrice { get; set; }
        public decimal QuantityBreak4SellingPrice { get; set; }
        public decimal QuantityBreak5 { get; set; }
        public decimal QuantityBreak5NextPrice { get; set; }
        public decimal QuantityBreak5SalePrice { get; set; }
        public decimal QuantityBreak5SellingPrice { get; set; }
        public decimal QuantityBreak6 { get; set; }
        public decimal QuantityBreak6NextPrice { get; set; }
        public decimal QuantityBreak6SalePrice { get; set; }
        public decimal QuantityBreak6SellingPrice { get; set; }
        public decimal QuantityBreak7 { get; set; }
        public decimal QuantityBreak7NextPrice { get; set; }
        public decimal QuantityBreak7SalePrice { get; set; }
        public decimal QuantityBreak7SellingPrice { get; set; }
        public decimal QuantityBreak8 { get; set; }
        public decimal QuantityBreak8NextPrice { get; set; }
        public decimal QuantityBreak8SalePrice { get; set; }
        public decimal QuantityBreak8SellingPrice { get; set; }
        public decimal QuantityBreak9 { get; set; }
        public decimal QuantityBreak9NextPrice { get; set; }
        public decimal QuantityBreak9SalePrice { get; set; }
        public decimal QuantityBreak9SellingPrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public bool SettlementDiscount { get; set; }
        public DateTime? StartSaleDate { get; set; }
        public string StockReference { get; set; }
    }

    public class StockProfile : Record
    {
        public bool AverageCost { get; set; }
        public string DefaultIssuePrice { get; set; }
        public decimal Factor { get; set; }
        public bool Fifo { get; set; }
        public decimal PDecimalPlaces { get; set; }
        public decimal QDecimalPlaces { get; set; }
        public string StockProfileCode { get; set; }
    }

    public class StockTransaction : Record
    {
        public string AccountCode { get; set; }
        public string Comment { get; set; }
        public decimal CostPrice { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? DueDatePurchaseOrders { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityMoved { get; set; }
        public string Reference { get; set; }
        public string SecondStockReference { get; set; }
        public decimal SellingValue { get; set; }
        public string StockReference { get; set; }
        public string TimeStamp { get; set; }
        public decimal TotalLandedCost { get; set; }
        public string TransType { get; set; }
        public string UniqueTranId { get; set; }
        public string WarehouseReference { get; set; }
        public string WorksOrderReference { get; set; }
    }

    public class StockWarehouse : Record
    {
        public string CostCentreCode { get; set; }
        public bool IssBlockMovements { get; set; }
        public bool RecBlockMovements { get; set; }
        public string WarehouseReference { get; set; }
    }
}
