/*
 * Posts sales receipts or refunds into the cashbook through the company database context.
 * GetCashbookEntry supplies the cashbook entry to post under. CreateCashbookSalesTransaction
 * builds a line from a sales transaction under that entry and returns it.
 * CreateCashbookSalesNominalTransfer turns that line into nominal transfers against the bank and
 * the debtors control account. SetCashbookBatchNumber either advances the cashbook type's next
 * entry number or records which entry a batch uses, relying on GetOpenBatchEntry to find an open
 * entry. Records are only added to the context or changed on tracked objects, so nothing persists
 * until the caller saves changes.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Pegasus.Opera3SE.Data.OperaORM.Company.Context;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;

// ReSharper disable once CheckNamespace
namespace GalvaLor
{
    [CLSCompliant(false)]
    public static class CallarexCashbookFunctions
    {
        /// <summary>
        /// Adds a bank-side nominal transfer built from the cashbook line and sales transaction. If
        /// a debtors control account can be found, it also adds a second transfer for the opposite
        /// value, so the pair nets to zero.
        /// </summary>
        public static void CreateCashbookSalesNominalTransfer(CashbookTransactionsLine cashbookTransaction,
            SalesTransaction salesTransaction, SalesAccount customer, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException("companyContext");
            }

            if (cashbookTransaction == null)
            {
                throw new ArgumentNullException("cashbookTransaction");
            }

            if (salesTransaction == null)
            {
                throw new ArgumentNullException("salesTransaction");
            }

            if (customer == null)
            {
                throw new ArgumentNullException("customer");
            }

            var nomtrans = companyContext.GetNewCashbookNominalTransfer(true, true);
            nomtrans.NominalAccountCode = cashbookTransaction.NominalAccountCode;
            nomtrans.CostCentreCode = cashbookTransaction.CostCentreCode;
            nomtrans.Source = "S";
            nomtrans.Date = salesTransaction.Date;
            // The sign is flipped and the value kept in pounds, unlike the pence on the cashbook
            // line: a sales value of -12.50 gives 12.50 here, while CreateCashbookSalesTransaction
            // stores 1250.
            nomtrans.Value = -salesTransaction.Value;
            nomtrans.Reference = salesTransaction.Reference;
            // The two values are joined with no separator, so a customer name "Smith Ltd" and a
            // customer reference "PO123" become "Smith LtdPO123".
            nomtrans.Comment = cashbookTransaction.SourceName + salesTransaction.CustomerReference;
            // Advanced transactions ("Y") are marked "A"; any other value leaves the field empty.
            nomtrans.Transferred = salesTransaction.Advanced == "Y" ? "A" : String.Empty;
            nomtrans.SourceCompany = companyContext.CompanyId;
            nomtrans.UniqueId = salesTransaction.UniqueId;
            nomtrans.NominalLedgerPostingDate = salesTransaction.NominalLedgerPostingDate;

            companyContext.CashbookNominalTransfers.Add(nomtrans);

            // The profile found by account code takes precedence; the profile found by profile
            // code is used only when that one is null.
            var profile = customer.CustomerProfileByAccountCode ?? customer.CustomerProfileByProfileCode;
            var nominalAccountCode = profile.DebtorsCtrlAcc;
            // An empty or whitespace control account on the profile falls back to the company-wide
            // debtors control account in the nominal options, which SingleOrDefault expects to
            // hold at most one row.
            if (String.IsNullOrWhiteSpace(nominalAccountCode))
            {
                nominalAccountCode = companyContext.NominalOptions.SingleOrDefault().DebtorsControlAccountCode;
            }

            // With no control account at either level, only the first transfer is added and the
            // method ends.
            if (String.IsNullOrWhiteSpace(nominalAccountCode))
            {
                return;
            }

            // The copy keeps the date, reference, comment and source fields of the first transfer,
            // and SetNewRecordId then gives it its own record id in place of the copied one.
            CashbookNominalTransfer nomtrans2 = nomtrans.CopyRecord().AsCashbookNominalTransfer();
            nomtrans2.SetNewRecordId();

            // The combined code holds the account in its first eight characters and an optional
            // four-character cost centre after them. For example, "DEBT0001CC01" gives account
            // "DEBT0001" and cost centre "CC01", while an eight-character code gives an empty cost
            // centre.
            nomtrans2.NominalAccountCode = nominalAccountCode.Substring(0, 8);
            nomtrans2.CostCentreCode = nominalAccountCode.Length > 8 ? nominalAccountCode.Substring(8, 4) : String.Empty;
            // Negating the copied value mirrors the first transfer, so 12.50 becomes -12.50.
            nomtrans2.Value = -nomtrans2.Value;

            companyContext.CashbookNominalTransfers.Add(nomtrans2);
        }

        /// <summary>
        /// Builds a cashbook line for a sales transaction under the given entry, adds it to the
        /// context and returns it, so that the nominal transfers can be built from it.
        /// </summary>
        public static CashbookTransactionsLine CreateCashbookSalesTransaction(string nominalAccountCode,
            string costCentreCode, CashbookType cashbookType, CashbookEntry cashbookEntry,
            SalesTransaction salesTransaction, SalesAccount customer, string userName,
            CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException("companyContext");
            }

            if (cashbookType == null)
            {
                throw new ArgumentNullException("cashbookType");
            }

            if (cashbookEntry == null)
            {
                throw new ArgumentNullException("cashbookEntry");
            }

            if (salesTransaction == null)
            {
                throw new ArgumentNullException("salesTransaction");
            }

            if (customer == null)
            {
                throw new ArgumentNullException("customer");
            }

            CashbookTransactionsLine cashbookTransaction = companyContext.GetNewCashbookTransactionsLine(true, true);
            cashbookTransaction.NominalAccountCode = nominalAccountCode;
            cashbookTransaction.CostCentreCode = costCentreCode;
            cashbookTransaction.CashbookTypeCode = cashbookType.CashbookTypeCode;
            cashbookTransaction.EntryNumber = cashbookEntry.EntryNumber;
            cashbookTransaction.InputBy = userName;
            // Sales transactions of type "R" get entry type 4; every other type gets 3.
            cashbookTransaction.TypeOfEntry = salesTransaction.Type == "R" ? 4M : 3M;
            cashbookTransaction.PostingDate = salesTransaction.Date;
            cashbookTransaction.SystemDate = DateTime.Now;
            cashbookTransaction.ThisPeriod = true;
            cashbookTransaction.Value = -salesTransaction.Value * 100; // The value is held in pence, not pounds.
            cashbookTransaction.Discount = 0M;
            cashbookTransaction.ExchangeRate = 1M;
            cashbookTransaction.ForeignCurrencyDecimalPlaces = 2M;
            cashbookTransaction.SourceAccountCode = salesTransaction.SalesAccountCode;
            cashbookTransaction.SourceName = customer.Name;
            cashbookTransaction.PayingInSlipPrint = cashbookType.PayingInSlip;
            cashbookTransaction.UniqueId = salesTransaction.UniqueId;
            // Copies the entry's group posting counter, which GetCashbookEntry advances each time
            // it reuses a batched entry.
            cashbookTransaction.GroupPosting = cashbookEntry.GroupPosting;
            cashbookTransaction.CreditCardAuthCode = "0";
            cashbookTransaction.Reference = salesTransaction.Reference;
            cashbookTransaction.SourceCompany = companyContext.CompanyId;

            companyContext.CashbookTransactionsLines.Add(cashbookTransaction);
            return cashbookTransaction;
        }

        /// <summary>
        /// Returns the entry to post under. This is the existing entry whose bank account, cost
        /// centre, type and entry number match the type's NextEntryNumber when that entry can be
        /// reused; otherwise it is a new entry added to the context.
        /// </summary>
        public static CashbookEntry GetCashbookEntry(string nominalAccountCode, string costCentreCode,
            CashbookType cashbookType, string userName, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException("companyContext");
            }

            if (cashbookType == null)
            {
                throw new ArgumentNullException("cashbookType");
            }

            CashbookEntry cashbookEntry = companyContext.CashbookEntries.FirstOrDefault(e =>
                e.NominalAccountCode == nominalAccountCode &&
                e.CostCentreCode == costCentreCode &&
                e.CashbookTypeCode == cashbookType.CashbookTypeCode &&
                e.EntryNumber == cashbookType.NextEntryNumber
            );

            // A new entry is made when none matches, when the type is not batched, or when the
            // matched entry's GroupPosting is 99999. Only a batched type with a matching entry
            // below that value reuses it.
            if (cashbookEntry == null || !cashbookType.Batched || cashbookEntry.GroupPosting == 99999)
            {
                cashbookEntry = companyContext.GetNewCashbookEntry(true, true);
                cashbookEntry.NominalAccountCode = nominalAccountCode;
                cashbookEntry.CostCentreCode = costCentreCode;
                cashbookEntry.CashbookTypeCode = cashbookType.CashbookTypeCode;
                cashbookEntry.EntryNumber = cashbookType.NextEntryNumber;
                // Non-batched entries start completed; batched ones stay open, so
                // GetOpenBatchEntry can later find them.
                cashbookEntry.CompletedBatch = !cashbookType.Batched;
                cashbookEntry.DateCreated = DateTime.Now.Date;
                // The time is stored as 24-hour text, such as "14:05:09", next to a date with no
                // time part.
                cashbookEntry.TimeCreated = DateTime.Now.ToString("HH:mm:ss");
                cashbookEntry.UserCreated = userName;

                companyContext.CashbookEntries.Add(cashbookEntry);
                return cashbookEntry;
            }

            // Reached only for a reused batched entry; the amendment stamp records who last added
            // to it.
            cashbookEntry.DateLastAmendment = DateTime.Now.Date;
            cashbookEntry.TimeLastAmendment = DateTime.Now.ToString("HH:mm:ss");
            cashbookEntry.UserLastAmended = userName;
            if (cashbookType.Batched)
            {
                // For example, 3 becomes 4, and the next line created under this entry copies the
                // new value.
                cashbookEntry.GroupPosting++;
            }

            return cashbookEntry;
        }

        /// <summary>
        /// Splits bankNominal into an eight-character account code and the four characters after it
        /// as the cost centre, then returns the first matching bank, or null if none matches.
        /// </summary>
        public static NominalBank GetNominalBank(string bankNominal, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException("companyContext");
            }

            // The Substring calls sit inside the query expression, so Entity Framework translates
            // them into the database query.
            var nominalBank = companyContext.NominalBanks.FirstOrDefault(b =>
                b.BankAccountCode == bankNominal.Substring(0, 8) &&
                b.CostCentreCode == bankNominal.Substring(8, 4));

            return nominalBank;
        }

        /// <summary>
        /// Decides which entry number the cashbook type will use next and, for batched types,
        /// records it on the batch-number row.
        /// </summary>
        public static void SetCashbookBatchNumber(string nominalAccountCode, string costCentreCode,
            CashbookType cashbookType, DateTime? date, CompanyDatabase companyContext)
        {
            if (cashbookType == null)
            {
                throw new ArgumentNullException("cashbookType");
            }

            // Non-batched types just advance NextEntryNumber. This path returns before the context
            // check, so it works with a null context.
            if (!cashbookType.Batched)
            {
                cashbookType.NextEntryNumber = CallarexCommonFunctions.CallarexSyIncr(cashbookType.NextEntryNumber);

                return;
            }

            if (companyContext == null)
            {
                throw new ArgumentNullException("companyContext");
            }

            // The batch-number row is looked up by bank account, cost centre and cashbook type.
            CashbookBatchNo cashbookBatchNo = companyContext.CashbookBatchNos.FirstOrDefault(b =>
                b.BankAccountCode == nominalAccountCode &&
                b.BankCostCentreCode == costCentreCode &&
                b.CashbookTypeCode == cashbookType.CashbookTypeCode
            );

            // With no row yet, one is created holding the current NextEntryNumber, and the method
            // returns without advancing the number.
            if (cashbookBatchNo == null)
            {
                cashbookBatchNo = companyContext.GetNewCashbookBatchNo(true, true);
                cashbookBatchNo.BankAccountCode = nominalAccountCode;
                cashbookBatchNo.BankCostCentreCode = costCentreCode;
                cashbookBatchNo.CashbookTypeCode = cashbookType.CashbookTypeCode;
                cashbookBatchNo.CashbookBatchNumber = cashbookType.NextEntryNumber;
                cashbookBatchNo.CompletedFlag = false;
                companyContext.CashbookBatchNos.Add(cashbookBatchNo);
                return;
            }

            // An existing row is pointed at an open entry for this date if one exists; otherwise
            // NextEntryNumber is advanced, and that new number is both used and stored back on the
            // type.
            string entryNumber = GetOpenBatchEntry(nominalAccountCode, costCentreCode, cashbookType.CashbookTypeCode,
                date, companyContext);
            if (String.IsNullOrWhiteSpace(entryNumber))
            {
                entryNumber = CallarexCommonFunctions.CallarexSyIncr(cashbookType.NextEntryNumber);
                cashbookType.NextEntryNumber = entryNumber;
            }

            cashbookBatchNo.CashbookBatchNumber = entryNumber;
            cashbookBatchNo.CompletedFlag = false;
        }


        /// <summary>
        /// Finds the lowest-numbered entry for the bank account, cost centre and type that is not
        /// completed and whose last posting date equals date. It returns that entry's number, or an
        /// empty string, which SetCashbookBatchNumber treats as none found.
        /// </summary>
        private static string GetOpenBatchEntry(string nominalAccountCode, string costCentreCode,
            string cashbookTypeCode, DateTime? date, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException("companyContext");
            }

            // Projecting to only the needed columns avoids loading whole entries; ordering by
            // EntryNumber compares the numbers as strings.
            var entry = companyContext.CashbookEntries.Select(e => new
            {
                e.EntryNumber,
                e.CashbookTypeCode,
                e.NominalAccountCode,
                e.CostCentreCode,
                e.LastPostingDate,
                e.CompletedBatch
            }).OrderBy(e => e.EntryNumber).FirstOrDefault(e =>
                e.CashbookTypeCode == cashbookTypeCode &&
                e.NominalAccountCode == nominalAccountCode &&
                e.CostCentreCode == costCentreCode &&
                e.LastPostingDate == date &&
                !e.CompletedBatch);

            if (entry != null)
            {
                return entry.EntryNumber;
            }

            return String.Empty;
        }
    }
}
