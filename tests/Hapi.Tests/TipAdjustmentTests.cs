// Tests of tip adjustment: Hapi.TipAdjustment posts a signed XML body over HTTPS to the
// payment gateway. The gateway is the stand-in in stubs/Gateway (a loopback HTTPS server that also
// acts as the process's HTTP proxy); the process reaches it through its own settings only
// (WebRequest.DefaultWebProxy and ServicePointManager.ServerCertificateValidationCallback), which
// each test restores when it ends.
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using com.calranix.api;
using Gateway;
using Xunit;
using Xunit.Abstractions;

// WebRequest.DefaultWebProxy and ServicePointManager are obsolete, but they are what the SDK's
// WebClient reads.
#pragma warning disable SYSLIB0014

namespace Hapi.Tests
{
    public class TipAdjustmentTests
    {
        private const string GatewaySecret = "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90";
        private const string OriginalId = "8f0e4d2c-7a61-4b3e-9c55-2d1f6a9b0c17";

        private readonly ITestOutputHelper output;

        public TipAdjustmentTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        [Fact]
        public async Task TipAdjustmentIsAuthorisedWhenTheGatewayAcceptsTheHmac()
        {
            using (GatewayStandIn gateway = new GatewayStandIn(GatewaySecret))
            using (new ProcessRoute(gateway.ProxyUri, gateway.Certificate))
            using (SdkWithSecret sdk = new SdkWithSecret(GatewaySecret))
            {
                FinancialStatus status = await sdk.Hapi.TipAdjustment(new BigInteger(150), OriginalId);

                GatewayRequest request = gateway.LastRequest;
                output.WriteLine(status + "\n" + request);
                Assert.Equal(FinancialStatus.AUTHORISED, status);
                Assert.Equal(1, gateway.RequestCount);
                Assert.Equal(GatewayStandIn.HostName + ":443", request.Tunnel);
                Assert.Equal("POST", request.Method);
                Assert.Equal(GatewayStandIn.TipAdjustmentPath, request.Target);
                Assert.Equal(GatewayStandIn.HostName, request.Header("Host"));
                Assert.Equal("text/xml", request.Header("Content-Type"));
                Assert.Contains("<originalGuid>" + OriginalId + "</originalGuid>", request.Body);
                Assert.Contains("<tipAmount>150</tipAmount>", request.Body);
                string expected = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(GatewaySecret), Encoding.UTF8.GetBytes(request.Body)));
                Assert.Equal(expected, request.Header("hmac"));
                Assert.Equal(200, request.Status);
            }
        }

        [Fact]
        public async Task TipAdjustmentIsDeclinedWhenTheSdkSecretDiffersFromTheGateways()
        {
            using (GatewayStandIn gateway = new GatewayStandIn(GatewaySecret))
            using (new ProcessRoute(gateway.ProxyUri, gateway.Certificate))
            using (SdkWithSecret sdk = new SdkWithSecret(Session.SimulatorSecret))
            {
                FinancialStatus status = await sdk.Hapi.TipAdjustment(new BigInteger(150), OriginalId);

                output.WriteLine(status + "\n" + gateway.LastRequest);
                Assert.Equal(FinancialStatus.DECLINED, status);
                Assert.Equal(1, gateway.RequestCount);
                Assert.Equal(403, gateway.LastRequest.Status);
                Assert.Contains("<originalGuid>" + OriginalId + "</originalGuid>", gateway.LastRequest.Body);
            }
        }

        [Fact]
        public async Task TipAdjustmentFailsWhenNoGatewayAnswers()
        {
            using (ProcessRoute route = new ProcessRoute(new Uri("http://127.0.0.1:" + ClosedPort()), null))
            using (SdkWithSecret sdk = new SdkWithSecret(GatewaySecret))
            {
                FinancialStatus status = await sdk.Hapi.TipAdjustment(new BigInteger(150), OriginalId);

                string log = sdk.WaitForLog("Exception while adjusting tip");
                output.WriteLine(status + "\n" + log);
                Assert.Equal(FinancialStatus.FAILED, status);
                Assert.Contains("Connection refused", log);
            }
        }

        [Fact]
        public async Task TipAdjustmentFailsWhenTheGatewayCertificateIsNotTrusted()
        {
            // The route leads to the stand-in, but its self-signed certificate is not trusted: the
            // SDK's TLS check must refuse it before any request is sent.
            using (GatewayStandIn gateway = new GatewayStandIn(GatewaySecret))
            using (new ProcessRoute(gateway.ProxyUri, null))
            using (SdkWithSecret sdk = new SdkWithSecret(GatewaySecret))
            {
                FinancialStatus status = await sdk.Hapi.TipAdjustment(new BigInteger(150), OriginalId);

                string log = sdk.WaitForLog("Exception while adjusting tip");
                output.WriteLine(status + "\n" + log);
                Assert.Equal(FinancialStatus.FAILED, status);
                Assert.Equal(0, gateway.RequestCount);
                Assert.Contains("The SSL connection could not be established", log);
            }
        }

        [Fact]
        public async Task TipAdjustmentFailsWithoutARequestForAnEmptyIdANegativeTipOrNoSecret()
        {
            using (GatewayStandIn gateway = new GatewayStandIn(GatewaySecret))
            using (new ProcessRoute(gateway.ProxyUri, gateway.Certificate))
            using (SdkWithSecret sdk = new SdkWithSecret(GatewaySecret))
            {
                // Each case is checked by the reason the SDK logs for it.
                FinancialStatus emptyId = await sdk.Hapi.TipAdjustment(new BigInteger(150), "");
                sdk.WaitForLog("Invalid originalTransactionId");
                sdk.Listener.Clear();
                FinancialStatus nullId = await sdk.Hapi.TipAdjustment(new BigInteger(150), null);
                sdk.WaitForLog("Invalid originalTransactionId");
                FinancialStatus negativeTip = await sdk.Hapi.TipAdjustment(new BigInteger(-1), OriginalId);
                sdk.WaitForLog("Negative tips not accepted");
                sdk.Hapi.DefaultSharedSecret("");
                FinancialStatus noSecret = await sdk.Hapi.TipAdjustment(new BigInteger(150), OriginalId);
                sdk.WaitForLog("Shared secret not set");

                output.WriteLine("empty id: " + emptyId + ", null id: " + nullId + ", negative tip: " + negativeTip + ", no secret: " + noSecret + ", requests at the gateway: " + gateway.RequestCount);
                Assert.Equal(FinancialStatus.FAILED, emptyId);
                Assert.Equal(FinancialStatus.FAILED, nullId);
                Assert.Equal(FinancialStatus.FAILED, negativeTip);
                Assert.Equal(FinancialStatus.FAILED, noSecret);
                Assert.Equal(0, gateway.RequestCount);
            }
        }

        /// <summary>A loopback port nothing listens on.</summary>
        private static int ClosedPort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Points the process at a proxy and, if given, trusts exactly one extra server certificate
        /// (only for the gateway's host name, so host-name checking stays on). Restores the proxy,
        /// the validation callback and the TLS protocol setting (which the SDK itself sets) on dispose.
        /// </summary>
        private sealed class ProcessRoute : IDisposable
        {
            private readonly IWebProxy previousProxy;
            private readonly RemoteCertificateValidationCallback previousCallback;
            private readonly SecurityProtocolType previousProtocol;

            public ProcessRoute(Uri proxy, X509Certificate2 trusted)
            {
                previousProxy = WebRequest.DefaultWebProxy;
                previousCallback = ServicePointManager.ServerCertificateValidationCallback;
                previousProtocol = ServicePointManager.SecurityProtocol;
                WebRequest.DefaultWebProxy = new WebProxy(proxy);
                if (trusted != null)
                {
                    byte[] raw = trusted.RawData;
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None
                        && certificate != null
                        && CryptographicOperations.FixedTimeEquals(certificate.GetRawCertData(), raw);
                }
            }

            public void Dispose()
            {
                WebRequest.DefaultWebProxy = previousProxy;
                ServicePointManager.ServerCertificateValidationCallback = previousCallback;
                ServicePointManager.SecurityProtocol = previousProtocol;
            }
        }

        /// <summary>A Hapi with the given default shared secret; sets it back to "" (unset) on dispose.</summary>
        private sealed class SdkWithSecret : IDisposable
        {
            public readonly RecordingListener Listener = new RecordingListener();
            public readonly com.calranix.api.Hapi Hapi;

            public SdkWithSecret(string secret)
            {
                Hapi = HapiFactory.GetAsyncInterface(Listener).DefaultSharedSecret(secret);
                Hapi.AddLogEventHandler(Listener);
            }

            /// <summary>Waits for the SDK's log line holding the text (log events arrive on the thread pool).</summary>
            public string WaitForLog(string text)
            {
                return Listener.WaitFor<string>("Log", line => line.Contains(text), 5000);
            }

            public void Dispose()
            {
                Hapi.DefaultSharedSecret("");
                Hapi.RemoveRequiredEventHandler(Listener);
                Hapi.RemoveLogEventHandler(Listener);
            }
        }
    }
}
