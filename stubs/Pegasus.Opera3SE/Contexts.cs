// Stand-in for the host's SDK: the company and system databases that the host hands to the plug-in, held in memory.
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
using Pegasus.Opera3SE.Data.OperaORM.System.Models;

namespace Pegasus.Opera3SE.Data.OperaORM.Company.Context
{
    /// <summary>One company's tables.</summary>
    public class CompanyDatabase : InMemoryDatabase
    {
        public string CompanyId { get; set; }

        public InMemoryDbSet<CashbookBatchNo> CashbookBatchNos { get; set; }
        public InMemoryDbSet<CashbookEntry> CashbookEntries { get; set; }
        public InMemoryDbSet<CashbookNominalTransfer> CashbookNominalTransfers { get; set; }
        public InMemoryDbSet<CashbookTransactionsLine> CashbookTransactionsLines { get; set; }
        public InMemoryDbSet<Country> Countries { get; set; }
        public InMemoryDbSet<NominalAccount> NominalAccounts { get; set; }
        public InMemoryDbSet<NominalBank> NominalBanks { get; set; }
        public InMemoryDbSet<NominalOption> NominalOptions { get; set; }
        public InMemoryDbSet<SOPHeader> SOPHeaders { get; set; }
        public InMemoryDbSet<SOPOption> SOPOptions { get; set; }
        public InMemoryDbSet<SOPTransaction> SOPTransactions { get; set; }
        public InMemoryDbSet<SalesAccount> SalesAccounts { get; set; }
        public InMemoryDbSet<SalesCode> SalesCodes { get; set; }
        public InMemoryDbSet<SalesCustomerProfile> SalesCustomerProfiles { get; set; }
        public InMemoryDbSet<SalesDebtorsHistory> SalesDebtorsHistories { get; set; }
        public InMemoryDbSet<SalesLookup> SalesLookups { get; set; }
        public InMemoryDbSet<SalesNominalTransfer> SalesNominalTransfers { get; set; }
        public InMemoryDbSet<SalesOption> SalesOptions { get; set; }
        public InMemoryDbSet<SalesTermsProfile> SalesTermsProfiles { get; set; }
        public InMemoryDbSet<SalesTransaction> SalesTransactions { get; set; }
        public InMemoryDbSet<StockDiscountMatrix> StockDiscountMatrixes { get; set; }
        public InMemoryDbSet<StockHistoricalStock> StockHistoricalStocks { get; set; }
        public InMemoryDbSet<StockItem> StockItems { get; set; }
        public InMemoryDbSet<StockNominalTransfer> StockNominalTransfers { get; set; }
        public InMemoryDbSet<StockPerWarehouse> StockPerWarehouses { get; set; }
        public InMemoryDbSet<StockPriceDetail> StockPriceDetails { get; set; }
        public InMemoryDbSet<StockProfile> StockProfiles { get; set; }
        public InMemoryDbSet<StockTransaction> StockTransactions { get; set; }
        public InMemoryDbSet<StockWarehouse> StockWarehouses { get; set; }
        public InMemoryDbSet<SystemVatRate> SystemVatRates { get; set; }

        public CashbookBatchNo GetNewCashbookBatchNo(bool emptyText, bool newRecordId) => Record.New<CashbookBatchNo>(emptyText, newRecordId);
        public CashbookEntry GetNewCashbookEntry(bool emptyText, bool newRecordId) => Record.New<CashbookEntry>(emptyText, newRecordId);
        public CashbookNominalTransfer GetNewCashbookNominalTransfer(bool emptyText, bool newRecordId) => Record.New<CashbookNominalTransfer>(emptyText, newRecordId);
        public CashbookTransactionsLine GetNewCashbookTransactionsLine(bool emptyText, bool newRecordId) => Record.New<CashbookTransactionsLine>(emptyText, newRecordId);
        public SalesAnalysis GetNewSalesAnalysis(bool emptyText, bool newRecordId) => Record.New<SalesAnalysis>(emptyText, newRecordId);
        public SalesNominalTransfer GetNewSalesNominalTransfer(bool emptyText, bool newRecordId) => Record.New<SalesNominalTransfer>(emptyText, newRecordId);
        public SalesTransaction GetNewSalesTransaction(bool emptyText, bool newRecordId) => Record.New<SalesTransaction>(emptyText, newRecordId);
        public StockHistoricalStock GetNewStockHistoricalStock(bool emptyText, bool newRecordId) => Record.New<StockHistoricalStock>(emptyText, newRecordId);
        public StockNominalTransfer GetNewStockNominalTransfer(bool emptyText, bool newRecordId) => Record.New<StockNominalTransfer>(emptyText, newRecordId);
        public StockPerWarehouse GetNewStockPerWarehouse(bool emptyText, bool newRecordId) => Record.New<StockPerWarehouse>(emptyText, newRecordId);
        public StockTransaction GetNewStockTransaction(bool emptyText, bool newRecordId) => Record.New<StockTransaction>(emptyText, newRecordId);
    }
}

namespace Pegasus.Opera3SE.Data.OperaORM.System.Context
{
    /// <summary>The tables that all companies share.</summary>
    public class SystemDatabase : InMemoryDatabase
    {
        public InMemoryDbSet<SystemCompanyControl> SystemCompanyControls { get; set; }
    }
}
