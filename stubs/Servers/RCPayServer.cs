// Stand-in for the RCPay payment API, which is not to be had here: a loopback server written from
// what RCPayApiClient sends and reads. It gives tokens to the client id and secret it was started
// with, makes invoices from the lines it is sent, and answers an invoice's state; the invoice's
// payment_url is the customer's page, where opening it pays the invoice, or cancels it with
// "?decline".
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class RCPayServer : StubServer
    {
        private const string Orders = "api/v1/cashier/orders/";
        private readonly string _clientId;
        private readonly string _clientSecret;

        public RCPayServer(string url, string clientId, string clientSecret) : base(url)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        /// <summary>Invoices by number, as they were sent and as they stand.</summary>
        public Dictionary<string, JObject> Invoices { get; } = new Dictionary<string, JObject>();

        protected override (int status, object body) Handle(HttpListenerRequest request, string path, string body)
        {
            if (path == "oauth/token")
            {
                var form = JObject.Parse(body);
                if ((string)form["client_id"] == _clientId && (string)form["client_secret"] == _clientSecret)
                    return (200, new { access_token = NewToken(), token_type = "Bearer", expires_in = 3600 });
                return (401, new { error = "invalid_client", error_description = "Client authentication failed", message = "Client authentication failed." });
            }
            if (path.StartsWith("pay/"))
            {
                if (!Invoices.TryGetValue(path.Substring(4), out var invoice))
                    return (404, "No such invoice.");
                var decline = request.Url.Query.Contains("decline");
                invoice["status"] = decline ? "canceled" : "paid";
                return (200, decline ? "Payment declined." : "Paid.");
            }
            if (!Authorized(request))
                return (401, new { message = "Unauthenticated." });
            if (request.HttpMethod == "POST" && path == Orders + "client-payment")
            {
                var invoice = JObject.Parse(body);
                if (!(invoice["lines"] is JArray lines) || lines.Count == 0)
                    return (422, new { message = "The lines field is required.", errors = new[] { new { field = "lines" } } });
                var number = (Invoices.Count + 1).ToString();
                invoice["number"] = number;
                invoice["status"] = "created";
                invoice["payment_url"] = Url + "pay/" + number;
                Invoices[number] = invoice;
                return (200, invoice);
            }
            if (request.HttpMethod == "GET" && path.StartsWith(Orders) && Invoices.TryGetValue(path.Substring(Orders.Length), out var found))
                return (200, new { data = found });
            return (404, new { message = "Not found." });
        }
    }
}
