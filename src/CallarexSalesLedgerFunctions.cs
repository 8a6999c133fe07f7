/*
 * Builds and validates sales ledger records from sales order data and reads the company's sales
 * options. A typical posting flow checks the customer with IsCustomerValid and then builds a
 * transaction with CreateSalesTransactionFromSop. It then makes one analysis line per order line
 * with CreateSalesAnalysisFromSop and passes each line to CreateSalesNominalTransfer, which adds
 * it to the context. Balances are then updated with UpdateCustomerBalances and
 * UpdateCompanyDebtors. The new records share the transaction's reference, date, type and unique
 * id, and the VAT fields decided for an analysis line are reused to find the VAT nominal account.
 * SalesTransactionMemo and AddSalesAnalysisLine build a fixed-width text memo whose column header
 * and rows line up with each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Text;
using Pegasus.Opera3SE.Data.OperaORM.Company.Context;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
using Pegasus.Opera3SE.Data.OperaORM.System.Context;
using Pegasus.Opera3SE.Data.OperaORM.System.Models;

namespace GalvaLor
{
    [CLSCompliant(false)]
    public static class CallarexSalesLedgerFunctions
    {
        /// <summary>
        /// Bit flags for the optional tests in CheckAccount, combinable with |, for example
        /// NotOnStop | NotOverCredit = 5; the model, deleted, profile, terms and lookup tests
        /// always run whatever flags are set.
        /// </summary>
        [Flags]
        public enum CustomerChecks
        {
            None = 0,
            NotOnStop = 1,
            NotDormant = 2,
            NotOverCredit = 4,
            NotForeignCurrency = 8,
        }

        #region Public Methods

        /// <summary>
        /// Appends one row under the header from SalesTransactionMemo: code padded to 8, goods 12
        /// wide, two spaces, VAT code, VAT 12 wide, quantity 10 wide and cost 12 wide, all to two
        /// decimals; goods of 12.5 renders as seven spaces and "12.50".
        /// </summary>
        public static void AddSalesAnalysisLine(this StringBuilder memo, string salesCode, decimal goods, string vatCode, decimal vatValue, decimal quantity,
            decimal cost, bool sl2nl, string nominalAccount, string costCentre, string nominalProject, string nominalJob, bool sl2jc, string comment)
        {
            if (memo == null)
            { throw new ArgumentNullException(nameof(memo)); }
            // The leading AppendLine starts the row on a fresh line, so rows can be appended one
            // after another to the same builder.
            _ = memo.AppendLine().Append(string.Format("{0,-8}{1,12:F2}  {2}{3,12:F2}{4,10:F2}{5,12:F2}", salesCode, goods, vatCode, vatValue, quantity, cost));
            // With nominal analysis the nominal details end the numeric row, and the comment moves
            // to a following line indented by 20 spaces, with the costing label in front of the
            // indent when job costing is on.
            if (sl2nl)
            {
                memo.AppendLine(string.Format("  {0,-8} {1} {2,-9} {3}", nominalAccount, costCentre, nominalProject, nominalJob));
                if (sl2jc)
                {
                    _ = memo.Append("Costing Analysis:    ");
                }
                _ = memo.Append(new string(' ', 20));
            }
            // A blank comment is written as a single space, so the row is never left empty before
            // the closing line break.
            _ = memo.Append(string.IsNullOrWhiteSpace(comment) ? " " : comment);
            _ = memo.AppendLine();
        }

        public static bool AllowAdvancePostings(CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            // SingleOrDefault expects at most one options row; with no row the result is null,
            // which compares unequal to "Y" and gives false.
            return companyContext.SalesOptions.Select(o => o.Advanced).SingleOrDefault() == "Y";
        }

        /// <summary>
        /// A field is required only when its lookup type code (G region, T territory, Y sales type)
        /// exists in the lookups list from GetLookups, so unused lookup types never make an account
        /// fail.
        /// </summary>
        private static bool AreAnalysisDetailsComplete(SalesAccount account, ReadOnlyCollection<string> lookups)
        {
            if (lookups.Contains("G") && string.IsNullOrWhiteSpace(account.RegionCode))
            { return false; }
            if (lookups.Contains("T") && string.IsNullOrWhiteSpace(account.TerritoryCode))
            { return false; }
            if (lookups.Contains("Y") && string.IsNullOrWhiteSpace(account.SalesTypeCode))
            { return false; }
            return true;
        }

        private static bool AreDeliveryDetailsComplete(SalesAccount account, ReadOnlyCollection<string> lookups)
        {
            if (lookups.Contains("D") && string.IsNullOrWhiteSpace(account.DespMethod))
            { return false; }
            if (lookups.Contains("R") && string.IsNullOrWhiteSpace(account.RouteCode))
            { return false; }
            return true;
        }

        /// <summary>
        /// Casts the decimal terms to int, which drops any fraction, before using the int overload.
        /// </summary>
        public static DateTime CalculateDueDate(DateTime invoiceDate, decimal termsType, decimal termsDays)
        {
            return CalculateDueDate(invoiceDate, (int)termsType, (int)termsDays);
        }

        /// <summary>
        /// Type 1 means due a number of days after the invoice; any other type moves the month
        /// forward by type minus one and uses the terms as a day of that month.
        /// </summary>
        public static DateTime CalculateDueDate(DateTime invoiceDate, int termsType, int termsDays)
        {
            if (termsType == 1)
            { return invoiceDate.AddDays(termsDays); }
            // Month-based terms with day 0 give DateTime.MinValue rather than a real date.
            if (termsDays == 0)
            { return DateTime.MinValue; }
            DateTime tdt = invoiceDate.AddMonths(termsType - 1);
            // Days up to 28 fit every month; larger days are clamped to the month's length, so
            // type 2 with day 31 from a 30-day month's invoice lands in the next month, on day 31
            // or on its last day if shorter.
            int td = termsDays <= 28 ? termsDays : Math.Min(termsDays, DateTime.DaysInMonth(tdt.Year, tdt.Month));
            return new DateTime(tdt.Year, tdt.Month, td);
        }

        /// <summary>
        /// Runs the account tests in a fixed order and returns the first failure as a message built
        /// from the label and code; an empty string means every test passed.
        /// </summary>
        private static string CheckAccount(string accountCode, SalesAccount account, string accountType, CustomerChecks checks, ReadOnlyCollection<string> lookups)
        {
            if (account == null)
            { return accountType + " " + accountCode + " not found."; }
            if (account.ModelIndicator)
            { return accountType + " " + accountCode + " is a Model Account."; }
            if (checks.HasFlag(CustomerChecks.NotOnStop) && account.Stop)
            { return accountType + " " + accountCode + " is On Stop."; }
            if (checks.HasFlag(CustomerChecks.NotDormant) && account.Dormant)
            { return accountType + " " + accountCode + " is Dormant."; }
            // Record status 2 marks a deleted account, and this is tested even when no flags are
            // set.
            if (account.RecordStatus == 2)
            { return accountType + " " + accountCode + " is Deleted."; }
            // An account-specific profile takes priority over a shared profile code.
            SalesCustomerProfile profile = account.CustomerProfileByAccountCode
                                            ?? account.CustomerProfileByProfileCode;
            if (profile == null)
            { return accountType + " " + accountCode + " Profile not found."; }
            if (checks.HasFlag(CustomerChecks.NotForeignCurrency) && !string.IsNullOrWhiteSpace(profile.CurrencyCode))
            { return accountType + " " + accountCode + " Foreign Currency not supported."; }
            if (account.CustomerTermsByAccountCode == null && account.CustomerTermsByTermsCode == null)
            { return accountType + " " + accountCode + " Trading Terms not found."; }
            if (!AreAnalysisDetailsComplete(account, lookups))
            { return accountType + " " + accountCode + " Analysis Details are incomplete."; }
            if (!AreDeliveryDetailsComplete(account, lookups))
            { return accountType + " " + accountCode + " Delivery Details are incomplete."; }
            // A credit limit of zero is treated as no limit; with limit 1000 a balance of 1000
            // passes and 1000.01 fails.
            if (checks.HasFlag(CustomerChecks.NotOverCredit) && account.CreditLimit > 0 && account.CurrentBalance > account.CreditLimit)
            { return accountType + " " + accountCode + " Over Credit Limit."; }
            return string.Empty;
        }

        /// <summary>
        /// Returns an error message or an empty string; a blank code counts as valid because the
        /// field is optional.
        /// </summary>
        public static string CheckLookup(string description, string type, string code, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            if (string.IsNullOrWhiteSpace(code))
            { return string.Empty; }
            // FirstOrDefault takes the first match of type and code, so duplicate lookup rows do
            // not throw here.
            SalesLookup lookup1 = companyContext.SalesLookups.FirstOrDefault(l => l.TypeCode == type && l.Code == code);
            if (lookup1 == null)
            { return description + " " + code + " does not exist."; }
            if (lookup1.RecordStatus == 2)
            { return description + " " + code + " is deleted."; }
            return string.Empty;
        }

        /// <summary>
        /// Returns a new unsaved account copied from a model account; the account itself is not
        /// added to the context by this method, though any copied terms or profile are added. The
        /// model code is expected to match an existing account.
        /// </summary>
        public static SalesAccount CreateSalesAccountFromModel(string modelAccountCode, string newAccountCode, string newAccountName, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            SalesAccount modelAccount = companyContext.SalesAccounts.SingleOrDefault(s => s.SalesAccountCode == modelAccountCode);
            // Copies the model record except the fields chosen by the Fields flag value.
            SalesAccount newAccount = modelAccount.CopyRecord().ExceptFields((SalesAccount.Fields)54).AsSalesAccount();

            // A new record id stops the copy from colliding with the model row.
            newAccount.SetNewRecordId();
            newAccount.SalesAccountCode = newAccountCode;
            newAccount.Name = newAccountName;
            // A blank terms profile code means the model keeps its own account-level terms, so
            // those terms are cloned for the new account; a shared profile code is simply kept by
            // the copy.
            if (string.IsNullOrWhiteSpace(newAccount.TermsProfileCode))
            {
                SalesTermsProfile modelTerms = modelAccount.CustomerTermsByAccountCode.CopyRecord().AsSalesTermsProfile();
                modelTerms.SetNewRecordId();
                modelTerms.SalesAccountCode = newAccount.SalesAccountCode;
                modelTerms.DateLastChanged = DateTime.Now;
                _ = companyContext.SalesTermsProfiles.Add(modelTerms);
                newAccount.CustomerTermsByAccountCode = modelTerms;
            }
            if (string.IsNullOrWhiteSpace(newAccount.SalesProfileCode))
            {
                SalesCustomerProfile modelProfile = modelAccount.CustomerProfileByAccountCode.CopyRecord().AsSalesCustomerProfile();
                modelProfile.SetNewRecordId();
                modelProfile.SalesAccountCode = newAccount.SalesAccountCode;
                modelProfile.DateLastChanged = DateTime.Now;
                _ = companyContext.SalesCustomerProfiles.Add(modelProfile);
                newAccount.CustomerProfileByAccountCode = modelProfile;
            }
            // The name key is split into four 5-character keys, so the key helper must return at
            // least 20 characters for these Substring calls.
            string nameKey = CallarexCommonFunctions.CallarexNameKey(newAccount.Name, false);
            newAccount.Key1Field = nameKey.Substring(0, 5);
            newAccount.Key2Field = nameKey.Substring(5, 5);
            newAccount.Key3Field = nameKey.Substring(10, 5);
            newAccount.Key4Field = nameKey.Substring(15, 5);
            newAccount.CreationDate = DateTime.Now;
            // Every navigation reference is cleared before return; the cloned terms and profile
            // stay linked through the SalesAccountCode set on them and are already in the context.
            newAccount.CustomerProfileByAccountCode = null;
            newAccount.CustomerTermsByAccountCode = null;
            newAccount.CreditManagementGroup = null;
            newAccount.CustomerRegion = null;
            newAccount.CustomerTerritory = null;
            newAccount.CustomerProfileByProfileCode = null;
            newAccount.CustomerTermsByTermsCode = null;
            newAccount.CustomerType = null;
            newAccount.CRMCompany = null;
            return newAccount;
        }

        /// <summary>
        /// Turns one sales order line into an analysis line for a sales transaction, converting
        /// stored whole-unit amounts to decimals and copying VAT reporting flags from the system
        /// VAT rate.
        /// </summary>
        public static SalesAnalysis CreateSalesAnalysisFromSop(SalesAccount salesAccount, SalesTransaction salesTransaction, SOPTransaction sopTransaction,
            bool extendedDescription, CompanyDatabase companyContext)
        {
            if (salesAccount == null)
            { throw new ArgumentNullException(nameof(salesAccount)); }
            if (salesTransaction == null)
            { throw new ArgumentNullException(nameof(salesTransaction)); }
            if (sopTransaction == null)
            { throw new ArgumentNullException(nameof(sopTransaction)); }
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            decimal homeDecimals = CallarexCommonFunctions.GetHomeDecimals(companyContext);
            // Order amounts are held as whole units of the smallest currency unit; the divisor is
            // 10 raised to the home decimals, or to the line's foreign decimals when a currency is
            // set, so 12345 with 2 decimals becomes 123.45.
            int foreignDivisor = (int)Math.Pow(10, string.IsNullOrWhiteSpace(sopTransaction.CurrencyCode)
                ? (int)homeDecimals : (int)sopTransaction.ForeignDecimalPlaces);
            decimal theValue = (sopTransaction.GoodsValue - sopTransaction.OverallDiscountAmount) / foreignDivisor;
            decimal theVat = sopTransaction.VatAmount / foreignDivisor;
            decimal theCost = 0;
            // Without a stock item the quantity is assumed to carry two implied decimals: 300
            // becomes 3.
            decimal theQuantity = sopTransaction.LineQuantity / 100;
            string commodityCode = string.Empty;
            if (!string.IsNullOrWhiteSpace(sopTransaction.StockReference))
            {
                StockItem stock = CallarexStockFunctions.GetStockItem(sopTransaction.StockReference, companyContext);
                StockProfile profile = stock.StockProfile;
                // For stock items the price uses the profile's price decimals, and the quantity
                // uses the profile factor, or 10 raised to the quantity decimals when the factor
                // is zero.
                decimal priceDivisor = (int)Math.Pow(10, (int)profile.PDecimalPlaces);
                decimal qtyDivisor = profile.Factor == 0 ? (int)Math.Pow(10, (int)profile.QDecimalPlaces) : profile.Factor;
                theQuantity = sopTransaction.LineQuantity / qtyDivisor;
                // Cost is unit cost times quantity: cost price 250 with 2 price decimals is 2.50,
                // and quantity 300 with 2 decimals and factor 0 is 3, giving 7.50.
                theCost = (sopTransaction.CostPrice / priceDivisor) * theQuantity;
                commodityCode = stock.CommodityCode;
            }
            // Foreign amounts are left at zero, as are the foreign fields set further down.
            decimal foreignValue = 0;
            decimal foreignVat = 0;
            decimal foreignCost = 0;
            SalesAnalysis salesAnalysis = companyContext.GetNewSalesAnalysis(true, true);
            salesAnalysis.SalesAccountCode = salesTransaction.SalesAccountCode;
            salesAnalysis.DeliveryAccountCode = salesTransaction.DeliveryAccountCode;
            salesAnalysis.TransactionDate = salesTransaction.Date;
            salesAnalysis.CreationDate = salesTransaction.CreationDate;
            salesAnalysis.TaxPoint = salesTransaction.TaxPointDate;
            salesAnalysis.Reference = salesTransaction.Reference;
            salesAnalysis.Type = salesTransaction.Type;
            salesAnalysis.RegionCode = salesTransaction.SalesRegionCode;
            salesAnalysis.TerritoryCode = salesTransaction.SalesTerritoryCode;
            salesAnalysis.CustomerTypeCode = salesTransaction.SalesType;
            salesAnalysis.CustomerAnalysis = salesAccount.CustomerAnalysis;
            // The VAT country preference is filled only when the account has a VAT registration
            // number.
            salesAnalysis.VatRegistrationCountryPreference = string.IsNullOrWhiteSpace(salesAccount.VatRegistrationNumber)
                ? string.Empty
                : salesAccount.CountryCode;
            salesAnalysis.VatRegistration = salesAccount.VatRegistrationNumber;
            salesAnalysis.Advanced = salesTransaction.Advanced;
            salesAnalysis.InterBranch = salesAccount.InterBranchIndicator;
            salesAnalysis.DestinationCountryCode = salesAccount.CountryCode;
            salesAnalysis.NorthernIrelandIndicator = salesAccount.NorthernIrelandIndicator;
            salesAnalysis.CurrencyCode = salesTransaction.CurrencyCode;
            salesAnalysis.ForeignDecimals = salesTransaction.ForeignDecimalPlaces;
            SalesTermsProfile terms = GetSalesTerms(salesAccount.SalesAccountCode, salesAccount.TermsProfileCode, companyContext);
            // The first settlement discount percentage applies only when the order line allows
            // settlement discount.
            salesAnalysis.MaxSettlementDiscount = sopTransaction.SettlementDiscount ? terms.Settlement1Percentage : 0;
            salesAnalysis.AnalysisCode = sopTransaction.AnalysisCode;
            salesAnalysis.ProductCode = sopTransaction.StockReference;
            salesAnalysis.Value = theValue;
            salesAnalysis.ForeignValue = foreignValue;
            salesAnalysis.VatValue = theVat;
            salesAnalysis.CostValue = theCost;
            salesAnalysis.ForeignCost = foreignCost;
            // Order matters: the VAT country type feeds the VAT type lookup, and both feed the
            // system VAT rate lookup below.
            salesAnalysis.VatCountryTypeCode = CallarexCommonFunctions.EcVatCountry(salesAnalysis.DestinationCountryCode, companyContext);
            salesAnalysis.VatTypeCode = CallarexCommonFunctions.GetVatType("S", salesAnalysis.VatCountryTypeCode,
                salesAnalysis.VatRegistration, sopTransaction.VatCode, companyContext);
            salesAnalysis.VatCode = sopTransaction.VatCode;
            salesAnalysis.VatRate = sopTransaction.VatRate;
            SystemVatRate vatRate = CallarexCommonFunctions.GetSystemVatRate(salesAnalysis.VatCountryTypeCode, salesAnalysis.VatTypeCode,
                salesAnalysis.VatCode, companyContext);
            // The VAT return box and EC list flags are copied from the system VAT rate, so reports
            // can classify the line without looking the rate up again.
            salesAnalysis.Outputs = vatRate.Box6Indicator;
            salesAnalysis.EcSuppliesValue = vatRate.Box8Indicator;
            salesAnalysis.OutputTax = vatRate.Box1Indicator;
            salesAnalysis.EslInclude = vatRate.GoodsValueSuppEsl;
            salesAnalysis.ProcessItemEsl = vatRate.ProcessItemEsl;
            salesAnalysis.PreProcessSd = vatRate.PreProcessItemSd;
            salesAnalysis.PostProcessSd = vatRate.PostProcessItmSd;
            salesAnalysis.SdInclude = vatRate.GoodsValueSuppSd;
            // Supplementary declaration details are filled only when the VAT rate includes goods
            // in that return; otherwise they keep the defaults from GetNewSalesAnalysis.
            if (salesAnalysis.SdInclude)
            {
                salesAnalysis.CommodityCode = commodityCode;
                salesAnalysis.NetMassInKgs = 0;
                salesAnalysis.SuppUnits = 0;
                salesAnalysis.DeliveryTerms = salesAccount.DeliveryTerms;
                // Type "C" forces nature of transaction "20"; other types take the account's own
                // value.
                salesAnalysis.NatureOfTransaction = salesAnalysis.Type == "C" ? "20" : salesAccount.NatureOfTransaction;
                salesAnalysis.ModeOfTransport = salesAccount.ModeOfTransport;
                salesAnalysis.SdValue = theValue;
                salesAnalysis.ForeignSdValue = foreignValue;
            }
            salesAnalysis.Quantity = theQuantity;
            salesAnalysis.TransferredToVat = false;
            salesAnalysis.Description = sopTransaction.Description;
            salesAnalysis.ExtendedDescription = extendedDescription ? sopTransaction.Memo : string.Empty;
            salesAnalysis.TriangItemEsl = vatRate.TriangItemEsl;
            salesAnalysis.NominalProjectCode = sopTransaction.NominalProjectCode;
            salesAnalysis.NominalDepartmentCode = sopTransaction.NominalDepartmentCode;
            salesAnalysis.ReverseChargeServicesVatCode = vatRate.ReverseChargeServVatCode;
            salesAnalysis.DomesticReverseCharge = vatRate.DomesticReverseCharge;
            salesAnalysis.ForeignVat = foreignVat;
            return salesAnalysis;
        }

        /// <summary>
        /// Adds a goods nominal transfer for an analysis line and, when the line has VAT, a second
        /// transfer for the VAT, without saving either.
        /// </summary>
        public static void CreateSalesNominalTransfer(SalesAccount salesAccount, SalesTransaction salesTransaction, SalesAnalysis salesAnalysis, bool useCostCentres,
            bool costCentreAnalysis, string tax, CompanyDatabase companyContext)
        {
            if (salesAccount == null)
            { throw new ArgumentNullException(nameof(salesAccount)); }
            if (salesTransaction == null)
            { throw new ArgumentNullException(nameof(salesTransaction)); }
            if (salesAnalysis == null)
            { throw new ArgumentNullException(nameof(salesAnalysis)); }
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            SalesNominalTransfer salesNominalTransfer = companyContext.GetNewSalesNominalTransfer(true, true);
            SalesCode salesCode = GetSalesCode(salesAnalysis.AnalysisCode, companyContext);
            // The sales code's nominal string holds the account in its first 8 characters and the
            // cost centre in the next 4, so it needs at least 8 characters, and 12 when the cost
            // centre is taken from it.
            salesNominalTransfer.NominalAccountCode = salesCode.NominalLedgerAccountCode.Substring(0, 8);
            // No cost centre when cost centres are off; otherwise the customer analysis code when
            // cost centres come from analysis codes, else characters 9 to 12 of the nominal
            // string.
            salesNominalTransfer.CostCentreCode = !useCostCentres
                ? string.Empty : costCentreAnalysis ? salesAnalysis.CustomerAnalysis : salesCode.NominalLedgerAccountCode.Substring(8, 4);
            // Advance postings are marked "A"; others are left blank.
            salesNominalTransfer.Transferred = salesTransaction.Advanced == "Y" ? "A" : string.Empty;
            salesNominalTransfer.Type = salesTransaction.Type;
            salesNominalTransfer.Date = salesTransaction.Date;
            salesNominalTransfer.Value = salesAnalysis.Value;
            salesNominalTransfer.Reference = salesCode.Description + salesTransaction.Reference;
            salesNominalTransfer.Comment = salesAccount.Name + salesTransaction.CustomerReference;
            salesNominalTransfer.SourceCompany = companyContext.CompanyId;
            salesNominalTransfer.CurrencyCode = salesTransaction.CurrencyCode;
            salesNominalTransfer.ExchangeRate = salesTransaction.ForeignExchangeRate;
            salesNominalTransfer.ForeignCurrencyDecimalPlaces = salesTransaction.ForeignDecimalPlaces;
            salesNominalTransfer.ForeignCurrencyMultiply = salesTransaction.ForeignMultiply;
            salesNominalTransfer.ForeignValue = 0;
            salesNominalTransfer.ItemDescription = salesAnalysis.Description;
            salesNominalTransfer.UniqueId = salesTransaction.UniqueId;
            salesNominalTransfer.NominalLedgerPostingDate = salesTransaction.NominalLedgerPostingDate;
            _ = companyContext.SalesNominalTransfers.Add(salesNominalTransfer);
            // A zero VAT value gives only the goods transfer.
            if (salesAnalysis.VatValue == 0)
            { return; }
            // The VAT transfer starts as a copy of the goods transfer so it keeps the date, type,
            // currency and unique id, then takes a new id, the VAT rate's nominal account, no cost
            // centre and the VAT value.
            SalesNominalTransfer vatNominalTransfer = salesNominalTransfer.CopyRecord().AsSalesNominalTransfer();
            vatNominalTransfer.SetNewRecordId();
            SystemVatRate vatRate = CallarexCommonFunctions.GetSystemVatRate(salesAnalysis.VatCountryTypeCode, salesAnalysis.VatTypeCode, salesAnalysis.VatCode, companyContext);
            vatNominalTransfer.NominalAccountCode = vatRate.NominalAccountCode;
            vatNominalTransfer.CostCentreCode = string.Empty;
            vatNominalTransfer.Value = salesAnalysis.VatValue;
            vatNominalTransfer.Reference = tax + " - " + salesTransaction.Reference;
            _ = companyContext.SalesNominalTransfers.Add(vatNominalTransfer);
        }

        /// <summary>
        /// Builds an invoice header from a sales order header; amounts are not set here, and the
        /// record is not added to the context by this method.
        /// </summary>
        public static SalesTransaction CreateSalesTransactionFromSop(SOPHeader sopHeader, SalesAccount salesAccount, bool advanced, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            if (sopHeader == null)
            { throw new ArgumentNullException(nameof(sopHeader)); }
            if (salesAccount == null)
            { throw new ArgumentNullException(nameof(salesAccount)); }
            // Generates ids until one is not already used by a sales transaction, so the id can
            // link this transaction to its nominal transfers.
            string uniqueId = CallarexCommonFunctions.UniqueId();
            while (UniqueIdExists(uniqueId, companyContext))
            { uniqueId = CallarexCommonFunctions.UniqueId(); }
            SalesTransaction salesTransaction = companyContext.GetNewSalesTransaction(true, true);
            // The order's posting account becomes the ledger account, and the order's own account
            // becomes the delivery account.
            salesTransaction.SalesAccountCode = sopHeader.PostAccountCode;
            salesTransaction.Date = sopHeader.InvoiceDate;
            salesTransaction.Reference = sopHeader.Invoice;
            salesTransaction.CustomerReference = sopHeader.CustomerReference;
            salesTransaction.Type = "I";
            salesTransaction.CreationDate = DateTime.Now;
            salesTransaction.Advanced = advanced ? "Y" : "N";
            // Settlement days come from the account-level terms when the account has no terms
            // profile code, else from the shared profile.
            SalesTermsProfile terms = GetSalesTerms(salesAccount.SalesAccountCode, salesAccount.TermsProfileCode, companyContext);
            salesTransaction.S1DiscountDays = terms.Settlement1Days;
            salesTransaction.S2DiscountDays = terms.Settlement2Days;
            salesTransaction.DueDate = sopHeader.DueDate;
            salesTransaction.CurrencyCode = sopHeader.CurrencyCode;
            salesTransaction.ForeignExchangeRate = sopHeader.ForeignExchangeRate;
            salesTransaction.ForeignDecimalPlaces = sopHeader.ForeignDecimalPlaces;
            // Foreign balance and value are both zeroed by one chained assignment.
            salesTransaction.ForeignBalance = salesTransaction.ForeignValue = 0;
            salesTransaction.ForeignMultiply = sopHeader.ForeignMultiply;
            salesTransaction.BinaryImage = false;
            salesTransaction.UniqueId = uniqueId;
            salesTransaction.SalesRegionCode = sopHeader.Region;
            salesTransaction.SalesTerritoryCode = sopHeader.Territory;
            salesTransaction.SalesType = salesAccount.SalesTypeCode;
            salesTransaction.DeliveryAccountCode = sopHeader.SalesAccountCode;
            salesTransaction.GatewayUniqueId = 0;
            salesTransaction.ReverseCharge = false;
            salesTransaction.NominalLedgerPostingDate = sopHeader.InvoiceDate;
            salesTransaction.ForeignVat = 0;
            salesTransaction.TaxPointDate = sopHeader.TaxPointDate;
            return salesTransaction;
        }

        /// <summary>
        /// A blank profile code selects the profile stored against the account; otherwise the
        /// shared profile with that code. More than one match makes SingleOrDefault throw.
        /// </summary>
        public static SalesCustomerProfile GetCustomerProfile(string salesAccountCode, string customerProfileCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return string.IsNullOrWhiteSpace(customerProfileCode)
                ? companyContext.SalesCustomerProfiles.SingleOrDefault(t => t.SalesAccountCode == salesAccountCode)
                : companyContext.SalesCustomerProfiles.SingleOrDefault(t => t.Code == customerProfileCode);
        }

        public static string GetDefaultBankNominal(CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return companyContext.SalesOptions.Select(o => o.BankNominalAccountCode).SingleOrDefault();
        }

        /// <summary>
        /// Returns each lookup type code in use once; it is materialised as a list so the Contains
        /// tests in the completeness checks run in memory after a single query.
        /// </summary>
        public static ReadOnlyCollection<string> GetLookups(CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return companyContext.SalesLookups.Select(l => l.TypeCode).Distinct().ToList().AsReadOnly();
        }

        public static DateTime? GetPeriodEnd(CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            IQueryable<SalesDebtorsHistory> histories = companyContext.SalesDebtorsHistories;
            // The period end is read from the history row with an empty account code and age 1;
            // more than one such row makes SingleOrDefault throw.
            IQueryable<DateTime?> tp = histories.Where(h => h.SalesAccountCode == string.Empty && h.Age == 1).Select(h => h.PeriodEndDate);
            DateTime? result = tp.SingleOrDefault();
            return result;
        }

        public static string GetReceiptCashbookType(decimal receiptNumber, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            SalesOption options = companyContext.SalesOptions.SingleOrDefault();
            // The decimal is matched against whole numbers 1 to 12, one for each of the twelve
            // option fields; a fraction or any other number returns an empty string.
            switch (receiptNumber)
            {
                case 1:
                    return options.ReceiptCashbookTypeCode1;
                case 2:
                    return options.ReceiptCashbookTypeCode2;
                case 3:
                    return options.ReceiptCashbookTypeCode3;
                case 4:
                    return options.ReceiptCashbookTypeCode4;
                case 5:
                    return options.ReceiptCashbookTypeCode5;
                case 6:
                    return options.ReceiptCashbookTypeCode6;
                case 7:
                    return options.ReceiptCashbookTypeCode7;
                case 8:
                    return options.ReceiptCashbookTypeCode8;
                case 9:
                    return options.ReceiptCashbookTypeCode9;
                case 10:
                    return options.ReceiptCashbookTypeCode10;
                case 11:
                    return options.ReceiptCashbookTypeCode11;
                case 12:
                    return options.ReceiptCashbookTypeCode12;
                default:
                    return string.Empty;
            }
        }

        public static string GetReceiptDescription(decimal receiptNumber, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            SalesOption options = companyContext.SalesOptions.SingleOrDefault();
            // Uses the same 1 to 12 mapping as GetReceiptCashbookType, but for the receipt
            // descriptions.
            switch (receiptNumber)
            {
                case 1:
                    return options.ReceiptDescription1;
                case 2:
                    return options.ReceiptDescription2;
                case 3:
                    return options.ReceiptDescription3;
                case 4:
                    return options.ReceiptDescription4;
                case 5:
                    return options.ReceiptDescription5;
                case 6:
                    return options.ReceiptDescription6;
                case 7:
                    return options.ReceiptDescription7;
                case 8:
                    return options.ReceiptDescription8;
                case 9:
                    return options.ReceiptDescription9;
                case 10:
                    return options.ReceiptDescription10;
                case 11:
                    return options.ReceiptDescription11;
                case 12:
                    return options.ReceiptDescription12;
                default:
                    return string.Empty;
            }
        }

        public static SalesAccount GetSalesAccount(string accountCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return companyContext.SalesAccounts.SingleOrDefault(s => s.SalesAccountCode == accountCode);
        }

        public static SalesCode GetSalesCode(string salesCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return companyContext.SalesCodes.SingleOrDefault(s => s.SalesCodeId == salesCode);
        }

        /// <summary>
        /// Same selection rule as GetCustomerProfile: a blank profile code means the terms stored
        /// against the account itself.
        /// </summary>
        public static SalesTermsProfile GetSalesTerms(string salesAccountCode, string salesTermsProfileCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return string.IsNullOrWhiteSpace(salesTermsProfileCode)
                ? companyContext.SalesTermsProfiles.SingleOrDefault(t => t.SalesAccountCode == salesAccountCode)
                : companyContext.SalesTermsProfiles.SingleOrDefault(t => t.TermsProfileCode == salesTermsProfileCode);
        }

        public static SalesTransaction GetSalesTransactionFromId(int id, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            // FirstOrDefault returns null when no transaction has this record id.
            return companyContext.SalesTransactions.FirstOrDefault(t => t.RecordId == id);
        }

        public static bool IsCostCentreAnalysis(CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return companyContext.SalesOptions.Select(o => o.UseAnalCodeForCc).SingleOrDefault() == "Y";
        }

        /// <summary>
        /// Returns an error message or an empty string; a blank or unknown code is reported as a
        /// message rather than an exception.
        /// </summary>
        public static string IsCustomerValid(string salesAccountCode, CompanyDatabase companyContext, CustomerChecks checks)
        {
            if (string.IsNullOrWhiteSpace(salesAccountCode))
            { return "Sales Account Code is blank."; }
            SalesAccount account = GetSalesAccount(salesAccountCode, companyContext);
            if (account == null)
            { return "Sales Account Code " + salesAccountCode + " not found."; }
            return IsCustomerValid(account, companyContext, checks);
        }

        /// <summary>
        /// Checks the account and, if it names a statement account, checks that account too with
        /// the same flags and the same lookups list.
        /// </summary>
        public static string IsCustomerValid(SalesAccount account, CompanyDatabase companyContext, CustomerChecks checks)
        {
            if (account == null)
            { throw new ArgumentNullException(nameof(account)); }
            ReadOnlyCollection<string> lookups = GetLookups(companyContext);
            string bad = CheckAccount(account.SalesAccountCode, account, "Customer", checks, lookups);
            if (!string.IsNullOrWhiteSpace(bad))
            { return bad; }
            if (string.IsNullOrWhiteSpace(account.StatAccountCode))
            { return string.Empty; }
            SalesAccount dAccount = GetSalesAccount(account.StatAccountCode, companyContext);
            bad = CheckAccount(account.StatAccountCode, dAccount, "Ledger A/C", checks, lookups);
            if (!string.IsNullOrWhiteSpace(bad))
            { return bad; }
            // Only one level is allowed: if the delivery account points to ledger account L1 and
            // L1 has a statement account of its own, the result says L1 is a delivery account.
            if (!string.IsNullOrWhiteSpace(dAccount.StatAccountCode))
            { return "Ledger A/C " + account.StatAccountCode + " is a Delivery Account."; }
            return string.Empty;
        }

        public static bool IsExtendedDescription(CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return companyContext.SalesOptions.Select(o => o.ExtDescriptionAnalysis).SingleOrDefault();
        }

        /// <summary>
        /// Starts a memo with a title line, a blank line and column headings that line up with the
        /// rows from AddSalesAnalysisLine; the Nominal heading appears only with nominal analysis,
        /// matching those rows.
        /// </summary>
        public static StringBuilder SalesTransactionMemo(string type, string reference, DateTime? date, string tax, bool sl2nl, string nlProject, string nlJob)
        {
            // A null date formats as empty text; otherwise the short date pattern of the current
            // culture is used.
            StringBuilder memo = new StringBuilder(string.Format("Analysis of {0} {1,-20} Dated {2:d}", CallarexCommonFunctions.ExpandType(type), reference, date));
            _ = memo.AppendLine().AppendLine().Append("Sales Code     Goods  <--- " + tax + " --->       Qty        Cost");
            if (sl2nl)
            {
                _ = memo.Append("  Nominal      ");
            }
            _ = memo.AppendLine(string.Format("    {0,-10}{1}", nlProject, nlJob));
            return memo;
        }

        /// <summary>
        /// Stores the PDF file path in the transaction's memo and saves at once; returns false when
        /// no transaction has that id.
        /// </summary>
        public static bool StorePdfImage(int id, string pdfFile, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            SalesTransaction si = companyContext.SalesTransactions.FirstOrDefault(t => t.RecordId == id);
            if (si == null)
            { return false; }
            si.Memo = pdfFile;
            _ = companyContext.SaveChanges();
            return true;
        }

        public static bool UniqueIdExists(string uniqueId, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            // Compares only with sales transactions the query reaches in the database.
            return companyContext.SalesTransactions.Any(s => s.UniqueId == uniqueId);
        }

        /// <summary>
        /// Adds the value, negative to reduce, to the company's debtors balance only when the
        /// control record can be locked; a failed lock leaves the balance unchanged, and nothing is
        /// saved here.
        /// </summary>
        public static void UpdateCompanyDebtors(string companyId, decimal value, SystemDatabase systemContext)
        {
            if (systemContext == null)
            { throw new ArgumentNullException(nameof(systemContext)); }
            SystemCompanyControl companyControl = systemContext.SystemCompanyControls.SingleOrDefault(c => c.CompanyId == companyId);
            if (companyControl.LockRecord())
            { companyControl.DebtorsBalance += value; }
        }

        /// <summary>
        /// Raises the current balance by goods plus VAT but turnover by goods only, moves the last
        /// invoiced date only forward, and saves; if the record cannot be locked nothing changes.
        /// </summary>
        public static void UpdateCustomerBalances(string ledgerAccountCode, decimal goodsValue, decimal vatValue, DateTime? date, CompanyDatabase companyContext)
        {
            SalesAccount account = GetSalesAccount(ledgerAccountCode, companyContext);
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            if (!account.LockRecord())
            { return; }
            account.CurrentBalance += goodsValue + vatValue;
            account.Turnover += goodsValue;
            if (date.GreaterThan(account.LastInvoiced))
            { account.LastInvoiced = date; }
            _ = companyContext.SaveChanges();
        }
        #endregion Public Methods
    }
}
