/*
 * Keeps stock records for one company database in step. It covers sales-order allocation and
 * deallocation, stock adjustments and issues, FIFO layer use, negative-stock offsets, average
 * cost, and warehouse and item balances, plus historical stock rows, company stock valuation and
 * paired nominal transfer lines. StockAdjustment and StockIssue first work out the unit cost,
 * using FifoStock, NegativeStock and UpdateAverageCost. They then call PostStockTransaction, which
 * adds the transaction and passes it to UpdateStockBalances. That method fans out to
 * UpdateHistoricalStock, UpdateCompanyStockValuation and UpdateStockNominalTransfer. Every method
 * only adds or changes entities tracked by the contexts passed in; none of them saves, so the
 * caller must save the context after a whole sequence of calls.
 */
namespace GalvaLor
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Pegasus.Opera3SE.Data.OperaORM.Company.Context;
    using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
    using Pegasus.Opera3SE.Data.OperaORM.System.Context;
    using Pegasus.Opera3SE.Data.OperaORM.System.Models;

    [System.CLSCompliant(false)]
    public static class CallarexStockFunctions
    {
        /// <summary>
        /// Bit flags that callers combine with the | operator to choose which optional checks
        /// IsStockItemValid runs; each requested check is tested with HasFlag.
        /// </summary>
        [Flags]
        public enum StockChecks
        {
            /// <summary>
            /// Passing None skips every optional check, but IsStockItemValid still reports a
            /// missing or deleted item because those two tests do not depend on any flag.
            /// </summary>
            None = 0,
            NotDormant = 1,
            AllowSO = 2,
            AllowPO = 4,
            Assembly = 8,
            SalesCodeValid = 16,
            StockProfileValid = 32,
            AllowSplitPacks = 64
        }

        /// <summary>
        /// Bit flags for IsWarehouseValid; Receipts and Issues can be combined to test both
        /// movement directions in one call.
        /// </summary>
        [Flags]
        public enum WarehouseChecks
        {
            None = 0,
            Receipts = 1,
            Issues = 2
        }

        /// <summary>
        /// Allocate stock
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="warehouse"></param>
        /// <param name="quantity"></param>
        /// <param name="priority"></param>
        /// <param name="sopHeader"></param>
        /// <param name="dueDate"></param>
        /// <param name="sopOptions"></param>
        /// <param name="companyContext"></param>
        /// <returns></returns>
        public static decimal AllocateStock(StockItem stockItem, string warehouse, decimal quantity, decimal priority, SOPHeader sopHeader, DateTime? dueDate, SOPOption sopOptions, CompanyDatabase companyContext)
        {
            // Stays zero unless one of the two branches below picks a quantity, so an order that
            // is not forced and not yet due allocates nothing but is still counted as ordered.
            decimal quantityToAllocate = 0;

            if (stockItem == null)
            {
                throw new ArgumentNullException(nameof(stockItem));
            }

            if (sopHeader == null)
            {
                throw new ArgumentNullException(nameof(sopHeader));
            }

            if (sopOptions == null)
            {
                throw new ArgumentNullException(nameof(sopOptions));
            }

            // One clock reading is taken up front so that the creation date and the HH:mm:ss time
            // stamp on the transaction describe the same moment.
            DateTime dateAndTime = DateTime.Now;

            // createNew is true, so a warehouse record is made and added to the context when none
            // exists, and the counter updates below never meet null.
            StockPerWarehouse stockPerWarehouse = GetStockPerWarehouse(stockItem.StockReference, warehouse, companyContext, true);
            // With forced orders the whole requested quantity is allocated even when it exceeds
            // free stock, so FreeStock can go below zero.
            if (sopOptions.ForceOrders == "Y")
            {
                quantityToAllocate = quantity;
            }
            else if ((priority == 0) && ((dueDate <= dateAndTime) || (sopOptions.Forward == "Y")))
            {
                // Otherwise, allocation needs priority 0 and either a due date already reached or
                // forward allocation switched on; a null dueDate makes the date test false. The
                // amount is capped by free stock and floored at zero, e.g. quantity 10 with
                // FreeStock 6 gives 6, and FreeStock -3 gives 0.
                quantityToAllocate = Math.Max(0, Math.Min(quantity, stockPerWarehouse.FreeStock));
            }

            // No allocation transaction is written when nothing was allocated; the sales order
            // quantity below is still raised by the full quantity.
            if (quantityToAllocate > 0)
            {
                // The converted quantity is used only for the selling value; the transaction
                // quantity and all the counters keep the unconverted quantity.
                decimal quantity2 = CallarexExtensions.ConvertQuantity(stockItem, quantityToAllocate);

                StockTransaction stockTransaction = companyContext.GetNewStockTransaction(true, true);
                stockTransaction.StockReference = stockItem.StockReference;
                stockTransaction.WarehouseReference = warehouse;
                // An "A" row with a positive quantity is what UpdateStockAllocation later searches
                // for to release the allocation.
                stockTransaction.TransType = "A";
                // An allocation takes the sales order's date, while DeallocateStock dates its row
                // with today's date.
                stockTransaction.Date = sopHeader.Date;
                stockTransaction.CreationDate = dateAndTime.Date;
                stockTransaction.Quantity = quantityToAllocate;
                stockTransaction.Reference = sopHeader.SalesOrder;
                stockTransaction.AccountCode = sopHeader.SalesAccountCode;
                stockTransaction.CostPrice = stockItem.CostPrice;
                stockTransaction.SellingValue = CallarexExtensions.ConvertPrice(stockItem, stockItem.SellingPrice) * quantity2;
                stockTransaction.DueDatePurchaseOrders = dueDate;
                // The document number stored here is the key that UpdateStockAllocation matches
                // on, so deallocation finds only this order's allocations.
                stockTransaction.SecondStockReference = sopHeader.DocumentNumber;
                stockTransaction.TimeStamp = dateAndTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                stockTransaction.UniqueTranId = CallarexCommonFunctions.UniqueId();
                companyContext.StockTransactions.Add(stockTransaction);

                // Warehouse and item counters move together: allocated goes up and free stock goes
                // down by the same amount, keeping allocated plus free constant.
                stockPerWarehouse.QuantityAllocated += quantityToAllocate;
                stockPerWarehouse.FreeStock -= quantityToAllocate;
                stockItem.QuantityAllocated += quantityToAllocate;
                stockItem.FreeStockQuantity -= quantityToAllocate;
            }

            // The full requested quantity is added to the sales order totals, not just the part
            // that was allocated.
            stockPerWarehouse.SalesOrderQuantity += quantity;
            stockItem.SalesOrderQuantity += quantity;

            // The caller learns how much was actually allocated, which may be less than the
            // quantity ordered, or zero.
            return quantityToAllocate;
        }

        /// <summary>
        /// Deallocate stock
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="warehouse"></param>
        /// <param name="quantity"></param>
        /// <param name="sellPrice"></param>
        /// <param name="sopHeader"></param>
        /// <param name="dueDate"></param>
        /// <param name="companyContext"></param>
        /// <returns></returns>
        public static decimal DeallocateStock(StockItem stockItem, string warehouse, decimal quantity, decimal sellPrice, SOPHeader sopHeader, DateTime? dueDate, CompanyDatabase companyContext)
        {
            if (stockItem == null)
            {
                throw new ArgumentNullException(nameof(stockItem));
            }

            if (sopHeader == null)
            {
                throw new ArgumentNullException(nameof(sopHeader));
            }

            // The sign of quantity is flipped before it is applied to this document's open
            // allocations. For example, quantity -5 with 5 open becomes +5 and is marked as moved
            // on those allocations, so quantityUpdated is 5 and the row below carries -5.
            decimal quantityUpdated = UpdateStockAllocation(stockItem.StockReference, warehouse, sopHeader.DocumentNumber, -quantity, companyContext);

            // When nothing could be released (for example, there are no open allocations for the
            // document), no transaction is written and no counter changes.
            if (quantityUpdated == 0)
            {
                return 0;
            }

            DateTime dateAndTime = DateTime.Now;

            // Only called once an allocation has changed, and createNew guarantees a record to
            // adjust.
            StockPerWarehouse stockPerWarehouse = GetStockPerWarehouse(stockItem.StockReference, warehouse, companyContext, true);

            // The quantity is converted with the sign reversed, so the selling value below carries
            // the same sign as the transaction quantity.
            decimal quantity2 = CallarexExtensions.ConvertQuantity(stockItem, -quantityUpdated);

            StockTransaction stockTransaction = companyContext.GetNewStockTransaction(true, true);
            stockTransaction.StockReference = stockItem.StockReference;
            stockTransaction.WarehouseReference = warehouse;
            stockTransaction.TransType = "D";
            // A deallocation is dated today, unlike an allocation, which takes the order date.
            stockTransaction.Date = dateAndTime.Date;
            stockTransaction.CreationDate = dateAndTime.Date;
            stockTransaction.Quantity = -quantityUpdated;
            stockTransaction.Reference = sopHeader.SalesOrder;
            stockTransaction.AccountCode = sopHeader.SalesAccountCode;
            stockTransaction.CostPrice = stockItem.CostPrice;
            // The selling value uses the caller's sellPrice rather than the item's stored selling
            // price.
            stockTransaction.SellingValue = CallarexExtensions.ConvertPrice(stockItem, sellPrice) * quantity2;
            stockTransaction.DueDatePurchaseOrders = dueDate;
            stockTransaction.SecondStockReference = sopHeader.DocumentNumber;
            stockTransaction.TimeStamp = dateAndTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            stockTransaction.UniqueTranId = CallarexCommonFunctions.UniqueId();
            companyContext.StockTransactions.Add(stockTransaction);

            // Reverses the allocation step for the released amount: allocated goes down and free
            // stock goes up, on both the warehouse and the item.
            stockPerWarehouse.QuantityAllocated -= quantityUpdated;
            stockPerWarehouse.FreeStock += quantityUpdated;
            stockItem.QuantityAllocated -= quantityUpdated;
            stockItem.FreeStockQuantity += quantityUpdated;

            // The sales order totals drop by the amount actually released, which can differ from
            // the quantity that was asked for.
            stockPerWarehouse.SalesOrderQuantity -= quantityUpdated;
            stockItem.SalesOrderQuantity -= quantityUpdated;

            // The result is the negative of the released amount, e.g. -5 when 5 were released.
            return -quantityUpdated;
        }

        /// <summary>
        /// Expand stock transaction type to a string that can be stored
        /// in the database field.
        /// </summary>
        /// <param name="transactionType"></param>
        /// <returns></returns>
        public static string ExpandStockTransactionType(string transactionType)
        {
            // Null, empty and whitespace-only codes all map to the same text as an unrecognised
            // code.
            if (string.IsNullOrWhiteSpace(transactionType))
            {
                return "Unknown";
            }

            // Upper-casing lets lower-case codes match the single-letter cases below.
            transactionType = transactionType.ToUpper();

            if (transactionType == "R")
            {
                return "Receipt";
            }
            else if (transactionType == "I")
            {
                return "Issue";
            }
            else if (transactionType == "T")
            {
                return "Return";
            }
            else if (transactionType == "A")
            {
                return "Alloc";
            }
            else if (transactionType == "D")
            {
                return "DeAlloc";
            }
            else if (transactionType == "J")
            {
                return "Adjust";
            }
            else if (transactionType == "X")
            {
                return "Transfer";
            }
            else if (transactionType == "N")
            {
                return "Negative";
            }
            else if (transactionType == "O")
            {
                return "Order";
            }
            else if (transactionType == "W")
            {
                return "Discard";
            }
            else if (transactionType == "V")
            {
                return "R.T.V.";
            }

            // Any other code falls through to "Unknown". NegativeStock stores the result as the
            // reference of the negative stock record.
            return "Unknown";
        }

        /// <summary>
        /// Fifo Stock
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="warehouseCode"></param>
        /// <param name="quantity"></param>
        /// <param name="type"></param>
        /// <param name="date"></param>
        /// <param name="unitCost"></param>
        /// <param name="landedCost"></param>
        /// <param name="companyContext"></param>
        /// <returns></returns>
        private static decimal FifoStock(StockItem stockItem, string warehouseCode, decimal quantity, string type, DateTime? date, ref decimal unitCost, ref decimal landedCost, CompanyDatabase companyContext)
        {
            // search for stock fifo, oldest layer first

            List<StockTransaction> stockTransactions = companyContext.StockTransactions
                .Where(t => (t.StockReference == stockItem.StockReference)
                            && (t.WarehouseReference == warehouseCode)
                            && (t.Quantity > 0)
                            && (t.QuantityMoved < t.Quantity)
                            && ("JRTX".IndexOf(t.TransType) >= 0))
                .OrderBy(t => t.Date)
                .ToList();

            // Layers are this item's and warehouse's transactions with a positive quantity that is
            // not fully moved and a type in the listed set, oldest date first; quantity's sign is
            // ignored and only its size is consumed.
            decimal quantityToMove = Math.Abs(quantity);
            decimal stockValueFromTransactions = 0;
            decimal landedValueFromTransactions = 0;
            decimal quantityMoved = 0;

            foreach (StockTransaction st in stockTransactions)
            {
                // Each layer gives up the smaller of what is still needed and its unmoved
                // remainder; e.g. needing 8 with layers of 5 (2 already moved) and 10 takes 3 and
                // then 5.
                decimal quantityToMoveFromTransaction = Math.Min(quantityToMove, st.Quantity - st.QuantityMoved);

                // A layer's CostPrice is used as a unit cost here, so the running total is the
                // cost of the units taken.
                stockValueFromTransactions += quantityToMoveFromTransaction * st.CostPrice;

                if (stockItem.ApplyLandedCosts)
                {
                    // Landed cost per unit is the layer's total landed cost spread over its full
                    // quantity; the query keeps only layers with a positive quantity, so the
                    // divisor is never zero.
                    landedValueFromTransactions += quantityToMoveFromTransaction * (st.TotalLandedCost / st.Quantity);
                }

                quantityMoved += quantityToMoveFromTransaction;

                // Changing the tracked layer records that these units are consumed; the change
                // lasts only if the caller saves the context.
                st.QuantityMoved += quantityToMoveFromTransaction;
                quantityToMove -= quantityToMoveFromTransaction;

                // Once the need is met the loop stops, and newer layers stay untouched.
                if (quantityToMove == 0)
                {
                    break;
                }
            }

            // Blends only when at least one layer contributed. Any uncovered remainder is priced
            // at the incoming unitCost: taking 6 at 2.00 from layers, with 4 left at 2.50, gives
            // (12 + 10) / 10 = 2.20.
            if (quantityToMove < Math.Abs(quantity))
            {
                unitCost = (stockValueFromTransactions + quantityToMove * unitCost) / Math.Abs(quantity);

                if (stockItem.ApplyLandedCosts)
                {
                    // Landed cost blends the same way, using the caller's landedCost for the
                    // uncovered part.
                    landedCost = (landedValueFromTransactions + quantityToMove * landedCost) / Math.Abs(quantity);
                }
            }

            // if more stock needs moving
            if (quantityToMove > 0)
            {
                // A shortfall is passed on as a negative quantity so NegativeStock records it, and
                // NegativeStock's result becomes the return value instead of the quantity taken
                // from layers.
                return NegativeStock(stockItem, warehouseCode, -quantityToMove, type, date, companyContext);
            }

            // Reached only when the layers covered everything, so this equals the size of the
            // requested quantity.
            return quantityMoved;
        }

        /// <summary>
        /// Turns a stored price into display text by dividing it by 10 to the power of the item's
        /// price decimal places, e.g. 12345 with 3 places gives "12.345". Without a reference, item
        /// or profile, it uses two places, so 1250 gives "12.50". The number format uses the
        /// current culture.
        /// </summary>
        public static string FormatPrice(string stockReference, decimal price, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }

            if (string.IsNullOrWhiteSpace(stockReference))
            {
                return (price / 100).ToString("F2");
            }

            StockItem stockItem = GetStockItem(stockReference, companyContext);

            if ((stockItem == null) || (stockItem.StockProfile == null))
            {
                return (price / 100).ToString("F2");
            }

            // The profile's decimal places set both the divisor and the number of digits printed,
            // so the two always agree.
            int priceFactor = (int)stockItem.StockProfile.PDecimalPlaces;

            return (price / (int)Math.Pow(10, priceFactor)).ToString(string.Format("F{0}", priceFactor));
        }

        /// <summary>
        /// Turns a stored quantity into display text. With no pack factor it scales by the
        /// profile's quantity decimal places, as FormatPrice does for prices; with a factor it
        /// shows packs and loose units, e.g. 27 with factor 12 gives "2/3".
        /// </summary>
        public static string FormatQuantity(string stockReference, decimal quantity, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }

            if (string.IsNullOrWhiteSpace(stockReference))
            {
                return (quantity / 100).ToString("F2");
            }

            StockItem stockItem = GetStockItem(stockReference, companyContext);

            // A missing item or profile falls back to two decimal places, the same as a blank
            // reference.
            if ((stockItem == null) || (stockItem.StockProfile == null)) 
            {
                return (quantity / 100).ToString("F2");
            }

            int factor = (int)stockItem.StockProfile.Factor;

            // if no factor then display the quantity as is
            if (factor == 0)
            {
                int decimalPlaces = (int)stockItem.StockProfile.QDecimalPlaces;

                return (quantity / (int)Math.Pow(10, decimalPlaces)).ToString(string.Format("F{0}", decimalPlaces));
            }

            // The cast truncates any fraction before the division, and with C# integer arithmetic
            // a negative quantity gives negative packs and units, e.g. -27 with factor 12 gives
            // "-2/-3".
            int packs = (int)quantity / factor;
            int individualUnits = (int)quantity % factor;

            return string.Format(@"{0}/{1}", packs, individualUnits);
        }

        /// <summary>
        /// Return the Cost Price for the given stock item.
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="companyContext"></param>
        /// <param name="warehouseCode"></param>
        /// <returns></returns>
        public static decimal GetCostPrice(StockItem stockItem, CompanyDatabase companyContext, string warehouseCode = "MAIN")
        {
            if (stockItem == null)
            {
                throw new ArgumentNullException(nameof(stockItem));
            }

            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }

            // createNew is false, so asking for a cost price never adds a warehouse record; a
            // missing record falls through to the item's cost.
            StockPerWarehouse stockPerWarehouse = GetStockPerWarehouse(stockItem.StockReference, warehouseCode, companyContext, false);

            // A warehouse cost price of zero is treated as unset, so the item-level cost price is
            // returned instead.
            if ((stockPerWarehouse != null) && (stockPerWarehouse.StockCostPrice != 0))
            {
                return stockPerWarehouse.StockCostPrice;
            }

            return stockItem.CostPrice;
        }

        /// <summary>
        /// Get goods in/out account code
        /// </summary>
        /// <param name="type"></param>
        /// <param name="quantity"></param>
        /// <param name="stockCategory"></param>
        /// <param name="nominalOptions"></param>
        /// <returns></returns>
        private static string GetGoodsIO(string type, decimal quantity, StockCategory stockCategory, NominalOption nominalOptions)
        {
            // Picks the goods-in or goods-out account for the nominal transfer. Transfers ("X")
            // use the transfer accounts; every other type uses the goods accounts. A positive
            // quantity selects the inward account, while zero or negative selects the outward one.
            // The stock category's code is passed to FirstNonEmptyString before the company's
            // nominal option code.
            string nominalAccountCode;

            if (type == "X")
            {
                if (quantity > 0)
                {
                    nominalAccountCode = CallarexCommonFunctions.FirstNonEmptyString(stockCategory.TransfersIn, nominalOptions.TransfersIn);
                }
                else
                {
                    nominalAccountCode = CallarexCommonFunctions.FirstNonEmptyString(stockCategory.TransfersOut, nominalOptions.TransfersOut);
                }
            }
            else
            {
                if (quantity > 0)
                {
                    nominalAccountCode = CallarexCommonFunctions.FirstNonEmptyString(stockCategory.GoodsInAccountCode, nominalOptions.GoodsInAccountCode);
                }
                else
                {
                    nominalAccountCode = CallarexCommonFunctions.FirstNonEmptyString(stockCategory.GoodsOutAccountCode, nominalOptions.GoodsOutAccountCode);
                }
            }

            return nominalAccountCode;
        }

        /// <summary>
        /// Get historical stock or create a new one
        /// </summary>
        /// <param name="stockReference"></param>
        /// <param name="warehouseCode"></param>
        /// <param name="date"></param>
        /// <param name="binNumber"></param>
        /// <param name="companyContext"></param>
        /// <returns></returns>
        public static StockHistoricalStock GetHistoricalStock(string stockReference, string warehouseCode, DateTime? date, string binNumber, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }
        
            // A row is identified by stock reference, warehouse and date; the bin number is not
            // part of the match and is set only when a new row is created.
            StockHistoricalStock historicalStock = companyContext.StockHistoricalStocks.FirstOrDefault(h => h.StockReference == stockReference
                                                                                                            && h.WarehouseReference == warehouseCode
                                                                                                            && h.Date == date);

            // Creating the row on a miss lets UpdateHistoricalStock add to totals without checking
            // for null; the new row is added to the context but not saved.
            if (historicalStock == null)
            {
                historicalStock = companyContext.GetNewStockHistoricalStock(true, true);
                historicalStock.StockReference = stockReference;
                historicalStock.WarehouseReference = warehouseCode;
                historicalStock.Date = date;
                historicalStock.BinNumber = binNumber;
                companyContext.StockHistoricalStocks.Add(historicalStock);
            }

            return historicalStock;
        }

        /// <summary>
        /// Get Selling Price from tables
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="companyContext"></param>
        /// <param name="warehouseCode"></param>
        /// <returns></returns>
        public static decimal GetSellingPrice(StockItem stockItem, CompanyDatabase companyContext, string warehouseCode = "MAIN")
        {
            if (stockItem == null)
            {
                throw new ArgumentNullException(nameof(stockItem));
            }

            // There is no null check on companyContext here, but GetStockPerWarehouse throws
            // ArgumentNullException for it; a zero warehouse selling price falls back to the
            // item's selling price.
            StockPerWarehouse stockPerWarehouse = GetStockPerWarehouse(stockItem.StockReference, warehouseCode, companyContext, false);

            if ((stockPerWarehouse != null) && (stockPerWarehouse.StockSellingPrice != 0))
            {
                return stockPerWarehouse.StockSellingPrice;
            }

            return stockItem.SellingPrice;
        }

        /// <summary>
        /// Get selling value
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="type"></param>
        /// <param name="issuePrice"></param>
        /// <param name="quantity"></param>
        /// <param name="worksOrder"></param>
        /// <returns></returns>
        private static decimal GetSellingValue(StockItem stockItem, string type, decimal issuePrice, decimal quantity, string worksOrder = "")
        {
            // Returns ("T") get the converted unit issue price with no quantity applied. For
            // issues, discards, and allocations or deallocations without a works order, the value
            // is price times the size of the quantity, both converted, rounded to 2 places; any
            // other type or case gives zero.
            if (type == "T")
            {
                return CallarexExtensions.ConvertPrice(stockItem, issuePrice);
            }
            else if ((type == "I")
                     || (type == "W")
                     || (((type == "A") || (type == "D"))
                         && string.IsNullOrWhiteSpace(worksOrder)))
            {
                return CallarexCommonFunctions.Round((CallarexExtensions.ConvertPrice(stockItem, issuePrice) * CallarexExtensions.ConvertQuantity(stockItem, Math.Abs(quantity))), 2);
            }

            return decimal.Zero;
        }

        /// <summary>
        /// Get Stock item from database.
        /// </summary>
        /// <param name="stockRef"></param>
        /// <param name="companyContext"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static StockItem GetStockItem(string stockRef, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }

            // SingleOrDefault gives null when no item matches and throws if more than one item
            // shares the reference.
            return companyContext.StockItems.SingleOrDefault(s => s.StockReference == stockRef);
        }

        /// <summary>
        /// Get StockPerWarehouse record for given parameters.
        /// </summary>
        /// <param name="stockReference"></param>
        /// <param name="warehouseCode"></param>
        /// <param name="companyContext"></param>
        /// <param name="createNew"></param>
        /// <returns></returns>
        public static StockPerWarehouse GetStockPerWarehouse(string stockReference, string warehouseCode, CompanyDatabase companyContext, bool createNew = false)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }

            // The context's Local cache is searched first so that a record loaded or created
            // earlier in the same unit of work, even one not yet saved, is reused. Without this
            // step, two calls before a save could each create their own record for the same item
            // and warehouse.
            StockPerWarehouse stockPerWarehouse = companyContext.StockPerWarehouses.
                Local.SingleOrDefault(s => (s.StockReference == stockReference)
                                           && (s.WarehouseReference == warehouseCode));

            if (stockPerWarehouse == null)
            {
                // Only on a cache miss is the database queried; SingleOrDefault throws if more
                // than one record matches.
                stockPerWarehouse = companyContext.StockPerWarehouses.
                    SingleOrDefault(s => (s.StockReference == stockReference)
                                         && (s.WarehouseReference == warehouseCode));
            }

            // With createNew false a missing record comes back as null, and GetCostPrice and
            // GetSellingPrice handle that case.
            if ((stockPerWarehouse == null) && createNew)
            {
                stockPerWarehouse = companyContext.GetNewStockPerWarehouse(true, true);
                stockPerWarehouse.StockReference = stockReference;
                stockPerWarehouse.WarehouseReference = warehouseCode;
                companyContext.StockPerWarehouses.Add(stockPerWarehouse);
            }

            return stockPerWarehouse;
        }

        /// <summary>
        /// Get Stock Profile data for stock item
        /// </summary>
        /// <param name="stockProfileCode"></param>
        /// <param name="companyContext"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <returns></returns>
        public static StockProfile GetStockProfile(string stockProfileCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }

            // Null when no profile has the code; SingleOrDefault throws on duplicate codes.
            return companyContext.StockProfiles.SingleOrDefault(p => p.StockProfileCode == stockProfileCode);
        }

        /// <summary>
        /// Get stock warehouse from database
        /// </summary>
        /// <param name="warehouseCode"></param>
        /// <param name="companyContext"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static StockWarehouse GetWarehouse(string warehouseCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }

            // Null when the code is unknown. IsWarehouseValid and UpdateStockNominalTransfer both
            // look warehouses up through this method.
            return companyContext.StockWarehouses.SingleOrDefault(w => w.WarehouseReference == warehouseCode);
        }

        /// <summary>
        /// Check validity of stock item object
        /// </summary>
        /// <param name="stockReference"></param>
        /// <param name="stockItem"></param>
        /// <param name="companyContext"></param>
        /// <param name="checks"></param>
        /// <returns></returns>
        public static string IsStockItemValid(string stockReference, StockItem stockItem, CompanyDatabase companyContext, StockChecks checks)
        {
            // check if stock reference is valid
            if (stockItem == null)
            {
                // Only the first failed check is reported, and the order of the checks below
                // decides which message wins; an empty string means every requested check passed.
                return string.Concat("Stock Reference ", stockReference, " not found.");
            }

            // A RecordStatus of 2 is reported as deleted; this check runs whatever flags are
            // passed.
            if (stockItem.RecordStatus == 2)
            {
                return string.Concat("Stock Item ", stockReference, " is deleted.");
            }

            if (checks.HasFlag(StockChecks.NotDormant) && stockItem.Dormant)
            {
                return string.Concat("Stock Item ", stockReference, " is Dormant.");
            }

            if (checks.HasFlag(StockChecks.AllowSO) && !stockItem.AllowSalesOrder)
            {
                return string.Concat("Stock Item ", stockReference, " is on hold for Sales Orders.");
            }

            if (checks.HasFlag(StockChecks.AllowPO) && !stockItem.AllowPurchaseOrder)
            {
                return string.Concat("Stock Item ", stockReference, " is on hold for Purchase Orders.");
            }

            if (checks.HasFlag(StockChecks.Assembly) && !stockItem.AssemblyItem)
            {
                return string.Concat("Stock Item ", stockReference, " is not an Assembly.");
            }

            // The sales code must be set, must exist and must not have a RecordStatus of 2; each
            // case has its own message.
            if (checks.HasFlag(StockChecks.SalesCodeValid))
            {
                if (string.IsNullOrWhiteSpace(stockItem.AnalysisCode))
                {
                    return string.Concat("Sales Code not specified for Stock Item ", stockReference, ".");
                }

                SalesCode analysis = CallarexSalesLedgerFunctions.GetSalesCode(stockItem.AnalysisCode, companyContext);

                if (analysis == null)
                {
                    return string.Concat("Sales Code ", stockItem.AnalysisCode, " not found.");
                }

                if (analysis.RecordStatus == 2)
                {
                    return string.Concat("Sales Code ", stockItem.AnalysisCode, " is deleted.");
                }
            }

            if (checks.HasFlag(StockChecks.StockProfileValid))
            {
                if (string.IsNullOrWhiteSpace(stockItem.StockProfileCode))
                {
                    return string.Concat("Stock Profile not specified for Stock Item ", stockReference, ".");
                }

                // Tests the loaded StockProfile navigation rather than looking the profile up
                // again, so a code that names no existing profile shows up here.
                if (stockItem.StockProfile == null)
                {
                    return string.Concat("Stock Profile ", stockItem.StockProfileCode, " not found");
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Check validity of stock reference
        /// </summary>
        /// <param name="stockRef"></param>
        /// <param name="companyContext"></param>
        /// <param name="checks"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static string IsStockRefValid(string stockRef, CompanyDatabase companyContext, StockChecks checks)
        {
            // check if anything was passed in
            if (string.IsNullOrEmpty(stockRef))
            {
                // Uses IsNullOrEmpty, so a reference made only of spaces goes on to the database
                // lookup and is then reported as not found.
                return "Stock Reference is blank.";
            }

            // companyContext is checked for null inside GetStockItem, and the found item (or null)
            // goes through the same checks as IsStockItemValid.
            StockItem stockItem = GetStockItem(stockRef, companyContext);

            return IsStockItemValid(stockRef, stockItem, companyContext, checks);
        }

        /// <summary>
        /// Returns an empty string when the warehouse passes, or the first failing message: blank
        /// code, unknown code, deleted, then the optional receipt and issue checks chosen by
        /// checks.
        /// </summary>
        public static string IsWarehouseValid(string warehouseCode, CompanyDatabase companyContext, WarehouseChecks checks)
        {
            if (string.IsNullOrWhiteSpace(warehouseCode))
            {
                return "Warehouse Code is blank.";
            }

            StockWarehouse warehouse = GetWarehouse(warehouseCode, companyContext);

            if (warehouse == null)
            {
                return string.Concat("Warehouse Code ", warehouseCode, " not found.");
            }

            if (warehouse.RecordStatus == 2)
            {
                return string.Concat("Warehouse ", warehouseCode, " is deleted.");
            }

            // The receipt and issue checks run only when the matching flag is passed, and each
            // tests the warehouse's own movement flag.
            if (checks.HasFlag(WarehouseChecks.Receipts) && !warehouse.RecBlockMovements)
            {
                return string.Concat("Warehouse ", warehouseCode, " does not allow Receipts.");
            }

            if (checks.HasFlag(WarehouseChecks.Issues) && !warehouse.IssBlockMovements)
            {
                return string.Concat("Warehouse ", warehouseCode, " does not allow Issues.");
            }

            return string.Empty;
        }

        /// <summary>
        /// Set stock negative
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="warehouseCode"></param>
        /// <param name="quantity"></param>
        /// <param name="type"></param>
        /// <param name="date"></param>
        /// <param name="companyContext"></param>
        /// <returns></returns>
        private static decimal NegativeStock(StockItem stockItem, string warehouseCode, decimal quantity, string type, DateTime? date, CompanyDatabase companyContext)
        {
            // Each item and warehouse pair has a single "N" row holding any outstanding shortfall;
            // the first match is taken.
            StockTransaction negativeStockTransaction = companyContext.StockTransactions.FirstOrDefault(
                t => (t.StockReference == stockItem.StockReference) &&
                     (t.WarehouseReference == warehouseCode) &&
                     (t.TransType == "N"));

            // With no shortfall record and a zero or positive quantity there is nothing to offset,
            // so nothing is created.
            if ((negativeStockTransaction == null) && (quantity >= 0))
            {
                return 0;
            }

            // A shortfall record is created only when a negative quantity arrives and none exists
            // yet.
            if (negativeStockTransaction == null)
            {
               negativeStockTransaction = companyContext.GetNewStockTransaction(true, true);

                // this is a negative stock record
                negativeStockTransaction.StockReference = stockItem.StockReference;
                negativeStockTransaction.WarehouseReference = warehouseCode;
                negativeStockTransaction.TransType = "N";

                companyContext.StockTransactions.Add(negativeStockTransaction);
            }

            DateTime dateAndTime = DateTime.Now;

            // Each call overwrites the dates, reference, cost price and time, so the record always
            // reflects its most recent movement.
            negativeStockTransaction.Date = date;
            negativeStockTransaction.CreationDate = dateAndTime.Date;

            // ensure we do not update more than one possible in the negative stock record
            decimal negativeQuantityAdjustment = Math.Min(-negativeStockTransaction.Quantity, quantity);

            negativeStockTransaction.Quantity += negativeQuantityAdjustment;
            negativeStockTransaction.Reference = ExpandStockTransactionType(type);
            // The cost is read at the time of each call from the warehouse, or from the item when
            // the warehouse has none.
            negativeStockTransaction.CostPrice = GetCostPrice(stockItem, companyContext, warehouseCode);
            negativeStockTransaction.TimeStamp = dateAndTime.ToString("HH:mm:ss");

            return negativeQuantityAdjustment;
        }

        /// <summary>
        /// Post stock transaction
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="warehouseCode"></param>
        /// <param name="transactionType"></param>
        /// <param name="date"></param>
        /// <param name="quantity"></param>
        /// <param name="moved"></param>
        /// <param name="reference"></param>
        /// <param name="companyContext"></param>
        /// <param name="systemContext"></param>
        /// <param name="accountCode"></param>
        /// <param name="unitCost"></param>
        /// <param name="issuePrice"></param>
        /// <param name="dueDate"></param>
        /// <param name="reference2"></param>
        /// <param name="comment"></param>
        /// <param name="worksOrder"></param>
        /// <param name="applyLandedCosts"></param>
        /// <param name="landedCost"></param>
        /// <param name="stockToNominal"></param>
        /// <param name="useCostCentres"></param>
        /// <param name="useProjects"></param>
        /// <param name="useDepartments"></param>
        /// <param name="updateBalances"></param>
        /// <returns></returns>
        private static StockTransaction PostStockTransaction(
            StockItem stockItem,
            string warehouseCode,
            string transactionType,
            DateTime? date,
            decimal quantity,
            decimal moved,
            string reference,
            CompanyDatabase companyContext,
            SystemDatabase systemContext,
            string accountCode = "",
            decimal unitCost = 0,
            decimal issuePrice = 0,
            DateTime? dueDate = null,
            string reference2 = "",
            string comment = "",
            string worksOrder = "",
            bool applyLandedCosts = false,
            decimal landedCost = 0,
            bool stockToNominal = false,
            bool useCostCentres = false,
            bool useProjects = false,
            bool useDepartments = false,
            bool updateBalances = false)
        {
            // One time reading covers the creation date and time stamp, and UpdateStockBalances
            // reads the clock again for its own dates.
            DateTime dateAndTime = DateTime.Now;

            // The same id ends up on the nominal transfer lines as TransactionId, linking them
            // back to this transaction.
            string uniqueId = CallarexCommonFunctions.UniqueId();

            StockTransaction stockTransaction = companyContext.GetNewStockTransaction(true, true);
            stockTransaction.StockReference = stockItem.StockReference;
            stockTransaction.WarehouseReference = warehouseCode;
            stockTransaction.TransType = transactionType;
            stockTransaction.Date = date;
            stockTransaction.CreationDate = dateAndTime.Date;
            // Callers pass issue quantities as positive numbers; they are stored as negative here
            // so that balances can simply add the signed quantity.
            stockTransaction.Quantity = transactionType == "I" ? -quantity : quantity;
            stockTransaction.QuantityMoved = moved;
            stockTransaction.Reference = reference;
            stockTransaction.AccountCode = accountCode;
            // For an issue the stored cost is the total cost (unit cost times converted quantity);
            // for every other type it stays a unit cost, and later steps branch on the type to
            // read it correctly.
            stockTransaction.CostPrice = transactionType == "I" ? unitCost * CallarexExtensions.ConvertQuantity(stockItem, quantity) : unitCost;
            stockTransaction.SellingValue = GetSellingValue(stockItem, transactionType, issuePrice, quantity, worksOrder);
            stockTransaction.DueDatePurchaseOrders = dueDate;
            stockTransaction.SecondStockReference = reference2;
            stockTransaction.TimeStamp = dateAndTime.ToString("HH:mm:ss");
            stockTransaction.Comment = comment;
            stockTransaction.WorksOrderReference = worksOrder;
            stockTransaction.UniqueTranId = uniqueId;

            // Landed cost is stored as a positive total for the converted quantity, whichever way
            // the stock moves.
            if (applyLandedCosts)
            {
                stockTransaction.TotalLandedCost = Math.Abs(landedCost * CallarexExtensions.ConvertQuantity(stockItem, quantity));
            }

            // The transaction must be in the context before UpdateStockBalances runs, because the
            // balance and nominal steps read its signed quantity and cost.
            companyContext.StockTransactions.Add(stockTransaction);

            UpdateStockBalances(stockItem, stockTransaction, companyContext, systemContext, stockToNominal, useCostCentres, useProjects, useDepartments, updateBalances);

            return stockTransaction;
        }

        /// <summary>
        /// Make stock adjustment
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="warehouseCode"></param>
        /// <param name="date"></param>
        /// <param name="quantity"></param>
        /// <param name="reference"></param>
        /// <param name="comment"></param>
        /// <param name="companyContext"></param>
        /// <param name="systemContext"></param>
        /// <param name="unitCost"></param>
        /// <param name="stockToNominal"></param>
        /// <param name="updateBalances"></param>
        /// <param name="useCostCentres"></param>
        /// <param name="useProjects"></param>
        /// <param name="useDepartments"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void StockAdjustment(StockItem stockItem, string warehouseCode, DateTime? date, decimal quantity, string reference, string comment,
                                           CompanyDatabase companyContext, SystemDatabase systemContext,
                                           decimal unitCost = 0,
                                           bool stockToNominal = false, bool updateBalances = false, bool useCostCentres = false, bool useProjects = false, bool useDepartments = false)
        {
            // Only stockItem and companyContext are checked; StockProfile is used below without a
            // null check, so the item must have its profile loaded.
            if (stockItem == null)
            {
                throw new ArgumentNullException(nameof(stockItem));
            }

            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }
            
            // createNew makes sure a warehouse record exists for the landed cost and average cost
            // steps that follow.
            StockPerWarehouse stockPerWarehouse = GetStockPerWarehouse(stockItem.StockReference, warehouseCode, companyContext, true);

            decimal costPrice = GetCostPrice(stockItem, companyContext, warehouseCode);

            // A unit cost of zero means "use the current cost", taken from the warehouse when it
            // has one set and otherwise from the item.
            if (unitCost == 0)
            {
                unitCost = costPrice;
            }

            bool applyLandedCosts = stockItem.ApplyLandedCosts;

            // Landed cost is used only for items that apply it, taking the warehouse value unless
            // that is zero and then the item's value.
            decimal landedCost = applyLandedCosts ? (stockPerWarehouse.UnitLandedCost == 0 ? stockItem.UnitLandedCost : stockPerWarehouse.UnitLandedCost) : 0;

            decimal quantityOverAvailable = 0;

            // For FIFO items a negative adjustment consumes the oldest layers, may replace
            // unitCost and landedCost with blended values, and sends any shortfall to
            // NegativeStock.
            if (stockItem.StockProfile.Fifo && (quantity < 0))
            {
                quantityOverAvailable = FifoStock(stockItem, warehouseCode, quantity, "J", date, ref unitCost, ref landedCost, companyContext);
            }

            // A positive adjustment while the warehouse is below zero first pays off the recorded
            // shortfall, returning how much of the new stock that used.
            if (stockItem.StockProfile.Fifo && (stockPerWarehouse.QuantityInStock < 0) && (quantity > 0))
            {
                quantityOverAvailable = NegativeStock(stockItem, warehouseCode, quantity, "J", date, companyContext);
            }

            // Average cost is updated before posting, so that it weighs the stock held before the
            // adjustment, using the unit cost, which the FIFO step may have blended.
            if (stockItem.StockProfile.AverageCost)
            {
                UpdateAverageCost(stockItem, stockPerWarehouse, quantity, unitCost);
            }

            // For a positive FIFO adjustment of 10 with a shortfall of 4, moved is Min(10, 4) = 4,
            // leaving 6 open as a new layer. Without FIFO, moved is 0 for positive quantities and
            // equals the quantity itself for negative ones.
            PostStockTransaction(stockItem, warehouseCode, "J", date, quantity, Math.Min(quantity, quantityOverAvailable), reference, companyContext,
                                 systemContext,
                                 "", unitCost, 0, null, "", comment, "", applyLandedCosts, landedCost, stockToNominal, useCostCentres, useProjects, useDepartments, updateBalances);
        }

        /// <summary>
        /// Stock Issue
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="warehouseCode"></param>
        /// <param name="date"></param>
        /// <param name="quantity"></param>
        /// <param name="reference"></param>
        /// <param name="companyContext"></param>
        /// <param name="systemContext"></param>
        /// <param name="updateBalances"></param>
        /// <param name="stockToNominal"></param>
        /// <param name="comment"></param>
        /// <param name="account"></param>
        /// <param name="reference2"></param>
        /// <param name="issuePrice"></param>
        /// <param name="cxUnique"></param>
        /// <param name="worksOrderRef"></param>
        /// <param name="dueDate"></param>
        /// <param name="kitting"></param>
        /// <param name="useCostCentres"></param>
        /// <param name="useProjects"></param>
        /// <param name="useDepartments"></param>
        /// <param name="lcActive"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public static string StockIssue(StockItem stockItem, string warehouseCode, DateTime? date,
                                      decimal quantity, string reference,
                                      CompanyDatabase companyContext, SystemDatabase systemContext,
                                      bool updateBalances, bool stockToNominal,
                                      string comment = "",
                                      string account = "",
                                      string reference2 = "",
                                      decimal? issuePrice = null,
                                      string cxUnique = "",
                                      string worksOrderRef = "",
                                      DateTime? dueDate = null,
                                      bool kitting = false,
                                      bool useCostCentres = false,
                                      bool useProjects = false,
                                      bool useDepartments = false,
                                      bool lcActive = false)
        {
            // There is no companyContext check here, but GetCostPrice throws for a null context;
            // StockProfile must be loaded because it is read below.
            if (stockItem == null)
            {
                throw new ArgumentNullException(nameof(stockItem));
            }

            // The starting cost comes from the warehouse, or from the item when the warehouse cost
            // is zero or missing. FIFO may replace it below.
            decimal costPrice = GetCostPrice(stockItem, companyContext, warehouseCode);
            decimal landedCost = 0;

            // When no issue price is given, the profile chooses one: "S" gives the item selling
            // price, "L" gives the last cost price, and anything else gives the item cost price.
            // All three are item-level values, not warehouse values.
            if (issuePrice == null)
            {

                switch (stockItem.StockProfile.DefaultIssuePrice)
                {
                    case "S":
                        issuePrice = stockItem.SellingPrice;
                        break;

                    case "L":
                        issuePrice = stockItem.LastCostPrice;
                        break;

                    default:
                        issuePrice = stockItem.CostPrice;
                        break;
                }
            }

            // FIFO consumption can replace costPrice with a blended unit cost. landedCost starts
            // at zero, so any uncovered part adds nothing to landed cost, and the returned
            // quantity is not used.
            if (stockItem.StockProfile.Fifo)
            {
                FifoStock(stockItem, warehouseCode, quantity, "I", date, ref costPrice, ref landedCost, companyContext);
            }

            // The issue is posted with zero moved and with dueDate defaulting to the issue date;
            // lcActive, not the item's own setting, decides whether a landed cost total is stored.
            PostStockTransaction(stockItem, warehouseCode, "I", date, quantity, 0, reference, companyContext,
                                 systemContext,
                                 account, costPrice, issuePrice.Value, dueDate ?? date, reference2,
                                 comment, worksOrderRef,
                                 lcActive, landedCost, stockToNominal, useCostCentres, useProjects, useDepartments, updateBalances);

            // Every path that reaches the end returns an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Update average cost price
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="stockPerWarehouse"></param>
        /// <param name="quantity"></param>
        /// <param name="unitCost"></param>
        private static void UpdateAverageCost(StockItem stockItem, StockPerWarehouse stockPerWarehouse, decimal quantity, decimal unitCost)
        {
            // update warehouse average cost price
            if (stockPerWarehouse.StockCostPrice != 0)
            {
                // The warehouse average is kept only once the warehouse has a non-zero cost. With
                // 10 in stock at 2.00 and 5 added at 3.00 it becomes (20 + 15) / 15 ≈ 2.333.
                if ((stockPerWarehouse.QuantityInStock > 0) && ((stockPerWarehouse.QuantityInStock + quantity) != 0))
                {
                    stockPerWarehouse.StockCostPrice = ((stockPerWarehouse.QuantityInStock * stockPerWarehouse.StockCostPrice) + (quantity * unitCost)) /
                                                       (stockPerWarehouse.QuantityInStock + quantity);
                }
                else
                {
                    // When stock is not positive, or would end at exactly zero, the weighted
                    // formula is skipped and the incoming unit cost is used, which also avoids
                    // dividing by zero.
                    stockPerWarehouse.StockCostPrice = unitCost;
                }
            }

            // update item average cost price
            if ((stockItem.QuantityInStock > 0) && ((stockItem.QuantityInStock + quantity) != 0))
            {
                // The item-level average uses the same weighting over item totals and runs even
                // when the warehouse cost is zero.
                stockItem.CostPrice = ((stockItem.QuantityInStock * stockItem.CostPrice) + (quantity * unitCost)) /
                                       (stockItem.QuantityInStock + quantity);
            }
            else
            {
                stockItem.CostPrice = unitCost;
            }
        }

        /// <summary>
        /// Update company stock valuation
        /// </summary>
        /// <param name="companyId"></param>
        /// <param name="value"></param>
        /// <param name="systemContext"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void UpdateCompanyStockValuation(string companyId, decimal value, SystemDatabase systemContext)
        {
            if (systemContext == null)
            {
                throw new ArgumentNullException(nameof(systemContext));
            }

            // SingleOrDefault throws if more than one control row shares the company id.
            SystemCompanyControl systemCompanyControl = systemContext.SystemCompanyControls.SingleOrDefault(c => c.CompanyId == companyId);

            if (systemCompanyControl == null)
            {
                // An unknown company id is ignored, with no error raised.
                return;
            }

            // The value is added, so a negative value lowers the valuation.
            systemCompanyControl.StockValuation += value;
        }

        /// <summary>
        /// Adds one movement to the per-date historical row, accumulating quantity, cost value,
        /// selling value and work-in-progress totals. Unit prices and landed cost are replaced with
        /// the current ones rather than summed.
        /// </summary>
        private static void UpdateHistoricalStock(StockItem stockItem, string warehouseCode, DateTime? date, string binNumber, string type, decimal quantity, decimal costValue, CompanyDatabase companyContext,
            decimal wipValue = 0, decimal wipQuantity = 0)
        {
            StockHistoricalStock historicalStock = GetHistoricalStock(stockItem.StockReference, warehouseCode, date, binNumber, companyContext);

            // UpdateStockBalances passes an issue's quantity already made positive, and this flips
            // it back, so an issue stored as -5 arrives as 5 and is recorded as -5.
            if (type == "I")
            {
                quantity = -quantity;
            }

            decimal costPrice = GetCostPrice(stockItem, companyContext, warehouseCode);
            decimal sellingPrice = GetSellingPrice(stockItem, companyContext, warehouseCode);

            // The selling value uses today's selling price times the signed quantity, so issues
            // lower it.
            decimal sellingValue = sellingPrice * quantity;

            // update Historical stock
            historicalStock.Quantity += quantity;
            historicalStock.CostValue += costValue;
            // Landed cost is overwritten with the item's unit landed cost, not added up like the
            // totals.
            historicalStock.LandedCost = stockItem.UnitLandedCost;
            historicalStock.SellingValue += sellingValue;

            historicalStock.CompWipValue += wipValue;
            historicalStock.CompWipQuantity += wipQuantity;

            historicalStock.CostPrice = costPrice;
            historicalStock.SellingPrice = sellingPrice;
        }

        /// <summary>
        /// Update Stock Allocation
        /// </summary>
        /// <param name="stockReference"></param>
        /// <param name="warehouseCode"></param>
        /// <param name="document"></param>
        /// <param name="quantity"></param>
        /// <param name="companyContext"></param>
        /// <returns></returns>
        public static decimal UpdateStockAllocation(string stockReference, string warehouseCode, string document, decimal quantity, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            {
                throw new ArgumentNullException(nameof(companyContext));
            }

            // Finds this document's partly or fully open allocation rows; no ordering is applied,
            // so rows are used in whatever order the query returns them.
            List<StockTransaction> stockTransactions = companyContext.StockTransactions.Where(t => (t.StockReference == stockReference)
                                                                                                   && (t.WarehouseReference == warehouseCode)
                                                                                                   && (t.Quantity > 0)
                                                                                                   && (t.QuantityMoved < t.Quantity)
                                                                                                   && (t.TransType == "A")
                                                                                                   && (t.SecondStockReference == document)).ToList();

            decimal quantityToUpdate = quantity;

            foreach (StockTransaction stockTransaction in stockTransactions)
            {
                // Moves as much of each row as is still open. For 8 against rows with 5 and 5
                // open, it takes 5 then 3 and returns 8; with only 5 open in total it returns 5. A
                // negative quantity lowers QuantityMoved on the first row and ends the loop.
                decimal quantityToProcess = Math.Min(quantityToUpdate, stockTransaction.Quantity - stockTransaction.QuantityMoved);

                stockTransaction.QuantityMoved += quantityToProcess;
                quantityToUpdate -= quantityToProcess;

                if (quantityToUpdate == 0)
                {
                    break;
                }
            }

            // Returns how much was actually applied: the request minus whatever could not be
            // placed.
            return quantity - quantityToUpdate;
        }

        /// <summary>
        /// Update stock balances
        /// </summary>
        /// <param name="stockItem"></param>
        /// <param name="stockTransaction"></param>
        /// <param name="companyContext"></param>
        /// <param name="systemContext"></param>
        /// <param name="stockToNominal"></param>
        /// <param name="useCostCentres"></param>
        /// <param name="useProjects"></param>
        /// <param name="useDepartments"></param>
        /// <param name="updateBalances"></param>
        private static void UpdateStockBalances(
            StockItem stockItem,
            StockTransaction stockTransaction,
            CompanyDatabase companyContext,
            SystemDatabase systemContext,
            bool stockToNominal = false,
            bool useCostCentres = false,
            bool useProjects = false,
            bool useDepartments = false,
            bool updateBalances = false)
        {
            DateTime dateAndTime = DateTime.Now;

            // createNew ensures a record exists, so a first movement into a new warehouse starts
            // its counters from the new record's values.
            StockPerWarehouse stockPerWarehouse = GetStockPerWarehouse(stockItem.StockReference, stockTransaction.WarehouseReference, companyContext, true);

            // update stock per warehouse
            stockPerWarehouse.QuantityInStock += stockTransaction.Quantity;
            // Stock in hand and free stock both move by the signed quantity, so issues lower them
            // and receipts raise them; allocations are not touched.
            stockPerWarehouse.FreeStock += stockTransaction.Quantity;
            stockPerWarehouse.LastUpdatedDate = dateAndTime.Date;
            stockPerWarehouse.LastUpdatedTime = dateAndTime.ToString("HH:mm:ss");

            // update stock item
            stockItem.QuantityInStock += stockTransaction.Quantity;
            stockItem.FreeStockQuantity += stockTransaction.Quantity;
            stockItem.UpdateDate = dateAndTime.Date;
            stockItem.UpdateTime = dateAndTime.ToString("HH:mm:ss");

            if (stockTransaction.TransType == "I")
            {
                // An issue's quantity is negative, so subtracting it raises the period issue
                // total, e.g. an issue of 5 adds 5.
                stockPerWarehouse.PeriodCurrentIssueTotal -= stockTransaction.Quantity;
                // Last-issue dates only move forward from an earlier or empty one, so back-dated
                // issues leave them unchanged.
                stockPerWarehouse.LastIssueDate = stockTransaction.Date.GreaterThan(stockPerWarehouse.LastIssueDate) ? stockTransaction.Date : stockPerWarehouse.LastIssueDate;

                stockItem.LastIssued = stockTransaction.Date.GreaterThan(stockItem.LastIssued) ? stockTransaction.Date : stockItem.LastIssued;
            }

            // Because an issue's CostPrice is already a total, the cost value for an issue is
            // minus it. For other types it multiplies the unit cost by the quantity.
            UpdateHistoricalStock(stockItem, stockTransaction.WarehouseReference, stockTransaction.Date, stockPerWarehouse.BinNumber, stockTransaction.TransType, stockTransaction.TransType == "I" ? -stockTransaction.Quantity : stockTransaction.Quantity, (stockTransaction.TransType == "I" ? -1 : stockTransaction.Quantity) * stockTransaction.CostPrice, companyContext);

            // The valuation changes only when the caller asks for it.
            if (updateBalances)
            {
                // The valuation change is the converted quantity times the converted cost, and
                // takes the sign of the quantity; an issue's cost is already its total.
                decimal quantity2 = (stockTransaction.TransType == "I" ? -1 : CallarexExtensions.ConvertQuantity(stockItem, stockTransaction.Quantity)) * CallarexExtensions.ConvertPrice(stockItem, stockTransaction.CostPrice);
                UpdateCompanyStockValuation(companyContext.CompanyId, quantity2, systemContext);
            }

            // Nominal transfer lines are written only when the caller asks for them.
            if (stockToNominal)
            {
                UpdateStockNominalTransfer(stockTransaction, companyContext, useCostCentres, useProjects, useDepartments);
            }
        }

        /// <summary>
        /// Update nominal account transfer file.
        /// </summary>
        /// <param name="stockTransaction"></param>
        /// <param name="companyContext"></param>
        /// <param name="useCostCentres"></param>
        /// <param name="useProjects"></param>
        /// <param name="useDepartments"></param>
        private static void UpdateStockNominalTransfer(StockTransaction stockTransaction, CompanyDatabase companyContext,
            bool useCostCentres = false, bool useProjects = false, bool useDepartments = false)
        {
            // work out nominal value of stock movement in pence
            StockItem stockItem = GetStockItem(stockTransaction.StockReference, companyContext);

            // The sign is flipped so that, after the quantity step below, a positive result means
            // stock value added; for an issue the stored cost is already a total, so it stays as
            // the negative of that total.
            decimal nominalValue = -CallarexExtensions.ConvertPrice(stockItem, stockTransaction.CostPrice);

            if (stockTransaction.TransType != "I")
            {
                // if this is not an issue need to factor in the quantity
                nominalValue = Math.Round(-nominalValue * CallarexExtensions.ConvertQuantity(stockItem, stockTransaction.Quantity), 2);
            }

            // The item's category and the company's single nominal options row supply the account
            // codes; SingleOrDefault throws if there is more than one options row.
            StockCategory category = stockItem.StockCategory;

            NominalOption nominalOptions = companyContext.NominalOptions.SingleOrDefault();

            // goods in/out
            string nominalAccountCode = GetGoodsIO(stockTransaction.TransType, stockTransaction.Quantity, category, nominalOptions);

            // stock
            string nominalAccountCode2 = CallarexCommonFunctions.FirstNonEmptyString(category.StockAccountCode, nominalOptions.StockAccountCode);

            // The warehouse supplies the cost centre, which is used only when cost centres are on
            // and is shared by both lines.
            StockWarehouse warehouse = GetWarehouse(stockTransaction.WarehouseReference, companyContext);

            string nominalCostCentre = useCostCentres ? warehouse.CostCentreCode : string.Empty;

            // The reference joins the trimmed stock, warehouse and transaction references,
            // separated by spaces.
            string reference = stockTransaction.StockReference.Trim() + " " + stockTransaction.WarehouseReference.Trim() + " " + stockTransaction.Reference.Trim();

            // comment
            string comment = CallarexCommonFunctions.FirstNonEmptyString(stockTransaction.Comment, stockTransaction.SecondStockReference + stockTransaction.AccountCode);

            // One short id is stamped on both lines so the pair can be matched, next to the full
            // transaction id.
            string uniqueId = CallarexExtensions.Right(CallarexCommonFunctions.UniqueId(), 8);

            // The account record is read only to decide the project and department codes below.
            NominalAccount nominalAccount = CallarexNominalLedgerFunctions.GetNominalAccount(nominalAccountCode, nominalCostCentre, companyContext);

            StockNominalTransfer nominalTransfer = companyContext.GetNewStockNominalTransfer(true, true);
            nominalTransfer.NominalAccountCode = nominalAccountCode;
            nominalTransfer.CostCentreCode = nominalCostCentre;
            nominalTransfer.StockType = stockTransaction.TransType;
            nominalTransfer.StockTranDate = stockTransaction.Date;
            // The two lines carry opposite values and so sum to zero: +10 at 2.00 gives -20.00
            // here and +20.00 on the stock line, while an issue costing 15.00 gives +15.00 here
            // and -15.00 on the stock line.
            nominalTransfer.Value = -nominalValue;
            nominalTransfer.Reference = reference;
            nominalTransfer.Comment = comment;
            nominalTransfer.SourceCompany = companyContext.CompanyId;
            nominalTransfer.ItemDescription = stockItem.Description;
            nominalTransfer.UniqueId = uniqueId;
            nominalTransfer.TransactionId = stockTransaction.UniqueTranId;
            // A project or department code is copied only when that dimension is switched on and
            // the account's Allow value is above 1; otherwise it is left empty.
            nominalTransfer.NominalProjectCode = (useProjects && (nominalAccount.AllowProject > 1)) ? nominalAccount.NominalProjectCode : string.Empty;
            nominalTransfer.NominalDepartmentCode = (useDepartments && (nominalAccount.AllowDepartment > 1)) ? nominalAccount.NominalDepartmentCode : string.Empty;
            // A zero quantity is labelled as goods in here, while GetGoodsIO sends zero to the
            // outward account.
            nominalTransfer.MovementType = stockTransaction.Quantity < 0 ? "GOODS_OUT" : "GOODS_IN";
            nominalTransfer.NominalLedgerPostingDate = stockTransaction.Date;

            companyContext.StockNominalTransfers.Add(nominalTransfer);

            NominalAccount nominalAccount2 = CallarexNominalLedgerFunctions.GetNominalAccount(nominalAccountCode2, nominalCostCentre, companyContext);

            StockNominalTransfer nominalTransfer2 = companyContext.GetNewStockNominalTransfer(true, true);
            nominalTransfer2.NominalAccountCode = nominalAccountCode2;
            nominalTransfer2.CostCentreCode = nominalCostCentre;
            nominalTransfer2.StockType = stockTransaction.TransType;
            nominalTransfer2.StockTranDate = stockTransaction.Date;
            // The stock account line holds the value with the sign of the stock movement, so stock
            // added shows a positive value.
            nominalTransfer2.Value = nominalValue;
            nominalTransfer2.Reference = reference;
            nominalTransfer2.Comment = comment;
            nominalTransfer2.SourceCompany = companyContext.CompanyId;
            nominalTransfer2.ItemDescription = stockItem.Description;
            nominalTransfer2.UniqueId = uniqueId;
            nominalTransfer2.TransactionId = stockTransaction.UniqueTranId;
            nominalTransfer2.NominalProjectCode = (useProjects && (nominalAccount2.AllowProject > 1)) ? nominalAccount2.NominalProjectCode : string.Empty;
            nominalTransfer2.NominalDepartmentCode = (useDepartments && (nominalAccount2.AllowDepartment > 1)) ? nominalAccount2.NominalDepartmentCode : string.Empty;
            // This line is marked as the stock valuation side of the pair, as opposed to the goods
            // in or goods out side.
            nominalTransfer2.MovementType = "STOCK_VAL";
            nominalTransfer2.NominalLedgerPostingDate = stockTransaction.Date;

            companyContext.StockNominalTransfers.Add(nominalTransfer2);
        }

    }
}
