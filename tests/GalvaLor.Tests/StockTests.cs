/*
 * Exercises the stock helpers: allocation against sales orders, adjustments and issues with their
 * nominal postings and company valuation, FIFO and average costing, validation messages, display
 * formatting, and look-ups with their fallbacks. Each test starts from Company.Build, and the
 * posting tests add a system context from Company.BuildSystem that holds the stock valuation.
 * Quantities are hundredths of a unit, and values on stock transactions and nominal legs come out
 * divided by 100, so an issue of 300 at a cost of 500 posts 15. Calling GetStockPerWarehouse with
 * its create flag supplies the per-warehouse row whose counters the assertions read.
 */
using System;
using System.Linq;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
using Xunit;
using static GalvaLor.CallarexStockFunctions;

namespace GalvaLor.Tests
{
    public class StockTests
    {
        /// <summary>
        /// Shared order header: SalesOrder becomes the allocation's reference and DocumentNumber
        /// its second stock reference.
        /// </summary>
        private static readonly SOPHeader Order = new SOPHeader { DocumentNumber = "DOC1", SalesOrder = "SO1", SalesAccountCode = "CUST01", Date = Company.Today };

        /// <summary>
        /// A receipt row with the given quantity and unit cost, which FIFO costing uses as a cost
        /// layer.
        /// </summary>
        private static StockTransaction Layer(decimal quantity, decimal cost) =>
            new StockTransaction { StockReference = "WIDGET", WarehouseReference = "MAIN", TransType = "R", Quantity = quantity, CostPrice = cost };

        [Fact]
        public void AllocatesAndDeallocatesForASalesOrder()
        {
            var db = Company.Build();
            var options = db.SOPOptions.Local[0];
            // Passing true creates the per-warehouse row when it is missing.
            var warehouse = GetStockPerWarehouse("WIDGET", "MAIN", db, true);
            warehouse.FreeStock = 600;
            // Only the 600 that is free can be allocated out of the 1000 ordered, yet the whole
            // 1000 goes to SalesOrderQuantity.
            Assert.Equal(600M, AllocateStock(db.Widget(), "MAIN", 1000, 0, Order, Company.Today, options, db));
            var allocation = db.StockTransactions.Local.Single();
            Assert.Equal(new[] { "A", "SO1", "DOC1" }, new[] { allocation.TransType, allocation.Reference, allocation.SecondStockReference });
            // SellingValue is 6 units at the selling price of 1000, divided by 100, giving 60.
            Assert.Equal(new[] { 600M, 60M }, new[] { allocation.Quantity, allocation.SellingValue });
            Assert.Equal(new[] { 0M, 600M, 1000M }, new[] { warehouse.FreeStock, warehouse.QuantityAllocated, warehouse.SalesOrderQuantity });
            // The item-level free quantity falls by the 600 allocated.
            Assert.Equal(-600M, db.Widget().FreeStockQuantity);

            // The deallocation is passed as a negative amount. The 400 goes back to free stock and
            // is recorded as moved on the original allocation row.
            Assert.Equal(-400M, DeallocateStock(db.Widget(), "MAIN", -400, 1000, Order, Company.Today, db));
            var deallocation = db.StockTransactions.Local[1];
            Assert.Equal(new[] { "D", "SO1" }, new[] { deallocation.TransType, deallocation.Reference });
            Assert.Equal(new[] { -400M, 400M }, new[] { deallocation.Quantity, allocation.QuantityMoved });
            Assert.Equal(new[] { 400M, 200M, 600M }, new[] { warehouse.FreeStock, warehouse.QuantityAllocated, warehouse.SalesOrderQuantity });
            // A document with no allocation returns 0 and writes no transaction, even with a null
            // date.
            Assert.Equal(0M, DeallocateStock(db.Widget(), "MAIN", -400, 1000, new SOPHeader { DocumentNumber = "DOC2" }, null, db));
            Assert.Equal(2, db.StockTransactions.Local.Count);
        }

        [Fact]
        public void AllocationIsForcedFromFreeStockOrNone()
        {
            var db = Company.Build();
            var options = db.SOPOptions.Local[0];
            var warehouse = GetStockPerWarehouse("WIDGET", "MAIN", db, true);
            warehouse.FreeStock = -200;
            // Negative free stock allocates nothing.
            Assert.Equal(0M, AllocateStock(db.Widget(), "MAIN", 100, 0, Order, Company.Today, options, db));
            warehouse.FreeStock = 600;
            // A non-zero fifth argument with ForceOrders not set allocates nothing, although 600
            // is free.
            Assert.Equal(0M, AllocateStock(db.Widget(), "MAIN", 100, 1, Order, Company.Today, options, db));
            // A date after today is refused unless the Forward option is Y.
            Assert.Equal(0M, AllocateStock(db.Widget(), "MAIN", 100, 0, Order, DateTime.Now.AddDays(5), options, db));
            options.Forward = "Y";
            Assert.Equal(100M, AllocateStock(db.Widget(), "MAIN", 100, 0, Order, DateTime.Now.AddDays(5), options, db));
            options.ForceOrders = "Y";
            // With ForceOrders set to Y, the same argument allocates the full 900 against only 500
            // free, which drives free stock to -400.
            Assert.Equal(900M, AllocateStock(db.Widget(), "MAIN", 900, 1, Order, Company.Today, options, db));
            // SalesOrderQuantity adds every requested amount, whether allocated or not: 100 × 4 +
            // 900 = 1300.
            Assert.Equal(new[] { -400M, 1300M }, new[] { warehouse.FreeStock, warehouse.SalesOrderQuantity });

            // DOC1's allocations are used in order: all of the first row's 100, then 400 of the
            // 900 row.
            Assert.Equal(500M, UpdateStockAllocation("WIDGET", "MAIN", "DOC1", 500, db));
            Assert.Equal(new[] { 100M, 400M }, db.StockTransactions.Local.Select(t => t.QuantityMoved));
            // Asking for more than remains returns only the 500 left.
            Assert.Equal(500M, UpdateStockAllocation("WIDGET", "MAIN", "DOC1", 5000, db));
        }

        [Fact]
        public void AdjustmentPostsStockNominalAndValuation()
        {
            var db = Company.Build();
            var system = Company.BuildSystem();
            StockAdjustment(db.Widget(), "MAIN", Company.Today, 500, "ADJ1", "Count", db, system, 800, stockToNominal: true, updateBalances: true);
            var adjustment = db.StockTransactions.Local.Single();
            Assert.Equal(new[] { 500M, 800M }, new[] { adjustment.Quantity, adjustment.CostPrice });
            // Stock held rises at both the warehouse and the item level.
            Assert.Equal(500M, GetStockPerWarehouse("WIDGET", "MAIN", db).QuantityInStock);
            Assert.Equal(500M, db.Widget().QuantityInStock);
            var history = db.StockHistoricalStocks.Local.Single(h => h.WarehouseReference == "MAIN" && h.Date == Company.Today);
            // The day's history row gets the quantity and the quantity times the unit cost: 500 ×
            // 800 = 400000.
            Assert.Equal(new[] { 500M, 400000M }, new[] { history.Quantity, history.CostValue });
            var legs = db.StockNominalTransfers.Local;
            // The adjustment posts -40 to GOODSIN1 and +40 to STOCK001, that is 5 units × 800 /
            // 100 each way. Both legs share one UniqueId and a reference made of stock, warehouse
            // and reference joined by spaces.
            Assert.Equal(new[] { "GOODSIN1", "STOCK001" }, legs.Select(t => t.NominalAccountCode));
            Assert.Equal(new[] { -40M, 40M }, legs.Select(t => t.Value));
            Assert.Equal(new[] { "GOODS_IN", "STOCK_VAL" }, legs.Select(t => t.MovementType));
            Assert.Equal("WIDGET MAIN ADJ1", legs[0].Reference);
            Assert.Equal(legs[0].UniqueId, legs[1].UniqueId);
            // The company valuation moves by the same 40, from 5000 to 5040.
            Assert.Equal(5040M, system.SystemCompanyControls.Local[0].StockValuation);
        }

        [Fact]
        public void FifoAdjustmentBlendsCostAndRecordsNegativeStock()
        {
            var db = Company.Build();
            db.Widget().StockProfile.Fifo = true;
            db.Widget().CostPrice = 250;
            var layer = db.StockTransactions.Add(Layer(600, 200));
            GetStockPerWarehouse("WIDGET", "MAIN", db, true).QuantityInStock = 600;
            // Removing 1000 with only 600 in layers uses the 600 at 200 and records the 400
            // shortfall as a negative-stock row costed at the item's 250. The blended cost is (600
            // × 200 + 400 × 250) / 1000 = 220.
            StockAdjustment(db.Widget(), "MAIN", Company.Today, -1000, "ADJ1", "", db, Company.BuildSystem());
            var negative = db.StockTransactions.Local.Single(t => t.TransType == "N");
            var adjustment = db.StockTransactions.Local.Last();
            Assert.Equal(new[] { 600M, -400M, 220M }, new[] { layer.QuantityMoved, negative.Quantity, adjustment.CostPrice });
            Assert.Equal("Adjust", negative.Reference);

            // The next receipt first fills the negative row, zeroing it and marking 400 of itself
            // as moved. Stock held returns to 600 - 1000 + 1000 = 600.
            StockAdjustment(db.Widget(), "MAIN", Company.Today, 1000, "ADJ2", "", db, Company.BuildSystem(), 300);
            Assert.Equal(0M, negative.Quantity);
            Assert.Equal(400M, db.StockTransactions.Local.Last().QuantityMoved);
            Assert.Equal(600M, GetStockPerWarehouse("WIDGET", "MAIN", db).QuantityInStock);
        }

        [Fact]
        public void AverageCostWeighsTheStockHeld()
        {
            var db = Company.Build();
            db.Widget().StockProfile.AverageCost = true;
            db.Widget().QuantityInStock = 1000;
            var warehouse = GetStockPerWarehouse("WIDGET", "MAIN", db, true);
            warehouse.QuantityInStock = 1000;
            warehouse.StockCostPrice = 500;
            // The new average cost is (1000 × 500 + 500 × 800) / 1500 = 600, written to both the
            // warehouse row and the item.
            StockAdjustment(db.Widget(), "MAIN", Company.Today, 500, "ADJ1", "", db, Company.BuildSystem(), 800);
            Assert.Equal(new[] { 600M, 600M }, new[] { warehouse.StockCostPrice, db.Widget().CostPrice });
        }

        [Fact]
        public void IssuePostsTheTotalCost()
        {
            var db = Company.Build();
            var system = Company.BuildSystem();
            // The issue cost is the total for the quantity, 3 units × 500 = 1500, and SellingValue
            // is that total divided by 100, giving 15.
            StockIssue(db.Widget(), "MAIN", Company.Today, 300, "ISS1", db, system, true, true);
            var issue = db.StockTransactions.Local.Single();
            Assert.Equal(new[] { -300M, 1500M, 15M }, new[] { issue.Quantity, issue.CostPrice, issue.SellingValue });
            // The issue posts +15 to CATOUT01 and -15 to STOCK001, and the valuation drops from
            // 5000 to 4985.
            Assert.Equal(new[] { "CATOUT01", "STOCK001" }, db.StockNominalTransfers.Local.Select(t => t.NominalAccountCode));
            Assert.Equal(new[] { 15M, -15M }, db.StockNominalTransfers.Local.Select(t => t.Value));
            Assert.Equal(4985M, system.SystemCompanyControls.Local[0].StockValuation);
            var warehouse = GetStockPerWarehouse("WIDGET", "MAIN", db);
            Assert.Equal(new[] { -300M, 300M }, new[] { warehouse.QuantityInStock, warehouse.PeriodCurrentIssueTotal });
            Assert.Equal(Company.Today, db.Widget().LastIssued);
            Assert.Equal(Company.Today, warehouse.LastIssueDate);
            // An issue dated earlier does not move LastIssued backwards.
            StockIssue(db.Widget(), "MAIN", Company.Today.AddDays(-1), 100, "ISS0", db, Company.BuildSystem(), false, false);
            Assert.Equal(Company.Today, db.Widget().LastIssued);
            // The first history row keeps -300 and the cost of -1500.
            Assert.Equal(new[] { -300M, -1500M }, new[] { db.StockHistoricalStocks.Local[0].Quantity, db.StockHistoricalStocks.Local[0].CostValue });
        }

        [Fact]
        public void IssuePriceAndCostFollowTheProfile()
        {
            var db = Company.Build();
            var item = db.Widget();
            item.LastCostPrice = 450;
            item.StockProfile.DefaultIssuePrice = "S";
            // Issue price S uses the selling price, 3 × 1000 / 100 = 30. L uses the last cost, 3 ×
            // 450 / 100 = 13.5. An explicit issuePrice of 2000 gives 60.
            StockIssue(item, "MAIN", Company.Today, 300, "ISS1", db, Company.BuildSystem(), false, false);
            item.StockProfile.DefaultIssuePrice = "L";
            StockIssue(item, "MAIN", Company.Today, 300, "ISS2", db, Company.BuildSystem(), false, false);
            StockIssue(item, "MAIN", Company.Today, 300, "ISS3", db, Company.BuildSystem(), false, false, issuePrice: 2000);
            Assert.Equal(new[] { 30M, 13.5M, 60M }, db.StockTransactions.Local.Select(t => t.SellingValue));

            item.StockProfile.Fifo = true;
            db.StockTransactions.Add(Layer(100, 400));
            db.StockTransactions.Add(Layer(200, 250));
            // FIFO takes 100 at 400 and 200 at 250, for a cost of 400 + 500 = 900.
            StockIssue(item, "MAIN", Company.Today, 300, "ISS4", db, Company.BuildSystem(), false, false);
            Assert.Equal(900M, db.StockTransactions.Local.Last().CostPrice);
            var newer = Layer(100, 300);
            newer.Date = Company.Today;
            var older = Layer(100, 600);
            older.Date = Company.Today.AddDays(-1);
            db.StockTransactions.Add(newer);
            db.StockTransactions.Add(older);
            // Layers are taken oldest date first rather than in the order they were added, so the
            // 600 layer is used even though it was added last.
            StockIssue(item, "MAIN", Company.Today, 100, "ISS5", db, Company.BuildSystem(), false, false);
            Assert.Equal(600M, db.StockTransactions.Local.Last().CostPrice);
        }

        [Fact]
        public void StockChecksGiveTheirMessages()
        {
            var db = Company.Build();
            var item = db.Widget();
            // All stock checks at once. On the fixture item every check passes, and the empty
            // string means valid.
            var all = StockChecks.NotDormant | StockChecks.AllowSO | StockChecks.AllowPO | StockChecks.Assembly | StockChecks.SalesCodeValid | StockChecks.StockProfileValid;
            item.AssemblyItem = true;
            Assert.Equal("", IsStockRefValid("WIDGET", db, all));
            Assert.Equal("Stock Reference is blank.", IsStockRefValid("", db, all));
            Assert.Equal("Stock Reference GADGET not found.", IsStockRefValid("GADGET", db, all));
            // Record status 2 is reported as deleted.
            item.RecordStatus = 2;
            Assert.Equal("Stock Item WIDGET is deleted.", IsStockRefValid("WIDGET", db, all));
            item.RecordStatus = 0;
            item.Dormant = true;
            Assert.Equal("Stock Item WIDGET is Dormant.", IsStockRefValid("WIDGET", db, all));
            // Each remaining flag is then checked on its own so that its own message shows.
            item.AllowSalesOrder = item.AllowPurchaseOrder = item.AssemblyItem = false;
            Assert.Equal("Stock Item WIDGET is on hold for Sales Orders.", IsStockRefValid("WIDGET", db, StockChecks.AllowSO));
            Assert.Equal("Stock Item WIDGET is on hold for Purchase Orders.", IsStockRefValid("WIDGET", db, StockChecks.AllowPO));
            Assert.Equal("Stock Item WIDGET is not an Assembly.", IsStockRefValid("WIDGET", db, StockChecks.Assembly));
            item.AnalysisCode = "SC09";
            Assert.Equal("Sales Code SC09 not found.", IsStockRefValid("WIDGET", db, StockChecks.SalesCodeValid));
            item.AnalysisCode = "";
            Assert.Equal("Sales Code not specified for Stock Item WIDGET.", IsStockRefValid("WIDGET", db, StockChecks.SalesCodeValid));
            item.AnalysisCode = "SC01";
            db.SalesCodes.Local[0].RecordStatus = 2;
            Assert.Equal("Sales Code SC01 is deleted.", IsStockRefValid("WIDGET", db, StockChecks.SalesCodeValid));
            item.StockProfile = null;
            // With the profile object missing, the message names the stored code P2.
            Assert.Equal("Stock Profile P2 not found", IsStockRefValid("WIDGET", db, StockChecks.StockProfileValid));
            item.StockProfileCode = "";
            // With the code empty as well, the message says the profile is not specified.
            Assert.Equal("Stock Profile not specified for Stock Item WIDGET.", IsStockRefValid("WIDGET", db, StockChecks.StockProfileValid));

            var both = WarehouseChecks.Receipts | WarehouseChecks.Issues;
            var warehouse = GetWarehouse("MAIN", db);
            Assert.Equal("", IsWarehouseValid("MAIN", db, both));
            // A code of only spaces counts as blank.
            Assert.Equal("Warehouse Code is blank.", IsWarehouseValid(" ", db, both));
            Assert.Equal("Warehouse Code NORTH not found.", IsWarehouseValid("NORTH", db, both));
            // Setting IssBlockMovements to false is what disallows issues.
            warehouse.IssBlockMovements = false;
            Assert.Equal("Warehouse MAIN does not allow Issues.", IsWarehouseValid("MAIN", db, both));
            // With both kinds of movement disallowed, receipts are reported first.
            warehouse.RecBlockMovements = false;
            Assert.Equal("Warehouse MAIN does not allow Receipts.", IsWarehouseValid("MAIN", db, both));
            // Deletion is reported ahead of both movement checks.
            warehouse.RecordStatus = 2;
            Assert.Equal("Warehouse MAIN is deleted.", IsWarehouseValid("MAIN", db, both));
        }

        [Fact]
        public void PricesQuantitiesAndTypesAreShown()
        {
            var db = Company.Build();
            // Blank or unknown stock references format with two decimals, and 1234.5 rounds to
            // 12.35.
            Assert.Equal(new[] { "123.45", "123.45", "12.35" }, new[] { FormatPrice("WIDGET", 12345, db), FormatPrice("", 12345, db), FormatPrice("GADGET", 1234.5M, db) });
            db.Widget().StockProfile.PDecimalPlaces = 3;
            db.Widget().StockProfile.QDecimalPlaces = 1;
            // Decimal places come from the item's profile: 3 for price and 1 for quantity.
            Assert.Equal(new[] { "12.345", "2.7" }, new[] { FormatPrice("WIDGET", 12345, db), FormatQuantity("WIDGET", 27, db) });
            db.Widget().StockProfile.Factor = 12;
            // With factor 12, the quantity shows as whole/remainder: 27 = 2 × 12 + 3. A blank
            // reference shows 27 as 0.27.
            Assert.Equal(new[] { "2/3", "0.27" }, new[] { FormatQuantity("WIDGET", 27, db), FormatQuantity("", 27, db) });
            // Type codes match regardless of case, and unrecognised codes, blank included, expand
            // to Unknown.
            Assert.Equal(new[] { "Receipt", "R.T.V.", "Negative", "Unknown", "Unknown" }, new[] { "r", "V", "N", "Z", " " }.Select(ExpandStockTransactionType));
        }

        [Fact]
        public void StockLookUpsAndPricesFallBackToTheItem()
        {
            var db = Company.Build();
            var system = Company.BuildSystem();
            Assert.Same(db.Widget(), GetStockItem("WIDGET", db));
            Assert.Same(db.Widget().StockProfile, GetStockProfile("P2", db));
            Assert.Equal("CC09", GetWarehouse("MAIN", db).CostCentreCode);
            // Without the create flag, a missing per-warehouse row comes back null.
            Assert.Null(GetStockPerWarehouse("WIDGET", "MAIN", db));
            // With no warehouse row, the cost and selling prices come from the item.
            Assert.Equal(new[] { 500M, 1000M }, new[] { GetCostPrice(db.Widget(), db), GetSellingPrice(db.Widget(), db) });
            var warehouse = GetStockPerWarehouse("WIDGET", "MAIN", db, true);
            // Creating a second time returns the same row instead of adding another.
            Assert.Same(warehouse, GetStockPerWarehouse("WIDGET", "MAIN", db, true));
            warehouse.StockCostPrice = 450;
            warehouse.StockSellingPrice = 990;
            // Non-zero warehouse prices override the item's prices.
            Assert.Equal(new[] { 450M, 990M }, new[] { GetCostPrice(db.Widget(), db), GetSellingPrice(db.Widget(), db) });
            var history = GetHistoricalStock("WIDGET", "MAIN", Company.Today, "B1", db);
            // History rows are keyed by stock, warehouse and date, so a second call with a
            // different bin returns the first row, which keeps bin B1.
            Assert.Same(history, GetHistoricalStock("WIDGET", "MAIN", Company.Today, "B2", db));
            Assert.Equal("B1", history.BinNumber);
            UpdateCompanyStockValuation("Z", -100, system);
            UpdateCompanyStockValuation("Y", -100, system);
            // Only one of the two calls changes the valuation: 5000 - 100 = 4900.
            Assert.Equal(4900M, system.SystemCompanyControls.Local[0].StockValuation);
        }
    }
}
