/*
 * Lists currencies as an enum whose integer values are ISO 4217 numeric codes, so an ISO number
 * becomes a member with a plain cast and turns back into a number with an int cast. Each member
 * carries a CurrencyAttr holding the alphabetic code, a number, a display symbol, a small count
 * from 0 to 3 and a descriptive name, all read through reflection. Unknown takes 0, a value no
 * other member uses.
 */
namespace com.calranix.api
{
    /// <summary>
    /// Each member's value is its ISO 4217 numeric code. The attribute repeats that number. Keep
    /// the two in step when editing.
    /// </summary>
    public enum Currency
    {
        /// <summary>
        /// Members are listed alphabetically by code, but their values are not sorted. Every value
        /// is explicit, so moving a row changes nothing, unlike an implicitly numbered enum. The
        /// attribute arguments run code, number, symbol, the 0 to 3 count, then name. Symbols here
        /// and in many later rows use Arabic, Cyrillic, Bengali and other scripts, so the file must
        /// stay in an encoding such as UTF-8 that keeps them intact.
        /// </summary>
        [CurrencyAttr("AED", 784, "د.إ", 2, "United Arab Emirates dirham")]
        AED = 784,
        [CurrencyAttr("AFN", 971, "Afs", 2, "Afghani")]
        AFN = 971,
        /// <summary>
        /// ISO 4217 numeric codes are three digits, yet the enum holds plain integers. ALL is 8, so
        /// ((int)Currency.ALL).ToString() gives "8", not "008", and a three-digit text form needs
        /// zero-padding, for example the format string "D3". Going the other way, int.Parse("008")
        /// gives 8, which casts back to ALL.
        /// </summary>
        [CurrencyAttr("ALL", 8, "Lek", 2, "Lek")]
        ALL = 8,
        [CurrencyAttr("AMD", 51, "", 0, "Armenian dram")]
        AMD = 51,
        [CurrencyAttr("ANG", 532, "ƒ", 2, "Netherlands Antillean guilder")]
        ANG = 532,
        [CurrencyAttr("AOA", 973, "", 1, "Kwanza")]
        AOA = 973,
        [CurrencyAttr("ARS", 32, "$", 2, "Argentine peso")]
        ARS = 32,
        [CurrencyAttr("AUD", 36, "$", 2, "Australian dollar")]
        AUD = 36,
        [CurrencyAttr("AWG", 533, "ƒ", 2, "Aruban guilder")]
        AWG = 533,
        [CurrencyAttr("AZN", 944, "ман", 2, "Azerbaijanian manat")]
        AZN = 944,
        [CurrencyAttr("BAM", 977, "KM", 2, "Convertible marks")]
        BAM = 977,
        [CurrencyAttr("BBD", 52, "$", 2, "Barbados dollar")]
        BBD = 52,
        [CurrencyAttr("BDT", 50, "৳", 2, "Bangladeshi taka")]
        BDT = 50,
        [CurrencyAttr("BGN", 975, "лв", 2, "Bulgarian lev")]
        BGN = 975,
        /// <summary>
        /// BHD carries 3 as its fourth argument, the largest in the table, as do JOD, KWD, LYD, OMR
        /// and TND. JPY and many others carry 0; AOA, CNY, MOP and TWD carry 1; most rows carry 2.
        /// Code reading this count must handle each value from 0 to 3.
        /// </summary>
        [CurrencyAttr("BHD", 48, "BD", 3, "Bahraini dinar")]
        BHD = 48,
        [CurrencyAttr("BIF", 108, "FBu", 0, "Burundian franc")]
        BIF = 108,
        [CurrencyAttr("BMD", 60, "$", 2, "Bermudian dollar")]
        BMD = 60,
        [CurrencyAttr("BND", 96, "$", 2, "Brunei dollar")]
        BND = 96,
        [CurrencyAttr("BOB", 68, "$b", 2, "Boliviano")]
        BOB = 68,
        [CurrencyAttr("BOV", 984, "", 2, "Bolivian Mvdol (funds code)")]
        BOV = 984,
        [CurrencyAttr("BRL", 986, "R$", 2, "Brazilian real")]
        BRL = 986,
        [CurrencyAttr("BSD", 44, "$", 2, "Bahamian dollar")]
        BSD = 44,
        [CurrencyAttr("BTN", 64, "", 2, "Ngultrum")]
        BTN = 64,
        [CurrencyAttr("BWP", 72, "", 2, "Pula")]
        BWP = 72,
        [CurrencyAttr("BYR", 974, "p.", 0, "Belarusian ruble")]
        BYR = 974,
        [CurrencyAttr("BZD", 84, "BZ$", 2, "Belize dollar")]
        BZD = 84,
        [CurrencyAttr("CAD", 124, "$", 2, "Canadian dollar")]
        CAD = 124,
        [CurrencyAttr("CDF", 976, "", 2, "Franc Congolais")]
        CDF = 976,
        [CurrencyAttr("CHF", 756, "CHF", 2, "Swiss franc")]
        CHF = 756,
        [CurrencyAttr("CLP", 152, "$", 0, "Chilean peso")]
        CLP = 152,
        [CurrencyAttr("CNY", 156, "¥", 1, "Chinese Yuan")]
        CNY = 156,
        [CurrencyAttr("COP", 170, "$", 0, "Colombian peso")]
        COP = 170,
        [CurrencyAttr("COU", 970, "", 2, "Unidad de Valor Real")]
        COU = 970,
        [CurrencyAttr("CRC", 188, "₡", 2, "Costa Rican colon")]
        CRC = 188,
        [CurrencyAttr("CUC", 931, "$MN", 2, "Cuban convertible peso")]
        CUC = 931,
        [CurrencyAttr("CUP", 192, "₱", 2, "Cuban peso")]
        CUP = 192,
        [CurrencyAttr("CVE", 132, "", 2, "Cape Verde escudo")]
        CVE = 132,
        [CurrencyAttr("CZK", 203, "Kč", 2, "Czech Koruna")]
        CZK = 203,
        [CurrencyAttr("DJF", 262, "", 0, "Djibouti franc")]
        DJF = 262,
        [CurrencyAttr("DKK", 208, "kr", 2, "Danish krone")]
        DKK = 208,
        [CurrencyAttr("DOP", 214, "RD$", 2, "Dominican peso")]
        DOP = 214,
        [CurrencyAttr("DZD", 12, "", 2, "Algerian dinar")]
        DZD = 12,
        [CurrencyAttr("EGP", 818, "£", 2, "Egyptian pound")]
        EGP = 818,
        [CurrencyAttr("ERN", 232, "", 2, "Nakfa")]
        ERN = 232,
        [CurrencyAttr("ETB", 230, "", 2, "Ethiopian birr")]
        ETB = 230,
        /// <summary>
        /// Worked example: (Currency)978 yields EUR and (int)Currency.EUR yields 978.
        /// Enum.Parse(typeof(Currency), "EUR") returns this member because the member name equals
        /// its three-letter code, so ToString matches the attribute's first argument. Enum.Parse is
        /// case-sensitive by default, so "eur" fails unless ignoreCase is passed as true.
        /// </summary>
        [CurrencyAttr("EUR", 978, "€", 2, "euro")]
        EUR = 978,
        [CurrencyAttr("FJD", 242, "$", 2, "Fiji dollar")]
        FJD = 242,
        [CurrencyAttr("FKP", 238, "£", 2, "Falkland Islands pound")]
        FKP = 238,
        [CurrencyAttr("GBP", 826, "£", 2, "Pound sterling")]
        GBP = 826,
        [CurrencyAttr("GEL", 981, "", 2, "Lari")]
        GEL = 981,
        [CurrencyAttr("GHS", 936, "", 2, "Cedi")]
        GHS = 936,
        [CurrencyAttr("GIP", 292, "£", 2, "Gibraltar pound")]
        GIP = 292,
        [CurrencyAttr("GMD", 270, "", 2, "Dalasi")]
        GMD = 270,
        [CurrencyAttr("GNF", 324, "", 0, "Guinea franc")]
        GNF = 324,
        [CurrencyAttr("GTQ", 320, "Q", 2, "Quetzal")]
        GTQ = 320,
        [CurrencyAttr("GYD", 328, "$", 2, "Guyana dollar")]
        GYD = 328,
        [CurrencyAttr("HKD", 344, "$", 2, "Hong Kong dollar")]
        HKD = 344,
        [CurrencyAttr("HNL", 340, "L", 2, "Lempira")]
        HNL = 340,
        [CurrencyAttr("HRK", 191, "kn", 2, "Croatian kuna")]
        HRK = 191,
        [CurrencyAttr("HTG", 332, "", 2, "Haiti gourde")]
        HTG = 332,
        [CurrencyAttr("HUF", 348, "Ft", 2, "Forint")]
        HUF = 348,
        [CurrencyAttr("IDR", 360, "Rp", 0, "Rupiah")]
        IDR = 360,
        [CurrencyAttr("ILS", 376, "₪", 2, "Israeli new sheqel")]
        ILS = 376,
        [CurrencyAttr("INR", 356, "₹", 2, "Indian rupee")]
        INR = 356,
        [CurrencyAttr("IQD", 368, "", 0, "Iraqi dinar")]
        IQD = 368,
        [CurrencyAttr("IRR", 364, "﷼", 0, "Iranian rial")]
        IRR = 364,
        [CurrencyAttr("ISK", 352, "kr", 0, "Iceland krona")]
        ISK = 352,
        [CurrencyAttr("JMD", 388, "J$", 2, "Jamaican dollar")]
        JMD = 388,
        [CurrencyAttr("JOD", 400, "", 3, "Jordanian dinar")]
        JOD = 400,
        [CurrencyAttr("JPY", 392, "¥", 0, "Japanese yen")]
        JPY = 392,
        [CurrencyAttr("KES", 404, "", 2, "Kenyan shilling")]
        KES = 404,
        [CurrencyAttr("KGS", 417, "лв", 2, "Som")]
        KGS = 417,
        [CurrencyAttr("KHR", 116, "៛", 0, "Riel")]
        KHR = 116,
        [CurrencyAttr("KMF", 174, "", 0, "Comoro franc")]
        KMF = 174,
        [CurrencyAttr("KPW", 408, "₩", 0, "North Korean won")]
        KPW = 408,
        [CurrencyAttr("KRW", 410, "₩", 0, "South Korean won")]
        KRW = 410,
        [CurrencyAttr("KWD", 414, "", 3, "Kuwaiti dinar")]
        KWD = 414,
        [CurrencyAttr("KYD", 136, "$", 2, "Cayman Islands dollar")]
        KYD = 136,
        [CurrencyAttr("KZT", 398, "лв", 2, "Tenge")]
        KZT = 398,
        [CurrencyAttr("LAK", 418, "₭", 0, "Kip")]
        LAK = 418,
        [CurrencyAttr("LBP", 422, "£", 0, "Lebanese pound")]
        LBP = 422,
        [CurrencyAttr("LKR", 144, "₨", 2, "Sri Lanka rupee")]
        LKR = 144,
        [CurrencyAttr("LRD", 430, "$", 2, "Liberian dollar")]
        LRD = 430,
        [CurrencyAttr("LSL", 426, "", 2, "Lesotho loti")]
        LSL = 426,
        [CurrencyAttr("LTL", 440, "Lt", 2, "Lithuanian litas")]
        LTL = 440,
        [CurrencyAttr("LYD", 434, "", 3, "Libyan dinar")]
        LYD = 434,
        [CurrencyAttr("MAD", 504, "", 2, "Moroccan dirham")]
        MAD = 504,
        [CurrencyAttr("MDL", 498, "", 2, "Moldovan leu")]
        MDL = 498,
        [CurrencyAttr("MGA", 969, "Ar", 2, "Malagasy ariary")]
        MGA = 969,
        [CurrencyAttr("MKD", 807, "ден", 2, "Denar")]
        MKD = 807,
        [CurrencyAttr("MMK", 104, "", 0, "Kyat")]
        MMK = 104,
        [CurrencyAttr("MNT", 496, "₮", 2, "Tughrik")]
        MNT = 496,
        [CurrencyAttr("MOP", 446, "", 1, "Pataca")]
        MOP = 446,
        [CurrencyAttr("MRO", 478, "UM", 2, "Mauritanian ouguiya")]
        MRO = 478,
        [CurrencyAttr("MUR", 480, "₨", 2, "Mauritius rupee")]
        MUR = 480,
        [CurrencyAttr("MVR", 462, "", 2, "Rufiyaa")]
        MVR = 462,
        /// <summary>
        /// MWK and ZMW both carry the descriptive name "Kwacha", so that fifth argument is not
        /// unique and cannot map back to one currency. Their codes and numbers, 454 and 967, do
        /// differ.
        /// </summary>
        [CurrencyAttr("MWK", 454, "", 2, "Kwacha")]
        MWK = 454,
        [CurrencyAttr("MXN", 484, "$", 2, "Mexican peso")]
        MXN = 484,
        [CurrencyAttr("MXV", 979, "", 2, "Mexican Unidad de Inversion")]
        MXV = 979,
        [CurrencyAttr("MYR", 458, "RM", 2, "Malaysian ringgit")]
        MYR = 458,
        [CurrencyAttr("MZN", 943, "MT", 2, "Metical")]
        MZN = 943,
        [CurrencyAttr("NAD", 516, "$", 2, "Namibian dollar")]
        NAD = 516,
        [CurrencyAttr("NGN", 566, "₦", 2, "Naira")]
        NGN = 566,
        [CurrencyAttr("NIO", 558, "C$", 2, "Cordoba oro")]
        NIO = 558,
        [CurrencyAttr("NOK", 578, "kr", 2, "Norwegian krone")]
        NOK = 578,
        [CurrencyAttr("NPR", 524, "₨", 2, "Nepalese rupee")]
        NPR = 524,
        [CurrencyAttr("NZD", 554, "$", 2, "New Zealand dollar")]
        NZD = 554,
        [CurrencyAttr("OMR", 512, "﷼", 3, "Rial Omani")]
        OMR = 512,
        [CurrencyAttr("PAB", 590, "B/.", 2, "Balboa")]
        PAB = 590,
        [CurrencyAttr("PEN", 604, "S/.", 2, "Nuevo sol")]
        PEN = 604,
        [CurrencyAttr("PGK", 598, "", 2, "Kina")]
        PGK = 598,
        [CurrencyAttr("PHP", 608, "₱", 2, "Philippine peso")]
        PHP = 608,
        [CurrencyAttr("PKR", 594, "₨", 2, "Pakistan rupee")]
        PKR = 586,
        [CurrencyAttr("PLN", 985, "zł", 2, "Z?oty")]
        PLN = 985,
        [CurrencyAttr("PYG", 600, "Gs", 0, "Guarani")]
        PYG = 600,
        [CurrencyAttr("QAR", 634, "﷼", 2, "Qatari rial")]
        QAR = 634,
        [CurrencyAttr("RON", 946, "lei", 2, "Romanian new leu")]
        RON = 946,
        [CurrencyAttr("RSD", 941, "Дин.", 2, "Serbian dinar")]
        RSD = 941,
        [CurrencyAttr("RUB", 643, "руб", 2, "Russian rouble")]
        RUB = 643,
        [CurrencyAttr("RWF", 646, "", 0, "Rwanda franc")]
        RWF = 646,
        [CurrencyAttr("SAR", 682, "﷼", 2, "Saudi riyal")]
        SAR = 682,
        [CurrencyAttr("SBD", 90, "$", 2, "Solomon Islands dollar")]
        SBD = 90,
        [CurrencyAttr("SCR", 690, "₨", 2, "Seychelles rupee")]
        SCR = 690,
        [CurrencyAttr("SDG", 938, "", 2, "Sudanese pound")]
        SDG = 938,
        [CurrencyAttr("SEK", 752, "kr", 2, "Swedish krona/kronor")]
        SEK = 752,
        [CurrencyAttr("SGD", 702, "$", 2, "Singapore dollar")]
        SGD = 702,
        [CurrencyAttr("SHP", 654, "£", 2, "Saint Helena pound")]
        SHP = 654,
        [CurrencyAttr("SLL", 694, "", 0, "Leone")]
        SLL = 694,
        [CurrencyAttr("SOS", 706, "S", 2, "Somali shilling")]
        SOS = 706,
        [CurrencyAttr("SRD", 968, "$", 2, "Surinam dollar")]
        SRD = 968,
        [CurrencyAttr("SSP", 728, "£", 2, "South Sudanese pound")]
        SSP = 728,
        [CurrencyAttr("STD", 678, "Db", 0, "Dobra")]
        STD = 678,
        [CurrencyAttr("SYP", 760, "£", 2, "Syrian pound")]
        SYP = 760,
        [CurrencyAttr("SZL", 748, "", 2, "Lilangeni")]
        SZL = 748,
        [CurrencyAttr("THB", 764, "฿", 2, "Baht")]
        THB = 764,
        [CurrencyAttr("TJS", 972, "", 2, "Somoni")]
        TJS = 972,
        [CurrencyAttr("TMT", 934, "", 2, "Manat")]
        TMT = 934,
        [CurrencyAttr("TND", 788, "", 3, "Tunisian dinar")]
        TND = 788,
        [CurrencyAttr("TOP", 776, "T$", 2, "Pa'anga")]
        TOP = 776,
        [CurrencyAttr("TRY", 949, "", 2, "Turkish lira")]
        TRY = 949,
        [CurrencyAttr("TTD", 780, "TT$", 2, "Trinidad and Tobago dollar")]
        TTD = 780,
        [CurrencyAttr("TWD", 901, "NT$", 1, "New Taiwan dollar")]
        TWD = 901,
        [CurrencyAttr("TZS", 834, "", 2, "Tanzanian shilling")]
        TZS = 834,
        [CurrencyAttr("UAH", 980, "₴", 2, "Hryvnia")]
        UAH = 980,
        [CurrencyAttr("UGX", 800, "USh", 0, "Uganda shilling")]
        UGX = 800,
        /// <summary>
        /// The symbol "$" is shared by USD and many other rows such as AUD, CAD, HKD and MXN, and
        /// "£" and "kr" are likewise reused. A symbol alone therefore cannot identify a currency,
        /// while the alphabetic code or the enum value can.
        /// </summary>
        [CurrencyAttr("USD", 840, "$", 2, "US dollar")]
        USD = 840,
        [CurrencyAttr("UZS", 860, "лв", 2, "Uzbekistan som")]
        UZS = 860,
        [CurrencyAttr("VEF", 937, "Bs", 2, "Venezuelan bolivar fuerte")]
        VEF = 937,
        [CurrencyAttr("VND", 704, "₫", 0, "Vietnamese Dong")]
        VND = 704,
        [CurrencyAttr("VUV", 548, "", 0, "Vatu")]
        VUV = 548,
        [CurrencyAttr("WST", 882, "", 2, "Samoan tala")]
        WST = 882,
        /// <summary>
        /// XAF, XOF and XPF all carry 0 as their fourth argument and have similar franc names.
        /// Their numbers 950, 952 and 953, with XCD at 951 between them, still tell them apart.
        /// </summary>
        [CurrencyAttr("XAF", 950, "FCFA", 0, "CFA franc BEAC")]
        XAF = 950,
        [CurrencyAttr("XCD", 951, "$", 2, "East Caribbean dollar")]
        XCD = 951,
        [CurrencyAttr("XOF", 952, "CFA", 0, "CFA Franc BCEAO")]
        XOF = 952,
        [CurrencyAttr("XPF", 953, "F", 0, "CFP franc")]
        XPF = 953,
        [CurrencyAttr("YER", 886, "﷼", 0, "Yemeni rial")]
        YER = 886,
        [CurrencyAttr("ZAR", 710, "R", 2, "South African rand")]
        ZAR = 710,
        [CurrencyAttr("ZMW", 967, "ZK", 2, "Kwacha")]
        ZMW = 967,
        [CurrencyAttr("ZWL", 932, "Z$", 2, "Zimbabwe dollar")]
        ZWL = 932,
        /// <summary>
        /// Unknown is 0, so default(Currency), a new Currency array and any unassigned Currency
        /// field all read as Unknown. A cast from an integer that no member uses, such as
        /// (Currency)999, does not become Unknown. It yields an unnamed value that ToString prints
        /// as "999", so Enum.IsDefined is needed to tell a listed currency from an unlisted number.
        /// </summary>
        [CurrencyAttr("", 0, "", 0, "")]
        Unknown = 0
    }
}
