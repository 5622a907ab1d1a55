// Stands in for nothing outside: the record the gateway stand-in (GatewayStandIn.cs) keeps of one
// HTTP request the real gateway would have received, so a test can quote and check it.
using System;
using System.Collections.Generic;
using System.Text;

namespace Gateway
{
    /// <summary>One request as it reached the gateway inside TLS, and the status it was answered with.</summary>
    public sealed class GatewayRequest
    {
        internal GatewayRequest(string tunnel, string method, string target, IReadOnlyList<KeyValuePair<string, string>> headers, string body, int status)
        {
            Tunnel = tunnel;
            Method = method;
            Target = target;
            Headers = headers;
            Body = body;
            Status = status;
        }

        /// <summary>The proxy CONNECT target the request came through ("host:443").</summary>
        public string Tunnel { get; private set; }
        public string Method { get; private set; }
        public string Target { get; private set; }
        /// <summary>The headers in the order they were sent.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Headers { get; private set; }
        /// <summary>The body, decoded as UTF-8.</summary>
        public string Body { get; private set; }
        /// <summary>The HTTP status the gateway answered with.</summary>
        public int Status { get; private set; }

        /// <summary>The first value of the named header (case-insensitive), or null.</summary>
        public string Header(string name)
        {
            return Find(Headers, name);
        }

        internal static string Find(IEnumerable<KeyValuePair<string, string>> headers, string name)
        {
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            text.Append("(through CONNECT ").Append(Tunnel).Append(")\n");
            text.Append(Method).Append(' ').Append(Target).Append('\n');
            foreach (KeyValuePair<string, string> header in Headers)
            {
                text.Append(header.Key).Append(": ").Append(header.Value).Append('\n');
            }
            text.Append('\n').Append(Body).Append("\n=> ").Append(Status);
            return text.ToString();
        }
    }
}
