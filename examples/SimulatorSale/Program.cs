using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using com.calranix.api;

namespace SimulatorSale
{
    /// <summary>
    /// Runs one sale on the SDK's built-in terminal simulator: dotnet run -- AMOUNT CURRENCY
    /// (the amount in minor units, e.g. 1250 GBP).
    /// </summary>
    class Program : Events.Required, Events.Status, Events.PendingResults
    {
        private const string SimulatorSecret = "0102030405060708091011121314151617181920212223242526272829303132";

        private readonly ManualResetEvent connected = new ManualResetEvent(false);
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private Hapi hapi;

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: SimulatorSale AMOUNT CURRENCY, e.g. 1250 GBP");
                return 2;
            }
            return new Program().Run(BigInteger.Parse(args[0]), (Currency) Enum.Parse(typeof(Currency), args[1], true));
        }

        private int Run(BigInteger amount, Currency currency)
        {
            hapi = HapiFactory.GetAsyncInterface(this).DefaultSharedSecret(SimulatorSecret);
            hapi.AddStatusNotificationEventHandler(this);
            hapi.AddPendingResultsEventHandler(this);
            if (!hapi.Connect(new Device("Simulator", "SIMULATOR", "", ConnectionMethod.SIMULATOR, 30)) || !connected.WaitOne(TimeSpan.FromSeconds(10)))
            {
                Console.WriteLine("Could not connect to the simulator");
                return 1;
            }
            Console.WriteLine("Sale of " + amount + " " + currency + " sent: " + hapi.Sale(amount, currency));
            bool finished = done.WaitOne(TimeSpan.FromSeconds(30));
            hapi.Disconnect();
            return finished ? 0 : 1;
        }

        public void ConnectionStatusChanged(ConnectionStatus status, Device device)
        {
            Console.WriteLine("Connection: " + status);
            if (status == ConnectionStatus.Connected)
            {
                connected.Set();
            }
        }

        public void CurrentTransactionStatus(StatusInfo info, Device device)
        {
            Console.WriteLine("Status: " + info.Status + " (" + info.Message + ")");
        }

        public void SignatureRequired(SignatureRequest request, Device device)
        {
            Console.WriteLine("Signature required: " + request.MerchantReceipt + "; accepting it");
            hapi.SignatureResult(true);
        }

        public void EndOfTransaction(TransactionResult result, Device device)
        {
            Print("End of transaction", result);
        }

        public void TransactionResultReady(TransactionResult result, Device device)
        {
            Print("Transaction result ready", result);
        }

        public void PendingTransactionResult(Device device)
        {
            Console.WriteLine("A transaction result is pending");
        }

        public void DeviceDiscoveryFinished(List<Device> devices)
        {
        }

        private void Print(string title, TransactionResult result)
        {
            Console.WriteLine(title + ": " + result.Type + " " + result.FinStatus + " " + result.TotalAmount + " " + result.Currency +
                ", CVM " + result.VerificationMethod + ", recovered " + result.RecoveredTransaction +
                ", transaction id " + result.TransactionId + ", EFT id " + result.EFtTransactionId);
            done.Set();
        }
    }
}
