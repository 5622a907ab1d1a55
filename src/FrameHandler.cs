/*
 * Plays the terminal side of a simulated payment exchange. AppendData merges the frames from the
 * point of sale into one message, GenerateResponse picks the frames to send back by that message's
 * code, and ClearHandler drops the message before the next one. A sale, refund or reversal request
 * is parsed by DecipherRequest, whose amount digits choose the outcome, the verification method
 * and the recovery flag used later in the flow. The handler keeps the transaction type, amount,
 * currency, original id, its own challenge random and the cancel and recovered flags across calls,
 * so each step's reply depends on earlier ones. Shared-secret challenges are answered with a
 * CryptoAPI HMAC built in PosHmac.
 */
using com.calranix.api.native;
using InTheHand.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace com.calranix.api
{
    class FrameHandler
    {

        public FrameHandler(SimulationConnection connection)
        {
			this.connection = connection;
            this.frame = null;
        }

		/// <summary>
		/// Merges a multi-part message. The first part is kept by reference with its code, status
		/// and length fields, and each later part's data is appended to it: 3 stored bytes plus a
		/// 2-byte part leave 5 bytes. Call ClearHandler before a new message, or its data joins the
		/// old one.
		/// </summary>
		public void AppendData(Frame frame)
		{
            if (this.frame == null)
            {
                this.frame = frame;
                return;
            }

			byte[] data = new byte[this.frame.DataBytes.Length + frame.DataBytes.Length];
			Array.Copy(this.frame.DataBytes, 0, data, 0, this.frame.DataBytes.Length);
			Array.Copy(frame.DataBytes, 0, data, this.frame.DataBytes.Length, frame.DataBytes.Length);
            this.frame.DataBytes = data;
		}
        

        /// <summary>
        /// Reads the request body in order: a 2-byte BCD currency code, a 4-byte binary amount, one
        /// skipped byte, a 1-byte id length and then that many ALPHA bytes of original transaction
        /// id. The amount's decimal digits also steer the simulated outcome.
        /// </summary>
        public void DecipherRequest(Frame frame)
        {
            MemoryStream stream = new MemoryStream(frame.DataBytes);
            byte[] buffer = new byte[2];
            stream.Read(buffer, 0, 2);
            this.currency = Currencies.GetCurrency((int)Util.BcdToLong(buffer));

            buffer = new byte[4];
            stream.Read(buffer, 0, 4);
            this.sentAmount = Util.BinaryToInt(buffer);
            String stringAmount = this.sentAmount.ToString();


            // The hundreds digit picks the outcome: 0 or 1 map to enum values 1 or 2, and any
            // other digit, or an amount under 100, maps to 1. For 1234 the digit is 2, giving
            // value 1; for 100 it is 1, giving value 2.
            int financialStatus = 0;
            if (stringAmount.Length > 2)
            {
                financialStatus = stringAmount.ToCharArray()[stringAmount.Length - 3] - '0';
            }
            desiredFinancialStatus = (FinancialStatus)((financialStatus == 0 || financialStatus == 1) ? financialStatus + 1 : 1);

            // The thousands digit picks the verification method the same way. A 2 also marks the
            // transaction as recovered, e.g. 2500 gives recovered with method value 1; any other
            // amount clears the mark.
            int authenticationMethod = 0;
            recoveredTransaction = false;
            if (stringAmount.Length > 3)
            {
                authenticationMethod = stringAmount.ToCharArray()[stringAmount.Length - 4] - '0';
                if (authenticationMethod == 2)
                {
                    recoveredTransaction = true;
                }
            }
            desiredVerificationMethod = (VerificationMethod)((authenticationMethod == 0 || authenticationMethod == 1) ? authenticationMethod + 1 : 1);


            // The first read discards one byte; the second reuses the buffer and yields the id
            // length.
            buffer = new byte[1];
            stream.Read(buffer, 0, 1);
            stream.Read(buffer, 0, 1);
            int transactionIdLength = Util.BinaryToInt(buffer);
            originalTransactionId = Util.ReadFromStream(stream, transactionIdLength, ParsingFormat.ALPHA);
        }

        /// <summary>
        /// Returns the frames for the message built by AppendData, which must already be set. The
        /// list is empty for an idle-state request, and an unknown code throws. The host steps form
        /// a chain in which each reply from the point of sale triggers the next request: connect,
        /// send, receive and disconnect, ending in a result or a signature request.
        /// </summary>
        public List<Frame> GenerateResponse()
        {
            List<Frame> response = new List<Frame>();
            switch (frame.FrameCode)
            {
                case Code.CommandRequest:
                    response.Add(FrameHolder.CommandResponse);
                    break;
                case Code.InitialisationRequest:
                    response.Add(FrameHolder.InitResponse);
                    break;
                // Each transaction request replies with an event and a challenge carrying a fresh
                // 32-byte random, which is kept so the later challenge response can be checked
                // against it.
                case Code.SaleRequest:
                    response.Add(FrameHolder.EventInfoAuthentication);
                    this.ourRandomNumber = Crypto.GetRandomBytes(32);
                    response.Add(FrameHolder.CreateSharedSecretChallenge(ourRandomNumber));
                    lastTransactionType = TransactionType.SALE;
                    this.DecipherRequest(frame);
                    break;
                case Code.RefundRequest:
                    response.Add(FrameHolder.EventInfoAuthentication);
                    this.ourRandomNumber = Crypto.GetRandomBytes(32);
                    response.Add(FrameHolder.CreateSharedSecretChallenge(ourRandomNumber));
                    lastTransactionType = TransactionType.REFUND;
                    this.DecipherRequest(frame);
                    break;
                case Code.SaleReversalRequest:
                    response.Add(FrameHolder.EventInfoAuthentication);
                    this.ourRandomNumber = Crypto.GetRandomBytes(32);
                    response.Add(FrameHolder.CreateSharedSecretChallenge(ourRandomNumber));
                    lastTransactionType = TransactionType.VOID_SALE;
                    this.DecipherRequest(frame);
                    break;
                case Code.RefundReversalRequest:
                    response.Add(FrameHolder.EventInfoAuthentication);
                    this.ourRandomNumber = Crypto.GetRandomBytes(32);
                    response.Add(FrameHolder.CreateSharedSecretChallenge(ourRandomNumber));
                    lastTransactionType = TransactionType.VOID_REFUND;
                    this.DecipherRequest(frame);
                    break;
                // UNDEFINED marks this host exchange as not belonging to a sale, refund or
                // reversal.
                case Code.FinancialInitialisationRequest:
                    response.Add(FrameHolder.EventInfoConnectingToHost);
                    response.Add(FrameHolder.ConnectToHost);
                    this.lastTransactionType = TransactionType.UNDEFINED;
                    break;
                case Code.ConnectResponse:
                    response.Add(FrameHolder.EventInfoSendingData);
                    response.Add(FrameHolder.SendRequest);
                    break;
                case Code.SendResponse:
                    response.Add(FrameHolder.EventInfoWaitingData);
                    response.Add(FrameHolder.ReceiveResponse);
                    break;
                case Code.ReceiveResponse:
                    response.Add(FrameHolder.EventInfoDisconnecting);
                    response.Add(FrameHolder.Disconnect);
                    break;
                case Code.DisconnectResponse:
                    // Set after a rejected signature, so this second host round ends with a
                    // declined result of the matching void type: VOID_SALE for a sale and
                    // VOID_REFUND for any other type.
                    if (cancelTransaction)
                    {
                        cancelTransaction = false;
                        response.Add(FrameHolder.CreateFinancialResult(sentAmount, originalTransactionId, TransactionType.SALE.Equals(this.lastTransactionType) ? TransactionType.VOID_SALE : TransactionType.VOID_REFUND, this.currency, FinancialStatus.DECLINED, this.desiredVerificationMethod, false));
                    }else {
                        // Signature transactions ask the point of sale for a signature first; the
                        // result then comes from the SignatureRequiredResponse case.
                        if (desiredVerificationMethod == VerificationMethod.SIGNATURE)
                        {
                            response.Add(FrameHolder.EventInfoWaitingForSignature);
                            response.Add(FrameHolder.CreateSignatureRequest(sentAmount, this.lastTransactionType, this.currency));
                        }
                        else
                        {
                            response.Add(FrameHolder.CreateFinancialResult(sentAmount, originalTransactionId, this.lastTransactionType, this.currency, desiredFinancialStatus, desiredVerificationMethod, false));
                        }
                    } 
                    
                    break;
                case Code.SignatureRequiredResponse:
                    // A rejected signature starts another host round and arms cancelTransaction,
                    // so the next DisconnectResponse produces the declined void result.
                    if (frame.Status == EftStatus.EFT_INVALID_SIGNATURE){
                        response.Add(FrameHolder.EventInfoConnectingToHost);
                        response.Add(FrameHolder.ConnectToHost);
                        this.cancelTransaction = true;
                    } else {
                        response.Add(FrameHolder.CreateFinancialResult(sentAmount, originalTransactionId, this.lastTransactionType, this.currency, desiredFinancialStatus, desiredVerificationMethod, false));
                    }
                    
                    break;
                case Code.SharedSecretChallengeRequest:
                    // The point of sale challenges the terminal; its random is answered with our
                    // own random and an HMAC keyed by the device's shared secret.
                    byte[] randomNumber = EftCommandParser.ParseSharedSecretChallengeRequest(frame);
                    response.Add(new Frame(Code.SharedSecretChallengeResponse, BuildPosSecretChallengeResponse(this.connection.Device.SharedSecret, randomNumber), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame));
                    break;
                // Checks the point of sale's answer to our challenge against ourRandomNumber,
                // using the secret in SimulationConnection.ss; a mismatch sends only the
                // invalid-secret frame.
                case Code.SharedSecretChallengeResponse:
                    object mxValue, zxValue;
                    var dict = EftCommandParser.ParseSharedSecretChallengeResponse(frame);
                    dict.TryGetValue(ParsingRules.Name(ParsingRule.Mx_INFO_DATA), out mxValue);
                    dict.TryGetValue(ParsingRules.Name(ParsingRule.Zx_INFO_DATA), out zxValue);
                    byte[] mx = (byte[]) mxValue;
                    byte[] zx = (byte[]) zxValue;
                    if(!Crypto.VerifyHmac(ourRandomNumber, mx, zx, Util.HexToBytes(SimulationConnection.ss))){
                        response.Add(FrameHolder.InvalidSharedSecretResponse);
                        break;
                    }
                    // A recovered transaction skips card handling and returns its result at once,
                    // flagged by the final true. The flag is cleared so this applies only once.
                    if (recoveredTransaction)
                    {
                        response.Add(FrameHolder.CreateFinancialResult(sentAmount, originalTransactionId, this.lastTransactionType, this.currency, desiredFinancialStatus, desiredVerificationMethod, true));
                        recoveredTransaction = false;
                        break;
                    }

                    // Otherwise, events for card entry and either the PIN steps or amount
                    // validation come before the host round.
                    response.Add(FrameHolder.EventInfoWaitingForCard);
                    if(desiredVerificationMethod == VerificationMethod.PIN){
                        response.Add(FrameHolder.EventInfoWaitingForPin);
                        response.Add(FrameHolder.EventInfoPinVerified);
                        response.Add(FrameHolder.EventInfoConnectingToHost);
                        response.Add(FrameHolder.ConnectToHost);
                    } else {
                        response.Add(FrameHolder.EventInfoAmountValidation);
                        response.Add(FrameHolder.EventInfoConnectingToHost);
                        response.Add(FrameHolder.ConnectToHost);
                    }
                    
                    break;
                case Code.SetLogLevelRequest:
                    response.Add(FrameHolder.SetLogLevelResponse);
                    break;
                case Code.GetLogInfoRequest:
                    response.Add(FrameHolder.LogInfoResponse);
                    break;
                // The default label sits before IdleStateRequest, but C# matches by label, not
                // position, so idle requests still reach their own case and yield an empty list.
                default:
                    throw new ArgumentOutOfRangeException("Simulator error");
                case Code.IdleStateRequest:
                    break;
            }
            return response;

        }


        private static readonly byte[] Empty = new byte[0];

        

        /// <summary>
        /// Message assembled by AppendData; GenerateResponse and ValidateLenght read it.
        /// </summary>
        private Frame frame;
        private SimulationConnection connection;
        /// <summary>
        /// Transaction state set by the request case and DecipherRequest, reused by later steps of
        /// the same transaction.
        /// </summary>
        private TransactionType lastTransactionType;
        private int sentAmount;
        private String originalTransactionId;
        private Currency currency;
        /// <summary>
        /// Random sent in our challenge; it is needed to verify the HMAC in the point of sale's
        /// reply.
        /// </summary>
        private byte[] ourRandomNumber;
        /// <summary>
        /// Set by a rejected signature and cleared by the next DisconnectResponse.
        /// </summary>
        private bool cancelTransaction;
        private FinancialStatus desiredFinancialStatus;
        private VerificationMethod desiredVerificationMethod;
        /// <summary>
        /// Set by a thousands digit of 2, and cleared on each DecipherRequest and once the
        /// recovered result is sent.
        /// </summary>
        private bool recoveredTransaction;

        /// <summary>
        /// Provider and key handles shared by all instances; each PosHmac call overwrites them.
        /// </summary>
        static IntPtr hProv = IntPtr.Zero;
        static IntPtr hKey = IntPtr.Zero;
        /// <summary>
        /// CryptoAPI algorithm ids are built by OR-ing a class, a type and a sub-id, e.g. CALG_HMAC
        /// is 32768 | 0 | 9.
        /// </summary>
        const uint ALG_CLASS_HASH = 32768;
        const uint ALG_TYPE_ANY = 0;
        const uint ALG_SID_HMAC = 9;
        const uint ALG_CLASS_DATA_ENCRYPT = (3 << 13);
        const uint ALG_TYPE_BLOCK = (3 << 9);
        const uint ALG_SID_RC2 = 2;
        const uint ALG_SID_SHA_256 = 12;
        const uint CALG_HMAC = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_HMAC);
        const uint CALG_RC2 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_RC2);
        const uint CALG_SHA_256 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_SHA_256);
        const uint PROV_RSA_AES = 24;
        const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        const byte PLAINTEXTKEYBLOB = 0x8;
        const byte CUR_BLOB_VERSION = 2;
        const uint CRYPT_IPSEC_HMAC_KEY = 256;
        const uint HP_HMAC_INFO = 5;
        const uint HP_HASHVAL = 0x0002;

        /// <summary>
        /// Computes the terminal's answer to a challenge. It makes a fresh random as long as the
        /// secret, then an HMAC-SHA-256 over that random followed by the challenge random, keyed by
        /// the secret. Both the random and the hash are returned in a SecretHolder.
        /// </summary>
        private static Crypto.SecretHolder PosHmac(byte[] ss, byte[] randomNumber)
        {
            
            // Acquire a cryptographic provider context handle; the AES provider is the one that
            // has SHA-256.
            Win32.CryptAcquireContext(ref hProv, null, null, PROV_RSA_AES, CRYPT_VERIFYCONTEXT);

            // The plaintext key blob is a header of type, version, a reserved zero and an
            // algorithm id, followed by the key length and the key bytes. CRYPT_IPSEC_HMAC_KEY at
            // import lets a key longer than RC2's usual limit be loaded for HMAC use.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(PLAINTEXTKEYBLOB);
            writer.Write(CUR_BLOB_VERSION);
            writer.Write((UInt16)0);
            writer.Write(CALG_RC2);
            writer.Write(ss.Length);
            byte[] keyBytes = new byte[ss.Length];
            Array.Copy(ss, keyBytes, ss.Length);
            writer.Write(keyBytes);



            byte[] keyBlob = stream.ToArray();

            // Create a symmetric key using the key blob.
            Win32.CryptImportKey(hProv, keyBlob, (uint)keyBlob.Length, System.IntPtr.Zero, CRYPT_IPSEC_HMAC_KEY, ref hKey);
            IntPtr hHash = IntPtr.Zero;

            Win32.CryptCreateHash(hProv, CALG_HMAC, hKey, 0, ref hHash);

            stream = new MemoryStream();
            // HMAC_INFO: the id selecting SHA-256 as the HMAC's hash, then null inner and outer
            // strings with zero lengths, five pointer-sized slots in all.
            new BinaryWriter(stream).Write(CALG_SHA_256);
            // SetLength pads with zeros past the 4-byte id, which supplies the null pointers and
            // zero lengths.
            stream.SetLength(5 * IntPtr.Size);
            Win32.CryptSetHashParam(hHash, HP_HMAC_INFO, stream.ToArray(), 0);

            stream = new MemoryStream();
            RNGCryptoServiceProvider randomProvider = new RNGCryptoServiceProvider();
            byte[] posRandomNumber = new byte[ss.Length];
            randomProvider.GetBytes(posRandomNumber);

            // The hashed data is our random followed by the challenge random, so the peer needs
            // both to check the HMAC.
            stream.Write(posRandomNumber, 0, posRandomNumber.Length);
            stream.Write(randomNumber, 0, randomNumber.Length);
            byte[] data = stream.ToArray();
            Win32.CryptHashData(hHash, data, (uint)data.Length, 0);
            

            // CryptGetHashParam writes into this buffer, sized to the secret's length, and sets
            // hmacHashLength to the number of bytes written.
            byte[] hmacHash = new byte[ss.Length];
            uint hmacHashLength = (uint)hmacHash.Length;

            Win32.CryptGetHashParam(hHash, HP_HASHVAL, hmacHash, ref hmacHashLength, 0);

            Crypto.SecretHolder holder = new Crypto.SecretHolder(posRandomNumber, hmacHash);
            // Only the hash handle is released here; the static provider and key handles stay set.
            Win32.CryptDestroyHash(hHash);
            return holder;
        }

        /// <summary>
        /// Encodes the reply body as a 2-byte length and Mx, then a 2-byte length and Zx; two
        /// 32-byte values give 68 bytes. The secret arrives as hex text. If building fails, the
        /// error is logged and whatever was written so far is returned, possibly nothing.
        /// </summary>
        private byte[] BuildPosSecretChallengeResponse(String ss, byte[] randomNumber){
            MemoryStream response = new MemoryStream();
            byte[] ssb = Util.HexToBytes(ss);
            try{
                Crypto.SecretHolder holder = FrameHandler.PosHmac(ssb, randomNumber);

                int mxLength = holder.Mx.Length;
                int zxLength = holder.Zx.Length;

                byte[] mxLengthBytes = Util.IntToBinary(mxLength, 2);
                response.Write(mxLengthBytes, 0, mxLengthBytes.Length);
                response.Write(holder.Mx, 0, holder.Mx.Length);

                byte[] zxLengthBytes = Util.IntToBinary(zxLength, 2);
                response.Write(zxLengthBytes, 0, zxLengthBytes.Length);
                response.Write(holder.Zx, 0, holder.Zx.Length);
            }
            catch (Exception e){
                Logger.Log(LogLevel.Debug, "Unable to create secretChallenge " + e.Message + " " + e.StackTrace);
            }


            return response.ToArray();
        }
        /// <summary>
        /// Drops the assembled message so the next AppendData starts a new one.
        /// </summary>
        public void ClearHandler()
        {
            this.frame = null;
        }

        /// <summary>
        /// True when the length field, as decoded by Util.AsciiBytesToInt, equals the data gathered
        /// so far, e.g. a field of 12 with 12 data bytes.
        /// </summary>
        public bool ValidateLenght()
        {
            int length = Util.AsciiBytesToInt(frame.LengthBytes);
            int dataLength = frame.DataBytes.Length;
            return length == dataLength;
        }
    }
}
