using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using com.calranix.api;
using com.calranix.util;
using Xunit;

namespace Hapi.Tests
{
    /// <summary>
    /// The wire rules the jobs rest on: frames, checksums, the shared-secret HMAC, currencies and
    /// the device status read from a result.
    /// </summary>
    public class ProtocolTests
    {
        private sealed class Received : IEftEvent
        {
            public readonly List<KeyValuePair<FrameReceivedType, Frame>> Events = new List<KeyValuePair<FrameReceivedType, Frame>>();

            public void OnEftEvent(FrameReceivedType type, Frame frame)
            {
                Events.Add(new KeyValuePair<FrameReceivedType, Frame>(type, frame));
            }
        }

        private static Received Process(params Frame[] frames)
        {
            Received received = new Received();
            EftProtocolProcessor processor = new EftProtocolProcessor(received);
            foreach (byte[] wire in frames.SelectMany(f => f.Prepare(64)).Select(f => f.Encapsulate()))
            {
                processor.ProcessRawData(wire, wire.Length);
            }
            return received;
        }

        [Fact]
        public void OnlyResponsesCarryAStatusAndBothKindsReadBack()
        {
            byte[] data = { 0x10, 0x41, 0x42 };
            Received received = Process(new Frame(Code.SaleRequest, data, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame),
                new Frame(Code.SaleResponse, data, EftStatus.EFT_SHARED_SECRET_INVALID, FrameTypeEnding.SingleFrame));

            Assert.Equal(2, received.Events.Count);
            Assert.All(received.Events, e => Assert.Equal(FrameReceivedType.FrameReceived, e.Key));
            Assert.Equal(Code.SaleRequest, received.Events[0].Value.FrameCode);
            Assert.Equal(data, received.Events[0].Value.GetData());
            Assert.Equal(Code.SaleResponse, received.Events[1].Value.FrameCode);
            Assert.Equal(EftStatus.EFT_SHARED_SECRET_INVALID, received.Events[1].Value.Status);
            Assert.Equal(data, received.Events[1].Value.GetData());
        }

        [Fact]
        public void AFrameWithAlteredChecksumIsRefused()
        {
            byte[] wire = new Frame(Code.SetLogLevelResponse, new byte[] { 1, 2, 3 }, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame).Encapsulate();
            wire[wire.Length - 1] ^= 0x01;
            Received received = new Received();
            new EftProtocolProcessor(received).ProcessRawData(wire, wire.Length);
            Assert.Equal(FrameReceivedType.FaultyFrameReceived, Assert.Single(received.Events).Key);
        }

        [Fact]
        public void ALongMessageIsSplitIntoPartsThatReadBackInOrder()
        {
            byte[] data = Enumerable.Range(0, 150).Select(i => (byte) i).ToArray();
            Received received = Process(new Frame(Code.CommandResponse, data, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame));

            Assert.True(received.Events.Count > 2);
            Assert.True(received.Events[0].Value.IsMultipart());
            Assert.Equal(150, received.Events[0].Value.ValidationLength);
            Assert.Equal(data, received.Events.SelectMany(e => e.Value.GetData()).ToArray());
        }

        [Fact]
        public void FramesAfterCorruptBytesOrAnUnreadableFrameAreStillRead()
        {
            byte[] frame = new Frame(Code.SetLogLevelResponse, new byte[] { 1, 2, 3 }, EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame).Encapsulate();
            byte[] tooShort = { Constants.DLE, Constants.STX, (byte) 'A', (byte) 'B', Constants.DLE, 0x03 };
            tooShort = tooShort.Concat(Crypto.ProcessCrc(Crypto.Crc(tooShort, 2, tooShort.Length))).ToArray();
            Received received = new Received();
            EftProtocolProcessor processor = new EftProtocolProcessor(received);

            byte[] wire = new byte[] { 0x41, Constants.DLE, 0x41 }.Concat(frame).ToArray();
            processor.ProcessRawData(wire, wire.Length);
            wire = tooShort.Concat(frame).ToArray();
            processor.ProcessRawData(wire, wire.Length);

            Assert.Equal(new[] { FrameReceivedType.FrameReceived, FrameReceivedType.FaultyFrameReceived, FrameReceivedType.FrameReceived },
                received.Events.Select(e => e.Key));
        }

        [Fact]
        public void EventInfoTakesTheFrameStatusEvenWhenItsDetailHasOne()
        {
            Frame eventInfo = TerminalStandIn.DetailResponse(Code.EventInfoResponse, "EventInfo",
                new Dictionary<string, object> { { "StatusCode", "9" }, { "StatusMessage", "Authenticating" } });
            Assert.Equal("1", EftCommandParser.ParseEventInfoResponse(eventInfo)["StatusCode"]);
        }

        [Fact]
        public void ResultNamesAreReadWhateverTheirCase()
        {
            TransactionResult result = new TransactionResult(new Dictionary<string, string> {
                { "TransactionType", "sale" }, { "FinancialStatus", "Authorised" }
            });
            Assert.Equal(TransactionType.SALE, result.Type);
            Assert.Equal(FinancialStatus.AUTHORISED, result.FinStatus);
        }

        [Fact]
        public void AHostConnectionThatCannotOpenIsLeftDisconnected()
        {
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint) closed.LocalEndpoint).Port;
            closed.Stop();
            BureauConnection host = new BureauConnection(new Device("Bureau", "127.0.0.1", port.ToString(), ConnectionMethod.HTTPS, 5));

            Assert.False(host.Open());
            Assert.Equal(ConnectionStatus.Disconnected, host.ConnectionStatus);
        }

        [Fact]
        public void HmacAnswerIsVerifiedOnlyWithTheSameSecretAndNumber()
        {
            byte[] secret = Util.HexToBytes(Session.SimulatorSecret);
            byte[] random = Crypto.GetRandomBytes(32);
            Crypto.SecretHolder answer = Crypto.Hmac(secret, random);

            Assert.Equal(secret.Length, answer.Mx.Length);
            Assert.True(Crypto.VerifyHmac(random, answer.Mx, answer.Zx, secret));
            Assert.False(Crypto.VerifyHmac(random, answer.Mx, answer.Zx, Util.HexToBytes("00" + Session.SimulatorSecret.Substring(2))));
            Assert.False(Crypto.VerifyHmac(Crypto.GetRandomBytes(32), answer.Mx, answer.Zx, secret));
        }

        [Fact]
        public void CurrencyRoundTripsThroughItsSendableCodeAndAnUnlistedCodeThrows()
        {
            Assert.Equal("826", Currencies.GetSendableCurrencyCode(Currency.GBP));
            Assert.Equal(Currency.GBP, Currencies.GetCurrency(int.Parse(Currencies.GetSendableCurrencyCode(Currency.GBP))));
            Assert.Equal(Currency.EUR, Currencies.GetCurrency("978"));
            Assert.Equal(Currency.JPY, Currencies.GetCurrency("JPY"));
            Assert.Throws<ArgumentException>(() => Currencies.GetCurrency(999));
            Assert.Equal(Currency.Unknown, new TransactionResult(new Dictionary<string, string> { { "Currency", "999" } }).Currency);
        }

        [Fact]
        public void DeviceStatusIsReadFromAResultMap()
        {
            TransactionResult result = new TransactionResult(new Dictionary<string, string> {
                { "SerialNumber", "123" }, { "BatteryStatus", "80" }, { "ExternalPower", "true" }
            });
            Assert.Equal("123", result.DeviceStatus.SerialNumber);
            Assert.Equal("80", result.DeviceStatus.BatteryStatus);
            Assert.Equal("true", result.DeviceStatus.ExternalPower);
            Assert.Equal("", result.DeviceStatus.ApplicationVersion);
        }
    }
}
