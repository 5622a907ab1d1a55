using System;
using System.Reflection;

namespace com.calranix.api
{
    internal class CurrencyAttr : Attribute
    {
        internal CurrencyAttr(string code, int numericCode, string symbol, int decimals, string name)
        {
            Code = code;
            NumericCode = numericCode;
            Symbol = symbol;
            Decimals = decimals;
            Name = name;
        }

        internal string Code { get; private set; }
        internal int NumericCode { get; private set; }
        internal string Symbol { get; private set; }
        internal int Decimals { get; private set; }
        internal string Name { get; private set; }
    }

    static class Currencies
    {
        /// <summary>
        /// The ISO 4217 numeric code as text, e.g. "826" for GBP; the CURRENCY_CODE field carries it.
        /// </summary>
        public static string GetSendableCurrencyCode(Currency currency)
        {
            return GetAttr(currency).NumericCode.ToString();
        }

        /// <summary>
        /// Throws ArgumentException for a numeric code no member lists.
        /// </summary>
        public static Currency GetCurrency(int numericCode)
        {
            foreach (Currency currency in Enum.GetValues(typeof(Currency)))
            {
                if (GetAttr(currency).NumericCode == numericCode)
                {
                    return currency;
                }
            }
            throw new ArgumentException("Unknown currency code: " + numericCode);
        }

        /// <summary>
        /// Takes the numeric code as text or the alphabetic code; throws ArgumentException for an
        /// unlisted one.
        /// </summary>
        public static Currency GetCurrency(string code)
        {
            int numericCode;
            if (int.TryParse(code, out numericCode))
            {
                return GetCurrency(numericCode);
            }
            foreach (Currency currency in Enum.GetValues(typeof(Currency)))
            {
                if (currency != Currency.Unknown && GetAttr(currency).Code == code)
                {
                    return currency;
                }
            }
            throw new ArgumentException("Unknown currency code: " + code);
        }

        private static CurrencyAttr GetAttr(Currency currency)
        {
            return (CurrencyAttr) Attribute.GetCustomAttribute(ForValue(currency), typeof(CurrencyAttr));
        }

        private static MemberInfo ForValue(Currency currency)
        {
            return typeof(Currency).GetField(EnumHelper.GetName(typeof(Currency), currency));
        }
    }
}
