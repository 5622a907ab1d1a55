/*
 * Converts the data of EFT frames into string maps, device and host objects or raw bytes, and
 * builds the byte payloads for outgoing requests. MagicParser reads fields from the data in the
 * order of a rule list; a length rule sets how many bytes the field right after it takes. Most
 * Parse methods then pass the map to AddXmlElementsToMapResponse, which merges the entries of the
 * embedded detail XML into it. MagicBuilder works the other way: for each length rule it writes
 * the byte size of the next field just before that field. Rule order in every list is the byte
 * order on the wire.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using com.calranix.api;

namespace com.calranix.api {
    internal static class EftCommandParser {
        /// <summary>
        /// The rule order must match the payload exactly, since MagicParser reads the stream front
        /// to back with no field markers. The detail length comes right before the detail data, so
        /// the XML block has a variable size.
        /// </summary>
        public static Dictionary<string, string> ParseInitialisationResponse(Frame frame) {
            var dict = MagicParser(new List<ParsingRule>
                    {
                            ParsingRule.COMM_BUFFER_SIZE,
                            ParsingRule.SERIAL_NUMBER,
                            ParsingRule.PUBLIC_KEY_VER,
                            ParsingRule.EMV_PARAM_VER,
                            ParsingRule.GENERAL_PARAM_VER,
                            ParsingRule.MANUFACTURER_CODE,
                            ParsingRule.MODEL_CODE,
                            ParsingRule.APPLICATION_NAME,
                            ParsingRule.APPLICATION_VERSION,
                            ParsingRule.EFT_DETAIL_DATA_LENGTH,
                            ParsingRule.EFT_DETAIL_DATA
                    },
                    frame.GetData());
            // A tag in the detail XML whose name matches a fixed field replaces the value read
            // from the binary header.
            AddXmlElementsToMapResponse(dict);

            return dict;
        }

        /// <summary>
        /// The payload holds only a length-prefixed detail XML block, so the map holds that raw XML
        /// plus its parsed elements.
        /// </summary>
        public static Dictionary<string, string> ParseIdleResponse(Frame frame) {
            var dict = MagicParser(new List<ParsingRule>
                    {
                            ParsingRule.EFT_DETAIL_DATA_LENGTH,
                            ParsingRule.EFT_DETAIL_DATA
                    },
                    frame.GetData());

            AddXmlElementsToMapResponse(dict);

            return dict;
        }

        /// <summary>
        /// Three length-prefixed blocks follow the fixed status and amount fields; each length rule
        /// applies only to the field directly after it.
        /// </summary>
        public static Dictionary<string, string> ParseFinancialResponse(Frame frame) {
            var dict = MagicParser(new List<ParsingRule> {
                    ParsingRule.FINANCIAL_STATUS,
                    ParsingRule.AUTHORISED_AMOUNT,
                    ParsingRule.TRANSACTION_ID_LENGTH,
                    ParsingRule.TRANSACTION_ID,
                    ParsingRule.MERCHANT_RECEIPT_LENGTH,
                    ParsingRule.MERCHANT_RECEIPT_DATA,
                    ParsingRule.CUSTOMER_RECEIPT_LENGTH,
                    ParsingRule.CUSTOMER_RECEIPT_DATA,
                    ParsingRule.EFT_DETAIL_DATA_LENGTH,
                    ParsingRule.EFT_DETAIL_DATA
            }, frame.GetData());

            AddXmlElementsToMapResponse(dict);

            return dict;
        }

        public static Dictionary<string, string> ParseCardTokenizationResponse(Frame frame) {
            var dict = MagicParser(new List<ParsingRule>
                    {
                            ParsingRule.EFT_DETAIL_DATA_LENGTH,
                            ParsingRule.EFT_DETAIL_DATA
                    },
                    frame.GetData());

            AddXmlElementsToMapResponse(dict);

            return dict;
        }

        /// <summary>
        /// Layout: 1-byte name length, the name as text, a 2-byte port kept as a formatted string,
        /// and a 2-byte timeout. The timeout is multiplied by 1000, so a value of 30 is passed on
        /// as 30000.
        /// </summary>
        public static Device ParseHostConnect(Frame frame) {
            var input = new MemoryStream(frame.GetData());
            int serverNameLength = Util.BinaryToInt(Util.ReadBytes(input, 1));
            var serverName = Util.ReadFromStream(input, serverNameLength, ParsingFormat.ALPHA);
            var portNumber = Util.ReadFromStream(input, 2, ParsingFormat.BINARY);
            int connectionTimeout = Util.BinaryToInt(Util.ReadBytes(input, 2));
            return new Device("BureauConnection", serverName, portNumber, ConnectionMethod.HTTPS,
                    connectionTimeout*1000);
        }

        /// <summary>
        /// Layout: 2-byte id, 2-byte length, then that many bytes of data, e.g. a length field of
        /// 0x0010 reads 16 bytes.
        /// </summary>
        public static HostData ParseHostSend(Frame frame) {
            var input = new MemoryStream(frame.GetData());
            int id = Util.BinaryToInt(Util.ReadBytes(input, 2));
            int length = Util.BinaryToInt(Util.ReadBytes(input, 2));
            var data = Util.ReadBytes(input, length);
            return new HostData(id, data);
        }

        /// <summary>
        /// All fixed fields and the three lengths come first, and the address, URI and data follow
        /// in that order. Each length must therefore be read before any variable field.
        /// </summary>
        public static PostData ParseHostPost(Frame frame) {
            var input = new MemoryStream(frame.GetData());
            var hostid = Util.ReadFromStream(input, 2, ParsingFormat.BINARY);
            var transactionId = Util.ReadFromStream(input, 2, ParsingFormat.BINARY);
            int timeout = Util.BinaryToInt(Util.ReadBytes(input, 2));
            int hostAddressLength = Util.BinaryToInt(Util.ReadBytes(input, 1));
            int uriLength = Util.BinaryToInt(Util.ReadBytes(input, 1));
            int dataLength = Util.BinaryToInt(Util.ReadBytes(input, 2));
            var hostAddress = Util.ReadFromStream(input, hostAddressLength, ParsingFormat.ALPHA);
            var uri = Util.ReadFromStream(input, uriLength, ParsingFormat.ALPHA);
            var data = Util.ReadBytes(input, dataLength);
            return new PostData(timeout, hostAddress, hostid, uri, transactionId, data);
        }

        /// <summary>
        /// Reads two 2-byte fields. The second, as an integer, becomes HostData's first argument,
        /// and the first is passed unconverted as its byte argument.
        /// </summary>
        public static HostData ParseHostReceive(Frame frame)
        {
            var input = new MemoryStream(frame.GetData());
            var id = Util.ReadBytes(input, 2);
            return new HostData(Util.BinaryToInt(Util.ReadBytes(input, 2)), id);
        }

        /// <summary>
        /// The merchant receipt block comes before the detail XML, and both are length-prefixed.
        /// </summary>
        public static Dictionary<string, string> ParseSignatureRequest(Frame frame) {
            var dict =  MagicParser(new List<ParsingRule>
                    {
                            ParsingRule.MERCHANT_RECEIPT_LENGTH,
                            ParsingRule.MERCHANT_RECEIPT_DATA,
                            ParsingRule.EFT_DETAIL_DATA_LENGTH,
                            ParsingRule.EFT_DETAIL_DATA
                    },
                    frame.GetData());

            AddXmlElementsToMapResponse(dict);

            return dict;
        }

        /// <summary>
        /// Returns an empty string, never null, when the logging field is missing or empty.
        /// </summary>
        public static String ParseLogResponse(Frame frame) {
            var dict = MagicParser(new List<ParsingRule> {
                    ParsingRule.LOGGING_INFO_LENGTH,
                    ParsingRule.LOGGING_INFO
            }, frame.GetData());

            string logInfo;
            dict.TryGetValue(ParsingRules.Name(ParsingRule.LOGGING_INFO), out logInfo);
            if (!String.IsNullOrEmpty(logInfo)) {
                return logInfo;
            }

            return "";
        }

        /// <summary>
        /// Only the detail XML block is parsed. The frame status is stored as the decimal text of
        /// its byte value; a status byte of 5 gives "5".
        /// </summary>
        public static Dictionary<string, string> ParseEventInfoResponse(Frame frame) {
            var dict = MagicParser(new List<ParsingRule>
                    {
                            ParsingRule.EFT_DETAIL_DATA_LENGTH,
                            ParsingRule.EFT_DETAIL_DATA
                    },
                    frame.GetData());
            AddXmlElementsToMapResponse(dict);
            // StatusCode is set after the XML merge, so the frame's status replaces any StatusCode
            // the detail XML carries.
            dict[XmlTags.Tag(XmlTag.StatusCode)] =
                    ((byte) frame.Status).ToString(CultureInfo.InvariantCulture);
            return dict;
        }
        
        /// <summary>
        /// No length prefix is read here. The first ValidationLength bytes of the data are taken as
        /// text and parsed as XML.
        /// </summary>
        public static Dictionary<string, string> ParseCommandResponse(Frame frame) {
            return Parser.XmlToMap(Util.ReadFromStream(new MemoryStream(frame.GetData()), frame.ValidationLength, ParsingFormat.ALPHA));
        }
        

        /// <summary>
        /// Layout: 2-byte length, then that many random-number bytes.
        /// </summary>
        public static byte[] ParseSharedSecretChallengeRequest(Frame frame) {
            var data = new MemoryStream(frame.GetData());
            int randomNumberLength = Util.BinaryToInt(Util.ReadBytes(data, 2));
            return Util.ReadBytes(data, randomNumberLength);
        }

        /// <summary>
        /// The width of each length field comes from its rule and is not hard-coded. Both values
        /// stay raw byte arrays, which is why the map holds objects.
        /// </summary>
        public static Dictionary<string, object> ParseSharedSecretChallengeResponse(Frame frame) {

            var map = new Dictionary<string,object>();
            var data = new MemoryStream(frame.GetData());
            int Mx_length = Util.BinaryToInt(Util.ReadBytes(data, ParsingRules.Length(ParsingRule.Mx_INFO_LENGTH)));
            byte[] mx = Util.ReadBytes(data, Mx_length);
            int Zx_length = Util.BinaryToInt(Util.ReadBytes(data, ParsingRules.Length(ParsingRule.Zx_INFO_LENGTH)));
            byte[] zx = Util.ReadBytes(data, Zx_length);
            map.Add(ParsingRules.Name(ParsingRule.Mx_INFO_DATA), mx);
            map.Add(ParsingRules.Name(ParsingRule.Zx_INFO_DATA), zx);
            return map;
        }

        /// <summary>
        /// indexedLength carries a length read by a length rule over to the next data rule only,
        /// and is then cleared. For example, with the rules [EFT_DETAIL_DATA_LENGTH,
        /// EFT_DETAIL_DATA] and a length field of 120, the method reads the next 120 bytes in the
        /// detail format. A list that names the same data rule twice throws from Dictionary.Add.
        /// </summary>
        public static Dictionary<string, string> MagicParser(List<ParsingRule> rules, byte[] data) {
            Dictionary<string, string> result = new Dictionary<string, string>();
            var input = new MemoryStream(data);

            int indexedLength = 0;
            foreach (ParsingRule rule in rules) {
                if (ParsingRules.IsIndex(rule)) {
                    indexedLength = Util.BinaryToInt(Util.ReadBytes(input, ParsingRules.Length(rule)));
                } else {
                    String name = ParsingRules.Name(rule);
                    int length = ParsingRules.Length(rule);

                    // A length prefix of zero cannot be told apart from no prefix, so the field
                    // then falls back to the fixed length of its rule.
                    if (indexedLength != 0) {
                        length = indexedLength;
                        indexedLength = 0;
                    }

                    string value = Util.ReadFromStream(input, length, ParsingRules.Format(rule));

                    result.Add(name, value);
                }
            }

            return result;
        }

        /// <summary>
        /// A length rule is only remembered here. When the next data rule is reached, the byte
        /// length of that rule's formatted data is written first in the length rule's format, then
        /// the data itself. DO_NOT_FORMAT marks that no length is pending. An empty rule list gives
        /// an empty array.
        /// </summary>
        public static byte[] MagicBuilder(List<BuildingRule> rules) {
            var output = new MemoryStream();
            var indexed = ParsingRule.DO_NOT_FORMAT;
            foreach (BuildingRule brule in rules) {
                // Reset for each rule, so a data rule with null Data writes nothing and any
                // pending length field holds 0.
                byte[] data = Util.Empty;
                if (ParsingRules.IsIndex(brule.Rule)) {
                    indexed = brule.Rule;
                } else {
                    if (brule.Data != null) {
                        data = Util.FormatData(ParsingRules.Format(brule.Rule), ParsingRules.Length(brule.Rule),
                                brule.Data.ToString());
                    }

                    // If writing throws an IOException, the message is logged and the field is
                    // left out. The rules after it are still written.
                    try {
                        if (indexed != ParsingRule.DO_NOT_FORMAT) {
                            var index = Util.FormatData(ParsingRules.Format(indexed), ParsingRules.Length(indexed),
                                    data.Length.ToString(CultureInfo.InvariantCulture));
                            output.Write(index, 0, index.Length);
                            indexed = ParsingRule.DO_NOT_FORMAT;
                        }

                        output.Write(data, 0, data.Length);
                    } catch (IOException e) {
                        Logger.Log(LogLevel.Debug, "Error in magicBuilder " + e.Message + " " + e.StackTrace);
                    }
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// Each named field is copied into a rule list in fixed order and removed from the caller's
        /// dictionary. Whatever remains becomes the XML block, so the fixed fields are not repeated
        /// in it. The caller's map is changed by this method.
        /// </summary>
        public static byte[] BuildTransactionRequest(Dictionary<string, object> parameters) {
            // Set order of TLV elements here.
            List<BuildingRule> rules = new List<BuildingRule>();

            object o;
            parameters.TryGetValue(ParsingRules.Name(ParsingRule.CURRENCY_CODE), out o);
            rules.Add(new BuildingRule(ParsingRule.CURRENCY_CODE, o, true));
            parameters.Remove(ParsingRules.Name(ParsingRule.CURRENCY_CODE));

            parameters.TryGetValue(ParsingRules.Name(ParsingRule.TRANS_AMOUNT), out o);
            rules.Add(new BuildingRule(ParsingRule.TRANS_AMOUNT, o, true));
            parameters.Remove(ParsingRules.Name(ParsingRule.TRANS_AMOUNT));

            parameters.TryGetValue(ParsingRules.Name(ParsingRule.CARD_PRESENT), out o);
            // The card-present value must be a string or null; any other type throws an
            // InvalidCastException here.
            rules.Add(new BuildingRule(ParsingRule.CARD_PRESENT, Util.GetSendableCardPresent((String) o), true));
            parameters.Remove(ParsingRules.Name(ParsingRule.CARD_PRESENT));

            parameters.TryGetValue(ParsingRules.Name(ParsingRule.ORIG_TRANS_ID_LENGTH), out o);
            // Data is null on purpose: MagicBuilder computes this length from the field that
            // follows, and any value the caller supplied is dropped.
            rules.Add(new BuildingRule(ParsingRule.ORIG_TRANS_ID_LENGTH, null, true));
            parameters.Remove(ParsingRules.Name(ParsingRule.ORIG_TRANS_ID_LENGTH));

            parameters.TryGetValue(ParsingRules.Name(ParsingRule.ORIG_TRANS_ID), out o);
            rules.Add(new BuildingRule(ParsingRule.ORIG_TRANS_ID, o, true));
            parameters.Remove(ParsingRules.Name(ParsingRule.ORIG_TRANS_ID));

            parameters.TryGetValue(ParsingRules.Name(ParsingRule.XML_DATA_LENGTH), out o);
            rules.Add(new BuildingRule(ParsingRule.XML_DATA_LENGTH, null, true));
            parameters.Remove(ParsingRules.Name(ParsingRule.XML_DATA_LENGTH));

            // Built from the remaining parameters only, after all fixed fields have been removed.
            var xmlData = Parser.MapToXml("FinancialTransactionRequest", parameters);
            rules.Add(new BuildingRule(ParsingRule.XML_DATA, xmlData, false));

            return MagicBuilder(rules);
        }

        /// <summary>
        /// The payload is just the length-prefixed XML block built from all the parameters.
        /// </summary>
        public static byte[] BuildCardTokenizationRequest(Dictionary<string, object> parameters)
        {
            // Set order of TLV elements here.
            var rules = new List<BuildingRule>() { new BuildingRule(ParsingRule.XML_DATA_LENGTH, null, true)};
            var xmlData = Parser.MapToXml("CardTokenizationRequest", parameters);
            rules.Add(new BuildingRule(ParsingRule.XML_DATA, xmlData, false));

            return MagicBuilder(rules); 
        }

        /// <summary>
        /// The parameters are ignored; an empty rule list gives an empty payload.
        /// </summary>
        public static byte[] BuildIdleStateRequest(Dictionary<string, object> parameters) {
            return MagicBuilder(new List<BuildingRule>());
        }

        /// <summary>
        /// The hex secret and the peer's random number go through Crypto.Hmac, and its Mx and Zx
        /// are each written with a 2-byte length prefix. If anything inside the try throws, it is
        /// logged and whatever was written so far, possibly nothing, is returned. An invalid hex
        /// string throws from HexToBytes, which sits outside the try.
        /// </summary>
        public static byte[] BuildSharedSecretChallengeResponse(String ss, byte[] randomNumber) {
            var output = new MemoryStream();

            var secret = Util.HexToBytes(ss);
            try {
                var secretHolder = Crypto.Hmac(secret, randomNumber);
                var mlength = secretHolder.Mx.Length;
                var zlength = secretHolder.Zx.Length;

                var mxl = Util.IntToBinary(mlength, 2);
                output.Write(mxl, 0, mxl.Length);
                output.Write(secretHolder.Mx, 0, secretHolder.Mx.Length);

                var zxl = Util.IntToBinary(zlength, 2);
                output.Write(zxl, 0, zxl.Length);
                output.Write(secretHolder.Zx, 0, secretHolder.Zx.Length);
            } catch (Exception e) {
                Logger.Log(LogLevel.Debug, "Unable to create secretChallenge " + e.Message + " " + e.StackTrace);
            }

            return output.ToArray();
        }

        /// <summary>
        /// The random number, with a length prefix sized by RANDOM_NUMBER_LENGTH, is written before
        /// the length-prefixed XML block, which holds an empty SharedSecretRequest map.
        /// </summary>
        public static byte[] BuildSharedSecretChallengeRequest(byte[] ourRandomNumber) {

            var rules = new List<BuildingRule>();

            rules.Add(new BuildingRule(ParsingRule.XML_DATA_LENGTH, null, true));
            string xmlData = Parser.MapToXml("SharedSecretRequest", new Dictionary<string, object>());
            rules.Add(new BuildingRule(ParsingRule.XML_DATA, xmlData, false));

            MemoryStream ostream = new MemoryStream();
            var length = Util.IntToBinary(ourRandomNumber.Length, ParsingRules.Length(ParsingRule.RANDOM_NUMBER_LENGTH));
            ostream.Write(length, 0, length.Length);
            ostream.Write(ourRandomNumber, 0, ourRandomNumber.Length);
            var d = MagicBuilder(rules);
            ostream.Write(d, 0, d.Length);

            return ostream.ToArray();
        }

        /// <summary>
        /// The payload always starts with 7 BCD bytes of local time. The XML block follows only
        /// when version is non-empty.
        /// </summary>
        public static byte[] BuildInitRequest(string version, int bufferSize, bool supportPost = false) {
            var outStream = new MemoryStream();
            byte[] moreData = null;

            if (!String.IsNullOrEmpty(version)) {
                var rules = new List<BuildingRule>();

                // The third placeholder adds the PostEnabled element only when supportPost is
                // true; otherwise it is empty.
                var xmlString = String.Format("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\\n\r\n    " +
                                              "<InitRequest>" +
                                              "<ComBufSize>{0}</ComBufSize>" +
                                              "<SDKName>dotNET</SDKName>" +
                                              "<SDKVersion>v{1}</SDKVersion>" +
                                              "{2}" +
                                              "</InitRequest>",
                        bufferSize,
                        version,
                        supportPost ? "<PostEnabled>1</PostEnabled>" : "");

                Logger.Log(LogLevel.Debug, "xml_string: " + xmlString);

                rules.Add(new BuildingRule(ParsingRule.XML_DATA_LENGTH, null, true));
                rules.Add(new BuildingRule(ParsingRule.XML_DATA, xmlString, false));

                moreData = MagicBuilder(rules);
            }

            // The 14 digits of yyyyMMddHHmmss fit in a long and pack two per byte into exactly 7
            // BCD bytes.
            var datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
            outStream.Write(Util.LongToBcd(Int64.Parse(datetime), 7), 0, 7);

            if (moreData != null) {
                outStream.Write(moreData, 0, moreData.Length);
            }

            return outStream.ToArray();
        }

        /// <summary>
        /// Returns without changes when the detail XML is missing or empty. Otherwise every XML
        /// entry is added, or replaces an existing key, including fields read from the binary
        /// header. The raw detail XML stays in the map under its own key.
        /// </summary>
        private static void AddXmlElementsToMapResponse(Dictionary<string, string> map) {
            string xmlString;
            map.TryGetValue(ParsingRules.Name(ParsingRule.EFT_DETAIL_DATA), out xmlString);
            if (String.IsNullOrEmpty(xmlString)) {
                return;
            }

            var table = Parser.XmlToMap(xmlString);
            foreach (var keyValuePair in table) {
                if (!map.ContainsKey(keyValuePair.Key)) {
                    map.Add(keyValuePair.Key, keyValuePair.Value);
                } else {
                    map[keyValuePair.Key] = keyValuePair.Value;
                }
            }
        }
    }
}
