using Pegasus.Opera3SE.Data.OperaORM.Company.Context;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;

namespace GalvaLor
{
    /// <summary>Sales Order Processing functions.</summary>
    [CLSCompliant(false)]
    public static class CallarexSopFunctions
    {
        /// <summary>Calculates the document totals.</summary>
        /// <param name="header">The sales transaction header.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static void CalculateDocumentTotals(SOPHeader header, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (header == null) throw new System.ArgumentNullException(nameof(header));
            if (companyContext == null) throw new System.ArgumentNullException(nameof(companyContext));

            // ---------------------------------------------------------
            // Calculate totals.
            // ---------------------------------------------------------
            var transactionTotals = companyContext.SOPTransactions
                .Where(t => t.DocumentNumber == header.DocumentNumber && t.Status == "A")
                .GroupBy(t => t.DocumentNumber)
                .Select
                (
                    g => new Models.SopTransactionTotalsDTO()
                    {
                        GoodsValue = g.Sum(t => t.GoodsValue),
                        OverallDiscountAmount = g.Sum(t => t.OverallDiscountAmount),
                        VatAmount = g.Sum(t => t.VatAmount),
                        Settlement1Discount = g.Sum(t => t.Settlement1Discount),
                        Settlement2Discount = g.Sum(t => t.Settlement2Discount),
                    }
                )
                .ToList();

            // A document with no active lines totals zero.
            if (transactionTotals.Count == 0) transactionTotals.Add(new Models.SopTransactionTotalsDTO());

            // Home decimals are fixed at 2 here, so this divisor is 100 whatever the line decimals
            // were.
            int homeDecimals = 2;
            int decimalTable = (int)Math.Pow(10, homeDecimals);

            // Line totals are in smallest units, so dividing by 100 gives the header amount, e.g.
            // goods 12500 less discount 500 gives 120.00.
            header.ExcludingVat = (transactionTotals[0].GoodsValue - transactionTotals[0].OverallDiscountAmount) / decimalTable;
            header.OverallDiscountValue = transactionTotals[0].OverallDiscountAmount / decimalTable;
            header.Vat = transactionTotals[0].VatAmount / decimalTable;
            header.Settlement1DiscountAmount = transactionTotals[0].Settlement1Discount / decimalTable;
            header.Settlement2DiscountAmount = transactionTotals[0].Settlement2Discount / decimalTable;

            companyContext.SaveChanges();
        }

        /// <summary>Calculates the line discount.</summary>
        /// <param name="line">The sales transaction line.</param>
        /// <param name="salesAccount">The sales account.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static void CalculateLineDiscount(SOPTransaction line, SalesAccount salesAccount, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (line == null) throw new ArgumentNullException(nameof(line));
            if (salesAccount == null) throw new ArgumentNullException(nameof(salesAccount));

            // ---------------------------------------------------------
            // No stock code -or- line discount already entered.
            // ---------------------------------------------------------
            if (line.Discount != 0 || line.StockItem is null || !line.StockItem.LineDiscount) return;

            // ---------------------------------------------------------
            // Get sales terms.
            // ---------------------------------------------------------
            var salesTerms = CallarexSalesLedgerFunctions.GetSalesTerms(salesAccount.SalesAccountCode, salesAccount.TermsProfileCode, companyContext);

            // ---------------------------------------------------------
            // Get stock discount matrix.
            // ---------------------------------------------------------
            var stockDiscountMatrix = GetStockDiscountMatrix(salesAccount.SalesAccountCode, salesTerms.DiscountGroup, line.StockItem.DiscountMatrixCode, companyContext);

            // With no matrix for either the account or its discount group, the line discount stays
            // as it was.
            if (stockDiscountMatrix != null)
            {
                GetDiscounts(line, stockDiscountMatrix);
            }
        }

        /// <summary>Calculates the line quantity.</summary>
        /// <param name="quantity">The sales order transaction quantity.</param>
        /// <param name="stockItem">The stock item.</param>
        /// <returns>Returns the line quantity.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="stockItem"/> is <see langword="null"/>.</exception>
        public static decimal CalculateLineQuantity(decimal quantity, StockItem stockItem)
        {
            if (stockItem == null) throw new System.ArgumentNullException(nameof(stockItem));

            // A zero factor falls back to ten to the power of the quantity decimals, e.g. 2.5 with
            // 2 decimals gives 250.
            return quantity * (stockItem.StockProfile.Factor == 0 ? (int)Math.Pow(10, (int)stockItem.StockProfile.QDecimalPlaces)  :  stockItem.StockProfile.Factor);
        }

        /// <summary>Calculates the line values.</summary>
        /// <param name="line">The sales transaction line.</param>
        /// <param name="header">The sales transaction header.</param>
        /// <param name="homeDecimals">The home decimals for rounding.</param>
        /// <returns>Returns the line amount excluding VAT.</returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static decimal CalculateLineValues(SOPTransaction line, SOPHeader header, decimal homeDecimals = 2)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (line == null) throw new System.ArgumentNullException(nameof(line));
            if (header == null) throw new System.ArgumentNullException(nameof(header));

            // ---------------------------------------------------------
            // Values for calculations.
            // ---------------------------------------------------------
            var convertedQuantity = line.StockItem.ConvertQuantity(line.LineQuantity);
            // Item price is stored scaled by the foreign unit decimals, e.g. 12345 with 3 decimals
            // gives 12.345.
            var unitPrice = line.ItemPrice / (int)Math.Pow(10, (int)line.ForeignUnitDecimal);
            var calulationDecimals = string.IsNullOrWhiteSpace(line.CurrencyCode) ? homeDecimals : line.ForeignDecimalPlaces;

            // ---------------------------------------------------------
            // Calculate goods value.
            // ---------------------------------------------------------
            line.GoodsValue = (convertedQuantity * unitPrice * (int)Math.Pow(10, (int)calulationDecimals)).Round();

            // ---------------------------------------------------------
            // Apply line discount.
            // ---------------------------------------------------------
            line.DiscountAmount = ((line.GoodsValue - 0.01M) * (line.Discount / 100M)).Round(); // Round down line discount - 87 OPERA3 BEHAVIOR!
            line.GoodsValue -= line.DiscountAmount;

            // -------------------------------------------------------------------
            // Overall discount. Apply only if flag set.
            // -------------------------------------------------------------------
            line.OverallDiscountAmount = line.OverallDiscount ? (line.GoodsValue * (header.OverallDiscount / 100)).Round() : 0;
            // Amount excluding VAT is goods after line discount less overall discount, and is the
            // base for settlement discounts and VAT.
            var amountExclVat = line.GoodsValue - line.OverallDiscountAmount;

            // -------------------------------------------------------------------
            // Settlement discount. Apply only if flag set.
            // -------------------------------------------------------------------
            line.Settlement1Discount = line.SettlementDiscount ? (amountExclVat * (header.Sett1Discount / 100)).Round() : 0;
            line.Settlement2Discount = line.SettlementDiscount ? (amountExclVat * (header.Sett2Discount / 100)).Round() : 0;

            // -------------------------------------------------------------------
            // VAT and line value.
            // -------------------------------------------------------------------
            line.VatAmount = ((amountExclVat - line.Settlement1Discount) * (line.VatRate / 100)).Round();
            // Line value adds VAT to the amount before settlement discounts, so settlement
            // discounts are not taken off the line value.
            line.LineValue = amountExclVat + line.VatAmount;

            // -------------------------------------------------------------------
            // Return line amount excluding VAT.
            // -------------------------------------------------------------------
            return (amountExclVat);
        }

        /// <summary>Gets the chained line discount.</summary>
        /// <param name="line">The sales transaction line.</param>
        /// <param name="discountMatrix">The stock discount matrix.</param>
        private static void GetChainedDiscount(SOPTransaction line, StockDiscountMatrix discountMatrix)
        {
            // ------------------------------------------------------
            // Only if the first discount column is populated.
            // ------------------------------------------------------
            if (discountMatrix.QuantityBreak1DiscountPercentage > 0)
            {
                var lessValue = 100M;
                // The memo heading shows the matrix discount field, while the listed percentages
                // come from the first three break discount percentages.
                var memoBuilder = new StringBuilder(string.Format("Chained Discount - Less {0:F2}%", discountMatrix.Discount));

                // -------------------------------------------------------------
                // Chained discounts only consider the first 3.
                // -------------------------------------------------------------
                var discountArray = new decimal[] { discountMatrix.QuantityBreak1DiscountPercentage, discountMatrix.QuantityBreak2DiscountPercentage, discountMatrix.QuantityBreak3DiscountPercentage };

                // Each percentage applies to what remains after the earlier ones, e.g. 10% then 5%
                // gives 10 plus 4.5, a total of 14.5%, not 15%.
                for (int discountCounter = 0; discountCounter < 3; discountCounter++)
                {
                    if (discountArray[discountCounter] > 0)
                    {
                        var amountDiscounted = lessValue * (discountArray[discountCounter] / 100);

                        // Adds to the existing discount rather than replacing it; the caller only
                        // reaches this when the line discount was zero.
                        line.Discount += amountDiscounted;
                        lessValue -= amountDiscounted;

                        memoBuilder.Append(string.Format(", {0}%", discountArray[discountCounter]));
                    }
                }

                // Appends to any existing memo, putting a line break first only when the memo
                // already has text.
                line.Memo += (string.IsNullOrWhiteSpace(line.Memo) ? "" : Environment.NewLine) + memoBuilder.ToString();
            }
        }

        /// <summary>Gets the qty break discounts.</summary>
        /// <param name="line">The sales transaction line.</param>
        /// <param name="discountMatrix">The stock discount matrix.</param>
        private static void GetDiscounts(SOPTransaction line, StockDiscountMatrix discountMatrix)
        {
            // ------------------------------------------------------
            // If chained discount.
            // ------------------------------------------------------
            if (discountMatrix.QuantityBreak1DiscountPercentage > 0)
            {
                // A positive first chained percentage means the quantity-break table is ignored
                // entirely.
                GetChainedDiscount(line, discountMatrix);
                return;
            }

            // ------------------------------------------------------
            // Convert to unit of measure from warehouse stock EQV. 
            // ------------------------------------------------------
            var convertedQuantity = line.StockItem.ConvertQuantity(line.LineQuantity);

            // ------------------------------------------------------
            // Setup arrays.
            // ------------------------------------------------------
            var quantityBreaks = new decimal[] { discountMatrix.QuantityBreak1, discountMatrix.QuantityBreak2, discountMatrix.QuantityBreak3, discountMatrix.QuantityBreak4,
                                                       discountMatrix.QuantityBreak5, discountMatrix.QuantityBreak6, discountMatrix.QuantityBreak7, discountMatrix.QuantityBreak8,
                                                       discountMatrix.QuantityBreak9, discountMatrix.QuantityBreak10 };

            var quantityDiscounts = new decimal[] { discountMatrix.QuantityBreak1Discount, discountMatrix.QuantityBreak2Discount, discountMatrix.QuantityBreak3Discount,
                                                         discountMatrix.QuantityBreak4Discount, discountMatrix.QuantityBreak5Discount, discountMatrix.QuantityBreak6Discount,
                                                         discountMatrix.QuantityBreak7Discount, discountMatrix.QuantityBreak8Discount, discountMatrix.QuantityBreak9Discount,
                                                         discountMatrix.QuantityBreak10Discount };

            // ------------------------------------------------------
            // Set discount.
            // ------------------------------------------------------
            line.Discount = GetQuantityBreakDiscount(convertedQuantity, quantityBreaks, quantityDiscounts);
        }

        /// <summary>Determines whether a document exists.</summary>
        /// <param name="documentNumber">The document number to check.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns <see langword="true"/> if document number exists, <see langword="false"/> if document number does not exist.</returns>
        /// <exception cref="System.ArgumentNullException">companyContext</exception>
        public static bool DocumentExists(string documentNumber, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            return (companyContext.SOPHeaders.Any(h => h.DocumentNumber == documentNumber));
        }

        /// <summary>Gets the qty break subscript.</summary>
        /// <param name="quantity">The sales transaction quantity.</param>
        /// <param name="quantityBreaks">The quantity breaks.</param>
        /// <returns>Returns qty break subscript or -1 if quantity does not fit into a break specified.</returns>
        /// <exception cref="System.ArgumentNullException">quantityBreaks</exception>
        private static int GetQuantityBreak(decimal quantity, decimal[] quantityBreaks)
        {
            // ------------------------------------------------------
            // Validate parameters.
            // ------------------------------------------------------
            if (quantityBreaks == null) throw new ArgumentNullException(nameof(quantityBreaks));
            int subscript = -1;

            // Breaks are read in order and must rise; the first zero or first break above the
            // quantity ends the search.
            for (int counter = 0; counter < 10; counter++)
            {
                // A quantity below the first break, or a zero first break, returns -1, meaning no
                // break applies.
                if (quantityBreaks[counter] == 0 || quantity < quantityBreaks[counter])
                {
                    return (subscript);
                }
                else
                {
                    if (quantity >= quantityBreaks[counter])
                    {
                        subscript = counter;
                    }
                }
            }
            return (subscript);
        }

        /// <summary>Gets the quantity discount.</summary>
        /// <param name="quantity">The sales transaction quantity.</param>
        /// <param name="quantityBreaks">The quantity breaks.</param>
        /// <param name="quantityDiscounts">The quantity discounts.</param>
        /// <returns>Returns the discount applicable for the transaction qty.</returns>
        /// <exception cref="System.ArgumentNullException">quantityDiscounts</exception>
        private static decimal GetQuantityBreakDiscount(decimal quantity, decimal[] quantityBreaks, decimal[] quantityDiscounts)
        {
            // ------------------------------------------------------
            // Validate parameters.
            // ------------------------------------------------------
            if (quantityBreaks == null) throw new ArgumentNullException(nameof(quantityBreaks));
            if (quantityDiscounts == null) throw new ArgumentNullException(nameof(quantityDiscounts));

            // ------------------------------------------------------
            // Determine qty break from discount matrix.
            // ------------------------------------------------------
            var quantityBreak = GetQuantityBreak(quantity, quantityBreaks);

            // No applicable break gives a zero discount rather than an error.
            if (quantityBreak < 0)
            {
                return (0);
            }
            else
            {
                return (quantityDiscounts[quantityBreak]);
            }
        }

        /// <summary>Gets the selling price.</summary>
        /// <param name="line">The SOP Transaction record.</param>
        /// <param name="salesAccount">The sales account record.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns the selling price.</returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static decimal GetSellingPrice(SOPTransaction line, SalesAccount salesAccount, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (line == null) throw new System.ArgumentNullException(nameof(line));
            if (salesAccount == null) throw new System.ArgumentNullException(nameof(salesAccount));
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            // ---------------------------------------------------------
            // Get sales terms to determine price list.
            // ---------------------------------------------------------
            var salesTerms = CallarexSalesLedgerFunctions.GetSalesTerms(salesAccount.SalesAccountCode, salesAccount.TermsProfileCode, companyContext);

            // ---------------------------------------------------------
            // Get special price from customer price list.
            // ---------------------------------------------------------
            var specialPrice = GetSpecialPrice(line, salesTerms.PriceList, companyContext);

            // The order of checks sets priority: price-list price, then warehouse price, then item
            // sale price, then item next price, then standard selling price.
            if (specialPrice != null)
            {
                return (Convert.ToDecimal(specialPrice));
            }

            // ---------------------------------------------------------
            // Get selling price from Warehouse.
            // ---------------------------------------------------------
            var warehouse = CallarexStockFunctions.GetStockPerWarehouse(line.StockReference, line.LineWarehouseReference, companyContext, false);

            // A warehouse selling price of zero means none is set, so lookup falls through to the
            // item prices.
            if (warehouse != null && warehouse.StockSellingPrice != 0)
            {
                return warehouse.StockSellingPrice;
            }

            var stockItem = line.StockItem;

            // ---------------------------------------------------------
            // No special price -- get stock item sell/next price
            // ---------------------------------------------------------
            if (stockItem.SalePrice > 0 && line.Date >= stockItem.SaleStartDate && line.Date <= stockItem.SaleEndDate)
            {
                return stockItem.SalePrice;
            }

            // The next price has no end date; once its start date is reached it always applies.
            if (stockItem.NextPrice > 0 && line.Date >= stockItem.NextPriceStart)
            {
                return stockItem.NextPrice;
            }
            return stockItem.SellingPrice;
        }

        /// <summary>
        /// Gets the special price.
        /// </summary>
        /// <param name="line">The sales transaction line.</param>
        /// <param name="priceListCode">The price list code.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns special price from price list or <see langword="null"/> if not found.</returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        private static decimal? GetSpecialPrice(SOPTransaction line, string priceListCode, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (line == null) throw new System.ArgumentNullException(nameof(line));
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            // ---------------------------------------------------------
            // No price list specified.
            // ---------------------------------------------------------
            if (string.IsNullOrWhiteSpace(priceListCode)) return (null);

            // ---------------------------------------------------------
            // Get special price detail record from relevant price list
            // ---------------------------------------------------------
            var priceDetail = GetSpecialPriceDetail(priceListCode, line.CurrencyCode, line.StockReference, companyContext);

            if (priceDetail == null) return (null);

            // ---------------------------------------------------------
            // Determine which price.
            // ---------------------------------------------------------
            string priceType = "Selling";

            // The sale price needs the line date inside the sale window, both ends included; a
            // zero sale price is never chosen.
            if (priceDetail.SalePrice != 0 && line.Date >= priceDetail.StartSaleDate && line.Date <= priceDetail.EndSaleDate)
            {
                priceType = "Sale";
            }

            // Checked after the sale price, so an active next price overrides an active sale price
            // when both apply.
            if (priceDetail.NextSellingPrice != 0 && line.Date >= priceDetail.NextSpDate)
            {
                priceType = "Next";
            }

            // --------------------------------------------------------
            // Update line from detail record.
            // --------------------------------------------------------
            line.Description = priceDetail.Description;
            line.ForeignUnitDecimal = priceDetail.ForeignUnitDecimal;
            line.SettlementDiscount = priceDetail.SettlementDiscount;
            line.OverallDiscount = priceDetail.OverallDiscount;

            // ---------------------------------------------------------
            // Stock indicates no line discount -- set but can be overriden manually.
            // ---------------------------------------------------------
            if (!priceDetail.LineDiscount) line.Discount = 0;

            // ------------------------------------------------------
            // Setup and convert to unit of measure from warehouse
            // stock EQV (Equivalent). 
            // ------------------------------------------------------
            var convertedQuantity = line.StockItem.ConvertQuantity(line.LineQuantity);

            var quantityBreaks = new decimal[] { priceDetail.QuantityBreak1, priceDetail.QuantityBreak2, priceDetail.QuantityBreak3, priceDetail.QuantityBreak4,
                                                       priceDetail.QuantityBreak5, priceDetail.QuantityBreak6, priceDetail.QuantityBreak7, priceDetail.QuantityBreak8,
                                                       priceDetail.QuantityBreak9, priceDetail.QuantityBreak10 };
            var quantityBreak = GetQuantityBreak(convertedQuantity, quantityBreaks);

            // ------------------------------------------------------
            // Next price object does not have quantity levels.
            // ------------------------------------------------------
            if (priceType == "Next" && quantityBreak < 0)
            {
                return priceDetail.NextSellingPrice;
            }

            // Property names are built by reflection: e.g. break index 2 with price type "Sale"
            // gives "QuantityBreak3SalePrice", no break gives "SellingPrice", and index 9 uses the
            // "Pric" suffix, so renaming a model property breaks this lookup at run time.
            string priceName = (quantityBreak < 0 ? "" : $"QuantityBreak{quantityBreak + 1}") + priceType + (quantityBreak == 9 ? "Pric" : "Price");
            return Convert.ToDecimal(priceDetail.GetType().GetProperty(priceName).GetValue(priceDetail, null));
        }

        /// <summary>
        /// Gets the special price detail.
        /// </summary>
        /// <param name="priceListCode">The price list code.</param>
        /// <param name="currencyCode">The currency code.</param>
        /// <param name="stockReference">The stock reference.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns stock price detail record or <see langword="null"/> if not found.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if <paramref name="companyContext"/> is <see langword="null"/>.</exception>
        private static StockPriceDetail GetSpecialPriceDetail(string priceListCode, string currencyCode, string stockReference, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            // ---------------------------------------------------------
            //  Attempt to find the record for the currency code
            // ---------------------------------------------------------
            var priceDetail = companyContext.StockPriceDetails
                                .FirstOrDefault(p => p.PriceGroupCode == priceListCode &&
                                                     p.CurrencyCode == currencyCode &&
                                                     p.StockReference == stockReference);

            if (priceDetail != null) return (priceDetail);

            // With no currency on the line the first lookup already searched for the home price
            // record, so there is nothing to fall back to.
            if (string.IsNullOrWhiteSpace(currencyCode)) return (null);

            // ---------------------------------------------------------
            // Fallback: Attempt to find the record for the NULL currency code
            // ---------------------------------------------------------
            return companyContext.StockPriceDetails
                                .FirstOrDefault(p => p.PriceGroupCode == priceListCode &&
                                                     p.CurrencyCode == "   " && // Check explicitly for the 3-character NULL string
                                                     p.StockReference == stockReference);
        }

        /// <summary>Gets the stock discount matrix.</summary>
        /// <param name="customerAccountCode">The account code.</param>
        /// <param name="customerGroupCode">The customer group code.</param>
        /// <param name="productGroupCode">The product group code.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns relevant discount matrix record or null if none is applicable.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="companyContext"/> is <see langword="null"/>.</exception>
        private static StockDiscountMatrix GetStockDiscountMatrix(string customerAccountCode, string customerGroupCode, string productGroupCode, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            // Codes are left-aligned and space-padded to 8 and 4 characters to match the stored
            // key, e.g. "ABC" and "X1" give "ABC     X1  ".
            string key = $"{customerAccountCode,-8}{productGroupCode,-4}"; // Concatenate withut space.
            var stockDiscountMatrix = companyContext.StockDiscountMatrixes.FirstOrDefault(m => m.DiscountCode == key);

            if (stockDiscountMatrix != null) return (stockDiscountMatrix);

            // The account-specific matrix takes priority; the customer discount group is the
            // fallback.
            key = $"{customerGroupCode,-8}{productGroupCode,-4}"; // Concatenate withut space.
            return (companyContext.StockDiscountMatrixes.FirstOrDefault(m => m.DiscountCode == key));
        }

        /// <summary>Determines whether an invoice exists.</summary>
        /// <param name="invoiceNumber">The invoice number to check.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns <see langword="true" /> if invoice exists, <see langword="false" /> if document invoice does not exist.</returns>
        /// <exception cref="System.ArgumentNullException">companyContext</exception>
        public static bool InvoiceExists(string invoiceNumber, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            return (companyContext.SOPHeaders.Any(h => h.Invoice == invoiceNumber));
        }
        /// <summary>Gets the next free document record number.</summary>
        /// <param name="documentNumber">The SOP Transaction document number.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns the next record number for the document.</returns>
        /// <exception cref="System.ArgumentNullException">companyContext</exception>
        public static decimal NextRecordNumber(string documentNumber, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            // Casting to nullable makes Max return null on an empty document instead of throwing,
            // so the first line gets number 1.
            var maxRecordNumber = companyContext.SOPTransactions.Where(t => t.DocumentNumber == documentNumber).Max(t => (decimal?)t.RecordNumber);

            return ((maxRecordNumber ?? 0) + 1);
        }

        /// <summary>Gets the next free document number and increments NDX.</summary>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns the document number.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="companyContext"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.InvalidOperationException">SOP Options not initialised.</exception>
        /// <exception cref="System.InvalidOperationException">Unable to lock SOP Options record.</exception>
        public static string NextDocumentNumber(CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            var options = companyContext.SOPOptions.SingleOrDefault() ?? throw new InvalidOperationException($"SOP Options not initialised.");

            // The options row is locked before reading the number so that two users do not take
            // the same number.
            if (!options.LockRecord()) throw new InvalidOperationException("Unable to lock SOP Options record.");

            var documentNumber = options.DocumentNumber;

            // Both the document and invoice numbering pause half a second while locked before
            // checking for clashes.
            System.Threading.Thread.Sleep(500); // Opera3 sleeps too.

            // Skips numbers already used by an existing header, so the number returned is always
            // unused at the time of the check.
            while (DocumentExists(documentNumber, companyContext))
            {
                documentNumber = documentNumber.CallarexSyIncr();
            }

            // The stored next number is also moved past any used numbers, so the next call starts
            // on a free one.
            var nextDocumentNumber = documentNumber.CallarexSyIncr();

            while (DocumentExists(nextDocumentNumber, companyContext))
            {
                nextDocumentNumber = nextDocumentNumber.CallarexSyIncr();
            }

            options.DocumentNumber = nextDocumentNumber;

            companyContext.SaveChanges();

            // The number handed out is the free one found, not the stored next number.
            return (documentNumber);
        }

        /// <summary>Gets the next free invoice number and incrment NIN.</summary>
        /// <param name="companyContext">The company database context.</param>
        /// <returns>Returns the invoice number.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="companyContext"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.InvalidOperationException">SOP Options not initialised.</exception>
        /// <exception cref="System.InvalidOperationException">Unable to lock SOP Options record.</exception>
        public static string NextInvoiceNumber(CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            var options = companyContext.SOPOptions.SingleOrDefault() ?? throw new InvalidOperationException($"SOP Options not initialised.");

            if (!options.LockRecord()) throw new InvalidOperationException("Unable to lock SOP Options record.");

            string returnValue = options.InvoiceNumber;

            System.Threading.Thread.Sleep(500); // Opera3 sleeps too.

            // --------------------------------------------------------
            // Opera3 sleeps for 500 ticks here and probably on all
            // numbering for document numbers and tax invoice numbers.
            // This gives the theoretical possibility of an exception
            // scenario where two users enter a new document at exactly
            // the same time. The sleep gives both a chance to realize
            // their doc numbers are the same. Should they be the same
            // there is a do/while loop that increments the first user
            // to a new number while the other loop does the same.
            // 
            // The repetition here is because the read/incr/write cycle
            // can get out of sync when two users are accessing that 
            // singleton table.
            // --------------------------------------------------------

            // --------------------------------------------------------
            // Overkill we only need SY_INCR as the calling logic only
            // increment once. Added should there be changes to interr -
            // face.
            // --------------------------------------------------------
            while (InvoiceExists(returnValue, companyContext))
            {
                returnValue = returnValue.CallarexSyIncr();
            }

            // Keeps the stored invoice number pointing past any numbers already used.
            var nextInvoiceNumber = returnValue.CallarexSyIncr();

            while (InvoiceExists(nextInvoiceNumber, companyContext))
            {
                nextInvoiceNumber = nextInvoiceNumber.CallarexSyIncr();
            }

            options.InvoiceNumber = nextInvoiceNumber;

            companyContext.SaveChanges();

            return (returnValue);
        }

        /// <summary>Renumbers the document.</summary>
        /// <param name="documentNumber">The SOP Transaction document number.</param>
        /// <param name="companyContext">The company database context.</param>
        /// <exception cref="System.ArgumentNullException">companyContext</exception>
        public static void RenumberDocument(string documentNumber, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            // Lines are numbered in their current record order, keeping their relative position.
            var transactionLines = companyContext.SOPTransactions.Where(t => t.DocumentNumber == documentNumber).OrderBy(t => t.RecordNumber).ToList();
            decimal recordNumber = 1;

            foreach (var transactionLine in transactionLines)
            {
                // Lines that cannot be locked keep their old number and do not use up a number, so
                // numbering may contain gaps or repeats next to them.
                if (transactionLine.DocumentNumber != "DELETED" && transactionLine.LockRecord())
                {
                    transactionLine.RecordNumber = recordNumber;
                    recordNumber++;
                }
            }

            companyContext.SaveChanges();
        }

        /// <summary>
        /// Updates the order balance.
        /// </summary>
        /// <param name="salesAccountCode">The sales account code.</param>
        /// <param name="orderValue">The order value.</param>
        /// <param name="companyContext">The company context.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static void UpdateOrderBalance(string salesAccountCode, decimal orderValue, CompanyDatabase companyContext)
        {
            // ---------------------------------------------------------
            // Validate parameters.
            // ---------------------------------------------------------
            if (companyContext == null) throw new ArgumentNullException(nameof(companyContext));

            // ---------------------------------------------------------
            // Update order balance.
            // ---------------------------------------------------------
            var salesAccount = CallarexSalesLedgerFunctions.GetSalesAccount(salesAccountCode, companyContext);

            // Fails if the sales account cannot be locked, before the balance changes.
            if (!salesAccount.LockRecord()) throw new InvalidOperationException("Unable to lock Sales Account record " + salesAccountCode + ".");

            // The new balance is not saved here; the caller must save the context for it to
            // persist.
            salesAccount.OrderBalance += orderValue;
        }
    }
}
