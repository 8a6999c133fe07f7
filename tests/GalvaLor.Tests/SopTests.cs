/*
 * Exercises the sales order helpers against a company that Company.Build creates fresh for each
 * test: pricing, line discounts, line values, document totals, numbering and locking. Each test
 * puts rows into the context's local sets, calls one helper, then checks its return value and the
 * fields it writes back onto lines, headers, options or the customer. The expected values treat
 * quantities as hundredths of a unit under the default profile factor, so a line quantity of 600
 * is six units. A lock is simulated with HeldByAnotherUser, and a locked record is expected to
 * make the helper throw InvalidOperationException.
 */
using System;
using System.Linq;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
using Xunit;
using static GalvaLor.CallarexSopFunctions;

namespace GalvaLor.Tests
{
    public class SopTests
    {
        /// <summary>
        /// Builds a widget line for warehouse MAIN dated today with an empty currency code, unlike
        /// the EUR lines built below.
        /// </summary>
        private static SOPTransaction Line(Pegasus.Opera3SE.Data.OperaORM.Company.Context.CompanyDatabase db, decimal quantity) =>
            new SOPTransaction { StockReference = "WIDGET", StockItem = db.Widget(), LineWarehouseReference = "MAIN", LineQuantity = quantity, Date = Company.Today, CurrencyCode = "" };

        /// <summary>
        /// Price list row for group PL1 with the currency passed in. SellingPrice 900 is the base,
        /// break 1 (5 units) sells at 850 and break 2 (10 units) at 700. Description and
        /// SettlementDiscount are set so the tests can see them copied onto the line.
        /// </summary>
        private static StockPriceDetail PriceList(string currency) =>
            new StockPriceDetail { PriceGroupCode = "PL1", CurrencyCode = currency, StockReference = "WIDGET", Description = "Price list widget", ForeignUnitDecimal = 2, SettlementDiscount = true, SellingPrice = 900, QuantityBreak1 = 5, QuantityBreak1SellingPrice = 850, QuantityBreak2 = 10, QuantityBreak2SalePrice = 700 };

        [Fact]
        public void PricesALineFromThePriceList()
        {
            var db = Company.Build();
            db.Customer().CustomerTermsByAccountCode.PriceList = "PL1";
            db.StockPriceDetails.Add(PriceList(""));
            var line = Line(db, 600);
            // A discount set beforehand is expected to be cleared once the price comes from the
            // price list.
            line.Discount = 5;
            // 600 clears break 1 (5 units) but not break 2 (10 units), so the price is 850 rather
            // than 900 or 700.
            Assert.Equal(850M, GetSellingPrice(line, db.Customer(), db));
            Assert.Equal("Price list widget", line.Description);
            Assert.True(line.SettlementDiscount);
            Assert.Equal(0M, line.Discount);
        }

        [Fact]
        public void SellingPriceFollowsItsOrder()
        {
            var db = Company.Build();
            db.Customer().CustomerTermsByAccountCode.PriceList = "PL1";
            // The currency here is three spaces rather than empty. The assertions below show that
            // this row prices EUR lines.
            var detail = db.StockPriceDetails.Add(PriceList("   "));
            SOPTransaction Euro(decimal quantity)
            {
                var line = Line(db, quantity);
                line.CurrencyCode = "EUR";
                return line;
            }
            Assert.Equal(900M, GetSellingPrice(Euro(300), db.Customer(), db));
            // The home-currency line does not match this row and gets the item's own price of
            // 1000.
            Assert.Equal(1000M, GetSellingPrice(Line(db, 300), db.Customer(), db));
            // A sale price whose window covers today replaces the base price at quantity 300.
            detail.SalePrice = 800;
            detail.StartSaleDate = Company.Today;
            detail.EndSaleDate = Company.Today;
            Assert.Equal(800M, GetSellingPrice(Euro(300), db.Customer(), db));
            // At 1000 (10 units) the break 2 price of 700 still beats the sale price of 800.
            Assert.Equal(700M, GetSellingPrice(Euro(1000), db.Customer(), db));
            // Once NextSpDate is reached, the next selling price replaces both the base price and
            // the sale price: 600 at quantity 300.
            detail.NextSellingPrice = 600;
            detail.NextSpDate = Company.Today;
            // Breaks 3 to 9 are all 15, so 2000 (20 units) passes them and reaches break 10, whose
            // next-price column gives 550.
            detail.QuantityBreak3 = detail.QuantityBreak4 = detail.QuantityBreak5 = detail.QuantityBreak6 = detail.QuantityBreak7 = detail.QuantityBreak8 = detail.QuantityBreak9 = 15;
            detail.QuantityBreak10 = 20;
            detail.QuantityBreak10NextPric = 550;
            Assert.Equal(600M, GetSellingPrice(Euro(300), db.Customer(), db));
            Assert.Equal(550M, GetSellingPrice(Euro(2000), db.Customer(), db));

            // Changing the group stops the row matching PL1, so pricing falls back to the
            // warehouse row and then to the item.
            detail.PriceGroupCode = "OLD";
            // A non-zero warehouse selling price is used before any of the item's own prices.
            var warehouse = db.StockPerWarehouses.Add(new StockPerWarehouse { StockReference = "WIDGET", WarehouseReference = "MAIN", StockSellingPrice = 950 });
            Assert.Equal(950M, GetSellingPrice(Line(db, 300), db.Customer(), db));
            // A warehouse price of zero counts as unset and passes pricing on to the item.
            warehouse.StockSellingPrice = 0;
            var item = db.Widget();
            // The sale runs from yesterday to today inclusive, and the sale price of 750 is chosen
            // even though the next price also starts today.
            item.SalePrice = 750;
            item.SaleStartDate = Company.Today.AddDays(-1);
            item.SaleEndDate = Company.Today;
            item.NextPrice = 1100;
            item.NextPriceStart = Company.Today;
            Assert.Equal(750M, GetSellingPrice(Line(db, 300), db.Customer(), db));
            // With the sale ended yesterday, the next price of 1100 takes effect from its start
            // date, today.
            item.SaleEndDate = Company.Today.AddDays(-1);
            Assert.Equal(1100M, GetSellingPrice(Line(db, 300), db.Customer(), db));
            // A next price that starts tomorrow is not yet in force, which leaves the item's base
            // price of 1000.
            item.NextPriceStart = Company.Today.AddDays(1);
            Assert.Equal(1000M, GetSellingPrice(Line(db, 300), db.Customer(), db));
        }

        [Fact]
        public void LineDiscountComesFromTheMatrix()
        {
            var db = Company.Build();
            db.Widget().LineDiscount = true;
            db.Widget().DiscountMatrixCode = "X1";
            // A matrix key joins a code padded to eight characters with the item's matrix code
            // padded to four. This row gives 10% from 5 units and 15% from 10 units.
            var matrix = db.StockDiscountMatrixes.Add(new StockDiscountMatrix { DiscountCode = "GRP1    X1  ", QuantityBreak1 = 5, QuantityBreak1Discount = 10, QuantityBreak2 = 10, QuantityBreak2Discount = 15 });
            var line = Line(db, 600);
            // 600 reaches break 1 only, so the discount is 10%.
            CalculateLineDiscount(line, db.Customer(), db);
            Assert.Equal(10M, line.Discount);

            // A row keyed on the account CUST01 is preferred over the GRP1 row. It carries a base
            // 14.5% plus chained percentages of 10% and 5%.
            db.StockDiscountMatrixes.Add(new StockDiscountMatrix { DiscountCode = "CUST01  X1  ", Discount = 14.5M, QuantityBreak1DiscountPercentage = 10, QuantityBreak2DiscountPercentage = 5 });
            // Quantity 100 is below every break of the GRP1 row, yet the account row's base
            // discount still applies.
            line = Line(db, 100);
            line.Memo = "Note";
            CalculateLineDiscount(line, db.Customer(), db);
            Assert.Equal(14.5M, line.Discount);
            // The chain is appended to the existing memo on a new line, with the first rate shown
            // to two decimals and the others as entered.
            Assert.Equal("Note" + Environment.NewLine + "Chained Discount - Less 14.50%, 10%, 5%", line.Memo);

            // Running the calculation again on the same line leaves the discount unchanged.
            CalculateLineDiscount(line, db.Customer(), db);
            Assert.Equal(14.5M, line.Discount);
            // Removing the account row leaves only the GRP1 row. 400 is below its first break of 5
            // units, so there is no discount.
            db.StockDiscountMatrixes.Local.RemoveAt(1);
            line = Line(db, 400);
            CalculateLineDiscount(line, db.Customer(), db);
            Assert.Equal(0M, line.Discount);
            // With no key matching, even 1000 gets no discount.
            matrix.DiscountCode = "OTHER";
            line = Line(db, 1000);
            CalculateLineDiscount(line, db.Customer(), db);
            Assert.Equal(0M, line.Discount);
        }

        [Fact]
        public void LineQuantityAndValuesAreWorkedOut()
        {
            var db = Company.Build();
            // With the profile's default factor, 2.5 units become 250 hundredths.
            Assert.Equal(250M, CalculateLineQuantity(2.5M, db.Widget()));
            var header = new SOPHeader { OverallDiscount = 5, Sett1Discount = 2.5M };
            var line = Line(db, 300);
            line.ItemPrice = 12345;
            line.ForeignUnitDecimal = 3;
            line.Discount = 10;
            line.OverallDiscount = line.SettlementDiscount = true;
            line.VatRate = 20;
            // Worked through: 300 at 12.345 (three decimals) is 3703.5. The 10% line discount of
            // 370 leaves goods of 3334, and the header's 5% overall discount takes 167, leaving
            // the returned 3167. Settlement at 2.5% is 79, VAT at 20% of 3088 is 618, and the line
            // value is 3167 + 618 = 3785.
            Assert.Equal(3167M, CalculateLineValues(line, header));
            Assert.Equal(new[] { 3334M, 370M, 167M, 79M, 0M, 618M, 3785M }, new[] { line.GoodsValue, line.DiscountAmount, line.OverallDiscountAmount, line.Settlement1Discount, line.Settlement2Discount, line.VatAmount, line.LineValue });

            // With a factor of 12, 2.5 becomes 30: the quantity is scaled by the factor instead of
            // by 100.
            db.Widget().StockProfile.Factor = 12;
            Assert.Equal(30M, CalculateLineQuantity(2.5M, db.Widget()));
            line = Line(db, 12);
            line.ItemPrice = 1005;
            line.ForeignUnitDecimal = 2;
            line.Discount = 10;
            line.CurrencyCode = "EUR";
            line.ForeignDecimalPlaces = 2;
            // Quantity 12 at factor 12 is one unit at 10.05, a gross of 1005, and the 10% discount
            // of 100 leaves 905. The overall and settlement flags are left false, so those amounts
            // stay 0 despite the header's rates. With no VAT rate, the line value equals the net.
            Assert.Equal(905M, CalculateLineValues(line, header));
            Assert.Equal(new[] { 100M, 0M, 0M, 905M }, new[] { line.DiscountAmount, line.OverallDiscountAmount, line.Settlement1Discount, line.LineValue });
        }

        [Fact]
        public void DocumentTotalsAddTheActiveLines()
        {
            var db = Company.Build();
            db.SOPTransactions.Add(new SOPTransaction { DocumentNumber = "DOC1", Status = "A", GoodsValue = 12500, OverallDiscountAmount = 500, VatAmount = 2400, Settlement1Discount = 100 });
            db.SOPTransactions.Add(new SOPTransaction { DocumentNumber = "DOC1", Status = "A", GoodsValue = 2000, VatAmount = 400, Settlement2Discount = 50 });
            // Only status A lines of DOC1 count, so this status D line and the DOC2 line are
            // ignored.
            db.SOPTransactions.Add(new SOPTransaction { DocumentNumber = "DOC1", Status = "D", GoodsValue = 9999 });
            db.SOPTransactions.Add(new SOPTransaction { DocumentNumber = "DOC2", Status = "A", GoodsValue = 7777 });
            var header = new SOPHeader { DocumentNumber = "DOC1" };
            CalculateDocumentTotals(header, db);
            // Totals come out divided by 100. Excluding VAT is (12500 + 2000 - 500) / 100 = 140,
            // the overall discount 500 gives 5, VAT 2800 gives 28, and the settlements 100 and 50
            // give 1 and 0.5.
            Assert.Equal(new[] { 140M, 5M, 28M, 1M, 0.5M }, new[] { header.ExcludingVat, header.OverallDiscountValue, header.Vat, header.Settlement1DiscountAmount, header.Settlement2DiscountAmount });
            header.DocumentNumber = "DOC3";
            // A document with no lines resets every total to zero.
            CalculateDocumentTotals(header, db);
            Assert.Equal(new[] { 0M, 0M, 0M, 0M, 0M }, new[] { header.ExcludingVat, header.OverallDiscountValue, header.Vat, header.Settlement1DiscountAmount, header.Settlement2DiscountAmount });
        }

        [Fact]
        public void NumbersSkipThoseInUse()
        {
            var db = Company.Build();
            db.SOPHeaders.Add(new SOPHeader { DocumentNumber = "DOC00009", Invoice = "INV00010" });
            db.SOPHeaders.Add(new SOPHeader { DocumentNumber = "DOC00011", Invoice = "INV00011" });
            // The returned number skips those already used on a header, and the stored counter is
            // left past DOC00011, which is also in use.
            Assert.Equal("DOC00010", NextDocumentNumber(db));
            Assert.Equal("DOC00012", db.SOPOptions.Local[0].DocumentNumber);
            // INV00009 is free and is returned. INV00010 and INV00011 are in use, so the counter
            // stops at INV00012.
            Assert.Equal("INV00009", NextInvoiceNumber(db));
            Assert.Equal("INV00012", db.SOPOptions.Local[0].InvoiceNumber);
            Assert.True(DocumentExists("DOC00011", db));
            // InvoiceExists looks only at headers, so the number just handed out does not yet
            // count as existing.
            Assert.False(InvoiceExists("INV00009", db));

            // A locked options row makes both generators throw instead of handing out a number.
            db.SOPOptions.Local[0].HeldByAnotherUser = true;
            Assert.Equal("Unable to lock SOP Options record.", Assert.Throws<InvalidOperationException>(() => NextDocumentNumber(db)).Message);
            Assert.Equal("Unable to lock SOP Options record.", Assert.Throws<InvalidOperationException>(() => NextInvoiceNumber(db)).Message);
            // With no options row at all, both generators throw a different message.
            db.SOPOptions.Local.Clear();
            Assert.Equal("SOP Options not initialised.", Assert.Throws<InvalidOperationException>(() => NextDocumentNumber(db)).Message);
            Assert.Equal("SOP Options not initialised.", Assert.Throws<InvalidOperationException>(() => NextInvoiceNumber(db)).Message);
        }

        [Fact]
        public void LinesAreNumberedInTheirOrder()
        {
            var db = Company.Build();
            // A document with no lines starts at record 1.
            Assert.Equal(1M, NextRecordNumber("DOC1", db));
            var lines = new[] { 5M, 2M, 9M, 7M }.Select(n => db.SOPTransactions.Add(new SOPTransaction { DocumentNumber = "DOC1", RecordNumber = n })).ToArray();
            // The next record number is the highest existing number plus one, not the count of
            // lines.
            Assert.Equal(10M, NextRecordNumber("DOC1", db));
            lines[3].HeldByAnotherUser = true;
            // The held line is skipped and keeps 7. The others are numbered 1, 2 and 3 in order of
            // their old numbers, so 2 becomes 1, 5 becomes 2 and 9 becomes 3.
            RenumberDocument("DOC1", db);
            Assert.Equal(new[] { 2M, 1M, 3M, 7M }, lines.Select(l => l.RecordNumber));
        }

        [Fact]
        public void OrderBalanceNeedsTheAccountLock()
        {
            var db = Company.Build();
            // The amount is added to the customer's order balance; the expected 250 shows the
            // balance starts at zero.
            UpdateOrderBalance("CUST01", 250, db);
            Assert.Equal(250M, db.Customer().OrderBalance);
            db.Customer().HeldByAnotherUser = true;
            // When the account is locked, the call throws with the account code in the message and
            // the balance stays at 250.
            Assert.Equal("Unable to lock Sales Account record CUST01.", Assert.Throws<InvalidOperationException>(() => UpdateOrderBalance("CUST01", 250, db)).Message);
            Assert.Equal(250M, db.Customer().OrderBalance);
        }
    }
}
