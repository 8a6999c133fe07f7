using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Pegasus.Opera3SE.Data.OperaORM.Company.Context;
using Pegasus.Opera3SE.Data.OperaORM.System.Models;

namespace GalvaLor
{
    [CLSCompliant(false)]
    public static class CallarexCommonFunctions
    {
        /// <summary>
        /// The next number of a sequence: one is added to the digits at the end, keeping their
        /// width, so DOC00009 gives DOC00010.
        /// </summary>
        public static string CallarexSyIncr(this string value)
        {
            int start = value.Length;
            while (start > 0 && char.IsDigit(value[start - 1]))
            { start--; }
            string digits = value.Substring(start);
            long next = (digits.Length == 0 ? 0 : long.Parse(digits, CultureInfo.InvariantCulture)) + 1;
            return value.Substring(0, start) + next.ToString(CultureInfo.InvariantCulture).PadLeft(digits.Length, '0');
        }

        /// <summary>
        /// The four 5-character search keys of a name, upper case, one for each of its first four
        /// words; 20 characters in all. Punctuation is dropped unless it is to be kept.
        /// </summary>
        public static string CallarexNameKey(string name, bool keepPunctuation)
        {
            StringBuilder key = new StringBuilder();
            foreach (string word in (name ?? string.Empty).ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = keepPunctuation ? word : new string(word.Where(char.IsLetterOrDigit).ToArray());
                if (part.Length > 0 && key.Length < 20)
                { key.Append(part.PadRight(5).Substring(0, 5)); }
            }
            return key.ToString().PadRight(20);
        }

        /// <summary>The VAT country type of a country: H home, E EC, O other. A blank code is home.</summary>
        public static string EcVatCountry(string countryCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            if (string.IsNullOrWhiteSpace(countryCode))
            { return "H"; }
            var country = companyContext.Countries.FirstOrDefault(c => c.CountryCode == countryCode);
            if (country == null)
            { return "O"; }
            return country.Home ? "H" : country.EcMember ? "E" : "O";
        }

        /// <summary>The word for a sales transaction type, for the memo heading.</summary>
        public static string ExpandType(string type)
        {
            switch (type)
            {
                case "I":
                    return "Invoice";
                case "C":
                    return "Credit Note";
                case "R":
                    return "Receipt";
                case "J":
                    return "Journal";
                case "F":
                    return "Refund";
                default:
                    return "Unknown";
            }
        }

        public static string FirstNonEmptyString(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
        }

        /// <summary>The decimal places of the home currency.</summary>
        public static decimal GetHomeDecimals(CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return companyContext.NominalOptions.Select(o => o.HomeDecimalPlaces).SingleOrDefault();
        }

        /// <summary>The sales ledger's VAT rate row for a country type, VAT type and VAT code, or null.</summary>
        public static SystemVatRate GetSystemVatRate(string vatCountryType, string vatType, string vatCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            return companyContext.SystemVatRates.FirstOrDefault(r => r.Ledger == "S" && r.VatCountryTypeCode == vatCountryType && r.VatTypeCode == vatType && r.VatCode == vatCode);
        }

        /// <summary>
        /// The VAT type of a VAT code for a ledger and country type; a row for the customer's VAT
        /// registration, registered or not, is preferred. Empty where there is none.
        /// </summary>
        public static string GetVatType(string ledger, string vatCountryType, string vatRegistration, string vatCode, CompanyDatabase companyContext)
        {
            if (companyContext == null)
            { throw new ArgumentNullException(nameof(companyContext)); }
            bool registered = !string.IsNullOrWhiteSpace(vatRegistration);
            return companyContext.SystemVatRates
                .Where(r => r.Ledger == ledger && r.VatCountryTypeCode == vatCountryType && r.VatCode == vatCode)
                .OrderByDescending(r => r.Registered == registered)
                .Select(r => r.VatTypeCode)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>Rounds halves away from zero.</summary>
        public static decimal Round(decimal value, int places)
        {
            return Math.Round(value, places, MidpointRounding.AwayFromZero);
        }

        /// <summary>A new id, different on every call.</summary>
        public static string UniqueId()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
