/*
 * Looks up a single nominal account row by both its account code and its cost centre, and throws
 * ArgumentNullException when no company database is given.
 */
using System;
using System.Linq;
using Pegasus.Opera3SE.Data.OperaORM.Company.Context;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;

namespace GalvaLor
{
    [CLSCompliant(false)]
    public static class CallarexNominalLedgerFunctions
    {
        /// <summary>The nominal account of that code and cost centre, or null.</summary>
        public static NominalAccount GetNominalAccount(string nominalAccountCode, string costCentreCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            // Both codes must match. If two rows share the pair, SingleOrDefault throws instead of
            // picking one.
            return companyContext.NominalAccounts.SingleOrDefault(a => a.NominalAccountCode == nominalAccountCode && a.CostCentreCode == costCentreCode);
        }
    }
}
