/*
 * Carries a transaction's decimal totals: goods value, overall discount, VAT and two settlement
 * discounts, with no logic of its own.
 */
namespace GalvaLor.Models
{
    internal class SopTransactionTotalsDTO
    {
        public decimal GoodsValue { get; set; }
        public decimal OverallDiscountAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal Settlement1Discount { get; set; }
        public decimal Settlement2Discount { get; set; }
    }
}
