/*
 * Builds the rows of one small company for the ledger tests: a customer with its terms and
 * profile, a stock item and warehouse, nominal, sales and order options, and a VAT rate and sales
 * code. Build saves these rows once, and tests then add more without saving and read tracked rows
 * through Local. BuildSystem gives the matching system control row for company Z.
 */
using System;
using Pegasus.Opera3SE.Data.OperaORM.Company.Context;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
using Pegasus.Opera3SE.Data.OperaORM.System.Context;
using Pegasus.Opera3SE.Data.OperaORM.System.Models;

namespace GalvaLor.Tests
{
    /// <summary>Builds one small company's rows on the host stand-in, as the host hands them in.</summary>
    internal static class Company
    {
        /// <summary>
        /// A fixed posting date lets due dates, batch dates and period ends be compared against one
        /// known day.
        /// </summary>
        public static readonly DateTime Today = new DateTime(2026, 3, 10);

        public static CompanyDatabase Build()
        {
            var db = new CompanyDatabase { CompanyId = "Z" };
            // The debtors control code carries both the account and the cost centre, which the
            // cashbook tests expect split into DEBTORS1 and CC01.
            db.NominalOptions.Add(new NominalOption { DebtorsControlAccountCode = "DEBTORS1CC01", HomeDecimalPlaces = 2, GoodsInAccountCode = "GOODSIN1", GoodsOutAccountCode = "GOODSOUT", StockAccountCode = "STOCK001", TransfersIn = "TRANSIN1", TransfersOut = "TRANSOUT" });
            db.SalesOptions.Add(new SalesOption { Advanced = "Y", UseAnalCodeForCc = "N", ExtDescriptionAnalysis = true, BankNominalAccountCode = "BANK0001CC01", ReceiptCashbookTypeCode1 = "R1", ReceiptCashbookTypeCode12 = "R12", ReceiptDescription1 = "Cheque", ReceiptDescription12 = "Card" });
            // Settlement1Days and Settlement1Percentage show up on postings as ten discount days
            // and a maximum settlement discount of 2.5.
            var terms = new SalesTermsProfile { SalesAccountCode = "CUST01", Settlement1Days = 10, Settlement2Days = 20, Settlement1Percentage = 2.5M, DiscountGroup = "GRP1" };
            var profile = new SalesCustomerProfile { SalesAccountCode = "CUST01", DebtorsCtrlAcc = "" };
            db.SalesTermsProfiles.Add(terms);
            db.SalesCustomerProfiles.Add(profile);
            // The blank terms and sales profile codes make model copying create terms and profile
            // rows keyed by the new account. A credit limit of 1000 against a balance of 100
            // leaves room for the credit check.
            db.SalesAccounts.Add(new SalesAccount { SalesAccountCode = "CUST01", Name = "Acme Widgets Ltd", CustomerProfileByAccountCode = profile, CustomerTermsByAccountCode = terms, CreditLimit = 1000, CurrentBalance = 100, CountryCode = "", CustomerAnalysis = "AN01", TermsProfileCode = "", SalesProfileCode = "" });
            db.Countries.Add(new Country { CountryCode = "FR", EcMember = true });
            // Only a sales-ledger VAT row for code 1 exists here, and tests insert purchase and EC
            // rows to see which one is picked.
            db.SystemVatRates.Add(new SystemVatRate { Ledger = "S", VatCountryTypeCode = "H", VatCode = "1", VatTypeCode = "S", NominalAccountCode = "VATOUT01", Box1Indicator = true, Box6Indicator = true });
            db.SalesCodes.Add(new SalesCode { SalesCodeId = "SC01", NominalLedgerAccountCode = "SALES001CC02", Description = "Sales " });
            var stockProfile = new StockProfile { StockProfileCode = "P2", PDecimalPlaces = 2, QDecimalPlaces = 2 };
            db.StockProfiles.Add(stockProfile);
            var category = new StockCategory { GoodsInAccountCode = "", GoodsOutAccountCode = "CATOUT01", StockAccountCode = "" };
            db.StockItems.Add(new StockItem { StockReference = "WIDGET", StockProfileCode = "P2", StockProfile = stockProfile, StockCategory = category, CostPrice = 500, SellingPrice = 1000, AnalysisCode = "SC01", Description = "Widget", AllowSalesOrder = true, AllowPurchaseOrder = true, CommodityCode = "84000000" });
            db.StockWarehouses.Add(new StockWarehouse { WarehouseReference = "MAIN", CostCentreCode = "CC09", RecBlockMovements = true, IssBlockMovements = true });
            db.SOPOptions.Add(new SOPOption { DocumentNumber = "DOC00009", InvoiceNumber = "INV00009", ForceOrders = "N", Forward = "N" });
            db.SaveChanges();
            return db;
        }

        public static SystemDatabase BuildSystem()
        {
            var system = new SystemDatabase();
            // CompanyId Z matches the company built above, and this database is not saved.
            system.SystemCompanyControls.Add(new SystemCompanyControl { CompanyId = "Z", DebtorsBalance = 1000, StockValuation = 5000 });
            return system;
        }

        /// <summary>
        /// Both helpers return the first tracked row, which is the only customer or stock item
        /// Build adds.
        /// </summary>
        public static SalesAccount Customer(this CompanyDatabase db) => db.SalesAccounts.Local[0];

        public static StockItem Widget(this CompanyDatabase db) => db.StockItems.Local[0];
    }
}
