using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.calranix.api;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;

namespace Hapi.Tests
{
    /// <summary>
    /// A card reader at the far end of the 32feet stand-in: a TCP listener on 127.0.0.1 put in
    /// range under a Bluetooth address. It reads the SDK's frames with the SDK's own
    /// EftProtocolProcessor, ACKs each data frame, answers the init and set-log-level requests
    /// itself and every other request with the test's Respond function (null: no answer). It sends
    /// one frame at a time, each only after the SDK has ACKed the one before.
    /// </summary>
    internal sealed class TerminalStandIn : IEftEvent, IDisposable
    {
        public const int FrameSize = 1024;

        public readonly BluetoothAddress Address;
        public readonly Device Device;
        public bool TransactionResultPending;
        public Func<Frame, Frame> Respond = request => null;

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Frame> requests = new List<Frame>();
        private readonly BlockingCollection<Frame> outgoing = new BlockingCollection<Frame>();
        private readonly AutoResetEvent acked = new AutoResetEvent(true);
        private readonly object writeLock = new object();
        private TcpClient client;
        private Frame partial;

        public TerminalStandIn(string name, string address, string port = "")
        {
            listener.Start();
            Address = BluetoothAddress.Parse(address);
            Device = new Device(name, address, port, ConnectionMethod.BLUETOOTH, 30);
            BluetoothRadio.PutInRange(name, Address, ((IPEndPoint) listener.LocalEndpoint).Port);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            new Thread(SendLoop) { IsBackground = true }.Start();
        }

        /// <summary>The requests received so far, whole (multipart ones joined), in order.</summary>
        public List<Frame> Requests
        {
            get { lock (requests) { return requests.ToList(); } }
        }

        public Frame WaitForRequest(Code code, int timeoutMs = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (requests)
            {
                while (true)
                {
                    Frame found = requests.FirstOrDefault(f => f.FrameCode == code);
                    if (found != null)
                    {
                        return found;
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("No " + code + " request; got: " + string.Join(", ", requests.Select(f => f.FrameCode)));
                    }
                    Monitor.Wait(requests, left);
                }
            }
        }

        /// <summary>A response frame carrying the detail XML built from the given elements.</summary>
        public static Frame DetailResponse(Code code, string root, Dictionary<string, object> detail)
        {
            return new Frame(code, EftCommandParser.MagicBuilder(new List<BuildingRule> {
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA_LENGTH, null, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA, Parser.MapToXml(root, detail), false)
            }), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
        }

        /// <summary>Goes out of range and closes the link right after writing the given bytes.</summary>
        public void DropLink(params byte[] last)
        {
            BluetoothRadio.TakeOutOfRange(Address);
            lock (writeLock)
            {
                client.GetStream().Write(last, 0, last.Length);
                client.Dispose();
            }
        }

        private Frame InitResponse()
        {
            Dictionary<string, object> detail = new Dictionary<string, object>();
            if (TransactionResultPending)
            {
                detail.Add("TransactionResultPending", "true");
            }
            return new Frame(Code.InitialisationResponse, EftCommandParser.MagicBuilder(new List<BuildingRule> {
                new BuildingRule(ParsingRule.COMM_BUFFER_SIZE, FrameSize, true),
                new BuildingRule(ParsingRule.SERIAL_NUMBER, "100200300401", true),
                new BuildingRule(ParsingRule.PUBLIC_KEY_VER, 1, true),
                new BuildingRule(ParsingRule.EMV_PARAM_VER, 1, true),
                new BuildingRule(ParsingRule.GENERAL_PARAM_VER, 1, true),
                new BuildingRule(ParsingRule.MANUFACTURER_CODE, 1, true),
                new BuildingRule(ParsingRule.MODEL_CODE, 1, true),
                new BuildingRule(ParsingRule.APPLICATION_NAME, "STANDIN ", true),
                new BuildingRule(ParsingRule.APPLICATION_VERSION, 100, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA_LENGTH, null, true),
                new BuildingRule(ParsingRule.EFT_DETAIL_DATA, Parser.MapToXml("InitResponse", detail), false)
            }), EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame);
        }

        public void OnEftEvent(FrameReceivedType type, Frame frame)
        {
            if (type == FrameReceivedType.PositiveACKReceived)
            {
                acked.Set();
                return;
            }
            if (type != FrameReceivedType.FrameReceived)
            {
                return;
            }
            Write(Frame.POSITIVE_ACK);
            if (partial == null)
            {
                partial = frame;
            }
            else
            {
                partial.AppendData(frame.GetData());
            }
            if (frame.IsMultipart())
            {
                return;
            }
            Frame request = partial;
            partial = null;
            lock (requests)
            {
                requests.Add(request);
                Monitor.PulseAll(requests);
            }
            Frame response = request.FrameCode == Code.InitialisationRequest ? InitResponse()
                : request.FrameCode == Code.SetLogLevelRequest ? new Frame(Code.SetLogLevelResponse, new byte[0], EftStatus.EFT_SUCCESS, FrameTypeEnding.SingleFrame)
                : Respond(request);
            if (response != null)
            {
                outgoing.Add(response);
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient accepted = listener.AcceptTcpClient();
                    lock (writeLock)
                    {
                        client?.Dispose();
                        client = accepted;
                    }
                    partial = null;
                    // Nothing sent on an earlier link is still waiting for its ACK.
                    acked.Set();
                    new Thread(() => ReadLoop(accepted)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void ReadLoop(TcpClient connection)
        {
            EftProtocolProcessor processor = new EftProtocolProcessor(this);
            byte[] buffer = new byte[4096];
            try
            {
                int read;
                while ((read = connection.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    processor.ProcessRawData(buffer, read);
                }
            }
            catch (Exception)
            {
                // The SDK or Dispose closed the link.
            }
        }

        private void SendLoop()
        {
            foreach (Frame frame in outgoing.GetConsumingEnumerable())
            {
                foreach (Frame part in frame.Prepare(FrameSize))
                {
                    acked.WaitOne(5000);
                    Write(part.Encapsulate());
                }
            }
        }

        /// <summary>Writes bytes as they are; a test may call it outside the frame and ACK order.</summary>
        public void Write(byte[] bytes)
        {
            lock (writeLock)
            {
                try
                {
                    client?.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (Exception)
                {
                    // The link is gone; the SDK reconnects or the test is over.
                }
            }
        }

        public void Dispose()
        {
            BluetoothRadio.TakeOutOfRange(Address);
            outgoing.CompleteAdding();
            listener.Stop();
            lock (writeLock)
            {
                client?.Dispose();
            }
        }
    }
}
