/*
 * Tests the sales ledger helpers directly against the company from Company.Build: memo text,
 * option reads, due dates, customer checks, copying a model account, and posting an order invoice
 * through analysis, nominal legs and balances. The posting test calls its steps in order, each
 * taking the previous result, then checks customer and company totals. The expected values are the
 * order line's raw figures divided by 100, or by 1000 when the line has three foreign decimal
 * places.
 */
using System;
using System.Linq;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
using Pegasus.Opera3SE.Data.OperaORM.System.Models;
using Xunit;
using static GalvaLor.CallarexSalesLedgerFunctions;

namespace GalvaLor.Tests
{
    public class SalesLedgerTests
    {
        [Fact]
        public void MemoHasItsHeadingAndAnalysisLines()
        {
            var memo = SalesTransactionMemo("I", "INV1", Company.Today, "VAT", true, "PROJ", "JOB");
            // The first line's true flags print its nominal, cost centre, project and job plus a
            // costing line with its text; the second line's false flags leave the nominal out.
            memo.AddSalesAnalysisLine("SC01", 100M, "1", 20M, 2M, 50M, true, "SALES001", "CC02", "PROJ", "JOB", true, "First");
            memo.AddSalesAnalysisLine("SC02", 10M, "0", 0M, 1M, 5M, false, "SALES002", "CC02", "", "", false, "");
            // Values print with two decimals in fixed-width columns, which the expected strings
            // copy space for space.
            string text = memo.ToString();
            Assert.StartsWith("Analysis of Invoice INV1                 Dated ", text);
            Assert.Contains("Sales Code     Goods  <--- VAT --->       Qty        Cost  Nominal      ", text);
            Assert.Contains("SC01          100.00  1       20.00      2.00       50.00  SALES001 CC02 PROJ      JOB", text);
            Assert.Contains("Costing Analysis:    " + new string(' ', 20) + "First", text);
            Assert.Contains("SC02           10.00  0        0.00      1.00        5.00 " + Environment.NewLine, text);
            Assert.DoesNotContain("SALES002", text);
        }

        [Fact]
        public void SalesOptionsAreRead()
        {
            var db = Company.Build();
            // Of these two history rows, the test expects the period end from the age 1 row, not
            // the earlier age 2 row.
            db.SalesDebtorsHistories.Add(new SalesDebtorsHistory { SalesAccountCode = "", Age = 2, PeriodEndDate = Company.Today.AddMonths(-1) });
            db.SalesDebtorsHistories.Add(new SalesDebtorsHistory { SalesAccountCode = "", Age = 1, PeriodEndDate = Company.Today });
            db.SalesLookups.Add(new SalesLookup { TypeCode = "G", Code = "NORTH" });
            db.SalesLookups.Add(new SalesLookup { TypeCode = "G", Code = "SOUTH" });
            db.SalesLookups.Add(new SalesLookup { TypeCode = "D", Code = "POST" });
            Assert.True(AllowAdvancePostings(db));
            Assert.False(IsCostCentreAnalysis(db));
            Assert.True(IsExtendedDescription(db));
            Assert.Equal("BANK0001CC01", GetDefaultBankNominal(db));
            // Receipt types and descriptions are looked up by number, and 13 and 0 have no option
            // so they give an empty string.
            Assert.Equal(new[] { "R1", "R12", "" }, new[] { 1M, 12M, 13M }.Select(n => GetReceiptCashbookType(n, db)));
            Assert.Equal(new[] { "Cheque", "Card", "" }, new[] { 1M, 12M, 0M }.Select(n => GetReceiptDescription(n, db)));
            Assert.Equal(Company.Today, GetPeriodEnd(db));
            // Lookup type codes come back once each in the order first added, so the two G rows
            // give one G.
            Assert.Equal(new[] { "G", "D" }, GetLookups(db));
        }

        [Fact]
        public void DueDateFollowsTheTermsType()
        {
            // Terms type 1 adds whole days, so 30.9 counts as 30.
            Assert.Equal(new DateTime(2026, 4, 9), CalculateDueDate(Company.Today, 1M, 30.9M));
            // Type 2 takes that day of the next month. Day 31 is clamped to that month's last day,
            // 28, and day 0 gives DateTime.MinValue.
            Assert.Equal(new DateTime(2026, 2, 15), CalculateDueDate(new DateTime(2026, 1, 15), 2, 15));
            Assert.Equal(new DateTime(2026, 2, 28), CalculateDueDate(new DateTime(2026, 1, 15), 2, 31));
            // Type 3 with day 31 is expected to land on the 31st two months on.
            Assert.Equal(new DateTime(2026, 3, 31), CalculateDueDate(new DateTime(2026, 1, 15), 3, 31));
            Assert.Equal(DateTime.MinValue, CalculateDueDate(Company.Today, 2, 0));
        }

        [Fact]
        public void CustomerChecksGiveTheirMessagesInOrder()
        {
            var db = Company.Build();
            var all = CustomerChecks.NotOnStop | CustomerChecks.NotDormant | CustomerChecks.NotOverCredit | CustomerChecks.NotForeignCurrency;
            db.SalesLookups.Add(new SalesLookup { TypeCode = "G", Code = "NORTH" });
            db.SalesLookups.Add(new SalesLookup { TypeCode = "R", Code = "VAN", RecordStatus = 2 });
            var c = db.Customer();
            var profile = c.CustomerProfileByAccountCode;
            var terms = c.CustomerTermsByAccountCode;
            // Several failing conditions are set together and then cleared one by one, so each
            // assertion shows which check comes next.
            c.ModelIndicator = c.Stop = c.Dormant = true;
            c.RecordStatus = 2;
            // The profile and terms are taken off the account-code links, and the checks pass
            // again only once they are set on the profile-code and terms-code links.
            c.CustomerProfileByAccountCode = null;
            profile.CurrencyCode = "EUR";
            c.CustomerTermsByAccountCode = null;
            c.CurrentBalance = 1000.01M;
            string Check() => IsCustomerValid("CUST01", db, all);
            Assert.Equal("Sales Account Code is blank.", IsCustomerValid(" ", db, all));
            Assert.Equal("Sales Account Code NONE not found.", IsCustomerValid("NONE", db, all));
            Assert.Equal("Customer CUST01 is a Model Account.", Check());
            c.ModelIndicator = false;
            // On Stop and Dormant are reported only when their flag is asked for, while Deleted is
            // reported even with None.
            Assert.Equal("Customer CUST01 is On Stop.", Check());
            Assert.Equal("Customer CUST01 is Dormant.", IsCustomerValid("CUST01", db, CustomerChecks.NotDormant));
            Assert.Equal("Customer CUST01 is Deleted.", IsCustomerValid("CUST01", db, CustomerChecks.None));
            c.RecordStatus = 0;
            Assert.Equal("Customer CUST01 Profile not found.", IsCustomerValid("CUST01", db, CustomerChecks.None));
            c.CustomerProfileByProfileCode = profile;
            // EUR on the profile fails only under NotForeignCurrency, so the next check with None
            // gets past it and finds the terms missing.
            Assert.Equal("Customer CUST01 Foreign Currency not supported.", IsCustomerValid("CUST01", db, CustomerChecks.NotForeignCurrency));
            Assert.Equal("Customer CUST01 Trading Terms not found.", IsCustomerValid("CUST01", db, CustomerChecks.None));
            c.CustomerTermsByTermsCode = terms;
            // NORTH exists as a type G lookup and VAN as a type R one, so setting each code clears
            // one incompleteness message.
            Assert.Equal("Customer CUST01 Analysis Details are incomplete.", IsCustomerValid("CUST01", db, CustomerChecks.None));
            c.RegionCode = "NORTH";
            Assert.Equal("Customer CUST01 Delivery Details are incomplete.", IsCustomerValid("CUST01", db, CustomerChecks.None));
            c.RouteCode = "VAN";
            // A balance of 1000.01 over the 1000 limit fails, exactly 1000 passes, and an empty
            // string means valid.
            Assert.Equal("Customer CUST01 Over Credit Limit.", IsCustomerValid("CUST01", db, CustomerChecks.NotOverCredit));
            c.CurrentBalance = 1000M;
            Assert.Equal("", IsCustomerValid("CUST01", db, CustomerChecks.NotOverCredit));

            c.StatAccountCode = "HEAD";
            // Checked by account, the statement account HEAD must exist and must not itself point
            // to another statement account.
            Assert.Equal("Ledger A/C HEAD not found.", IsCustomerValid(c, db, CustomerChecks.None));
            var head = new SalesAccount { SalesAccountCode = "HEAD", CustomerProfileByProfileCode = profile, CustomerTermsByTermsCode = terms, RegionCode = "NORTH", RouteCode = "VAN", StatAccountCode = "OTHER" };
            db.SalesAccounts.Add(head);
            Assert.Equal("Ledger A/C HEAD is a Delivery Account.", IsCustomerValid(c, db, CustomerChecks.None));
            head.StatAccountCode = "";
            Assert.Equal("", IsCustomerValid(c, db, CustomerChecks.None));

            // An empty code is accepted, an unknown one does not exist, and a row with
            // RecordStatus 2 counts as deleted.
            Assert.Equal("", CheckLookup("Route", "R", "", db));
            Assert.Equal("Route BIKE does not exist.", CheckLookup("Route", "R", "BIKE", db));
            Assert.Equal("Route VAN is deleted.", CheckLookup("Route", "R", "VAN", db));
            Assert.Equal("", CheckLookup("Region", "G", "NORTH", db));
        }

        [Fact]
        public void NewCustomerIsCopiedFromTheModel()
        {
            var db = Company.Build();
            var model = db.Customer();
            model.ModelIndicator = true;
            model.OrderBalance = 50;
            model.LastInvoiced = Company.Today;
            var account = CreateSalesAccountFromModel("CUST01", "NEW01", "New Customer Co", db);
            Assert.Equal("NEW01", account.SalesAccountCode);
            Assert.NotEqual(model.RecordId, account.RecordId);
            // The four search keys come from the new name's words, upper-cased and cut or padded
            // to five characters: New, Customer, Co, then blank.
            Assert.Equal(new[] { "NEW  ", "CUSTO", "CO   ", "     " }, new[] { account.Key1Field, account.Key2Field, account.Key3Field, account.Key4Field });
            // Current and order balances start at zero, while the credit limit of 1000 is copied
            // and the model's own balance stays at 100.
            Assert.Equal(new[] { 0M, 0M, 1000M }, new[] { account.CurrentBalance, account.OrderBalance, account.CreditLimit });
            Assert.False(account.ModelIndicator);
            Assert.Null(account.LastInvoiced);
            Assert.Equal("AN01", account.CustomerAnalysis);
            // The copy has no account-code profile link; its terms and profile are new rows keyed
            // by NEW01, and 2.5 carries over from the model's terms.
            Assert.Null(account.CustomerProfileByAccountCode);
            Assert.Equal("NEW01", GetSalesTerms("NEW01", "", db).SalesAccountCode);
            Assert.Equal(2.5M, GetSalesTerms("NEW01", "", db).Settlement1Percentage);
            Assert.NotNull(GetCustomerProfile("NEW01", "", db));
            Assert.Equal(100M, model.CurrentBalance);

            // With terms and sales profile codes set on the model, no account-keyed rows are
            // added, so each set still has two rows.
            model.TermsProfileCode = "T30";
            model.SalesProfileCode = "RETAIL";
            CreateSalesAccountFromModel("CUST01", "NEW02", "Other", db);
            Assert.Equal(2, db.SalesTermsProfiles.Local.Count);
            Assert.Equal(2, db.SalesCustomerProfiles.Local.Count);
        }
        /// <summary>
        /// Raw figures: goods 12500 less 500 discount gives a value of 120, VAT 2400 gives 24,
        /// quantity 300 gives 3, and cost 1050 times quantity 3 gives 31.50.
        /// </summary>
        private static SOPTransaction OrderLine() => new SOPTransaction { StockReference = "WIDGET", GoodsValue = 12500, OverallDiscountAmount = 500, VatAmount = 2400, LineQuantity = 300, CostPrice = 1050, VatCode = "1", VatRate = 20, AnalysisCode = "SC01", SettlementDiscount = true, Description = "Widget", Memo = "Long text" };

        [Fact]
        public void PostsASalesOrderInvoiceToTheLedger()
        {
            var db = Company.Build();
            var system = Company.BuildSystem();
            // A purchase-ledger rate for the same code goes first, so the test shows that the
            // sales-ledger row, VATOUT01, is the one chosen.
            db.SystemVatRates.Local.Insert(0, new SystemVatRate { Ledger = "P", VatCountryTypeCode = "H", VatCode = "1", VatTypeCode = "S", NominalAccountCode = "VATIN001", Box8Indicator = true });
            var header = new SOPHeader { PostAccountCode = "CUST01", SalesAccountCode = "DELIV1", InvoiceDate = Company.Today, Invoice = "INV00010", CustomerReference = "PO9", DueDate = Company.Today.AddDays(30) };
            var transaction = CreateSalesTransactionFromSop(header, db.Customer(), false, db);
            var analysis = CreateSalesAnalysisFromSop(db.Customer(), transaction, OrderLine(), true, db);
            CreateSalesNominalTransfer(db.Customer(), transaction, analysis, true, false, "VAT", db);
            UpdateCustomerBalances("CUST01", analysis.Value, analysis.VatValue, transaction.Date, db);
            UpdateCompanyDebtors("Z", analysis.Value + analysis.VatValue, system);

            // The posting account CUST01 becomes the sales account and DELIV1 the delivery
            // account, and the transaction is an invoice that is not advanced.
            Assert.Equal(new[] { "CUST01", "DELIV1", "I", "N" }, new[] { transaction.SalesAccountCode, transaction.DeliveryAccountCode, transaction.Type, transaction.Advanced });
            Assert.Equal(10M, transaction.S1DiscountDays);
            Assert.True(transaction.UniqueId.Length >= 10);
            Assert.Equal(new[] { 120M, 24M, 3M, 31.50M, 2.5M }, new[] { analysis.Value, analysis.VatValue, analysis.Quantity, analysis.CostValue, analysis.MaxSettlementDiscount });
            Assert.Equal(new[] { "H", "S", "Long text" }, new[] { analysis.VatCountryTypeCode, analysis.VatTypeCode, analysis.ExtendedDescription });
            Assert.True(analysis.OutputTax && analysis.Outputs && !analysis.SdInclude);
            var legs = db.SalesNominalTransfers.Local;
            // The sales leg takes SALES001 and cost centre CC02 from the sales code's nominal,
            // while the VAT leg has a blank cost centre.
            Assert.Equal(new[] { "SALES001", "VATOUT01" }, legs.Select(t => t.NominalAccountCode));
            Assert.Equal(new[] { "CC02", "" }, legs.Select(t => t.CostCentreCode));
            Assert.Equal(new[] { 120M, 24M }, legs.Select(t => t.Value));
            // Each reference joins the invoice number to a prefix: the sales code's description,
            // which ends in a space, or "VAT - ".
            Assert.Equal(new[] { "Sales INV00010", "VAT - INV00010" }, legs.Select(t => t.Reference));
            // A balance of 100 plus value 120 plus VAT 24 gives 244, while turnover takes only the
            // 120; company debtors go from 1000 to 1144.
            Assert.Equal(new[] { 244M, 120M }, new[] { db.Customer().CurrentBalance, db.Customer().Turnover });
            Assert.Equal(Company.Today, db.Customer().LastInvoiced);
            Assert.Equal(1144M, system.SystemCompanyControls.Local[0].DebtorsBalance);
        }

        [Fact]
        public void AnalysisScalesByCurrencyAndFillsTheDeclaration()
        {
            var db = Company.Build();
            db.SystemVatRates.Add(new SystemVatRate { Ledger = "S", VatCountryTypeCode = "E", VatCode = "1", VatTypeCode = "U", Registered = false });
            db.SystemVatRates.Add(new SystemVatRate { Ledger = "S", VatCountryTypeCode = "E", VatCode = "1", VatTypeCode = "Z", Registered = true, GoodsValueSuppSd = true });
            var c = db.Customer();
            c.CountryCode = "FR";
            c.VatRegistrationNumber = "FR123";
            c.NatureOfTransaction = "10";
            var line = OrderLine();
            line.StockReference = "";
            // With three foreign decimal places, the value becomes 12000 / 1000 = 12 and VAT 2.4,
            // while quantity stays 300 / 100 = 3. With no stock reference, the cost is 0.
            line.CurrencyCode = "EUR";
            line.ForeignDecimalPlaces = 3;
            // A credit of type C for EC member FR with a VAT number picks the registered EC row,
            // type Z, and nature 20 rather than the customer's 10. The false flag leaves the
            // extended description empty.
            var analysis = CreateSalesAnalysisFromSop(c, new SalesTransaction { Type = "C" }, line, false, db);
            Assert.Equal(new[] { 12M, 2.4M, 3M, 0M }, new[] { analysis.Value, analysis.VatValue, analysis.Quantity, analysis.CostValue });
            Assert.Equal(new[] { "E", "Z", "FR", "20", "", "" }, new[] { analysis.VatCountryTypeCode, analysis.VatTypeCode, analysis.VatRegistrationCountryPreference, analysis.NatureOfTransaction, analysis.CommodityCode, analysis.ExtendedDescription });
            // GoodsValueSuppSd on that row, with settlement discount on, puts the full 12 into
            // SdValue.
            Assert.Equal(12M, analysis.SdValue);

            c.VatRegistrationNumber = "";
            line.SettlementDiscount = false;
            // Without a VAT number the unregistered row, type U, is used and the declaration
            // fields stay blank; with settlement discount off, the maximum is 0.
            analysis = CreateSalesAnalysisFromSop(c, new SalesTransaction { Type = "I" }, line, false, db);
            Assert.Equal(new[] { "U", "", "" }, new[] { analysis.VatTypeCode, analysis.VatRegistrationCountryPreference, analysis.NatureOfTransaction });
            Assert.Equal(0M, analysis.MaxSettlementDiscount);
        }

        [Fact]
        public void NominalTransferTakesItsCostCentreAndVatLeg()
        {
            var db = Company.Build();
            var transaction = new SalesTransaction { Reference = "INV1", Advanced = "Y" };
            var analysis = new SalesAnalysis { AnalysisCode = "SC01", Value = 50, VatValue = 0, CustomerAnalysis = "AN01" };
            // Passing false leaves the cost centre blank and passing true uses the customer
            // analysis AN01, while the advanced transaction marks both legs A.
            CreateSalesNominalTransfer(db.Customer(), transaction, analysis, false, true, "VAT", db);
            CreateSalesNominalTransfer(db.Customer(), transaction, analysis, true, true, "VAT", db);
            var legs = db.SalesNominalTransfers.Local;
            Assert.Equal(new[] { "", "AN01" }, legs.Select(t => t.CostCentreCode));
            Assert.All(legs, t => Assert.Equal("A", t.Transferred));
        }

        [Fact]
        public void BalancesChangeOnlyUnderTheirLock()
        {
            var db = Company.Build();
            var system = Company.BuildSystem();
            var c = db.Customer();
            c.LastInvoiced = Company.Today;
            // A posting dated before LastInvoiced leaves that date as it is but still adds 10 + 2,
            // giving 112.
            UpdateCustomerBalances("CUST01", 10, 2, Company.Today.AddDays(-1), db);
            Assert.Equal(Company.Today, c.LastInvoiced);
            Assert.Equal(112M, c.CurrentBalance);
            // A row held by another user is left unchanged, both for the customer and for the
            // company control.
            c.HeldByAnotherUser = true;
            UpdateCustomerBalances("CUST01", 10, 2, Company.Today, db);
            Assert.Equal(112M, c.CurrentBalance);
            system.SystemCompanyControls.Local[0].HeldByAnotherUser = true;
            UpdateCompanyDebtors("Z", 5, system);
            Assert.Equal(1000M, system.SystemCompanyControls.Local[0].DebtorsBalance);
        }

        [Fact]
        public void SalesLookUpsFindTheirRows()
        {
            var db = Company.Build();
            db.SalesTermsProfiles.Add(new SalesTermsProfile { TermsProfileCode = "T30" });
            db.SalesCustomerProfiles.Add(new SalesCustomerProfile { Code = "RETAIL" });
            var transaction = db.SalesTransactions.Add(new SalesTransaction { RecordId = 77, UniqueId = "U77" });
            Assert.Equal("Acme Widgets Ltd", GetSalesAccount("CUST01", db).Name);
            Assert.Equal("SALES001CC02", GetSalesCode("SC01", db).NominalLedgerAccountCode);
            // A blank or space terms code gives the account's own terms row, and a code gives the
            // profile row with that code; customer profiles work the same way.
            Assert.Equal("CUST01", GetSalesTerms("CUST01", " ", db).SalesAccountCode);
            Assert.Equal("T30", GetSalesTerms("CUST01", "T30", db).TermsProfileCode);
            Assert.Equal("CUST01", GetCustomerProfile("CUST01", "", db).SalesAccountCode);
            Assert.Equal("RETAIL", GetCustomerProfile("CUST01", "RETAIL", db).Code);
            Assert.Same(transaction, GetSalesTransactionFromId(77, db));
            Assert.True(UniqueIdExists("U77", db));
            Assert.False(UniqueIdExists("U78", db));
            // StorePdfImage writes the path into the transaction's Memo, and returns false when no
            // transaction has that id.
            Assert.True(StorePdfImage(77, "/tmp/inv.pdf", db));
            Assert.Equal("/tmp/inv.pdf", transaction.Memo);
            Assert.False(StorePdfImage(78, "/tmp/inv.pdf", db));
        }
    }
}

