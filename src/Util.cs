/*
 * Gathers static helpers shared across the API. These include fixed-size codecs for big-endian
 * binary, packed BCD and hex, readers for streams and arrays, field formatting chosen by
 * ParsingFormat, file serialization through DataContractSerializer, and canned failure responses.
 * ReadFromStream decodes and FormatData encodes, each picking a codec by ParsingFormat, and the
 * fixed-size converters they call throw ArgumentException when a value does not fit the requested
 * size. The canned dictionaries carry the keys that TransactionResult's constructor reads, so a
 * failure can be reported as an ordinary transaction result. No state is shared beyond the
 * read-only Empty array and the default data key.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Numerics;

namespace com.calranix.api
{
    class Util
    {
		/// <summary>
		/// Immutable pair with readonly fields. Because it is nested here, it is Util.Tuple, not
		/// System.Tuple.
		/// </summary>
		public class Tuple<X, Y>{
            public readonly X FirstElement;
            public readonly Y SecondElement;

			public Tuple(X firstElement, Y secondElement) {
                this.FirstElement = firstElement;
                this.SecondElement = secondElement;
            }
        }

        /// <summary>
        /// Shared zero-length result for null or zero-length cases; callers get the same instance
        /// each time.
        /// </summary>
        public static readonly byte[] Empty = new byte[] { };
        public static readonly string DEFAULT_DATA_KEY = "data";

        public static bool EnumerableEquals<T>(IEnumerable<T> firstObject, IEnumerable<T> secondObject)
        {
            // Exactly one null side gives false and both null gives true; past these checks,
            // firstObject is known to be non-null.
            if ((firstObject == null && secondObject != null) || (firstObject != null && secondObject == null))
            {
                return false;
            }
            if(firstObject == null && secondObject == null){
                return true;
            }
            // Equals is tried first, so the same instance, or a type whose Equals reports a match,
            // returns before the element-by-element SequenceEqual.
            if(firstObject.Equals(secondObject)){
                return true;
            }
            return firstObject.SequenceEqual(secondObject);

        }

        /// <summary>
        /// Reads up to four bytes big-endian. For example, {0x01, 0x02} gives 0x0102 = 258, an
        /// empty array gives 0, and four bytes with the top bit set give a negative int.
        /// </summary>
        public static int BinaryToInt(byte[] number)
        {
            if (number.Length <= 4)
            {
                int retVal = 0;

                foreach (byte b in number)
                {
                    // Shifting before adding makes the first byte end up most significant.
                    retVal <<= 8;
                    retVal = (b & 0xFF) + retVal;
                }
                return retVal;
            }
            throw new ArgumentException("A byte array cannot be converted to an int if the array is bigger than 4 bytes");
        }

        /// <summary>
        /// Writes the low length bytes of number big-endian and drops any higher bytes. For
        /// example, (258, 2) gives {0x01, 0x02}, (258, 1) gives {0x02}, and length 0 gives an empty
        /// array.
        /// </summary>
        public static byte[] IntToBinary(int number, int length)
        {
            if (length <= 4)
            {
                var arrayToBuild = new byte[length];

                for (int i = 0; i < arrayToBuild.Length; i++)
                {
                    if (i == arrayToBuild.Length - 1)
                    {
                        // The last byte takes the low eight bits directly, which is the same as a
                        // zero shift.
                        arrayToBuild[i] = (byte)number;
                    }
                    else
                    {
                        arrayToBuild[i] = (byte)((number >> 8 * (arrayToBuild.Length - i - 1)) & 0xFF);
                    }
                }

                return arrayToBuild;
            }
            throw new ArgumentException("An integer cannot be converted to a byte array if the lenght of the integer is greater than 4");
        }

        /// <summary>
        /// Packs decimal digits two per byte, most significant first, padding with leading zeros to
        /// byteCount bytes. Trace for 123 with byteCount 2: the nibble slots count down 3, 2, 1, 0
        /// and take the digits 3, 2, 1, 0, giving {0x01, 0x23}.
        /// </summary>
        public static byte[] LongToBcd(long number, int byteCount)
        {
            var ret = new byte[byteCount];
            byteCount = byteCount * 2;

            while (byteCount-- != 0)
            {
                var currentDigit = (byte)(number % 10);
                number = number / 10;
                // Odd slots are low nibbles and are filled first by plain assignment. The next,
                // even slot then ORs its digit into the high nibble of the same byte, so the two
                // branches must run in this order.
                if (byteCount % 2 != 0)
                {
                    ret[byteCount / 2] = currentDigit;
                }
                else
                {
                    ret[byteCount / 2] = (byte)(currentDigit << 4 | ret[byteCount / 2]);
                }
            }
            // Digits left over mean the number needs more than byteCount bytes, as 12345 does in 2
            // bytes.
            if (number != 0)
            {
                throw new ArgumentException("Unable to convert a long number to BCD");
            }
            return ret;
        }

        /// <summary>
        /// Each byte becomes its two nibbles as decimal text, and long.Parse then reads the whole
        /// string. For example, {0x01, 0x23} gives "0123" and then 123, so leading zeros are lost.
        /// </summary>
        public static long BcdToLong(byte[] number)
        {
            return long.Parse(BcdToString(number));
        }

        private static string BcdToString(byte bcd)
        {
            byte highNibble = (byte)(bcd >> 4);
            byte lowNibble = (byte)(bcd & 0xF);
            var builder = new StringBuilder();
            builder.Append(highNibble);
            builder.Append(lowNibble);
            return builder.ToString();
        }

        private static string BcdToString(IEnumerable<byte> bcd)
        {
            var builder = new StringBuilder();
            foreach (byte b in bcd)
            {
                builder.Append(BcdToString(b));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Emits uppercase hex for data from start up to but not including end, two characters per
        /// byte.
        /// </summary>
        public static string BytesToHexString(byte[] data, int start, int end)
        {
            char[] c = new char[(end - start) * 2];
            for (int i = 0; i < (end - start); i++)
            {
                int b = data[start + i] >> 4;
                // For a nibble under 10, (b - 10) >> 31 is all ones, so the mask adds -7 and 55 +
                // b - 7 lands on '0'..'9'. For 10..15 the mask is 0, and 55 + b lands on 'A'..'F'.
                // For example, 0x3C gives "3C".
                c[i * 2] = (char)(55 + b + (((b - 10) >> 31) & -7));
                b = data[start + i] & 0xF;
                c[i * 2 + 1] = (char)(55 + b + (((b - 10) >> 31) & -7));
            }

            return new string(c);
        }

        public static string BytesToHexString(byte[] data)
        {
            return BytesToHexString(data, 0, data.Length);
        }

        /// <summary>
        /// Reads ASCII hex digits in either case, most significant first, and skips any other byte,
        /// so "1F" and "1 F" both give 31.
        /// </summary>
        public static int AsciiBytesToInt(byte[] dataBytes)
        {
            int value = 0;
            
            foreach (byte b in dataBytes)
            {
                if (b >= '0' && b <= '9')
                {
                    value *= 16;
                    value += (b - '0');
                }
                else if (b >= 'A' && b <= 'F')
                {
                    value *= 16;
                    value += (b - 'A') + 10;
                }
                else if (b >= 'a' && b <= 'f')
                {
                    value *= 16;
                    value += (b - 'a') + 10;
                }
            }
            
            return value;
        }

        /// <summary>
        /// Null gives Empty, and an odd-length string drops its last character because the length
        /// is halved. Both "0A" and "0a" give {0x0A}.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null)
                return Empty;
            byte[] cleanData = new byte[hex.Length / 2];

            int byteIndex = 0;
            int charIndex = 0;
            for (; byteIndex < cleanData.Length; byteIndex++)
            {
                char character = Convert.ToChar(hex.Substring(charIndex++, 1));
                
                int value = HexToNibble(character) << 4;
                character = Convert.ToChar(hex.Substring(charIndex++, 1));
                value |= HexToNibble(character);
                cleanData[byteIndex] = (byte)(value);
            }

            return cleanData;
        }

        /// <summary>
        /// A zero length returns Empty without touching the stream. Otherwise, if fewer than len
        /// bytes remain, ArgumentException is thrown after the stream position has already moved
        /// past what was read.
        /// </summary>
        public static byte[] ReadBytes(MemoryStream stream, int len)
        {
            if (len == 0)
                return Empty;
            byte[] data = new byte[len];
            if (stream.Read(data, 0, len) == len)
                return data;
            throw new ArgumentException("Unable to read the correct amount from the given stream");
        }

        /// <summary>
        /// Copies the first len bytes of arr; Array.Copy throws if arr is shorter than that.
        /// </summary>
        public static byte[] ReadBytes(byte[] arr, int len)
        {
            if (len == 0)
                return Empty;
            byte[] data = new byte[len];
            Array.Copy(arr, data, len);
            return data;
        }

        /// <summary>
        /// Reads len bytes and renders them as text according to format. A zero length, or a format
        /// not handled here, gives an empty string. BCD drops leading zeros, and BINARY accepts at
        /// most four bytes.
        /// </summary>
        public static string ReadFromStream(MemoryStream stream, int len, ParsingFormat format)
        {
            string retVal = "";
            byte[] data = ReadBytes(stream, len);
            if (data.Length != 0)
            {
                switch (format)
                {
                    case ParsingFormat.BCD:
                        retVal = Convert.ToString(BcdToLong(data));
                        break;
                    case ParsingFormat.BINARY:
                        retVal = Convert.ToString(BinaryToInt(data));
                        break;
                    case ParsingFormat.ALPHA:
                        retVal = Encoding.UTF8.GetString(data, 0, data.Length);
                        break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Null, empty, "1", "yes" or "true" in any letter case give "1"; anything else, such as
        /// "no" or "0", gives "0".
        /// </summary>
        public static string GetSendableCardPresent(string str)
        {
            if(str == null)
                return "1";
            str = str.ToLower();
            string cardPresent = "0";
            if (string.IsNullOrEmpty(str) || str.Equals("1") || str.Equals("yes") || str.Equals("true"))
            {

                cardPresent = "1";
            }
            return cardPresent;
        }

        /// <summary>
        /// Wraps a single value under DEFAULT_DATA_KEY.
        /// </summary>
        public static Dictionary<string, object> SimpleDataMap(object data)
        {
            return new Dictionary<string, object>()
                    {
                        {DEFAULT_DATA_KEY, data}
                    };
        }

        /// <summary>
        /// Encodes data for a fixed-width field. BCD and BINARY parse the string and size the
        /// result to length bytes, ALPHA writes one byte per character, and any other format gives
        /// Empty.
        /// </summary>
        public static byte[] FormatData(ParsingFormat format, int length, string data)
        {
            var retVal = Empty;
            switch (format)
            {
                case ParsingFormat.BCD:
                    try
                    {
                        // Parse failures, overflow and a number with too many digits for length
                        // all surface as the same ArgumentException below.
                        retVal = LongToBcd(long.Parse(data), length);
                    }
                    catch (Exception)
                    {
                        throw new ArgumentException("Value cannot be over 18446744073709551615");
                    }
                    break;

                case ParsingFormat.BINARY:
                    try
                    {
                        // IntToBinary drops high bytes instead of failing, so (1000, 1) gives
                        // {0xE8} with no exception.
                        retVal = IntToBinary(int.Parse(data), length);
                    }
                    catch (Exception)
                    {
                        throw new ArgumentException("Value cannot be over 4294967295");
                    }

                    break;

                case ParsingFormat.ALPHA:
                    retVal = StringToBytes(data);
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Writes one byte per character; Convert.ToByte throws OverflowException for any character
        /// above U+00FF.
        /// </summary>
        public static byte[] StringToBytes(string str)
        {
            byte[] bytes = new byte[str.Length];
            for (int i = 0; i < str.Length; i++)
            {
                bytes[i] = Convert.ToByte(str[i]);
            }
            return bytes;
        }

        /// <summary>
        /// FileMode.Create replaces any existing file.
        /// </summary>
        public static void SerializeObject<T>(string filename, T obj) {
            using Stream stream = File.Open(filename, FileMode.Create);

            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            serializer.WriteObject(stream, obj);
            stream.Close();
        }

        /// <summary>
        /// FileMode.Open throws when the file does not exist, and the deserialized object is cast
        /// to T.
        /// </summary>
        public static T DeSerializeObject<T>(string filename)
        {

            using Stream stream = File.Open(filename, FileMode.Open);
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));

            T obj = (T)serializer.ReadObject(stream);
            stream.Close();

            return obj;
        }

        /// <summary>
        /// Maps by range: below 'A' (65) it subtracts 48 for '0'..'9', below 'a' (97) it subtracts
        /// 55 for 'A'..'F', and otherwise it subtracts 87 for 'a'..'f'.
        /// </summary>
        static int HexToNibble(char c)
        {
            int ret = c;
            ret -= c < 65 ? 48 : (c < 97 ? 55 : 87);
            return ret;
        }

        /// <summary>
        /// A failed result with FinancialStatus FAILED, zero amounts, currency code 0, and the
        /// current time in the yyyyMMddHHmmss layout that TransactionResult parses. The message
        /// appears as both StatusMessage and ErrorMessage.
        /// </summary>
        public static Dictionary<string, string> InvalidSSResult(){
            return new Dictionary<string, string> () 
            {
                {XmlTags.Tag(XmlTag.StatusMessage),"We failed card reader authentication. Please check the shared secret in use."},
                {XmlTags.Tag(XmlTag.TransactionType),""},
                {XmlTags.Tag(XmlTag.FinancialStatus),"FAILED"},
                {XmlTags.Tag(XmlTag.RequestedAmount),"0"},
                {XmlTags.Tag(XmlTag.GratuityAmount),"0"},             
				{XmlTags.Tag(XmlTag.GratuityPercentage),""},
                {XmlTags.Tag(XmlTag.TotalAmount),"0"},
                {XmlTags.Tag(XmlTag.Currency),"0"},
				{XmlTags.Tag(XmlTag.TransactionID),""},
				{XmlTags.Tag(XmlTag.EFTTransactionID),""}, 
				{XmlTags.Tag(XmlTag.OriginalEFTTransactionID),""},
                {XmlTags.Tag(XmlTag.EFTTimestamp),DateTime.Now.ToString("yyyyMMddHHmmss")},
                {XmlTags.Tag(XmlTag.AuthorisationCode),""},
                {XmlTags.Tag(XmlTag.CVM),""},
                {XmlTags.Tag(XmlTag.CardEntryType),""},
                {XmlTags.Tag(XmlTag.CardSchemeName),""},
                {XmlTags.Tag(XmlTag.ErrorMessage),"We failed card reader authentication. Please check the shared secret in use."},
                {XmlTags.Tag(XmlTag.CustomerReference),""},
                {XmlTags.Tag(XmlTag.BudgetNumber),""},
                {XmlTags.Tag(XmlTag.RecoveredTransaction),"false"},
                {ParsingRules.Name(ParsingRule.MERCHANT_RECEIPT_DATA),""},
                {ParsingRules.Name(ParsingRule.CUSTOMER_RECEIPT_DATA),""},
                {XmlTags.Tag(XmlTag.SerialNumber),""},
                {XmlTags.Tag(XmlTag.BatteryStatus),""},
                {XmlTags.Tag(XmlTag.BatterymV),""},
                {XmlTags.Tag(XmlTag.BatteryCharging),""},
                {XmlTags.Tag(XmlTag.ExternalPower),""},
                {XmlTags.Tag(XmlTag.ApplicationName),""},
                {XmlTags.Tag(XmlTag.ApplicationVersion),""}
            };
        }

        /// <summary>
        /// Same shape as InvalidSSResult with its own message, which here is also placed in both
        /// receipt fields.
        /// </summary>
        public static Dictionary<string, string> TamperedCardReader()
        {
            return new Dictionary<string, string> () 
            {
                {XmlTags.Tag(XmlTag.StatusMessage),"Card reader failed authentication! Please contact the card reader distributor"},
                {XmlTags.Tag(XmlTag.TransactionType),""},
                {XmlTags.Tag(XmlTag.FinancialStatus),"FAILED"},
                {XmlTags.Tag(XmlTag.RequestedAmount),"0"},
                {XmlTags.Tag(XmlTag.GratuityAmount),"0"},
				{XmlTags.Tag(XmlTag.GratuityPercentage),""},
                {XmlTags.Tag(XmlTag.TotalAmount),"0"},
                {XmlTags.Tag(XmlTag.Currency),"0"},
				{XmlTags.Tag(XmlTag.TransactionID),""},
				{XmlTags.Tag(XmlTag.EFTTransactionID),""}, 
				{XmlTags.Tag(XmlTag.OriginalEFTTransactionID),""},
                {XmlTags.Tag(XmlTag.EFTTimestamp),DateTime.Now.ToString("yyyyMMddHHmmss")},
                {XmlTags.Tag(XmlTag.AuthorisationCode),""},
                {XmlTags.Tag(XmlTag.CVM),""},
                {XmlTags.Tag(XmlTag.CardEntryType),""},
                {XmlTags.Tag(XmlTag.CardSchemeName),""},
                {XmlTags.Tag(XmlTag.ErrorMessage),"Card reader failed authentication! Please contact the card reader distributor"},
                {XmlTags.Tag(XmlTag.CustomerReference),""},
                {XmlTags.Tag(XmlTag.BudgetNumber),""},
                {XmlTags.Tag(XmlTag.RecoveredTransaction),"false"},
                {ParsingRules.Name(ParsingRule.MERCHANT_RECEIPT_DATA),"Card reader failed authentication! Please contact the card reader distributor"},
                {ParsingRules.Name(ParsingRule.CUSTOMER_RECEIPT_DATA),"Card reader failed authentication! Please contact the card reader distributor"},
                {XmlTags.Tag(XmlTag.SerialNumber),""},
                {XmlTags.Tag(XmlTag.BatteryStatus),""},
                {XmlTags.Tag(XmlTag.BatterymV),""},
                {XmlTags.Tag(XmlTag.BatteryCharging),""},
                {XmlTags.Tag(XmlTag.ExternalPower),""},
                {XmlTags.Tag(XmlTag.ApplicationName),""},
                {XmlTags.Tag(XmlTag.ApplicationVersion),""}
            };
        }

        /// <summary>
        /// Same shape again, plus balance, DueAmount and ChipTransactionReport tags, so
        /// TransactionResult reads a DueAmount of zero from it.
        /// </summary>
        public static Dictionary<string, string> InvalidFinResponse(){
            return new Dictionary<string, string> () 
            {
                {XmlTags.Tag(XmlTag.StatusMessage),"Invalid response from card reader. Please check the card reader for issues."},
                {XmlTags.Tag(XmlTag.TransactionType),""},
                {XmlTags.Tag(XmlTag.FinancialStatus),"FAILED"},
                {XmlTags.Tag(XmlTag.RequestedAmount),"0"},
                {XmlTags.Tag(XmlTag.GratuityAmount),"0"},
				{XmlTags.Tag(XmlTag.GratuityPercentage),""},
                {XmlTags.Tag(XmlTag.TotalAmount),"0"},
                {XmlTags.Tag(XmlTag.Currency),"0"},
				{XmlTags.Tag(XmlTag.TransactionID),""},
				{XmlTags.Tag(XmlTag.EFTTransactionID),""}, 
				{XmlTags.Tag(XmlTag.OriginalEFTTransactionID),""},
                {XmlTags.Tag(XmlTag.EFTTimestamp),DateTime.Now.ToString("yyyyMMddHHmmss")},
                {XmlTags.Tag(XmlTag.AuthorisationCode),""},
                {XmlTags.Tag(XmlTag.CVM),""},
                {XmlTags.Tag(XmlTag.CardEntryType),""},
                {XmlTags.Tag(XmlTag.CardSchemeName),""},
                {XmlTags.Tag(XmlTag.ErrorMessage),"Invalid response from card reader. Please check the card reader for issues."},
                {XmlTags.Tag(XmlTag.CustomerReference),""},
                {XmlTags.Tag(XmlTag.BudgetNumber),""},
                {XmlTags.Tag(XmlTag.RecoveredTransaction),"false"},
                {ParsingRules.Name(ParsingRule.MERCHANT_RECEIPT_DATA),""},
                {ParsingRules.Name(ParsingRule.CUSTOMER_RECEIPT_DATA),""},
                {XmlTags.Tag(XmlTag.SerialNumber),""},
                {XmlTags.Tag(XmlTag.BatteryStatus),""},
                {XmlTags.Tag(XmlTag.BatterymV),""},
                {XmlTags.Tag(XmlTag.BatteryCharging),""},
                {XmlTags.Tag(XmlTag.ExternalPower),""},
                {XmlTags.Tag(XmlTag.ApplicationName),""},
                {XmlTags.Tag(XmlTag.ApplicationVersion),""},
                {XmlTags.Tag(XmlTag.BalanceAmount),"0"},
                {XmlTags.Tag(XmlTag.BalanceCurrency),""},
                {XmlTags.Tag(XmlTag.BalanceSign),"D"},
                {XmlTags.Tag(XmlTag.DueAmount),"0"},
                {XmlTags.Tag(XmlTag.ChipTransactionReport),""},
            };
        }
    }
}
