// Stand-in for the host's SDK: the system tables that the plug-in uses, with only the fields it reads or writes.
using System;

namespace Pegasus.Opera3SE.Data.OperaORM.System.Models
{
    public class SystemCompanyControl : Record
    {
        public string CompanyId { get; set; }
        public decimal DebtorsBalance { get; set; }
        public decimal StockValuation { get; set; }
    }

    public class SystemVatRate : Record
    {
        public bool Box1Indicator { get; set; }
        public bool Box6Indicator { get; set; }
        public bool Box8Indicator { get; set; }
        public bool DomesticReverseCharge { get; set; }
        public bool GoodsValueSuppEsl { get; set; }
        public bool GoodsValueSuppSd { get; set; }
        public string Ledger { get; set; }
        public string NominalAccountCode { get; set; }
        public bool PostProcessItmSd { get; set; }
        public bool PreProcessItemSd { get; set; }
        public bool ProcessItemEsl { get; set; }
        public bool Registered { get; set; }
        public string ReverseChargeServVatCode { get; set; }
        public bool TriangItemEsl { get; set; }
        public string VatCode { get; set; }
        public string VatCountryTypeCode { get; set; }
        public string VatTypeCode { get; set; }
    }
}
