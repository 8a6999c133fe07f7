using System;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;

namespace GalvaLor
{
    [CLSCompliant(false)]
    public static class CallarexExtensions
    {
        /// <summary>
        /// A stored quantity in units: divided by the profile's Factor, or by 10 to its quantity
        /// decimals where the Factor is 0; the inverse of CalculateLineQuantity.
        /// </summary>
        public static decimal ConvertQuantity(this StockItem stockItem, decimal quantity)
        {
            return quantity / CallarexSopFunctions.CalculateLineQuantity(1, stockItem);
        }

        /// <summary>A stored price in money: divided by 10 to the profile's price decimals.</summary>
        public static decimal ConvertPrice(this StockItem stockItem, decimal price)
        {
            if (stockItem == null)
            { throw new ArgumentNullException(nameof(stockItem)); }
            return price / (int)Math.Pow(10, (int)stockItem.StockProfile.PDecimalPlaces);
        }

        /// <summary>True where the date moves the other one forward: it is later, or the other is null.</summary>
        public static bool GreaterThan(this DateTime? date, DateTime? other)
        {
            return date.HasValue && (!other.HasValue || date.Value > other.Value);
        }

        public static string Right(string text, int length)
        {
            return text.Length <= length ? text : text.Substring(text.Length - length);
        }

        /// <summary>To a whole number, halves away from zero: the stored values are in smallest units.</summary>
        public static decimal Round(this decimal value)
        {
            return CallarexCommonFunctions.Round(value, 0);
        }
    }
}
