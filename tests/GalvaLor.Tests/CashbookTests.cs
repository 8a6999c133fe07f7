/*
 * Exercises the cashbook posting helpers directly against a company from Company.Build, with no
 * host command in between. The receipt test calls them in the order a posting needs: find the
 * bank, get or open an entry, set the batch number, write the transaction line, then its two
 * nominal legs. The other tests change one input at a time (batching, posting date or control
 * account) and check which row is reused or created.
 */
using System.Linq;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
using Xunit;
using static GalvaLor.CallarexCashbookFunctions;

namespace GalvaLor.Tests
{
    public class CashbookTests
    {
        /// <summary>
        /// A fresh receipt on each call keeps one test's edits out of the next. Its value is
        /// negative, and the tests expect 1250 on the line and 12.50 and -12.50 on the legs.
        /// </summary>
        private static SalesTransaction Receipt() => new SalesTransaction { Type = "R", Value = -12.50M, Date = Company.Today, SalesAccountCode = "CUST01", Reference = "REC1", UniqueId = "U1", CustomerReference = "PO1", Advanced = "N" };

        [Fact]
        public void PostsASalesReceiptToTheCashbook()
        {
            var db = Company.Build();
            db.NominalBanks.Add(new NominalBank { BankAccountCode = "BANK0001", CostCentreCode = "CC01" });
            // The bank code is the eight-character account followed by the cost centre, so
            // BANK0001CC01 finds the row added just above.
            var bank = GetNominalBank("BANK0001CC01", db);
            var type = new CashbookType { CashbookTypeCode = "R1", NextEntryNumber = "E0000009", PayingInSlip = true };
            var entry = GetCashbookEntry(bank.BankAccountCode, bank.CostCentreCode, type, "TESTER", db);
            SetCashbookBatchNumber(bank.BankAccountCode, bank.CostCentreCode, type, Company.Today, db);
            var line = CreateCashbookSalesTransaction(bank.BankAccountCode, bank.CostCentreCode, type, entry, Receipt(), db.Customer(), "TESTER", db);
            CreateCashbookSalesNominalTransfer(line, Receipt(), db.Customer(), db);

            // The unbatched entry takes the type's next number as it stands and is marked
            // completed, and the type's counter moves on from E0000009 to E0000010.
            Assert.Equal("E0000009", entry.EntryNumber);
            Assert.True(entry.CompletedBatch);
            Assert.Equal("E0000010", type.NextEntryNumber);
            Assert.Equal(1250M, line.Value);
            Assert.Equal(4M, line.TypeOfEntry);
            Assert.Equal("Acme Widgets Ltd", line.SourceName);
            var legs = db.CashbookNominalTransfers.Local;
            // The customer profile's control account is blank, so the debtors leg takes DEBTORS1
            // and CC01 from the options code DEBTORS1CC01, split after its eighth character.
            Assert.Equal(new[] { "BANK0001", "DEBTORS1" }, legs.Select(t => t.NominalAccountCode));
            Assert.Equal(new[] { "CC01", "CC01" }, legs.Select(t => t.CostCentreCode));
            Assert.Equal(new[] { 12.50M, -12.50M }, legs.Select(t => t.Value));
            Assert.NotEqual(legs[0].RecordId, legs[1].RecordId);
            // A second lookup of the same code returns the same tracked row, and an unknown code
            // gives null.
            Assert.Same(bank, GetNominalBank("BANK0001CC01", db));
            Assert.Null(GetNominalBank("BANK0002CC01", db));
        }

        [Fact]
        public void CashbookEntryIsNewOrAnOpenBatchReused()
        {
            var db = Company.Build();
            var batched = new CashbookType { CashbookTypeCode = "R1", NextEntryNumber = "E0000009", Batched = true };
            var open = new CashbookEntry { NominalAccountCode = "BANK0001", CostCentreCode = "CC01", CashbookTypeCode = "R1", EntryNumber = "E0000009", GroupPosting = 3 };
            db.CashbookEntries.Add(open);

            // A batched type reuses the open entry for the same bank, cost centre and type,
            // raising its group posting count from 3 to 4 and stamping the user.
            Assert.Same(open, GetCashbookEntry("BANK0001", "CC01", batched, "TESTER", db));
            Assert.Equal(4M, open.GroupPosting);
            Assert.Equal("TESTER", open.UserLastAmended);

            // At 99999 the entry counts as full, so a new, uncompleted entry is created instead.
            open.GroupPosting = 99999;
            var full = GetCashbookEntry("BANK0001", "CC01", batched, "TESTER", db);
            Assert.NotSame(open, full);
            Assert.False(full.CompletedBatch);

            // An unbatched type does not reuse the open entry even at count 3, so this third call
            // leaves three entries.
            var unbatched = new CashbookType { CashbookTypeCode = "R1", NextEntryNumber = "E0000009" };
            open.GroupPosting = 3;
            Assert.NotSame(open, GetCashbookEntry("BANK0001", "CC01", unbatched, "TESTER", db));
            Assert.Equal(3, db.CashbookEntries.Local.Count);
        }

        [Fact]
        public void BatchNumberIsFirstReusedOrNew()
        {
            var db = Company.Build();
            var type = new CashbookType { CashbookTypeCode = "R1", NextEntryNumber = "E0000009", Batched = true };

            // With no entries yet, the batch row takes the next entry number without advancing the
            // type's counter.
            SetCashbookBatchNumber("BANK0001", "CC01", type, Company.Today, db);
            var batch = db.CashbookBatchNos.Local.Single();
            Assert.Equal("E0000009", batch.CashbookBatchNumber);
            Assert.Equal("E0000009", type.NextEntryNumber);

            // An open entry posted on the same date supplies the batch number, and the completed
            // E0000004 is passed over.
            db.CashbookEntries.Add(new CashbookEntry { NominalAccountCode = "BANK0001", CostCentreCode = "CC01", CashbookTypeCode = "R1", EntryNumber = "E0000005", LastPostingDate = Company.Today });
            db.CashbookEntries.Add(new CashbookEntry { NominalAccountCode = "BANK0001", CostCentreCode = "CC01", CashbookTypeCode = "R1", EntryNumber = "E0000004", LastPostingDate = Company.Today, CompletedBatch = true });
            SetCashbookBatchNumber("BANK0001", "CC01", type, Company.Today, db);
            Assert.Equal("E0000005", batch.CashbookBatchNumber);
            Assert.Equal("E0000009", type.NextEntryNumber);

            // A day later no open entry matches, so a new number is taken and the counter advances
            // to E0000010.
            SetCashbookBatchNumber("BANK0001", "CC01", type, Company.Today.AddDays(1), db);
            Assert.Equal("E0000010", batch.CashbookBatchNumber);
            Assert.Equal("E0000010", type.NextEntryNumber);
        }

        [Fact]
        public void NominalTransferLegsFollowTheControlAccount()
        {
            var db = Company.Build();
            var line = new CashbookTransactionsLine { NominalAccountCode = "BANK0001", CostCentreCode = "CC01", SourceName = "Acme " };
            var advanced = Receipt();
            // An advanced invoice of type I: its legs are marked A, and the transaction line built
            // from it at the end gets entry type 3 rather than the receipt's 4.
            advanced.Advanced = "Y";
            advanced.Type = "I";
            // A control account on the customer profile is used ahead of the options one, and the
            // leg's cost centre is blank because the code carries none.
            db.Customer().CustomerProfileByAccountCode.DebtorsCtrlAcc = "DEBTORS2";
            CreateCashbookSalesNominalTransfer(line, advanced, db.Customer(), db);
            var legs = db.CashbookNominalTransfers.Local;
            Assert.Equal("DEBTORS2", legs[1].NominalAccountCode);
            Assert.Equal("", legs[1].CostCentreCode);
            Assert.All(legs, t => Assert.Equal("A", t.Transferred));
            // The comment joins the line's source name with the customer reference.
            Assert.Equal("Acme PO1", legs[0].Comment);

            // With no control account on the customer or in the options, only one more leg is
            // written, so the count goes from two to three.
            db.Customer().CustomerProfileByAccountCode.DebtorsCtrlAcc = "";
            db.NominalOptions.Local[0].DebtorsControlAccountCode = "";
            CreateCashbookSalesNominalTransfer(line, Receipt(), db.Customer(), db);
            Assert.Equal(3, legs.Count);

            var type = new CashbookType { CashbookTypeCode = "R1" };
            var entry = new CashbookEntry { EntryNumber = "E1" };
            Assert.Equal(3M, CreateCashbookSalesTransaction("BANK0001", "CC01", type, entry, advanced, db.Customer(), "TESTER", db).TypeOfEntry);
        }
    }
}
